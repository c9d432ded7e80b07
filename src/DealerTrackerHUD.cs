/*
 * Shows an on-screen panel listing each recruited player dealer with their cash, count of filled
 * inventory slots, total units and assigned customers. Initialize loads the panel position from a
 * MelonPreferences file and hooks DrawPanel into OnGUI. Tick, called with a BankController,
 * handles the F5 and F4 keys, starts the tracking coroutine once and reloads per-user settings
 * every ten seconds. The coroutine rebuilds the dealer list every 30 seconds. DrawPanel draws
 * nothing until tracking runs and user settings are loaded, and the scene hooks reset these flags
 * and the style caches so everything is rebuilt in the new scene.
 */
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Connection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;

namespace DradeNor
{
    public static class DealerTrackerHUD
    {
        /// <summary>
        /// Tick does nothing until Initialize has completed without an exception.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Guards the one-time coroutine start in Tick, keeps the coroutine loop running, and gates
        /// DrawPanel.
        /// </summary>
        private static bool _isTracking = false;
        private static bool _panelVisible = true;
        private static bool _isDraggable = false;
        private static bool _isDragging = false;
        /// <summary>
        /// Top-left corner of the panel in GUI pixels; every write is followed by ClampToScreen.
        /// </summary>
        private static Vector2 _panelPosition = new Vector2(100, 100);
        /// <summary>
        /// One cooldown timestamp shared by F4, F5 and F10, so pressing any of them blocks the
        /// others for half a second.
        /// </summary>
        private static float _lastKeyTime = 0f;
        private static string _flashMessage = "";
        private static float _flashEndTime = 0f;
        
        private class DealerInfo
        {
            public string Name = "";
            public decimal Cash = 0m;
            public int Products = 0;
            public int TotalInventory = 0;
            public int CustomerCount = 0;
        }
        /// <summary>
        /// Replaced with a whole new list on each refresh rather than edited in place, so DrawPanel
        /// always iterates a finished snapshot.
        /// </summary>
        private static List<DealerInfo> _dealerInfos = new List<DealerInfo>();
        
        /// <summary>
        /// Built lazily by InitStyles inside the GUI callback, and rebuilt after a scene change
        /// when _stylesReady is reset.
        /// </summary>
        private static GUIStyle _panelStyle;
        private static GUIStyle _headerStyle;
        private static GUIStyle _contentStyle;
        private static GUIStyle _flashStyle;
        private static GUIStyle _separatorStyle;
        private static GUIStyle _dealerNameStyle;
        private static bool _stylesReady = false;
        
        /// <summary>
        /// Hex colours spliced into rich-text color tags; ApplyTheme overwrites all three when the
        /// theme changes.
        /// </summary>
        private static string _cashColorHex = "00ff00";
        private static string _dealerNameColorHex = "ffcc00";
        private static string _labelColorHex = "cccccc";
        
        private static DealerTrackerSettings _cachedSettings = null;
        private static bool _settingsLoadedFromUser = false;
        private static float _settingsCacheTime = 0f;
        private const float SETTINGS_CACHE_SECONDS = 10f;
        
        /// <summary>
        /// The null and -1 values are sentinels that never match real settings, which forces
        /// ApplyTheme to rebuild on the next draw.
        /// </summary>
        private static string _lastAppliedTheme = null;
        private static float _lastAppliedOpacity = -1f;
        private static int _lastAppliedFontSize = -1;
        private static Vector2 _dragOffset;
        
        /// <summary>
        /// Screen height divided by 1080, so 1.0 at 1080p and about 1.333 at 1440p; every layout
        /// size and font size is multiplied by it.
        /// </summary>
        private static float _uiScale = 1f;
        private static float _lastAppliedScale = -1f;
        private const float UPDATE_INTERVAL = 30f;
        private static string _configPath = "UserData/DealerTracker.cfg";
        private static MelonLoader.MelonPreferences_Category _prefCategory;
        private static MelonLoader.MelonPreferences_Entry<float> _prefX;
        private static MelonLoader.MelonPreferences_Entry<float> _prefY;
        private const float KEY_COOLDOWN = 0.5f;
        private const float FLASH_DURATION = 3f;

