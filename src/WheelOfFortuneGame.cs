/*
 * Builds and runs a once-a-day prize wheel as a full-screen uGUI modal, with all of its state in
 * static fields. Initialize stores the user, the font and the win and close callbacks, then loads
 * that user's last spin time. Show rebuilds the whole UI under a parent, including a wheel texture
 * drawn pixel by pixel. A click on the spin button, once the 24-hour cooldown has passed, stamps
 * and saves the spin time and gives the wheel a random speed. Update, called from outside each
 * frame, turns the wheel against friction; when it stops, it reads the segment under the top
 * pointer and pays that prize through the win callback.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace DradeNor
{
    /// <summary>
    /// There is one wheel per process. Show rebuilds the UI objects but keeps the spin state, the
    /// cooldown and the callbacks.
    /// </summary>
    public static class WheelOfFortuneGame
    {
        /// <summary>
        /// Root of all created UI. IsModalActive, Update and Hide test its active flag, and Show
        /// destroys and replaces it.
        /// </summary>
        private static GameObject _gameModal;
        private static GameObject _wheelContainer;
        private static GameObject _spinButton;
        private static Text _spinButtonText;
        private static Text _resultText;
        private static Text _timerText;
        private static Font _font;
        /// <summary>
        /// Set by Show. When null, the modal is created at the scene root with no parent.
        /// </summary>
        private static Transform _parentTransform;
        
        /// <summary>
        /// The generated 512 by 512 wheel texture, rebuilt on each Show.
        /// </summary>
        private static Texture2D _wheelTexture;
        private static GameObject _wheelImage;
        
        /// <summary>
        /// _onWin receives the prize amount and the label "Wheel of Fortune" when a spin stops.
        /// _onClose runs only from the close button, never from Hide.
        /// </summary>
        private static Action<int, string> _onWin;
        private static Action _onClose;
        /// <summary>
        /// A null or empty user turns SaveData and LoadData into no-ops.
        /// </summary>
        private static string _currentUser;

        /// <summary>
        /// These three values survive Show and Hide. Hiding mid-spin freezes the wheel because
        /// Update returns early while the modal is inactive, and the spin resumes on the next
        /// active frame.
        /// </summary>
        private static bool _isSpinning = false;
        /// <summary>
        /// Angle in degrees, kept in [0, 360) by Update. The wheel image is turned clockwise by
        /// this amount.
        /// </summary>
        private static float _wheelAngle = 0f;
        private static float _spinVelocity = 0f;
        
        /// <summary>
        /// MinValue means never spun: MinValue plus the cooldown lies far in the past, so CanSpin
        /// is true.
        /// </summary>
        private static DateTime _lastSpinTime = DateTime.MinValue;
        private static TimeSpan _spinCooldown = TimeSpan.FromHours(24);

        /// <summary>
        /// Uses activeSelf, so it reports the modal's own flag even when a parent is inactive.
        /// </summary>
        public static bool IsModalActive => _gameModal != null && _gameModal.activeSelf;

        /// <summary>
        /// Compares local time with the last spin plus 24 hours. Saved times are also written in
        /// local time.
        /// </summary>
        public static bool CanSpin()
        {
            return DateTime.Now >= _lastSpinTime.Add(_spinCooldown);
        }
        
        /// <summary>
        /// Returns zero once the cooldown has passed. Example: last spin at 08:00:00 and now
        /// 20:30:15 on the same day gives 11:29:45.
        /// </summary>
        public static TimeSpan GetTimeUntilNextSpin()
        {
            DateTime nextSpinTime = _lastSpinTime.Add(_spinCooldown);
            if (DateTime.Now >= nextSpinTime)
                return TimeSpan.Zero;
            return nextSpinTime - DateTime.Now;
        }

        /// <summary>
        /// Must run before Show for saving and loading to act on a user. Calling it again switches
        /// users and reloads the last spin time.
        /// </summary>
        public static void Initialize(string user, Font font, Action<int, string> onWin, Action onClose)
        {
            _currentUser = user;
            _font = font;
            _onWin = onWin;
            _onClose = onClose;
            // LoadData starts from no spin, so a user with no readable file can spin at once.
            LoadData();
        }

        /// <summary>
        /// Each call rebuilds the whole UI, including fresh textures. The old modal goes to
        /// Object.Destroy, which removes it at the end of the frame, and the field is cleared so
        /// CreateGameUI can set a new one. Timer and button are then refreshed from the current
        /// state, and any old result is hidden.
        /// </summary>
        public static void Show(Transform parent)
        {
            _parentTransform = parent;
            
            if (_gameModal != null)
            {
                UnityEngine.Object.Destroy(_gameModal);
                _gameModal = null;
            }
            
            CreateGameUI();
            _gameModal.SetActive(true);
            UpdateTimerDisplay();
            UpdateSpinButton();
            
            if (_resultText != null)
                _resultText.gameObject.SetActive(false);
        }

        /// <summary>
        /// Only deactivates the modal. Unlike the close button, it does not call the close
        /// callback.
        /// </summary>
        public static void Hide()
        {
            if (_gameModal != null)
                _gameModal.SetActive(false);
        }

        /// <summary>
        /// Creation order is draw order in uGUI, because later siblings render above earlier ones.
        /// So the pointer sits over the wheel, and the result text, legend and info panel sit over
        /// the background. Most pieces use fractional anchors with zero offsets and scale with the
        /// parent. Only the wheel container has a fixed size.
        /// </summary>
        private static void CreateGameUI()
        {
            _gameModal = new GameObject("WheelOfFortuneModal");
            if (_parentTransform != null)
                _gameModal.transform.SetParent(_parentTransform, false);
            
            // Anchors from 0 to 1 with zero offsets make the modal fill its parent.
            RectTransform modalRect = _gameModal.AddComponent<RectTransform>();
            modalRect.anchorMin = Vector2.zero;
            modalRect.anchorMax = Vector2.one;
            modalRect.offsetMin = Vector2.zero;
            modalRect.offsetMax = Vector2.zero;
            
            Image modalBg = _gameModal.AddComponent<Image>();
            modalBg.color = new Color(0.08f, 0.08f, 0.12f, 1);

            // CreateText first stretches the text over its parent; each caller then narrows the
            // anchors to place it.
            Text title = CreateText(_gameModal.transform, "WHEEL OF FORTUNE", 28, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.2f));
            title.rectTransform.anchorMin = new Vector2(0.2f, 0.91f);
            title.rectTransform.anchorMax = new Vector2(0.8f, 0.98f);

            var hintText = CreateText(_gameModal.transform, "Free spin every 24 hours!", 12, FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
            hintText.rectTransform.anchorMin = new Vector2(0.2f, 0.87f);
            hintText.rectTransform.anchorMax = new Vector2(0.8f, 0.92f);

            GameObject closeBtn = new GameObject("CloseBtn");
            closeBtn.transform.SetParent(_gameModal.transform, false);
            RectTransform closeBtnRect = closeBtn.AddComponent<RectTransform>();
            closeBtnRect.anchorMin = new Vector2(0.92f, 0.92f);
            closeBtnRect.anchorMax = new Vector2(0.98f, 0.98f);
            closeBtnRect.offsetMin = Vector2.zero;
            closeBtnRect.offsetMax = Vector2.zero;
            Image closeBtnImg = closeBtn.AddComponent<Image>();
            closeBtnImg.color = new Color(0.8f, 0.2f, 0.2f);
            Button closeBtnButton = closeBtn.AddComponent<Button>();
            closeBtnButton.onClick.AddListener(new Action(CloseGame));
            var closeTxt = CreateText(closeBtn.transform, "X", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            closeTxt.rectTransform.anchorMin = Vector2.zero;
            closeTxt.rectTransform.anchorMax = Vector2.one;

            _wheelContainer = new GameObject("WheelContainer");
            _wheelContainer.transform.SetParent(_gameModal.transform, false);
            RectTransform containerRect = _wheelContainer.AddComponent<RectTransform>();
            containerRect.anchorMin = new Vector2(0.5f, 0.5f);
            containerRect.anchorMax = new Vector2(0.5f, 0.5f);
            // A fixed 400 by 400 size in reference units, centered, so the wheel keeps its size
            // while the panels around it stretch.
            containerRect.sizeDelta = new Vector2(400, 400);
            containerRect.anchoredPosition = Vector2.zero;
            
            CreateWheel();
            CreatePointer();

            GameObject timerPanel = new GameObject("TimerPanel");
            timerPanel.transform.SetParent(_gameModal.transform, false);
            RectTransform timerRect = timerPanel.AddComponent<RectTransform>();
            timerRect.anchorMin = new Vector2(0.3f, 0.14f);
            timerRect.anchorMax = new Vector2(0.7f, 0.20f);
            timerRect.offsetMin = Vector2.zero;
            timerRect.offsetMax = Vector2.zero;
            Image timerBg = timerPanel.AddComponent<Image>();
            timerBg.color = new Color(0.12f, 0.12f, 0.18f, 0.95f);

            _timerText = CreateText(timerPanel.transform, "Spin Available!", 14, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.3f, 0.9f, 0.5f));
            _timerText.rectTransform.anchorMin = Vector2.zero;
            _timerText.rectTransform.anchorMax = Vector2.one;

            _spinButton = new GameObject("SpinButton");
            _spinButton.transform.SetParent(_gameModal.transform, false);
            RectTransform spinRect = _spinButton.AddComponent<RectTransform>();
            spinRect.anchorMin = new Vector2(0.35f, 0.04f);
            spinRect.anchorMax = new Vector2(0.65f, 0.12f);
            spinRect.offsetMin = Vector2.zero;
            spinRect.offsetMax = Vector2.zero;
            Image spinBg = _spinButton.AddComponent<Image>();
            spinBg.color = new Color(0.2f, 0.7f, 0.3f);
            Button spinBtn = _spinButton.AddComponent<Button>();
            spinBtn.onClick.AddListener(new Action(OnSpinClicked));
            _spinButtonText = CreateText(_spinButton.transform, "SPIN!", 22, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _spinButtonText.rectTransform.anchorMin = Vector2.zero;
            _spinButtonText.rectTransform.anchorMax = Vector2.one;

            // Starts empty and hidden. DetermineWinner and the refused-spin path in OnSpinClicked
            // fill it in and show it.
            _resultText = CreateText(_gameModal.transform, "", 28, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.9f, 0.2f));
            _resultText.rectTransform.anchorMin = new Vector2(0.15f, 0.21f);
            _resultText.rectTransform.anchorMax = new Vector2(0.85f, 0.28f);
            _resultText.gameObject.SetActive(false);

            CreatePrizeLegend();

            CreateInfoPanel();
        }

        /// <summary>
        /// The segment count sets the 22.5-degree segment angle. PRIZE_VALUES and SEGMENT_COLORS
        /// must each hold exactly this many entries, indexed clockwise from the top.
        /// </summary>
        private const int NUM_SEGMENTS = 16;
        private const float SEGMENT_ANGLE = 360f / NUM_SEGMENTS;
        
        /// <summary>
        /// Segment i pays PRIZE_VALUES[i]. The counts are $5 four times, $10 five times, $25 three
        /// times, $50 twice, and $100 and $500 once each, which is what the legend's odds text
        /// states by hand.
        /// </summary>
        private static readonly int[] PRIZE_VALUES = {
            5, 10, 25, 10, 50, 5, 100, 10, 25, 5, 500, 10, 25, 5, 50, 10
        };
        
        /// <summary>
        /// Each prize value uses one color on all of its segments: red $5, blue $10, green $25,
        /// orange $50, purple $100, gold $500. These match the legend colors.
        /// </summary>
        private static readonly Color[] SEGMENT_COLORS = {
            new Color(0.9f, 0.25f, 0.25f),
            new Color(0.25f, 0.5f, 0.9f),
            new Color(0.2f, 0.75f, 0.35f),
            new Color(0.25f, 0.5f, 0.9f),
            new Color(0.95f, 0.6f, 0.10f),
            new Color(0.9f, 0.25f, 0.25f),
            new Color(0.7f, 0.4f, 0.85f),
            new Color(0.25f, 0.5f, 0.9f),
            new Color(0.2f, 0.75f, 0.35f),
            new Color(0.9f, 0.25f, 0.25f),
            new Color(1f, 0.85f, 0f),
            new Color(0.25f, 0.5f, 0.9f),
            new Color(0.2f, 0.75f, 0.35f),
            new Color(0.9f, 0.25f, 0.25f),
            new Color(0.95f, 0.6f, 0.10f),
            new Color(0.25f, 0.5f, 0.9f)
        };

        /// <summary>
        /// Stacks, back to front, a gold 390-unit disc, the 370-unit wheel and a two-layer hub. The
        /// 20-unit difference leaves a 10-unit gold rim around the wheel. Only the wheel image is
        /// kept in a field, since it is the one Update rotates.
        /// </summary>
        private static void CreateWheel()
        {
            GameObject borderCircle = new GameObject("WheelBorder");
            borderCircle.transform.SetParent(_wheelContainer.transform, false);
            RectTransform borderRect = borderCircle.AddComponent<RectTransform>();
            borderRect.anchorMin = new Vector2(0.5f, 0.5f);
            borderRect.anchorMax = new Vector2(0.5f, 0.5f);
            borderRect.sizeDelta = new Vector2(390, 390);
            borderRect.anchoredPosition = Vector2.zero;
            Image borderImg = borderCircle.AddComponent<Image>();
            // The circle sprite is white, so Image.color alone gives it its tint.
            borderImg.sprite = CreateCircleSprite(128);
            borderImg.color = new Color(0.85f, 0.75f, 0.2f);

            _wheelImage = new GameObject("Wheel");
            _wheelImage.transform.SetParent(_wheelContainer.transform, false);
            RectTransform wheelRect = _wheelImage.AddComponent<RectTransform>();
            wheelRect.anchorMin = new Vector2(0.5f, 0.5f);
            wheelRect.anchorMax = new Vector2(0.5f, 0.5f);
            wheelRect.sizeDelta = new Vector2(370, 370);
            wheelRect.anchoredPosition = Vector2.zero;
            
            _wheelTexture = GenerateWheelTexture(512);
            Image wheelImg = _wheelImage.AddComponent<Image>();
            // The sprite covers the full texture with a centered pivot, so the rotation set in
            // Update turns it about the wheel's center.
            wheelImg.sprite = Sprite.Create(_wheelTexture, new Rect(0, 0, 512, 512), new Vector2(0.5f, 0.5f));

            GameObject hub = new GameObject("Hub");
            hub.transform.SetParent(_wheelContainer.transform, false);
            RectTransform hubRect = hub.AddComponent<RectTransform>();
            hubRect.anchorMin = new Vector2(0.5f, 0.5f);
            hubRect.anchorMax = new Vector2(0.5f, 0.5f);
            // The hub covers the transparent hole GenerateWheelTexture leaves. A 30-texel radius
            // in a 512 texture is about 43 units across when shown at 370 units, which the 55-unit
            // hub hides.
            hubRect.sizeDelta = new Vector2(55, 55);
            hubRect.anchoredPosition = Vector2.zero;
            Image hubImg = hub.AddComponent<Image>();
            hubImg.color = new Color(0.95f, 0.85f, 0.2f);
            hubImg.sprite = CreateCircleSprite(64);
            
            GameObject hubInner = new GameObject("HubInner");
            hubInner.transform.SetParent(hub.transform, false);
            RectTransform innerRect = hubInner.AddComponent<RectTransform>();
            innerRect.anchorMin = new Vector2(0.5f, 0.5f);
            innerRect.anchorMax = new Vector2(0.5f, 0.5f);
            innerRect.sizeDelta = new Vector2(40, 40);
            innerRect.anchoredPosition = Vector2.zero;
            Image innerImg = hubInner.AddComponent<Image>();
            innerImg.color = new Color(0.8f, 0.7f, 0.15f);
            innerImg.sprite = CreateCircleSprite(64);
        }

        /// <summary>
        /// Pixels between innerRadius and radius get their segment's color; all others are
        /// transparent. The angle comes from Atan2(dx, dy), measured from straight up and growing
        /// clockwise, since texture rows run upward. So segment i spans i*22.5 to (i+1)*22.5
        /// degrees clockwise from the top, the same layout DetermineWinner reads back.
        /// </summary>
        private static Texture2D GenerateWheelTexture(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            
            int center = size / 2;
            // Two texels short of the edge, leaving room for the alpha fade below. For size 512
            // the radius is 254.
            float radius = (size / 2f) - 2;
            float innerRadius = 30f;
            
            Color[] colors = new Color[size * size];
            
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    
                    if (dist <= radius && dist > innerRadius)
                    {
                        float angle = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
                        // Atan2 returns values in (-180, 180]; adding 360 to negatives maps them
                        // into [0, 360). The % on the next line guards the index should the
                        // division round up to 16.
                        if (angle < 0) angle += 360f;
                        
                        int segmentIndex = Mathf.FloorToInt(angle / SEGMENT_ANGLE) % NUM_SEGMENTS;
                        Color segColor = SEGMENT_COLORS[segmentIndex];
                        
                        // Radial shading: edgeDist runs from 0 at the inner edge to 1 at the rim,
                        // so shade falls from 1.0 to 0.85. Halfway out it is 0.925.
                        float edgeDist = (dist - innerRadius) / (radius - innerRadius);
                        float shade = 0.85f + 0.15f * (1f - edgeDist);
                        segColor = new Color(segColor.r * shade, segColor.g * shade, segColor.b * shade, 1f);
                        
                        // Pixels within 1.2 degrees of a segment boundary are darkened to 30%,
                        // drawing a divider about 2.4 degrees wide along each boundary.
                        float segmentLocalAngle = angle % SEGMENT_ANGLE;
                        if (segmentLocalAngle < 1.2f || segmentLocalAngle > (SEGMENT_ANGLE - 1.2f))
                        {
                            segColor = new Color(segColor.r * 0.3f, segColor.g * 0.3f, segColor.b * 0.3f, 1f);
                        }
                        
                        // The last two texels fade alpha toward zero for a soft rim. At size 512,
                        // a distance of 253 gives alpha 0.5.
                        if (dist > radius - 2)
                        {
                            float fade = Mathf.Clamp01((radius - dist) / 2f);
                            segColor.a = fade;
                        }
                        
                        colors[y * size + x] = segColor;
                    }
                    else
                    {
                        colors[y * size + x] = Color.clear;
                    }
                }
            }
            
            // SetPixels writes every pixel in one call. Apply uploads them, and without it the
            // image would not show the new colors.
            tex.SetPixels(colors);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Draws a white disc with a soft edge, where alpha = 2 * (radius - dist), reaching full
        /// opacity half a texel inside the radius. For a resolution of 128 the radius is 63.
        /// </summary>
        private static Sprite CreateCircleSprite(int resolution)
        {
            Texture2D tex = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            
            int center = resolution / 2;
            float radius = (resolution / 2f) - 1f;
            
            for (int y = 0; y < resolution; y++)
            {
                for (int x = 0; x < resolution; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    
                    if (dist <= radius)
                    {
                        float alpha = Mathf.Clamp01((radius - dist) * 2f);
                        tex.SetPixel(x, y, new Color(1, 1, 1, alpha));
                    }
                    else
                    {
                        tex.SetPixel(x, y, Color.clear);
                    }
                }
            }
            
            // SetPixel changes only the CPU copy; Apply is needed before the sprite shows them.
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, resolution, resolution), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Both pieces anchor at the top center of the 400-unit container, where the wheel's edge
        /// sits 15 units below the top. The dark base is centered 10 units above the top. The red
        /// bar hangs from its top pivot 5 units above, so it reaches 40 units below the container
        /// top, about 25 units into the wheel.
        /// </summary>
        private static void CreatePointer()
        {
            GameObject pointerBase = new GameObject("PointerBase");
            pointerBase.transform.SetParent(_wheelContainer.transform, false);
            RectTransform pbRect = pointerBase.AddComponent<RectTransform>();
            pbRect.anchorMin = new Vector2(0.5f, 1);
            pbRect.anchorMax = new Vector2(0.5f, 1);
            pbRect.pivot = new Vector2(0.5f, 0.5f);
            pbRect.sizeDelta = new Vector2(50, 30);
            pbRect.anchoredPosition = new Vector2(0, 10);
            Image pbImg = pointerBase.AddComponent<Image>();
            pbImg.color = new Color(0.2f, 0.2f, 0.25f);

            GameObject pointer = new GameObject("Pointer");
            pointer.transform.SetParent(_wheelContainer.transform, false);
            RectTransform pointerRect = pointer.AddComponent<RectTransform>();
            pointerRect.anchorMin = new Vector2(0.5f, 1);
            pointerRect.anchorMax = new Vector2(0.5f, 1);
            pointerRect.pivot = new Vector2(0.5f, 1);
            pointerRect.sizeDelta = new Vector2(25, 45);
            pointerRect.anchoredPosition = new Vector2(0, 5);
            Image ptrImg = pointer.AddComponent<Image>();
            ptrImg.color = new Color(0.95f, 0.15f, 0.15f);
            
            GameObject pointerTip = new GameObject("PointerTip");
            pointerTip.transform.SetParent(pointer.transform, false);
            RectTransform tipRect = pointerTip.AddComponent<RectTransform>();
            tipRect.anchorMin = new Vector2(0, 0);
            tipRect.anchorMax = new Vector2(1, 0.6f);
            tipRect.offsetMin = new Vector2(-5, -10);
            tipRect.offsetMax = new Vector2(5, 0);
            // The tip is tilted 45 degrees and extends 10 units below the bar, forming the point
            // that marks the winning segment.
            tipRect.localRotation = Quaternion.Euler(0, 0, 45);
            Image tipImg = pointerTip.AddComponent<Image>();
            tipImg.color = new Color(0.95f, 0.15f, 0.15f);
        }

        /// <summary>
        /// Lists the prizes from top to bottom with hand-written odds. The prizes, colors and
        /// chances arrays are parallel, and must stay in step with each other and with PRIZE_VALUES
        /// and SEGMENT_COLORS.
        /// </summary>
        private static void CreatePrizeLegend()
        {
            GameObject legendPanel = new GameObject("LegendPanel");
            legendPanel.transform.SetParent(_gameModal.transform, false);
            RectTransform legendRect = legendPanel.AddComponent<RectTransform>();
            legendRect.anchorMin = new Vector2(0.02f, 0.3f);
            legendRect.anchorMax = new Vector2(0.18f, 0.85f);
            legendRect.offsetMin = Vector2.zero;
            legendRect.offsetMax = Vector2.zero;
            Image legendBg = legendPanel.AddComponent<Image>();
            legendBg.color = new Color(0.1f, 0.1f, 0.15f, 0.95f);

            var prizeTitle = CreateText(legendPanel.transform, "PRIZES", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            prizeTitle.rectTransform.anchorMin = new Vector2(0, 0.9f);
            prizeTitle.rectTransform.anchorMax = new Vector2(1, 1f);

            string[] prizes = { "$500", "$100", "$50", "$25", "$10", "$5" };
            Color[] colors = {
                new Color(1f, 0.85f, 0f),
                new Color(0.7f, 0.40f, 0.85f),
                new Color(0.95f, 0.6f, 0.10f),
                new Color(0.20f, 0.75f, 0.35f),
                new Color(0.25f, 0.5f, 0.9f),
                new Color(0.9f, 0.25f, 0.25f)
            };
            string[] chances = { "JACKPOT!", "1 in 16", "2 in 16", "3 in 16", "5 in 16", "4 in 16" };

            for (int i = 0; i < prizes.Length; i++)
            {
                // Rows step down by 0.14 of the panel height: row 0 sits at 0.80 and row 5 at
                // 0.10, whose odds line drops to 0.05.
                float yPos = 0.80f - (i * 0.14f);
                
                var prizeText = CreateText(legendPanel.transform, prizes[i], 16, FontStyle.Bold, TextAnchor.MiddleCenter, colors[i]);
                prizeText.rectTransform.anchorMin = new Vector2(0.05f, yPos);
                prizeText.rectTransform.anchorMax = new Vector2(0.95f, yPos + 0.09f);
                
                var chanceText = CreateText(legendPanel.transform, chances[i], 9, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.55f, 0.55f, 0.55f));
                chanceText.rectTransform.anchorMin = new Vector2(0.05f, yPos - 0.05f);
                chanceText.rectTransform.anchorMax = new Vector2(0.95f, yPos);
            }
        }
        
        /// <summary>
        /// Fixed help text on the right edge, mirroring the legend on the left. Its 24-hour wording
        /// and the hint under the title must match _spinCooldown.
        /// </summary>
        private static void CreateInfoPanel()
        {
            GameObject infoPanel = new GameObject("InfoPanel");
            infoPanel.transform.SetParent(_gameModal.transform, false);
            RectTransform infoRect = infoPanel.AddComponent<RectTransform>();
            infoRect.anchorMin = new Vector2(0.82f, 0.3f);
            infoRect.anchorMax = new Vector2(0.98f, 0.85f);
            infoRect.offsetMin = Vector2.zero;
            infoRect.offsetMax = Vector2.zero;
            Image infoBg = infoPanel.AddComponent<Image>();
            infoBg.color = new Color(0.1f, 0.1f, 0.15f, 0.95f);

            var infoTitle = CreateText(infoPanel.transform, "HOW TO PLAY", 12, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            infoTitle.rectTransform.anchorMin = new Vector2(0, 0.9f);
            infoTitle.rectTransform.anchorMax = new Vector2(1, 1f);

            var rulesText1 = CreateText(infoPanel.transform, "Click SPIN to\nspin the wheel!\n\nYou get 1 FREE\nspin every\n24 hours.\n\nLand on GOLD\nfor the $500\nJACKPOT!", 10, FontStyle.Normal, TextAnchor.UpperCenter, new Color(0.7f, 0.7f, 0.7f));
            rulesText1.rectTransform.anchorMin = new Vector2(0.05f, 0.1f);
            rulesText1.rectTransform.anchorMax = new Vector2(0.95f, 0.88f);
        }

        /// <summary>
        /// Ignores clicks during a spin. While the cooldown is still running, it shows a red
        /// message instead of spinning.
        /// </summary>
        private static void OnSpinClicked()
        {
            if (_isSpinning)
                return;
            
            if (!CanSpin())
            {
                if (_resultText != null)
                {
                    _resultText.text = "Come back later!";
                    _resultText.color = new Color(1f, 0.4f, 0.4f);
                    _resultText.gameObject.SetActive(true);
                }
                return;
            }
            
            // The spin time is stamped and saved before the wheel moves, so closing or quitting
            // mid-spin still uses up the day's spin.
            _lastSpinTime = DateTime.Now;
            SaveData();
            
            _isSpinning = true;
            // Start speed in degrees per second. With the friction in Update, a speed of 600 stops
            // after about 4.7 s and 1300 degrees, and 900 after about 6.4 s and 2580 degrees,
            // ignoring frame stepping. So the landing segment depends on this draw.
            _spinVelocity = UnityEngine.Random.Range(600f, 900f);
            
            if (_resultText != null)
                _resultText.gameObject.SetActive(false);
            
            UpdateSpinButton();
            UpdateTimerDisplay();
            
            DabLogger.Info(DabLogger.LogModule.GAMES, $"[DopeBank] Wheel of Fortune: Spinning!");
        }

        /// <summary>
        /// A static class gets no Unity messages of its own, so nothing turns or counts down unless
        /// outside code calls this each frame. While idle, it only refreshes the countdown text.
        /// </summary>
        public static void Update()
        {
            if (_gameModal == null || !_gameModal.activeSelf)
                return;
            
            if (!_isSpinning)
            {
                UpdateTimerDisplay();
            }
            
            if (!_isSpinning)
                return;

            // Unscaled time keeps the wheel turning even when Time.timeScale is 0.
            float deltaTime = Time.unscaledDeltaTime;
            _wheelAngle += _spinVelocity * deltaTime;
            // Deceleration grows with speed. At 800 degrees per second, friction is 180 degrees
            // per second squared; near the stop it is 100. So the wheel slows quickly at first,
            // then steadily.
            float friction = 100f + (_spinVelocity * 0.1f);
            _spinVelocity -= friction * deltaTime;

            // Keeps the angle in [0, 360) for DetermineWinner. A loop, not a single subtraction,
            // covers a long frame that moves more than one turn.
            while (_wheelAngle >= 360f)
                _wheelAngle -= 360f;
            while (_wheelAngle < 0f)
                _wheelAngle += 360f;

            if (_wheelImage != null)
            {
                RectTransform rt = _wheelImage.GetComponent<RectTransform>();
                // A negative Z rotation turns the image clockwise, matching the clockwise segment
                // order in the texture.
                rt.localRotation = Quaternion.Euler(0, 0, -_wheelAngle);
            }

            // The last step can push the velocity below zero. It is clamped, and the wheel stops
            // at the angle reached in that frame. The winner is decided before the button and
            // timer refresh.
            if (_spinVelocity <= 0f)
            {
                _spinVelocity = 0f;
                _isSpinning = false;
                DetermineWinner();
                UpdateSpinButton();
                UpdateTimerDisplay();
            }
        }

        private static void DetermineWinner()
        {
            // The wheel is drawn turned clockwise by the angle, so the segment under the top
            // pointer is the one that started at 360 - angle. Example: at 100 degrees, 260 / 22.5
            // = 11.6, which is segment 11 and pays $10.
            int pointerSegment = Mathf.FloorToInt(((360f - _wheelAngle % 360f) % 360f) / SEGMENT_ANGLE) % NUM_SEGMENTS;
            int prize = PRIZE_VALUES[pointerSegment];
            
            // The callback runs before the result text is set, and only if one was given.
            _onWin?.Invoke(prize, "Wheel of Fortune");
            
            if (_resultText != null)
            {
                // Thresholds use >=. Only the $500 segment is a jackpot, $100 is a big win and $50
                // gets "Nice"; $5, $10 and $25 share the plain message. The colors match the
                // legend.
                if (prize >= 500)
                {
                    _resultText.text = $"JACKPOT! ${prize}!";
                    _resultText.color = new Color(1f, 0.85f, 0f);
                }
                else if (prize >= 100)
                {
                    _resultText.text = $"BIG WIN! ${prize}!";
                    _resultText.color = new Color(0.7f, 0.40f, 0.85f);
                }
                else if (prize >= 50)
                {
                    _resultText.text = $"Nice! ${prize}!";
                    _resultText.color = new Color(0.95f, 0.6f, 0.1f);
                }
                else
                {
                    _resultText.text = $"You won ${prize}!";
                    _resultText.color = new Color(0.4f, 0.9f, 0.5f);
                }
                _resultText.gameObject.SetActive(true);
            }
            
            DabLogger.Info(DabLogger.LogModule.GAMES, $"[DopeBank] Wheel of Fortune: Won ${prize}!");
        }

        /// <summary>
        /// Update calls this on every idle frame. Only the Hours, Minutes and Seconds parts of the
        /// remaining time are shown.
        /// </summary>
        private static void UpdateTimerDisplay()
        {
            if (_timerText == null)
                return;

            if (CanSpin())
            {
                _timerText.text = "Spin Available!";
                _timerText.color = new Color(0.3f, 0.95f, 0.5f);
            }
            else
            {
                TimeSpan remaining = GetTimeUntilNextSpin();
                _timerText.text = $"Next spin: {remaining.Hours:D2}:{remaining.Minutes:D2}:{remaining.Seconds:D2}";
                _timerText.color = new Color(0.9f, 0.7f, 0.3f);
            }
        }

        /// <summary>
        /// Only recolors and relabels the button. OnSpinClicked does its own checks, so the button
        /// stays clickable in every state.
        /// </summary>
        private static void UpdateSpinButton()
        {
            if (_spinButton == null)
                return;

            Image spinBg = _spinButton.GetComponent<Image>();
            
            if (_isSpinning)
            {
                spinBg.color = new Color(0.4f, 0.4f, 0.4f);
                if (_spinButtonText != null)
                    _spinButtonText.text = "SPINNING...";
            }
            else if (!CanSpin())
            {
                spinBg.color = new Color(0.4f, 0.3f, 0.3f);
                if (_spinButtonText != null)
                    _spinButtonText.text = "WAIT";
            }
            else
            {
                spinBg.color = new Color(0.2f, 0.75f, 0.35f);
                if (_spinButtonText != null)
                    _spinButtonText.text = "SPIN!";
            }
        }

        /// <summary>
        /// Reached only from the button on the modal, so _gameModal is set. The modal is hidden
        /// rather than destroyed, and then the caller is told.
        /// </summary>
        private static void CloseGame()
        {
            _gameModal.SetActive(false);
            _onClose?.Invoke();
        }

        /// <summary>
        /// Falls back to the built-in Arial font when Initialize gave none or was never called.
        /// </summary>
        private static Text CreateText(Transform parent, string content, int fontSize, FontStyle style, TextAnchor anchor, Color color)
        {
            GameObject obj = new GameObject("Text");
            obj.transform.SetParent(parent, false);
            RectTransform rect = obj.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            Text text = obj.AddComponent<Text>();
            text.text = content;
            text.font = _font ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = fontSize;
            text.fontStyle = style;
            text.alignment = anchor;
            text.color = color;
            return text;
        }

        /// <summary>
        /// Overwrites the user's file with one local timestamp, keeping whole seconds and dropping
        /// fractions. Errors are logged and swallowed, so the spin stays blocked in memory for this
        /// session either way.
        /// </summary>
        private static void SaveData()
        {
            try
            {
                if (string.IsNullOrEmpty(_currentUser))
                    return;
                
                string userDir = AccountPaths.UserDir(_currentUser);
                string filePath = AccountPaths.GameFile(userDir, "wheel_data.txt");
                string data = $"{_lastSpinTime:yyyy-MM-dd HH:mm:ss}";
                System.IO.File.WriteAllText(filePath, data);
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.GAMES, "[DopeBank] Failed to save Wheel data: " + ex.Message);
            }
        }

        /// <summary>
        /// Resets the time to MinValue before reading. A missing file, or text that
        /// DateTime.TryParse rejects (it sets its out value to MinValue on failure), leaves the
        /// user free to spin. A previous user's time does not carry over.
        /// </summary>
        private static void LoadData()
        {
            try
            {
                if (string.IsNullOrEmpty(_currentUser))
                    return;
                
                string userDir = AccountPaths.UserDir(_currentUser);
                string filePath = AccountPaths.GameFile(userDir, "wheel_data.txt");
                _lastSpinTime = DateTime.MinValue;
                if (System.IO.File.Exists(filePath))
                {
                    string content = System.IO.File.ReadAllText(filePath).Trim();
                    DateTime.TryParse(content, out _lastSpinTime);
                }
            }
            catch (Exception ex)
            {
                // A load failure is logged as minor. A file that can't be read counts as no spin, as a
                // corrupt one does.
                DabLogger.Minor(DabLogger.LogModule.GAMES, "[DopeBank] Failed to load Wheel data: " + ex.Message);
            }
        }
    }
}
