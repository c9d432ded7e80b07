/*
 * Draws a bank-balance panel on the game's screen-space HUD canvas and keeps it in step with the
 * payment account. Update is the per-frame entry point. When the HUD setting or bank payments are
 * off, it hides the panel and drops floaters. Otherwise it builds the panel lazily (old-object
 * cleanup, canvas search, background, logo, text), reads the balance once at least 0.5 s of frame
 * time has built up, and animates the floating delta labels every frame. All state sits in static
 * fields shared by these methods, so Destroy resets them before any rebuild. Settings are saved
 * per username as a five-key JSON file that is read back by string and regex matching.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Globalization;
using System.Text.Json;
using System.Reflection;
using System.Linq;
using UnityEngine.UI;
using DradeNor;

namespace DradeNor
{
    public static class BankBalanceHUD
    {
        /// <summary>
        /// Root panel object. Null means not built yet or destroyed, and Update rebuilds whenever
        /// it finds it null.
        /// </summary>
        private static GameObject _bankBalanceContainer;
        private static Image _logoImage;
        /// <summary>
        /// Stays null until CreateBalanceTextSection runs; UpdateBalance skips all work while it is
        /// null.
        /// </summary>
        private static Text _balanceText;
        /// <summary>
        /// Replaced as a whole object by LoadSettings, so a reference taken earlier from
        /// GetSettings stops driving the HUD after a load.
        /// </summary>
        private static HUDSettings _settings = new HUDSettings();
        /// <summary>
        /// Sums Time.deltaTime between balance reads; ForceRefresh sets it to UPDATE_INTERVAL to
        /// trigger a read on the next Update.
        /// </summary>
        private static float _updateTimer = 0f;
        private const float UPDATE_INTERVAL = 0.5f;
        /// <summary>
        /// Set only by Initialize. UpdateBalance does nothing while it is null, and SaveSettings
        /// gets the current username through it.
        /// </summary>
        private static BankController _controller;
        /// <summary>
        /// Alpha 1 while an account is present and 0.7 while none is found.
        /// </summary>
        private static CanvasGroup _canvasGroup;

        // ===== Live-spending floating indicators: "+/-$X" pops up and floats
        // up above the balance whenever the balance moves. Driven by polling
        // (we diff the balance each refresh). =====
        private class FloatingIndicator
        {
            /// <summary>
            /// Label object parented under the panel, so destroying the panel destroys it too;
            /// UpdateFloaters then sees it as Unity-null.
            /// </summary>
            public GameObject go;
            public Text text;
            /// <summary>
            /// Seconds since spawn; the label is removed once this reaches lifetime.
            /// </summary>
            public float age;
            public float lifetime;
        }
        /// <summary>
        /// Kept oldest-first because new entries are appended, which lets SpawnFloatingIndicator
        /// evict index 0 as the oldest.
        /// </summary>
        private static readonly System.Collections.Generic.List<FloatingIndicator> _floaters
            = new System.Collections.Generic.List<FloatingIndicator>();
        /// <summary>
        /// -1 is only a placeholder; _balanceTracked must be true before any delta is taken, so
        /// this value is never subtracted.
        /// </summary>
        private static float _lastKnownBalance = -1f;
        private static bool _balanceTracked = false;
        /// <summary>
        /// At most this many labels exist at once; a sixth spawn first removes the oldest.
        /// </summary>
        private const int MAX_FLOATERS = 5;

        // Initialization
        public static void Initialize(BankController controller)
        {
            // Must run before the balance can show, because UpdateBalance returns early while
            // _controller is null.
            _controller = controller;
            DabLogger.Info(DabLogger.LogModule.HUD, "HUD Balance Display initialized");
        }

        // Update method
        public static void Update()
        {
            // Disable HUD if payments are disabled
            if (!_settings.enabled || !ShopPaymentIntegration.EnableBankPayments)
            {
                // Smooth cleanup of floating indicators when disabled
                if (_floaters.Count > 0)
                {
                    // Labels are destroyed outright rather than hidden, so re-enabling starts with
                    // none.
                    foreach (var f in _floaters)
                    {
                        if (f.go != null) UnityEngine.Object.Destroy(f.go);
                    }
                    _floaters.Clear();
                }
                if (_bankBalanceContainer != null)
                {
                    // The panel is deactivated but kept, so re-enabling reuses it without another
                    // canvas search.
                    _bankBalanceContainer.SetActive(false);
                }
                return;
            }

            // Create HUD if it doesn't exist
            if (_bankBalanceContainer == null)
            {
                // Deletes scene objects whose names match the panel's naming. The new container's
                // name also contains "BankBalance", so a later rebuild removes it as well.
                CleanupExistingDisplays();
                // If no canvas is found, the container stays null and this path, including both
                // full-scene searches, runs again on the next frame.
                CreateHUDIntegration();
            }

            // Ensure container is active
            if (_bankBalanceContainer != null && !_bankBalanceContainer.activeSelf)
            {
                _bankBalanceContainer.SetActive(true);
            }

            // Example: at 60 fps each frame adds about 0.0167, so roughly 30 frames reach 0.5 and
            // trigger a read.
            _updateTimer += UnityEngine.Time.deltaTime;

            if (_updateTimer >= UPDATE_INTERVAL)
            {
                // Resetting to zero throws away any overshoot past 0.5 instead of carrying it into
                // the next interval.
                _updateTimer = 0f;
                UpdateBalance();
            }

            // Animate floating spend/earn indicators on every frame so they rise smoothly.
            UpdateFloaters();
        }

        // Cleanup existing displays to avoid duplicates
        private static void CleanupExistingDisplays()
        {
            try
            {
                // Find and destroy any existing bank displays
                var existingDisplays = UnityEngine.Object.FindObjectsOfType<GameObject>()
                    .Where(go => go.name.Contains("BankBalanceContainer") ||
                                go.name.Contains("DopeBank_BalanceDisplay") ||
                                go.name.Contains("BankBalance") ||
                                go.name.Contains("Polished"))
                    .ToArray();

                foreach (var display in existingDisplays)
                {
                    // DestroyImmediate removes the objects at once instead of at the end of the
                    // frame, before CreateHUDIntegration adds the new panel in the same Update.
                    UnityEngine.Object.DestroyImmediate(display);
                }

                if (existingDisplays.Length > 0)
                {
                    DabLogger.Info(DabLogger.LogModule.HUD, $"Cleaned up {existingDisplays.Length} existing displays");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so panel creation goes ahead even when cleanup fails.
                DabLogger.Critical(DabLogger.LogModule.HUD, $"Error cleaning up displays: {ex.Message}");
            }
        }

        // Positioned directly above game cash display
        private static void CreateHUDIntegration()
        {
            try
            {
                DabLogger.Info(DabLogger.LogModule.HUD, "===== CREATING POLISHED BANK HUD =====");

                // Find game's canvas
                Canvas gameCanvas = FindGameCanvasDirect();
                // Returning here leaves _bankBalanceContainer null, which makes Update try again
                // next frame.
                if (gameCanvas == null)
                {
                    DabLogger.Critical(DabLogger.LogModule.HUD, "Could not find game canvas");
                    return;
                }

                DabLogger.Info(DabLogger.LogModule.HUD, $"Found game canvas: {gameCanvas.name}");

                // Create container
                string uniqueId = DateTime.Now.Ticks.ToString().Substring(10);
                // The tick-count suffix keeps names distinct between builds; the "BankBalance"
                // prefix is what CleanupExistingDisplays matches.
                _bankBalanceContainer = new GameObject($"BankBalance_Above_{uniqueId}");
                // worldPositionStays false keeps local values, so the anchors and position set
                // below are taken relative to the canvas.
                _bankBalanceContainer.transform.SetParent(gameCanvas.transform, false);

                // Find a good position above the cash display
                FindOptimalPositionAboveCashCard(gameCanvas);

                // Setup RectTransform
                RectTransform rectTransform = _bankBalanceContainer.AddComponent<RectTransform>();
                // Anchor and pivot both sit at the bottom-right corner, so settings x/y offset the
                // panel's bottom-right from the canvas's bottom-right. For example, x=-100, y=60
                // places it 100 px left and 60 px up.
                rectTransform.anchorMin = new Vector2(1f, 0f);
                rectTransform.anchorMax = new Vector2(1f, 0f);
                rectTransform.pivot = new Vector2(1f, 0f);
                // The panel's position and size come only from _settings.
                rectTransform.anchoredPosition = new Vector2(_settings.x, _settings.y);
                rectTransform.sizeDelta = new Vector2(_settings.width, _settings.height);

                // Create native-style background
                CreateNativeBackground();

                // Create bank logo
                CreateBankLogoSection();

                // Create polished balance display
                CreateBalanceTextSection();

                // Add CanvasGroup
                _canvasGroup = _bankBalanceContainer.AddComponent<CanvasGroup>();
                // Added after the child sections, so the group's alpha fades the logo, text and
                // any later floating labels together.
                _canvasGroup.alpha = 1f;

                DabLogger.Info(DabLogger.LogModule.HUD, "Polished bank HUD created successfully!");
                DabLogger.Info(DabLogger.LogModule.HUD, $"Position: {rectTransform.anchoredPosition}");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.HUD, $"Failed to create HUD: {ex.Message}");
                DabLogger.Critical(DabLogger.LogModule.HUD, $"Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Adds the graphic to the container itself. Shadow and Outline are mesh effects that act
        /// on a Graphic on the same object, which is why the Image is added first.
        /// </summary>
        private static void CreateNativeBackground()
        {
            try
            {
                // Main background with native game styling
                Image bgImage = _bankBalanceContainer.AddComponent<Image>();

                // Dark background that blends with game
                bgImage.color = new Color(0.02f, 0.02f, 0.02f, 0.65f);

                // Enhanced shadow for professional appearance
                Shadow shadow = _bankBalanceContainer.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.6f);
                // Positive x and negative y put the shadow 2 px to the right and 2 px below.
                shadow.effectDistance = new Vector2(2f, -2f);

                // Native-style subtle outline
                Outline outline = _bankBalanceContainer.AddComponent<Outline>();
                outline.effectColor = new Color(0.3f, 0.3f, 0.3f, 0.4f);
                outline.effectDistance = new Vector2(1f, -1f);

                DabLogger.Info(DabLogger.LogModule.HUD, "Created native-style background");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.HUD, $"Error creating background: {ex.Message}");
            }
        }

        // ===== BANK LOGO SECTION =====
        private static void CreateBankLogoSection()
        {
            // Anchors give the logo the left 28% of the panel at full height. Offsets inset it 3
            // px at left, top and bottom and 1 px at right; for a 200 px wide panel that leaves 52
            // px.
            try
            {
                GameObject logoContainer = new GameObject("LogoContainer");
                logoContainer.transform.SetParent(_bankBalanceContainer.transform, false);

                RectTransform logoRect = logoContainer.AddComponent<RectTransform>();
                logoRect.anchorMin = new Vector2(0f, 0f);
                logoRect.anchorMax = new Vector2(0.28f, 1f);
                logoRect.offsetMin = new Vector2(3f, 3f);
                logoRect.offsetMax = new Vector2(-1f, -3f);

                // The Image must exist before LoadBankLogo, which writes its sprite field.
                _logoImage = logoContainer.AddComponent<Image>();

                // Try to load the bank logo
                if (LoadBankLogo())
                {
                    DabLogger.Info(DabLogger.LogModule.HUD, "Bank logo loaded successfully");
                }
                else
                {
                    // Fallback to colored background
                    _logoImage.color = new Color(0.5f, 0.2f, 0.9f, 0.9f);
                    // The fallback logo is a plain tinted rectangle with no sprite.
                    DabLogger.Info(DabLogger.LogModule.HUD, "Using fallback logo");
                }

                // Keeps the sprite's width-to-height ratio inside the stretched logo rectangle
                // instead of distorting it.
                _logoImage.preserveAspect = true;
                _logoImage.type = Image.Type.Simple;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.HUD, $"Error creating logo section: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the whole embedded PNG, decodes it into a texture, and wraps all of it in a
        /// centre-pivot sprite. It returns true only when the sprite was assigned; a missing
        /// resource, failed decode or exception all return false, and the caller then uses the
        /// fallback colour.
        /// </summary>
        private static bool LoadBankLogo()
        {
            try
            {
                // Get the assembly where our embedded resources are stored
                Assembly assembly = Assembly.GetExecutingAssembly();
                // A manifest resource name is the default namespace followed by the file name, so
                // renaming either breaks the lookup.
                string resourceName = "DradeNor.bank_logo.png";

                DabLogger.Info(DabLogger.LogModule.HUD, $"Loading bank logo resource: {resourceName}");

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        byte[] fileData = new byte[stream.Length];
                        stream.Read(fileData, 0, fileData.Length);

                        // Create texture from loaded data
                        Texture2D logoTexture = new Texture2D(2, 2);
                        // LoadImage resizes the 2x2 placeholder texture to the image's real size,
                        // and the sprite rectangle below reads those new dimensions.
                        if (ImageConversion.LoadImage(logoTexture, fileData))
                        {
                            // Create sprite from the texture
                            Sprite logoSprite = Sprite.Create(
                                logoTexture,
                                new Rect(0, 0, logoTexture.width, logoTexture.height),
                                Vector2.one * 0.5f // Center pivot
                            );

                            _logoImage.sprite = logoSprite;
                            return true;
                        }
                    }
                    else
                    {
                        DabLogger.Minor(DabLogger.LogModule.HUD, $"Could not find embedded resource: {resourceName}");
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.HUD, $"Error loading bank logo: {ex.Message}");
            }

            // Reached when decoding fails, when the resource is missing, or after an exception.
            return false;
        }

        /// <summary>
        /// Fills the right 72% of the panel, next to the logo's 28%. It is inset 2 px on the left,
        /// 4 px on the right, and 4 px top and bottom.
        /// </summary>
        private static void CreateBalanceTextSection()
        {
            try
            {
                // Create container for balance text
                GameObject textContainer = new GameObject("BalanceTextContainer");
                textContainer.transform.SetParent(_bankBalanceContainer.transform, false);

                RectTransform textRect = textContainer.AddComponent<RectTransform>();
                textRect.anchorMin = new Vector2(0.28f, 0f);
                textRect.anchorMax = new Vector2(1f, 1f);
                textRect.offsetMin = new Vector2(2f, 4f);
                textRect.offsetMax = new Vector2(-4f, -4f);

                // Balance text with perfect game styling
                _balanceText = textContainer.AddComponent<Text>();
                // Placeholder text until the first UpdateBalance read, up to 0.5 s later.
                _balanceText.text = "$0";

                // Copy exact styling from game's main balance
                _balanceText.fontSize = 15;
                // CopyGameFont runs after these settings, so a font size it copies replaces the 15
                // set here.
                _balanceText.fontStyle = FontStyle.Bold;
                _balanceText.alignment = TextAnchor.MiddleLeft;
                _balanceText.color = new Color(0.95f, 0.95f, 0.95f, 1f);

                // Try to copy the exact font from the game's cash display
                CopyGameFont();

                // Native game shadow and outline
                Outline textOutline = textContainer.AddComponent<Outline>();
                // Black outline one pixel right and down makes the text readable on any
                // background.
                textOutline.effectColor = Color.black;
                textOutline.effectDistance = new Vector2(1f, -1f);

                // Enhanced shadow for polish
                Shadow textShadow = textContainer.AddComponent<Shadow>();
                // With zero offset the tinted shadow draws directly behind the glyphs instead of
                // displaced.
                textShadow.effectColor = new Color(0.5f, 0.2f, 0.9f, 0.3f); // Subtle purple glow
                textShadow.effectDistance = new Vector2(0f, 0f);

                DabLogger.Info(DabLogger.LogModule.HUD, "Created balance text section");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.HUD, $"Error creating text section: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes the first scene Text whose string contains "$" and whose size is 10 to 16, then
        /// copies its font and size. If nothing matches or the match has no font, the built-in
        /// Arial font is used, and the same fallback applies on an exception.
        /// </summary>
        private static void CopyGameFont()
        {
            try
            {
                var gameCashText = UnityEngine.Object.FindObjectsOfType<Text>()
                    .FirstOrDefault(t => t.text.Contains("$") &&
                                        t.fontSize >= 10 &&
                                        t.fontSize <= 16);

                // The null-conditional covers both no match and a match whose font is unset.
                if (gameCashText?.font != null)
                {
                    _balanceText.font = gameCashText.font;
                    _balanceText.fontSize = gameCashText.fontSize;
                    DabLogger.Info(DabLogger.LogModule.HUD, $"Using game font: {gameCashText.font.name}");
                }
                else
                {
                    // The size stays 15 on this path, because only a successful match copies a
                    // size.
                    _balanceText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                    DabLogger.Info(DabLogger.LogModule.HUD, "Using fallback font");
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.HUD, $"Error setting font: {ex.Message}");
                _balanceText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
        }

        // Find optimal position directly above cash display
        private static Vector2 FindOptimalPositionAboveCashCard(Canvas gameCanvas)
        {
            // Scans every Text under the canvas, inactive ones included. It records the parent
            // RectTransform position of a cash text and of a card text, and later matches
            // overwrite earlier ones, so the last one in hierarchy order wins.
            try
            {
                DabLogger.Info(DabLogger.LogModule.HUD, "Searching for cash/card display positions...");

                Vector2 cashPosition = Vector2.zero;
                Vector2 cardPosition = Vector2.zero;
                bool foundCash = false;
                bool foundCard = false;

                // Look for cash and card displays in the game's canvas
                Text[] allTexts = gameCanvas.GetComponentsInChildren<Text>(true);

                foreach (Text text in allTexts)
                {
                    // Needs a parent, since the position is read from the parent's RectTransform
                    // rather than the text's own.
                    if (text.text != null && text.transform.parent != null)
                    {
                        RectTransform parentRect = text.transform.parent.GetComponent<RectTransform>();

                        if (parentRect != null)
                        {
                            // Detect cash display ($1,004.00)
                            if (text.text.Contains("$") && (text.text.Contains("1,004") || text.text.Contains("1,002")))
                            {
                                // Cash text is any string with "$" plus the literal substring
                                // "1,004" or "1,002".
                                cashPosition = parentRect.anchoredPosition;
                                foundCash = true;
                                DabLogger.Info(DabLogger.LogModule.HUD, $"Found cash display at: {cashPosition} with text: '{text.text}'");
                            }
                            // Detect card display ($0 - usually cyan/blue colored)
                            else if (text.text == "$0" && text.color.b > text.color.r) // Cyan-ish color
                            {
                                // Card text must be exactly "$0" with a blue channel greater than
                                // red; a "$0" that fails the colour test matches neither case.
                                cardPosition = parentRect.anchoredPosition;
                                foundCard = true;
                                DabLogger.Info(DabLogger.LogModule.HUD, $"Found card display at: {cardPosition} with text: '{text.text}'");
                            }
                        }
                    }
                }

                // Position logic: directly above cash, or between cash and card
                if (foundCash && foundCard)
                {
                    // If both found, position in the middle horizontally, above the higher one
                    float centerX = (cashPosition.x + cardPosition.x) / 2f;
                    // Example: cash at (-120,40) and card at (-40,70) give centerX -80 and topY
                    // 70+45=115, so the result is (-80,115).
                    float topY = Mathf.Max(cashPosition.y, cardPosition.y) + 45; // 45px above the higher one

                    Vector2 optimalPos = new Vector2(centerX, topY);
                    DabLogger.Info(DabLogger.LogModule.HUD, $"Calculated optimal position: {optimalPos}");
                    return optimalPos;
                }
                else if (foundCash)
                {
                    // Just position above cash display
                    Vector2 abovePos = new Vector2(cashPosition.x - 45, cashPosition.y + 45);
                    // Example: cash at (-120,40) gives (-165,85), shifted 45 px left and 45 px up.
                    DabLogger.Info(DabLogger.LogModule.HUD, $"Positioned above cash: {abovePos}");
                    return abovePos;
                }
                else
                {
                    // Fallback position
                    DabLogger.Info(DabLogger.LogModule.HUD, "Using fallback position");
                    // Also used when only the card text was found, because that case alone is not
                    // handled.
                    return new Vector2(-100, 60);
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.HUD, $"Error finding optimal position: {ex.Message}");
                // Same fixed value as the no-match case, so callers always get a position.
                return new Vector2(-100, 60);
            }
        }

        // Finds the game's screen-space HUD canvas that shows the cash display
        private static Canvas FindGameCanvasDirect()
        {
            // Returns the first active overlay canvas that is not filtered out by name and holds a
            // Text with "$" and either the literal "1,004", "1,002" or exactly "$0".
            // FindObjectsOfType gives no set order, so when several canvases qualify, which one is
            // returned is not controlled.
            try
            {
                // Get all canvases directly using FindObjectsOfType
                Canvas[] allCanvases = UnityEngine.Object.FindObjectsOfType<Canvas>();

                DabLogger.Info(DabLogger.LogModule.HUD, $"Searching {allCanvases.Length} canvases for game HUD");

                // Look for canvases with cash UI text that ISN'T our mod
                foreach (Canvas canvas in allCanvases)
                {
                    // Unity's overloaded == treats destroyed objects as null, so this also skips
                    // canvases destroyed during the scan.
                    if (canvas == null || canvas.gameObject == null)
                        continue;

                    // Only screen-space overlay canvases
                    if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                        continue;

                    // Skip if not active in hierarchy
                    if (!canvas.gameObject.activeInHierarchy)
                        continue;

                    // Lower-casing makes the "dope", "bank" and "mod" filters below
                    // case-insensitive.
                    string canvasName = canvas.gameObject.name.ToLower();

                    // Skip our own mod's canvases
                    if (canvasName.Contains("dope") || canvasName.Contains("bank") || canvasName.Contains("mod"))
                        continue;

                    // Check if this canvas has cash-related UI text
                    Text[] texts = canvas.GetComponentsInChildren<Text>(true);

                    // Inactive children are searched too, since GetComponentsInChildren was called
                    // with true.
                    foreach (Text text in texts)
                    {
                        if (text == null)
                            continue;

                        if (text.text != null && text.text.Contains("$"))
                        {
                            // Check for typical cash amounts or default $0
                            if (text.text.Contains("1,004") || text.text.Contains("1,002") || text.text == "$0")
                            {
                                // Returns on the first matching text and does not look at the rest
                                // of the canvases.
                                DabLogger.Info(DabLogger.LogModule.HUD, $"Found game HUD canvas: {canvas.name} with UI text: {text.text}");
                                return canvas;
                            }
                        }
                    }
                }

                // A null result makes CreateHUDIntegration log and leave the panel unbuilt.
                DabLogger.Minor(DabLogger.LogModule.HUD, "No canvas with cash UI found");
                return null;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.HUD, $"Error finding canvas: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Runs at the 0.5 s cadence from Update. It shows the payment account's balance, tracks
        /// changes to it, and falls back to "N/A" without an account or "---" on an exception.
        /// </summary>
        private static void UpdateBalance()
        {
            // Both must be present: the text is built by CreateHUDIntegration and the controller
            // is set by Initialize.
            if (_balanceText == null || _controller == null) return;

            try
            {
                // Null leads to the dimmed "N/A" branch, where the tracked balance is left
                // unchanged.
                BankSubAccount cachedAccount = ShopPaymentIntegration.GetPaymentAccount();
                if (cachedAccount != null)
                {
                    float currentBalance = cachedAccount.Balance;

                    // Use game's formatting exactly
                    string formattedBalance = FormatLikeGame(currentBalance);
                    // Overwritten on every read, so the "$0" placeholder lasts only until the
                    // first refresh.
                    _balanceText.text = formattedBalance;

                    // Color styling to match game
                    _balanceText.color = new Color(0.95f, 0.95f, 0.95f, 1f);

                    // Full opacity for connected state
                    if (_canvasGroup != null)
                    {
                        // Restores full opacity after a previous "N/A" state had dimmed the panel
                        // to 0.7.
                        _canvasGroup.alpha = 1f;
                    }

                    // Balance moved since the last refresh -> pop a floating delta.
                    // Skips the first read so opening the bank doesn't show a phantom delta,
                    // and ignores sub-dollar fluctuations.
                    if (_balanceTracked && Math.Abs(currentBalance - _lastKnownBalance) >= 1f)
                    {
                        // Example: 250 followed by 180 passes -70 and shows a red "-$70". A change
                        // of 0.5 is skipped, but the stored balance still moves, so two 0.6 steps
                        // never produce a label.
                        SpawnFloatingIndicator(currentBalance - _lastKnownBalance);
                    }
                    _lastKnownBalance = currentBalance;
                    // Set after the first successful read, so the first read after a build or
                    // Destroy only records the balance.
                    _balanceTracked = true;
                }
                else
                {
                    // No bank account state
                    _balanceText.text = "N/A";
                    // Because the tracked balance is kept during "N/A", the next read with an
                    // account is compared against the last value seen before it went missing.
                    _balanceText.color = new Color(0.8f, 0.6f, 0.6f, 1f);

                    if (_canvasGroup != null)
                    {
                        _canvasGroup.alpha = 0.7f;
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.HUD, $"Error updating balance: {ex.Message}");
                // The floating-label tracking is left untouched when a read throws.
                _balanceText.text = "---";
                _balanceText.color = new Color(0.7f, 0.7f, 0.7f, 1f);
            }
        }

        // ===== Floating spend/earn indicators (pop in, float up, fade out) =====
        private static void SpawnFloatingIndicator(float amount)
        {
            // Adds one coloured "+/-" label just above the panel and registers it for animation by
            // UpdateFloaters.
            try
            {
                // Without a panel there is nothing to parent to, so the change is dropped.
                if (_bankBalanceContainer == null) return;

                // Cap how many can be on screen at once.
                if (_floaters.Count >= MAX_FLOATERS)
                {
                    var oldest = _floaters[0];
                    if (oldest.go != null) UnityEngine.Object.Destroy(oldest.go);
                    // Destroy happens at frame end, but the entry leaves the list at once, so the
                    // count drops back below the cap right away.
                    _floaters.RemoveAt(0);
                }

                // Zero would count as a gain, though UpdateBalance only passes changes of
                // magnitude 1 or more.
                bool isGain = amount >= 0f;
                // The absolute value is formatted so the sign here is the only one; -1500 becomes
                // "-$1.5K".
                string label = (isGain ? "+" : "-") + FormatLikeGame(Math.Abs(amount));

                GameObject go = new GameObject("FloatingIndicator");
                // Parenting to the panel means the label hides with it and is destroyed along with
                // it.
                go.transform.SetParent(_bankBalanceContainer.transform, false);

                RectTransform rect = go.AddComponent<RectTransform>();
                // Anchored just above the balance text.
                rect.anchorMin = new Vector2(0.5f, 1f);
                // Anchored to the panel's top centre with a bottom pivot, so the label's bottom
                // edge starts 4 px above the panel's top.
                rect.anchorMax = new Vector2(0.5f, 1f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchoredPosition = new Vector2(0f, 4f);
                rect.sizeDelta = new Vector2(180f, 22f);

                Text text = go.AddComponent<Text>();
                text.text = label;
                // Reuses whatever font CopyGameFont chose, or Arial when the balance text is gone.
                text.font = _balanceText != null ? _balanceText.font : Resources.GetBuiltinResource<Font>("Arial.ttf");
                text.fontSize = 13;
                text.fontStyle = FontStyle.Bold;
                text.alignment = TextAnchor.MiddleCenter;
                text.color = isGain ? new Color(0.13f, 0.83f, 0.39f, 1f) : new Color(1f, 0.33f, 0.33f, 1f);

                Outline outline = go.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.8f);
                outline.effectDistance = new Vector2(1f, -1f);

                // Lifetime of 1.8 s drives both the rise distance and the fade timing in
                // UpdateFloaters.
                _floaters.Add(new FloatingIndicator
                {
                    go = go,
                    text = text,
                    age = 0f,
                    lifetime = 1.8f
                });
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.HUD, $"Error spawning indicator: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs every frame. It walks the list backwards so that RemoveAt does not shift entries
        /// that have not been visited yet.
        /// </summary>
        private static void UpdateFloaters()
        {
            if (_floaters.Count == 0) return;

            float dt = UnityEngine.Time.deltaTime;
            for (int i = _floaters.Count - 1; i >= 0; i--)
            {
                var f = _floaters[i];
                // A label destroyed elsewhere, for example with its parent panel, compares equal
                // to null and is just dropped from the list.
                if (f.go == null)
                {
                    _floaters.RemoveAt(i);
                    continue;
                }

                f.age += dt;
                if (f.age >= f.lifetime)
                {
                    // An expired label is destroyed and removed in the same pass, so it never
                    // moves again.
                    UnityEngine.Object.Destroy(f.go);
                    _floaters.RemoveAt(i);
                    continue;
                }

                // Rise up (~25px/sec) for the whole lifetime.
                RectTransform rect = f.go.GetComponent<RectTransform>();
                if (rect != null)
                {
                    const float rise = 25f;
                    // Over a 1.8 s lifetime this adds 45 px to the starting offset.
                    rect.anchoredPosition += new Vector2(0f, rise * dt);
                }

                // Fade out over the final 40% of life.
                float fadeStart = f.lifetime * 0.6f;
                // With lifetime 1.8, fading starts at age 1.08.
                if (f.age > fadeStart && f.text != null)
                {
                    // Example: at age 1.44, t = 1 - (1.44-1.08)/0.72 = 0.5, so alpha is 0.5;
                    // Clamp01 keeps overshoot within 0 to 1.
                    float t = 1f - (f.age - fadeStart) / (f.lifetime - fadeStart);
                    Color c = f.text.color;
                    c.a = UnityEngine.Mathf.Clamp01(t);
                    f.text.color = c;
                }
            }
        }

        /// <summary>
        /// Abbreviates the balance with "M" at 1,000,000 and up and "K" at 1,000 and up, using one
        /// decimal; below that it shows whole numbers with group separators. Examples: 1234567
        /// gives "$1.2M", 2500 gives "$2.5K", 999.6 gives "$1,000", and 999950 gives "$1000.0K".
        /// Separators follow the current culture.
        /// </summary>
        private static string FormatLikeGame(float balance)
        {
            float absBalance = Math.Abs(balance);
            // Only negatives get a sign; the caller adds its own sign for floating labels.
            string sign = balance < 0 ? "-" : "";

            // Match Schedule 1's exact formatting patterns
            if (absBalance >= 1000000)
            {
                return $"{sign}${absBalance / 1000000f:F1}M";
            }
            else if (absBalance >= 1000)
            {
                return $"{sign}${absBalance / 1000f:F1}K";
            }
            else
            {
                return $"{sign}${absBalance:N0}";
            }
        }

        /// <summary>
        /// Tears the panel down and clears all references. Resetting the tracking keeps the next
        /// build's first read from showing a change, while _settings and _updateTimer are kept.
        /// </summary>
        public static void Destroy()
        {
            foreach (var f in _floaters)
            {
                if (f.go != null) UnityEngine.Object.Destroy(f.go);
            }
            _floaters.Clear();
            if (_bankBalanceContainer != null)
            {
                UnityEngine.Object.Destroy(_bankBalanceContainer);
            }
            _bankBalanceContainer = null;
            _logoImage = null;
            _balanceText = null;
            _canvasGroup = null;
            _balanceTracked = false;
            _lastKnownBalance = -1f;
        }

        // Force update on the next frame
        public static void ForceRefresh()
        {
            // Time.deltaTime is never negative, so the next Update's check passes and the balance
            // is read on that frame.
            _updateTimer = UPDATE_INTERVAL;
        }

        // Settings management
        public static HUDSettings GetSettings()
        {
            // Returns the live instance, so edits take effect once UpdatePosition, UpdateSize or
            // SaveSettings is called.
            return _settings;
        }

        public static bool IsEnabled => _settings.enabled;

        public static void SetEnabled(bool enabled)
        {
            // Stored even without a panel; Update enforces the same combined condition on every
            // frame.
            _settings.enabled = enabled;
            if (_bankBalanceContainer != null)
            {
                // Only enable if both HUD is enabled AND payments are enabled
                _bankBalanceContainer.SetActive(enabled && ShopPaymentIntegration.EnableBankPayments);
            }
        }

        /// <summary>
        /// Reapplies x/y from settings; it does nothing before the panel is built, and a build
        /// reads _settings anyway.
        /// </summary>
        public static void UpdatePosition()
        {
            if (_bankBalanceContainer != null)
            {
                var rectTransform = _bankBalanceContainer.GetComponent<RectTransform>();
                rectTransform.anchoredPosition = new Vector2(_settings.x, _settings.y);
            }
        }

        /// <summary>
        /// Reapplies width/height from settings; like UpdatePosition, it does nothing before the
        /// panel exists.
        /// </summary>
        public static void UpdateSize()
        {
            if (_bankBalanceContainer != null)
            {
                var rectTransform = _bankBalanceContainer.GetComponent<RectTransform>();
                rectTransform.sizeDelta = new Vector2(_settings.width, _settings.height);
            }
        }

        // Username-scoped persistence: written to a dedicated hud_settings.json in
        // the current user's directory, so each bank account gets its own
        // position / size / enabled state.
        public static void SaveSettings()
        {
            try
            {
                // Without a controller or a username the save returns silently and nothing is
                // written.
                string username = _controller?.GetCurrentUsername();
                if (string.IsNullOrEmpty(username)) return;

                string hudSettingsPath = AccountPaths.HudSettings(AccountPaths.UserDir(username));
                var settings = new
                {
                    enabled = _settings.enabled,
                    x = _settings.x,
                    y = _settings.y,
                    width = _settings.width,
                    height = _settings.height
                };

                // Hand-built JSON
                string json =
                    "{" +
                    $"\"enabled\":{(settings.enabled ? "true" : "false")}," +
                    $"\"x\":{settings.x.ToString(CultureInfo.InvariantCulture)}," +
                    $"\"y\":{settings.y.ToString(CultureInfo.InvariantCulture)}," +
                    $"\"width\":{settings.width.ToString(CultureInfo.InvariantCulture)}," +
                    $"\"height\":{settings.height.ToString(CultureInfo.InvariantCulture)}" +
                    "}";
                // Invariant culture always writes '.' as the decimal point, which matches the
                // invariant parsing in ParseHUDSettingsFromJson; x=-100.5 is written as
                // "x":-100.5.
                System.IO.File.WriteAllText(hudSettingsPath, json);
            }
            catch (Exception ex)
            {
                // Write failures are logged as minor and the in-memory settings are kept.
                DabLogger.Minor(DabLogger.LogModule.HUD, $"Could not save HUD settings: {ex.Message}");
            }
        }

        // Load from the per-user hud_settings.json.
        public static void LoadSettings(string username)
        {
            // Loads the settings for a username, using defaults when the name is empty, the file
            // is missing or an error occurs. Only a successful read is applied to an existing
            // panel.
            try
            {
                if (string.IsNullOrEmpty(username))
                {
                    _settings = new HUDSettings(); // defaults
                    return;
                }

                string hudSettingsPath = AccountPaths.HudSettings(AccountPaths.UserDir(username));
                if (!System.IO.File.Exists(hudSettingsPath))
                {
                    _settings = new HUDSettings(); // defaults — fresh-install state
                    return;
                }

                string jsonContent = System.IO.File.ReadAllText(hudSettingsPath);
                _settings = ParseHUDSettingsFromJson(jsonContent);
                DabLogger.Info(DabLogger.LogModule.HUD, $"HUD settings loaded for {username}: x={_settings.x}, y={_settings.y}, enabled={_settings.enabled}");

                // Applies to the panel if it already exists; otherwise CreateHUDIntegration reads
                // _settings when it builds the panel.
                ApplySettings();
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.HUD, $"Could not load HUD settings: {ex.Message}");
                // Defaults are set here but not applied to an existing panel, which keeps its last
                // position and size.
                _settings = new HUDSettings(); // defaults on parse failure
            }
        }

        /// <summary>
        /// Each key is matched on its own, so a missing or malformed key keeps its HUDSettings
        /// default while the rest still load. "enabled" is recognised only as the exact text
        /// "enabled":true or "enabled":false with no space after the colon.
        /// </summary>
        private static HUDSettings ParseHUDSettingsFromJson(string json)
        {
            HUDSettings settings = new HUDSettings();

            try
            {
                // Simple parsing - look for our keys
                if (json.Contains("\"enabled\":true")) settings.enabled = true;
                else if (json.Contains("\"enabled\":false")) settings.enabled = false;

                // Parse x position
                var xMatch = System.Text.RegularExpressions.Regex.Match(json, @"""x"":\s*(-?\d+\.?\d*)");
                // Matches an optional minus, digits and an optional fraction after optional
                // whitespace; for example "x":  -100.5 yields -100.5. The quotes in the pattern
                // stop a match inside other key names.
                if (xMatch.Success && float.TryParse(xMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float x)) settings.x = x;

                // Parse y position
                var yMatch = System.Text.RegularExpressions.Regex.Match(json, @"""y"":\s*(-?\d+\.?\d*)");
                if (yMatch.Success && float.TryParse(yMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) settings.y = y;

                // Parse width
                var widthMatch = System.Text.RegularExpressions.Regex.Match(json, @"""width"":\s*(-?\d+\.?\d*)");
                if (widthMatch.Success && float.TryParse(widthMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float width)) settings.width = width;

                // Parse height
                var heightMatch = System.Text.RegularExpressions.Regex.Match(json, @"""height"":\s*(-?\d+\.?\d*)");
                if (heightMatch.Success && float.TryParse(heightMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float height)) settings.height = height;
            }
            catch
            {
                // Return defaults on parse error
            }

            // Only the fields that parsed successfully differ from the defaults.
            return settings;
        }

        /// <summary>
        /// Pushes the current settings onto an existing panel and shows it only when both the HUD
        /// and bank payments are enabled; it does nothing before the panel is built.
        /// </summary>
        private static void ApplySettings()
        {
            if (_bankBalanceContainer != null)
            {
                var rectTransform = _bankBalanceContainer.GetComponent<RectTransform>();
                rectTransform.anchoredPosition = new Vector2(_settings.x, _settings.y);
                rectTransform.sizeDelta = new Vector2(_settings.width, _settings.height);

                // Only enable if both HUD is enabled AND payments are enabled
                _bankBalanceContainer.SetActive(_settings.enabled && ShopPaymentIntegration.EnableBankPayments);
            }
        }
    }
}