        public static void Initialize()
        {
            try
            {
                // Both entries default to 100, which matches the initial _panelPosition.
                _prefCategory = MelonPreferences.CreateCategory("DealerTracker_Settings");
                _prefCategory.SetFilePath(_configPath);
                _prefX = _prefCategory.CreateEntry<float>("Panel_X", 100f);
                _prefY = _prefCategory.CreateEntry<float>("Panel_Y", 100f);
                
                // If the config file exists its values are read; otherwise the defaults are
                // written so the file exists on later runs.
                if (System.IO.File.Exists(_configPath)) _prefCategory.LoadFromFile(false);
                else _prefCategory.SaveToFile(false);
                
                _panelPosition = new Vector2(_prefX.Value, _prefY.Value);
                
                // At this point _uiScale is still 1 and the dealer list is empty, so the estimated
                // height is 120; on a 1920x1080 screen x is kept within 0 to 1620 and y within 0
                // to 960.
                ClampToScreen();
                _prefCategory.SaveToFile(false);
                // DrawPanel then runs for every OnGUI event, including layout and repaint passes.
                MelonLoader.MelonEvents.OnGUI.Subscribe(DrawPanel, 100);
                _initialized = true;
                _panelVisible = true;
                _isTracking = false;
                DabLogger.Info(DabLogger.LogModule.DEALER, "Dealer Tracker HUD initialized");
            }
            catch (Exception ex) { DabLogger.Critical(DabLogger.LogModule.DEALER, $"Initialize failed: {ex}"); }
        }

        /// <summary>
        /// Input.GetKeyDown is true only in the frame a key goes down, so this has to run every
        /// frame for F5 and F4 to register.
        /// </summary>
        public static void Tick(BankController controller)
        {
            if (!_initialized) return;
            float now = Time.time;
            
            if (Input.GetKeyDown(KeyCode.F5) && now - _lastKeyTime > KEY_COOLDOWN)
            {
                _panelVisible = !_panelVisible;
                _lastKeyTime = now;
                ShowFlash(_panelVisible ? "Dope Dealer HUD Visible" : "Dope Dealer HUD Hidden");
            }
            
            // F4 only works while the panel is shown, and it saves both the preference file and
            // the user's stored tracker settings.
            if (_panelVisible && Input.GetKeyDown(KeyCode.F4) && now - _lastKeyTime > KEY_COOLDOWN)
            {
                SavePosition(controller);
                _lastKeyTime = now;
                ShowFlash("Panel position saved!");
            }
            
            if (!_isTracking)
            {
                // The flag is set before the coroutine starts, so later Ticks do not start a
                // second one.
                _isTracking = true;
                MelonCoroutines.Start(TrackDealersRoutine());
            }
            
            // _settingsCacheTime starts at 0, so the first load happens only once Time.time
            // reaches 10 seconds; until then, or until ForceRefreshSettings runs, DrawPanel stays
            // blank.
            if (now - _settingsCacheTime >= SETTINGS_CACHE_SECONDS)
            {
                _settingsCacheTime = now;
                var settings = LoadSettings(controller);
                var username = controller?.GetCurrentUsername();
                // Settings count as user-loaded only when a username exists. Without one, earlier
                // cached settings are kept, or defaults are filled in, but _settingsLoadedFromUser
                // is not set.
                if (settings != null && !string.IsNullOrEmpty(username))
                {
                    _cachedSettings = settings;
                    _settingsLoadedFromUser = true;
                }
                else if (_cachedSettings == null)
                {
                    _cachedSettings = new DealerTrackerSettings();
                }
            }
        }

        /// <summary>
        /// Updates the preference entries in memory only; they reach the file when
        /// SavePositionPrefs next runs.
        /// </summary>
        public static void SetPanelPosition(float x, float y)
        {
            _panelPosition.x = x;
            _panelPosition.y = y;
            ClampToScreen();
            if (_prefX != null) _prefX.Value = _panelPosition.x;
            if (_prefY != null) _prefY.Value = _panelPosition.y;
        }

        public static Vector2 GetPanelPosition() => _panelPosition;

        /// <summary>
        /// Unlike Tick, this marks settings as loaded even when there is no username and
        /// LoadSettings returns defaults. It restarts the ten-second timer and clears the theme
        /// sentinels so the next draw restyles.
        /// </summary>
        public static void ForceRefreshSettings(BankController controller)
        {
            _cachedSettings = LoadSettings(controller);
            _settingsCacheTime = Time.time;
            _settingsLoadedFromUser = true;
            _lastAppliedTheme = null;
            _lastAppliedOpacity = -1f;
            _lastAppliedFontSize = -1;
        }

        /// <summary>
        /// A null preview is ignored. A preview stays in effect only until Tick's next periodic
        /// reload, which replaces it with stored settings when a username is available.
        /// </summary>
        public static void ApplyPreviewSettings(DealerTrackerSettings preview)
        {
            if (preview == null)
                return;
            _cachedSettings = preview;
            _settingsCacheTime = Time.time;
            _settingsLoadedFromUser = true;
            _lastAppliedTheme = null;
            _lastAppliedOpacity = -1f;
            _lastAppliedFontSize = -1;
        }

        /// <summary>
        /// Keeps the dealer list and settings, but clears _isTracking so the next Tick starts the
        /// coroutine again, and clears _stylesReady so styles are rebuilt for the new scene.
        /// </summary>
        public static void OnSceneInitialized()
        {
            _stylesReady = false;
            _isTracking = false;
            _lastAppliedTheme = null;
            _lastAppliedOpacity = -1f;
            _lastAppliedFontSize = -1;
        }

        /// <summary>
        /// Also drops the cached settings and the user-loaded flag, so the panel stays blank after
        /// the next scene loads until settings are read again.
        /// </summary>
        public static void OnSceneUnloaded()
        {
            _isTracking = false;
            _dealerInfos.Clear();
            _stylesReady = false;
            _cachedSettings = null;
            _settingsLoadedFromUser = false;
            _lastAppliedTheme = null;
            _lastAppliedOpacity = -1f;
            _lastAppliedFontSize = -1;
        }

        private static System.Collections.IEnumerator TrackDealersRoutine()
        {
            DabLogger.Info(DabLogger.LogModule.DEALER, "Tracking coroutine started");
            // The flag is checked only after each 30-second wait, so clearing _isTracking stops
            // the loop up to 30 seconds later.
            while (_isTracking)
            {
                RefreshDealerData();
                yield return new WaitForSeconds(UPDATE_INTERVAL);
            }
            DabLogger.Info(DabLogger.LogModule.DEALER, "Tracking coroutine stopped");
        }

        private static void RefreshDealerData()
        {
            try
            {
                // Results go into a fresh list that is swapped in at the end; if the outer try
                // throws, the previous list stays on screen.
                var newInfos = new List<DealerInfo>();
                var allDealers = Dealer.AllPlayerDealers;
                if (allDealers != null && allDealers.Count > 0)
                {
                    for (int i = 0; i < allDealers.Count; i++)
                    {
                        // Each dealer, and each property read below, has its own try, so one
                        // failing read leaves that field at 0 instead of losing the dealer or the
                        // whole list.
                        try
                        {
                            var dealer = allDealers[i];
                            if (dealer == null || dealer.gameObject == null) continue;
                            if (!dealer.IsRecruited) continue;
                            
                            string name = dealer.gameObject.name ?? "Unknown";
                            var info = new DealerInfo { Name = NormalizeName(name), Cash = 0m, Products = 0, TotalInventory = 0, CustomerCount = 0 };
                            
                            try { info.Cash = (decimal)dealer.Cash; } catch { }
                            
                            try
                            {
                                if (dealer.Inventory != null && dealer.Inventory.ItemSlots != null)
                                {
                                    // Counts non-empty slots, not distinct products. For example,
                                    // slots holding 5, 0 and 3 units give Products 2 and
                                    // TotalInventory 8, and two slots of the same product count
                                    // twice.
                                    int productTypes = 0;
                                    int totalQty = 0;
                                    for (int j = 0; j < dealer.Inventory.ItemSlots.Count; j++)
                                    {
                                        var slot = dealer.Inventory.ItemSlots[j];
                                        if (slot != null && slot.Quantity > 0) { productTypes++; totalQty += slot.Quantity; }
                                    }
                                    info.Products = productTypes;
                                    info.TotalInventory = totalQty;
                                }
                            }
                            catch { }
                            
                            try
                            {
                                if (dealer.AssignedCustomers != null)
                                    info.CustomerCount = dealer.AssignedCustomers.Count;
                            }
                            catch { }
                            
                            newInfos.Add(info);
                        }
                        catch { }
                    }
                }
                _dealerInfos = newInfos;
            }
            catch (Exception ex) { DabLogger.Critical(DabLogger.LogModule.DEALER, "RefreshDealerData: " + ex.Message); }
        }



        private static void DrawPanel()
        {
            try
            {
                // Draws nothing until the coroutine is running and settings have been marked as
                // loaded from a user.
                if (!_isTracking || _dealerInfos == null || !_settingsLoadedFromUser) return;
                InitStyles();
                // F10 is checked before the visibility test, so drag mode can be toggled while the
                // panel is hidden. Because OnGUI can run several times per frame, the shared
                // cooldown stops one key press from toggling twice.
                HandleKeyInputInGUI();
                if (!_panelVisible) return;
                var settings = _cachedSettings;
                if (settings == null) settings = new DealerTrackerSettings();
                if (!settings.Enabled) return;
                
                // Since this comes after the visibility and Enabled checks, flash messages are
                // drawn only while the panel is shown.
                DrawFlashMessage();
                
                _uiScale = Screen.height / 1080f;
                float panelWidth = 300f * _uiScale;
                float HEADER_HEIGHT = 40.0f * _uiScale;
                float dealerSeparatorHeight = 2.0f * _uiScale;
                float dealerLabelLineHeight = 22f * _uiScale;
                float lineHeight = 18f * _uiScale;
                float lineSpacing = 8.0f * _uiScale;
                // SETTINGS_CACHE_SECONDS (10) is used here and in the label offsets and paddings
                // below as a 10-pixel base size, so changing the cache period also moves the
                // layout.
                float BOTTOM_PADDING = SETTINGS_CACHE_SECONDS * _uiScale;
                
                int statsLines = 0;
                if (settings.ShowCash) statsLines++;
                if (settings.ShowProducts) statsLines++;
                if (settings.ShowCustomers) statsLines++;
                // At scale 1 with all three stats shown, this is 22 + 54 + 8 + 2 = 86. With none
                // shown it is 32, which is raised to the 50-pixel minimum.
                float dealerEntryHeight = dealerLabelLineHeight + (statsLines * lineHeight) + lineSpacing + dealerSeparatorHeight;
                if (dealerEntryHeight < 50f * _uiScale) dealerEntryHeight = 50f * _uiScale;
                
                // For example, three dealers at 1080p with all stats shown give 40 + 258 + 10 =
                // 308; with no dealers the height is 40 + 50 + 10 = 100.
                float panelHeight = HEADER_HEIGHT + (_dealerInfos.Count > 0 ? (_dealerInfos.Count * dealerEntryHeight) : (50f * _uiScale)) + BOTTOM_PADDING;
                Rect panelRect = new Rect(_panelPosition.x, _panelPosition.y, panelWidth, panelHeight);
                
                if (_isDraggable)
                {
                    // A mouse-down inside the panel starts dragging and records where on the panel
                    // it was grabbed. Use() consumes the event so other GUI elements do not react
                    // to it.
                    if (Event.current.type == EventType.MouseDown && panelRect.Contains(Event.current.mousePosition)) 
                    { 
                        _isDragging = true; 
                        _dragOffset = Event.current.mousePosition - _panelPosition; 
                        Event.current.Use(); 
                    } 
                    else if (Event.current.type == EventType.MouseUp) { _isDragging = false; }
                    if (_isDragging && Event.current.type == EventType.MouseDrag) 
                    { 
                        // Subtracting the grab offset keeps the same point of the panel under the
                        // cursor. The preference file is rewritten on every drag event.
                        _panelPosition = Event.current.mousePosition - _dragOffset;
                        ClampToScreen(); 
                        SavePositionPrefs(); 
                        Event.current.Use(); 
                    }
                    // Tints the panel box while the cursor is over it in drag mode; the tint is
                    // reset to white after drawing.
                    if (panelRect.Contains(Event.current.mousePosition)) GUI.backgroundColor = new Color(1f, 1f, 1f, 0.2f);
                }
                // Restyling happens before the box is drawn, so a theme change shows in the same
                // frame.
                ApplyTheme(settings);
                GUI.Box(panelRect, "", _panelStyle);
                
                GUI.Label(new Rect(_panelPosition.x + (SETTINGS_CACHE_SECONDS * _uiScale), _panelPosition.y + (SETTINGS_CACHE_SECONDS * _uiScale), panelWidth - (20f * _uiScale), HEADER_HEIGHT), "Dealer Information", _headerStyle);
                GUI.Box(new Rect(_panelPosition.x + (15f * _uiScale), _panelPosition.y + HEADER_HEIGHT - (2f * _uiScale), panelWidth - (30f * _uiScale), dealerSeparatorHeight), "", _separatorStyle);
                
                float contentY = _panelPosition.y + HEADER_HEIGHT + (4f * _uiScale);
                if (_dealerInfos.Count == 0)
                {
        GUI.Label(new Rect(_panelPosition.x + (15f * _uiScale), contentY, panelWidth - 30f * _uiScale, 50f * _uiScale), $"<color=#{_labelColorHex}>No dealers unlocked yet...</color>", _contentStyle);
                }
                else
                {
                    // Each row advances contentY by the same amounts added up in
                    // dealerEntryHeight; only when the 50-pixel minimum applies is the reserved
                    // height larger than the drawn row.
                    for (int i = 0; i < _dealerInfos.Count; i++)
                    {
                        var dealer = _dealerInfos[i];
                        GUI.Label(new Rect(_panelPosition.x + (SETTINGS_CACHE_SECONDS * _uiScale), contentY, panelWidth - (20f * _uiScale), dealerLabelLineHeight), $"<color=#{_dealerNameColorHex}>{dealer.Name}</color>", _dealerNameStyle);
                        contentY += dealerLabelLineHeight;

                        if (settings.ShowCash)
                        {
                            // The decimal is shown with two decimal places, using the current
                            // culture's number format.
                            GUI.Label(new Rect(_panelPosition.x + (SETTINGS_CACHE_SECONDS * _uiScale), contentY, panelWidth - (20f * _uiScale), lineHeight), $"<color=#{_labelColorHex}>Cash:</color> <color=#{_cashColorHex}>${dealer.Cash:F2}</color>", _contentStyle);
                            contentY += lineHeight;
                        }
                        if (settings.ShowProducts)
                        {
                            GUI.Label(new Rect(_panelPosition.x + (SETTINGS_CACHE_SECONDS * _uiScale), contentY, panelWidth - (20f * _uiScale), lineHeight), $"<color=#{_labelColorHex}>Products:</color> {dealer.Products} types ({dealer.TotalInventory} units)", _contentStyle);
                            contentY += lineHeight;
                        }
                        if (settings.ShowCustomers)
                        {
                            GUI.Label(new Rect(_panelPosition.x + (SETTINGS_CACHE_SECONDS * _uiScale), contentY, panelWidth - (20f * _uiScale), lineHeight), $"<color=#{_labelColorHex}>Customers:</color> {dealer.CustomerCount}", _contentStyle);
                            contentY += lineHeight;
                        }
                        contentY += lineSpacing / 2f;
                        // Half the spacing sits on each side of the thin separator, which is left
                        // out after the last dealer.
                        if (i < _dealerInfos.Count - 1)
                            GUI.Box(new Rect(_panelPosition.x + (20f * _uiScale), contentY, panelWidth - (40f * _uiScale), 1f * _uiScale), "", _separatorStyle);
                        contentY += (lineSpacing / 2f) + dealerSeparatorHeight;
                    }
                }
                GUI.backgroundColor = Color.white;
            }
            catch (Exception ex) { DabLogger.Critical(DabLogger.LogModule.DEALER, "DrawPanel: " + ex.Message); }
        }

        /// <summary>
        /// Runs inside the GUI callback, where GUI.skin is available. It uses the _uiScale from the
        /// previous draw, or 1 on the first, and ApplyTheme then rescales fonts and padding.
        /// </summary>
        private static void InitStyles()
        {
            if (_stylesReady) return;
            float ui = _uiScale > 0 ? _uiScale : 1f;
            _panelStyle = new GUIStyle(GUI.skin.box);
            _panelStyle.padding = new RectOffset((int)(15 * ui), (int)(15 * ui), (int)(15 * ui), (int)(15 * ui));
            // The rounded option yields a disc of colour with clear corners, stretched to the
            // panel box.
            _panelStyle.normal.background = MakeBgTexture(20, 20, new Color(0f, 0f, 0f, 0.3f), true);
            _headerStyle = new GUIStyle();
            _headerStyle.fontSize = (int)(20 * ui);
            _headerStyle.normal.textColor = new Color(1f, 0.8f, 0.2f, 1f);
            _headerStyle.fontStyle = FontStyle.Bold;
            _headerStyle.alignment = TextAnchor.UpperCenter;
            _headerStyle.margin = new RectOffset(0, 0, 0, (int)(10 * ui));
            _contentStyle = new GUIStyle();
            _contentStyle.fontSize = (int)(14 * ui);
            _contentStyle.normal.textColor = Color.white;
            _contentStyle.alignment = TextAnchor.UpperLeft;
            _contentStyle.padding = new RectOffset((int)(SETTINGS_CACHE_SECONDS * ui), (int)(SETTINGS_CACHE_SECONDS * ui), (int)(4 * ui), (int)(4 * ui));
            _contentStyle.richText = true;
            _separatorStyle = new GUIStyle();
            _separatorStyle.normal.background = MakeBgTexture(2, 2, new Color(1f, 1f, 1f, 0.15f), false);
            _dealerNameStyle = new GUIStyle();
            _dealerNameStyle.fontSize = (int)(16 * ui);
            _dealerNameStyle.fontStyle = FontStyle.Bold;
            _dealerNameStyle.normal.textColor = new Color(1f, 0.8f, 0.2f, 1f);
            _dealerNameStyle.alignment = TextAnchor.UpperLeft;
            _dealerNameStyle.padding = new RectOffset((int)(SETTINGS_CACHE_SECONDS * ui), (int)(SETTINGS_CACHE_SECONDS * ui), 0, 0);
            _dealerNameStyle.richText = true;
            _flashStyle = new GUIStyle(GUI.skin.box);
            _flashStyle.fontSize = (int)(16 * ui);
            _flashStyle.normal.textColor = Color.white;
            _flashStyle.fontStyle = FontStyle.Bold;
            _flashStyle.padding = new RectOffset((int)(15 * ui), (int)(15 * ui), (int)(SETTINGS_CACHE_SECONDS * ui), (int)(SETTINGS_CACHE_SECONDS * ui));
            _flashStyle.normal.background = MakeBgTexture(2, 2, new Color(0f, 0f, 0f, 0.7f), false);
            _flashStyle.alignment = TextAnchor.MiddleCenter;
            _stylesReady = true;
        }

        private static void ApplyTheme(DealerTrackerSettings settings)
        {
            if (settings == null || _headerStyle == null) return;
            // Matching is case-insensitive; any name other than light or accent, including a null
            // theme, gets the dark palette.
            string theme = (settings.PanelTheme ?? "Dark").ToLower();
            // Skips restyling, and creating new textures, unless the theme, opacity, font size or
            // scale has changed; scale changes of 0.01 or less are ignored.
            if (theme == _lastAppliedTheme && settings.PanelOpacity == _lastAppliedOpacity && settings.FontSize == _lastAppliedFontSize && Mathf.Abs(_uiScale - _lastAppliedScale) <= 0.01f) return;
            _lastAppliedScale = _uiScale;
            _lastAppliedTheme = theme;
            _lastAppliedOpacity = settings.PanelOpacity;
            _lastAppliedFontSize = settings.FontSize;
            float ui = _uiScale > 0 ? _uiScale : 1f;
            // With FontSize 14 at scale 1, the header is 20, the content 14 and dealer names 16;
            // at 1440p the header becomes (int)26.67 = 26.
            _headerStyle.fontSize = (int)((settings.FontSize + 6) * ui);
            _contentStyle.fontSize = (int)(settings.FontSize * ui);
            _dealerNameStyle.fontSize = (int)((settings.FontSize + 2) * ui);
            _panelStyle.padding = new RectOffset((int)(15 * ui), (int)(15 * ui), (int)(15 * ui), (int)(15 * ui));
            _contentStyle.padding = new RectOffset((int)(SETTINGS_CACHE_SECONDS * ui), (int)(SETTINGS_CACHE_SECONDS * ui), (int)(4 * ui), (int)(4 * ui));
            _dealerNameStyle.padding = new RectOffset((int)(SETTINGS_CACHE_SECONDS * ui), (int)(SETTINGS_CACHE_SECONDS * ui), 0, 0);
            _flashStyle.fontSize = (int)(16 * ui);
            _flashStyle.padding = new RectOffset((int)(15 * ui), (int)(15 * ui), (int)(SETTINGS_CACHE_SECONDS * ui), (int)(SETTINGS_CACHE_SECONDS * ui));
            
            Color hdr, name, cnt, bgFull, bgBar;
            switch (theme)
            {
                // The panel background alpha comes from PanelOpacity, while the separator alpha is
                // fixed per theme.
                case "light": hdr = new Color(0.1f, 0.35f, 0.6f, 1f); name = new Color(0.15f, 0.15f, 0.15f, 1f); cnt = new Color(0.2f, 0.2f, 0.2f, 1f); bgFull = new Color(0.95f, 0.93f, 0.9f, settings.PanelOpacity); bgBar = new Color(0f, 0f, 0f, 0.12f); _cashColorHex = "1a8a1a"; _dealerNameColorHex = "1a5588"; _labelColorHex = "555555"; break;
                case "accent": hdr = new Color(1f, 0.45f, 0.85f, 1f); name = new Color(0.4f, 0.9f, 1f, 1f); cnt = new Color(0.9f, 0.88f, 0.95f, 1f); bgFull = new Color(0.12f, 0.06f, 0.22f, settings.PanelOpacity); bgBar = new Color(1f, 0.45f, 0.85f, 0.3f); _cashColorHex = "00ff88"; _dealerNameColorHex = "66ddff"; _labelColorHex = "cc99ff"; break;
                default: hdr = new Color(1f, 0.78f, 0.2f, 1f); name = new Color(1f, 0.85f, 0.4f, 1f); cnt = new Color(0.9f, 0.9f, 0.9f, 1f); bgFull = new Color(0.05f, 0.05f, 0.08f, settings.PanelOpacity); bgBar = new Color(1f, 0.78f, 0.2f, 0.2f); _cashColorHex = "00ff00"; _dealerNameColorHex = "ffcc00"; _labelColorHex = "cccccc"; break;
            }
            _headerStyle.normal.textColor = hdr;
            _dealerNameStyle.normal.textColor = name;
            _contentStyle.normal.textColor = cnt;
            _panelStyle.normal.background = MakeBgTexture(20, 20, bgFull, true);
            _separatorStyle.normal.background = MakeBgTexture(2, 2, bgBar, false);
        }

        private static void HandleKeyInputInGUI()
        {
            float now = Time.time;
            if (now - _lastKeyTime >= KEY_COOLDOWN && Input.GetKeyDown(KeyCode.F10))
            {
                _isDraggable = !_isDraggable;
                _lastKeyTime = now;
                ShowFlash(_isDraggable ? "Dealer Panel Drag Mode: ON" : "Dealer Panel Drag Mode: OFF");
            }
        }

        private static void ShowFlash(string msg) { _flashMessage = msg; _flashEndTime = Time.time + FLASH_DURATION; }
        /// <summary>
        /// Flash messages draw centred at the top of the screen, 20 scaled pixels down.
        /// </summary>
        private static void DrawFlashMessage()
        {
            if (Time.time >= _flashEndTime) return;
            // Alpha falls linearly with the time left: with 1.5 of 3 seconds remaining it is 0.5.
            float alpha = Mathf.Clamp01((_flashEndTime - Time.time) / FLASH_DURATION);
            Color origColor = _flashStyle.normal.textColor;
            _flashStyle.normal.textColor = new Color(origColor.r, origColor.g, origColor.b, alpha);
            GUIContent content = new GUIContent(_flashMessage);
            float ui = _uiScale > 0 ? _uiScale : 1f;
            _flashStyle.fontSize = (int)(16 * ui);
            Vector2 size = _flashStyle.CalcSize(content);
            GUI.Box(new Rect((Screen.width - size.x) / 2f, 20f * ui, size.x, size.y), _flashMessage, _flashStyle);
            // The style is shared, so its original colour is restored after the faded draw.
            _flashStyle.normal.textColor = origColor;
        }

        /// <summary>
        /// The height here is an estimate at 80 pixels per dealer, not the drawn layout, and is at
        /// least 120; at scale 1 with two dealers it is 40 + 160 + 10 = 210.
        /// </summary>
        private static void ClampToScreen()
        {
            float ui = _uiScale > 0 ? _uiScale : 1f;
            float scaledWidth = 300f * ui;
            float scaledMinHeight = 120f * ui;
            float h = Mathf.Max(40f * ui + ((_dealerInfos != null && _dealerInfos.Count > 0) ? _dealerInfos.Count * 80f * ui : (50f * ui)) + (SETTINGS_CACHE_SECONDS * ui), scaledMinHeight);
            // Mathf.Max keeps the upper limit at 0 when the screen is smaller than the panel, so
            // the position clamps to 0 instead of going negative.
            _panelPosition.x = Mathf.Clamp(_panelPosition.x, 0, Mathf.Max(0, Screen.width - scaledWidth));
            _panelPosition.y = Mathf.Clamp(_panelPosition.y, 0, Mathf.Max(0, Screen.height - h));
        }

        /// <summary>
        /// Clamps again, copies the position into the preference entries and writes the file, which
        /// is then up to date with every drag and F4 save.
        /// </summary>
        private static void SavePositionPrefs() 
        { 
            ClampToScreen(); 
            if (_prefX != null) _prefX.Value = _panelPosition.x; 
            if (_prefY != null) _prefY.Value = _panelPosition.y; 
            _prefCategory?.SaveToFile(false); 
        }
        /// <summary>
        /// The preference file is saved first, so a failure in the per-user load-modify-save below
        /// only logs and still leaves the local position stored.
        /// </summary>
        private static void SavePosition(BankController controller)
        {
            SavePositionPrefs();
            try
            {
                var username = controller?.GetCurrentUsername();
                if (!string.IsNullOrEmpty(username))
                {
                    var settings = DealerSettingsStorage.LoadTracker(Main.AccountsPath, username);
                    settings.PanelX = _panelPosition.x;
                    settings.PanelY = _panelPosition.y;
                    DealerSettingsStorage.SaveTracker(Main.AccountsPath, username, settings);
                }
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.DEALER, "Save position to banking: " + ex.Message); }
        }
        /// <summary>
        /// Falls back to default settings when there is no username or when loading throws.
        /// </summary>
        private static DealerTrackerSettings LoadSettings(BankController controller)
        {
            try
            {
                var username = controller?.GetCurrentUsername();
                if (!string.IsNullOrEmpty(username))
                    return DealerSettingsStorage.LoadTracker(Main.AccountsPath, username);
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.DEALER, "LoadSettings: " + ex.Message); }
            return new DealerTrackerSettings();
        }
        
        /// <summary>
        /// Pixels are stored row by row at index j * w + i. In rounded mode, the distance is
        /// measured from each pixel's corner coordinate; for a 20x20 texture with radius 10, pixel
        /// (0,0) is about 14.1 away and clear, while (10,0) is exactly 10 away and coloured.
        /// </summary>
        private static Texture2D MakeBgTexture(int w, int h, Color color, bool rounded)
        {
            var pix = new Color[w * h];
            if (rounded)
            {
                float radius = Mathf.Min(w, h) * 0.5f;
                Vector2 center = new Vector2(w * 0.5f, h * 0.5f);
                for (int j = 0; j < h; j++)
                    for (int i = 0; i < w; i++)
                    {
                        if (Vector2.Distance(new Vector2(i, j), center) <= radius) 
                            pix[j * w + i] = color; 
                        else 
                            pix[j * w + i] = Color.clear;
                    }
            }
            else for (int i = 0; i < pix.Length; i++) pix[i] = color;
            var tex = new Texture2D(w, h);
            tex.SetPixels(pix);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Splits on underscores and spaces, drops empty parts, lowercases each part and
        /// title-cases it with the current culture, so "old_DEALER  name" becomes "Old Dealer
        /// Name".
        /// </summary>
        private static string NormalizeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Unknown";
            var parts = name.Split(new[] { '_', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", System.Linq.Enumerable.Select(parts, p => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(p.ToLower())));
        }
    }
}
