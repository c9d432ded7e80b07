/*
 * Builds, rebuilds and drives the banking overlay UI for the game mod, and holds the per-screen UI
 * references and settings state the other partial files share. InitUI loads settings, tests the
 * web API, builds a persistent screen-space canvas and its pages and modals, checks the mod
 * version against the server, then leaves the canvas hidden until the UI is opened. RebuildUI
 * tears that canvas down, resets the UI references and arrays, and runs InitUI again. Update runs
 * every frame: it handles web syncs, main-thread queues, weather and hotkeys, and once the UI is
 * open it drives the timers, close input, chat and tamper checks. Toggle re-checks the server
 * version before opening, and can show only the update-required modal. Background threads hand
 * chat messages and website actions to Update through concurrent queues.
 */
using MelonLoader;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.ObjectScripts.WateringCan;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        // Keep the UI open while an input field is focused
        private bool _blockCloseWhenTyping = true;
        // Mid-game version lock - track server version
        private string _latestVersion = "";
        // Account detail modal tabs
        private GameObject[] _accountDetailTabPages = new GameObject[2];
        /// <summary>
        /// Parallel arrays indexed by account-detail tab (two tabs); RebuildUI allocates fresh
        /// arrays so no slot keeps a reference into the destroyed canvas.
        /// </summary>
        private Button[] _accountDetailTabButtons = new Button[2];
        private Image[] _accountDetailTabBtnImages = new Image[2];
        private Text[] _accountDetailTabBtnTexts = new Text[2];

        // Crypto portfolio for buy/sell operations
        private List<CryptoHolding> _cryptoPortfolio = new List<CryptoHolding>();
        
        // Laundering source account selector state
        private string _launderSelectedSourceAcct = "";
        /// <summary>
        /// Keyed by a string per business; filled and read by the laundering modal code.
        /// </summary>
        private Dictionary<string, string> _launderBizDestAcct = new Dictionary<string, string>();
        private List<BankSubAccount> _launderEligibleAccounts = new List<BankSubAccount>();
        private Dictionary<string, int> _launderBizDestIndex = new Dictionary<string, int>();
        /// <summary>
        /// Real counts are never negative, so these -1 values make the first comparison in Update
        /// differ from any real count and take the full-rebuild branch.
        /// </summary>
        private int _launderLastOpCount = -1;
        private int _launderLastBizCount = -1;
        private List<Text> _launderOpTexts = new List<Text>();
        private List<Text> _launderCapTexts = new List<Text>();
        private List<Image> _launderCapFills = new List<Image>();
        private List<Text> _launderAvailTexts = new List<Text>();

        // Account used for laundering upgrade purchases
        private string _launderUpgradePayAccount = "";

        // Settings tab system
        private GameObject[] _settingsTabPages = new GameObject[5];
        private Image[] _settingsTabBtnImages = new Image[5];
        private Text[] _settingsTabBtnTexts = new Text[5];
        /// <summary>
        /// Each entry ties a settings card to a display name and the index of the tab page it
        /// belongs to; cleared in RebuildUI because the cards are destroyed with the canvas.
        /// </summary>
        private List<(GameObject card, string name, int tabIndex)> _allSettingsCards = new List<(GameObject, string, int)>();

        // Mod Configuration modal state
        private readonly List<(Button btn, Image img, Text label, ModConfigManager.ModInfo info)>
            _modConfigModButtons = new List<(Button, Image, Text, ModConfigManager.ModInfo)>();
        /// <summary>
        /// Pairs each preferences entry with the toggle and input field that edit it.
        /// </summary>
        private readonly List<(MelonLoader.MelonPreferences_Entry setting, Toggle toggle, InputField input)>
            _modConfigSettingBindings = new List<(MelonLoader.MelonPreferences_Entry, Toggle, InputField)>();
        private string _modConfigCurrentSettingFilter = "";

        // Online vault rows and drag state
        private List<GameObject> _onlineVaultItemRows = new List<GameObject>();
        /// <summary>
        /// Drag state for the online vault; both quantities start at 1.
        /// </summary>
        private string _dragItemKey = "";
        private string _dragItemName = "";
        private int _dragQuantity = 1;
        private int _dragMaxQuantity = 1;

        // Eligible payment accounts for upgrades and sales
        private List<BankSubAccount> _vaultUpgradeEligibleAccounts = new List<BankSubAccount>();
        private List<BankSubAccount> _vaultSellEligibleAccounts = new List<BankSubAccount>();
        private List<BankSubAccount> _dealerUpgradeEligibleAccounts = new List<BankSubAccount>();

        // Wage auto-pay
        private Dictionary<string, bool> _autoPayLocations = new Dictionary<string, bool>();
        private Dictionary<string, bool> _autoPayEmployees = new Dictionary<string, bool>();
        /// <summary>
        /// Defaults to "Bank First" until a saved or chosen source replaces it.
        /// </summary>
        private string _wagePaymentSource = "Bank First";
        private List<BankSubAccount> _wageEligibleAccounts = new List<BankSubAccount>();

        // Employee upgrades and custom names
        private Dictionary<string, Dictionary<string, int>> _employeeUpgrades = new Dictionary<string, Dictionary<string, int>>();
        private Dictionary<string, string> _employeeCustomNames = new Dictionary<string, string>();

        // Chat
        private ChatSettings _chatSettings = new ChatSettings();
        /// <summary>
        /// Concurrent queues because background threads enqueue batches while Update dequeues and
        /// applies them on the main thread.
        /// </summary>
        private ConcurrentQueue<List<WebApiClient.ChatMessageData>> _pendingChatMessages = new ConcurrentQueue<List<WebApiClient.ChatMessageData>>();
        private ConcurrentQueue<List<WebApiClient.PendingAction>> _pendingWebActions = new ConcurrentQueue<List<WebApiClient.PendingAction>>();

        // Sell trash modal
        private List<(Toggle, TrashGrabberInstance, int, int)> _sellTrashGrabberRows = new List<(Toggle, TrashGrabberInstance, int, int)>();
        private List<(Button, Image, Text, string)> _sellTrashAccountButtons = new List<(Button, Image, Text, string)>();
        /// <summary>
        /// -1 means no account is selected in the sell-trash modal.
        /// </summary>
        private int _sellTrashSelectedAccountIndex = -1;

        // Debug log view
        private float _debugAutoRefreshSeconds = 2f;
        /// <summary>
        /// -1 for the level and module filters means no filter is applied.
        /// </summary>
        private int _debugLevelFilter = -1;
        private int _debugModuleFilter = -1;
        private List<(GameObject, DabLogger.LogEntry)> _debugLogRows = new List<(GameObject, DabLogger.LogEntry)>();
        private Button[] _debugLevelFilterButtons = new Button[5];
        private Image[] _debugLevelFilterBtnImages = new Image[5];

        // Furniture shop
        private List<BankSubAccount> _furnitureEligibleAccounts = new List<BankSubAccount>();

        // Graffiti settings
        private List<GameObject> _graffitiThumbnails = new List<GameObject>();
        /// <summary>
        /// Graffiti defaults, replaced by LoadGraffitiSettings during InitUI.
        /// </summary>
        private bool _graffitiEnableMipmaps = true;
        private bool _graffitiShowPlacementPreview = true;
        private int _graffitiResolution = 252;
        private int _graffitiPaintCap = 25000;

        // Loans
        private List<Loan> _activeLoans = new List<Loan>();
        private Dictionary<string, Text> _loanTimerTexts = new Dictionary<string, Text>();
        private Dictionary<string, int> _loanPaymentAccountIndices = new Dictionary<string, int>();
        private Dictionary<string, Text> _loanPaymentAccountTexts = new Dictionary<string, Text>();
        private Dictionary<string, Text> _loanPaymentErrorTexts = new Dictionary<string, Text>();

        /// <summary>
        /// Empty until the investment update logic records a date.
        /// </summary>
        private string _lastInvestmentUpdateDate = "";
        private string _serverRequiredVersion = "";
        private string _serverUpdateUrl = "";

        // Statement range selector
        private Button[] _statementRangeButtons = new Button[4];
        /// <summary>
        /// Indexed by statement range option (four options); reallocated on rebuild together with
        /// the selected index reset to 0.
        /// </summary>
        private Image[] _statementRangeButtonImages = new Image[4];
        private Text[] _statementRangeButtonTexts = new Text[4];

        // Recurring transfers modal tabs
        private GameObject[] _recurringTabPages = new GameObject[2];
        private Button[] _recurringTabButtons = new Button[2];
        private Image[] _recurringTabBtnImages = new Image[2];
        private Text[] _recurringTabBtnTexts = new Text[2];
        /// <summary>
        /// Starts on unit index 2 of the recurring-transfer unit choices.
        /// </summary>
        private int _recurringUnitIndex = 2;
        private List<RecurringTransferSchedule> _recurringSchedules = new List<RecurringTransferSchedule>();

        // Accounts and tamper detection hashes
        private List<BankSubAccount> _subAccounts = new List<BankSubAccount>();
        /// <summary>
        /// Empty until a hash is computed; CheckForTampering compares later hashes against these.
        /// </summary>
        private string _lastBankFileHash = "";
        private string _lastAccountFileHash = "";
        private string _lastLoansFileHash = "";
        private List<string> _accountOrder = new List<string>();
        private List<BankSubAccount> _userAccountRowData = new List<BankSubAccount>();
        /// <summary>
        /// -1 means no savings account is linked.
        /// </summary>
        private int _linkedSavingsIndex = -1;
        /// <summary>
        /// DateTime.MinValue stands for no withdrawal recorded yet.
        /// </summary>
        private DateTime _lastGameFundsWithdrawal = DateTime.MinValue;
        private Dictionary<string, int> _loanRemindersSent = new Dictionary<string, int>();
        private string _predictionSelectedSymbol = "BTC";

        /// <summary>
        /// Il2CppInterop needs this native-pointer constructor so the runtime can wrap an injected
        /// MonoBehaviour.
        /// </summary>
        public BankController(nint ptr) : base(ptr)
        {
        }

        /// <summary>
        /// Set by InitUI; the static members below read it null-safely so other mods get defaults
        /// when no instance exists.
        /// </summary>
        public static BankController ActiveInstance { get; private set; }

        // Static properties for external mods (SolvaRixStaff integration)
        public static bool WebApiAvailable => ActiveInstance?._webApiAvailable == true;
        public static int WebApiUserId => ActiveInstance?._webApiUserId ?? 0;

        // Expose per-employee speed multiplier
        public static float GetEmployeeSpeedMultiplier(string guid)
        {
            // Any GUID without a stored multiplier runs at normal speed (1.0).
            return EmployeeSpeedMultipliers.TryGetValue(guid, out float mult) ? mult : 1.0f;
        }

        /// <summary>
        /// True while the server requires a different mod version; Toggle then shows only the
        /// update-required modal.
        /// </summary>
        public bool IsVersionMismatch => _versionMismatch;

        /// <summary>
        /// Builds the whole UI. Called once at startup and again from RebuildUI, so every step must
        /// tolerate running a second time.
        /// </summary>
        public void InitUI()
        {
            CacheFont();
            // Creates the accounts folder before any load reads from it; it does nothing when the
            // folder already exists.
            Directory.CreateDirectory(Main.AccountsPath);
            DradeNor.BankTheme.Load();
            LoadLoginSettings();
            LoadGraffitiSettings();

            // Test website connection at startup (early attempt)
            _webApiAvailable = TestWebApiConnection();

            // Published before the integrations below are initialised, which receive this
            // instance.
            ActiveInstance = this;

            // Attached to the controller's own GameObject, so a rebuild adds another component
            // rather than reusing the old one.
            _photoBooth = this.gameObject.AddComponent<PassportPhotoBooth>();

            // The canvas survives scene loads because of DontDestroyOnLoad, so RebuildUI has to
            // destroy it explicitly.
            _canvasGO = new GameObject("DradeNorCanvas");
            DontDestroyOnLoad(_canvasGO);
            var canvas = _canvasGO.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 999 draws the overlay above canvases with lower orders.
            canvas.sortingOrder = 999;
            var scaler = _canvasGO.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With a 1920x1080 reference and match 1, scaling follows screen height only: on a
            // 2560x1440 screen the scale factor is 1440/1080 ≈ 1.33.
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1f;
            _canvasGO.AddComponent<GraphicRaycaster>();
            // The dimmer parents the browser window, so hiding or showing it affects every page
            // built below.
            _dimmer = DradeNor.UI.UiBuilders.CreateDimmer(_canvasGO.transform);
            // The window builder returns the content root that every page and modal is built into,
            // plus the URL label stored for later updates.
            var (window, content, urlText) = DradeNor.UI.UiBuilders.CreateBrowserWindow(_dimmer.transform, _font, BaseUrl);
            _urlText = urlText;
            SetupLogin(content);
            SetupRegister(content);
            SetupDashboard(content);
            BuildAccountClosedModal(content);
            BuildAccountFrozenModal(content);
            // Built at startup so Toggle can show it straight away when the version check fails.
            BuildUpdateRequiredModal(content);

            // Check mod version against server at startup
            try
            {
                // A null result or an exception clears the lock, so an unreachable server never
                // blocks the UI.
                var modVersionInfo = WebApiClient.CheckModVersion();
                if (modVersionInfo != null)
                {
                    _serverRequiredVersion = modVersionInfo.RequiredVersion;
                    _serverUpdateUrl = modVersionInfo.UpdateUrl ?? "";
                    // Locks only when the server names a real version that differs from the local
                    // "V1.1.0", ignoring case. For example, "v1.1.0" or "0.0.0" leave it unlocked,
                    // while "V1.2.0" locks it.
                    if (!string.IsNullOrEmpty(_serverRequiredVersion) &&
                        _serverRequiredVersion != "0.0.0" &&
                        !string.Equals(_serverRequiredVersion, "V1.1.0", StringComparison.OrdinalIgnoreCase))
                    {
                        _versionMismatch = true;
                        DabLogger.Info(DabLogger.LogModule.BANK, $"Version mismatch: local=V1.1.0, server requires={_serverRequiredVersion}");
                    }
                    else
                    {
                        _versionMismatch = false;
                    }
                }
                else
                {
                    _versionMismatch = false;
                }
            }
            catch
            {
                // Any exception during the check counts as no mismatch.
                _versionMismatch = false;
            }
            // The dimmer stays active but the whole canvas is hidden; opening the UI reactivates
            // the canvas.
            _isOpen = false;
            _dimmer.SetActive(true);
            ShopPaymentIntegration.Initialize(this);
            EmployeeHiringIntegration.Initialize();
            _canvasGO.SetActive(false);
        }

        /// <summary>
        /// TEST WebAPI CONNECTION at game start
        /// </summary>
        [HideFromIl2Cpp]
        private bool TestWebApiConnection()
        {
            // Reports false on any exception, so a failed connection only switches to local-only
            // mode.
            try
            {
                DabLogger.Info(DabLogger.LogModule.BANK, "Testing WebAPI connection...");

                bool connected = WebApiClient.TestConnection();

                if (connected)
                {
                    DabLogger.Info(DabLogger.LogModule.BANK, "? WebAPI online - registration/login will sync to database");
                    return true;
                }
                else
                {
                    DabLogger.Minor(DabLogger.LogModule.BANK, "?? WebAPI offline - local-only mode (accounts won't sync to website)");
                    return false;
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.BANK, $"WebAPI unavailable: {ex.Message}");
                return false;
            }
        }

        // REBUILD UI FOR THEMES
        [HideFromIl2Cpp]
        private void RebuildUI()
        {
            // Destroys both canvases and nulls every UI reference. InitUI builds a new hierarchy,
            // and any reference left set would point at a destroyed object.
            if (_canvasGO != null) { UnityEngine.Object.Destroy(_canvasGO); _canvasGO = null; }
            if (_chatHudCanvas != null) { UnityEngine.Object.Destroy(_chatHudCanvas); _chatHudCanvas = null; }
            _dimmer = null; _loginPanel = null; _registerPanel = null; _dashboardPanel = null;
            _modalDim = null; _openAccountModal = null; _accountDetailModal = null;
            _accountDetailTabPages = new GameObject[2]; _accountDetailTabButtons = new Button[2];
            _accountDetailTabBtnImages = new Image[2]; _accountDetailTabBtnTexts = new Text[2];
            _activeAccountDetailTab = 0;
            _withdrawModal = null;
            _depositModal = null; _transferModal = null; _settingsModal = null;
            _bankSettingsModal = null; _securitySettingsPage = null; _notificationSettingsPage = null;
            _loanManagementPage = null; _gamePurchaseSettingsPage = null; _minimapSettingsPage = null;
            _trashGrabberSettingsPage = null; _graffitiSettingsPage = null; _furnitureShopPage = null;
            _furnitureAccountLabel = null; _furnitureStatusText = null;
            // Resets the furniture account list and selection so they are rebuilt with the new
            // pages.
            _furnitureEligibleAccounts.Clear(); _furnitureSelectedAccountIndex = 0;
            _furnitureContentRT = null;
            _securityCamerasPage = null;
            // These helper UIs keep their own references into the old canvas and must release them
            // before it is rebuilt.
            SecurityCameraUI.Cleanup();
            ProjectorUI.Cleanup();
            _sellTrashModal = null; _sellTrashListContent = null; _sellTrashAccountListContent = null;
            _sellTrashGrabberRows.Clear(); _sellTrashAccountButtons.Clear();
            _requestLoanModal = null; _goalModal = null;
            _historyModal = null; _statementModal = null; _statementRangeButtons = new Button[4];
            _statementRangeButtonImages = new Image[4]; _statementRangeButtonTexts = new Text[4]; _statementRangeIndex = 0;
            _recurringModal = null; _recurringTabBar = null;
            _recurringTabPages = new GameObject[2]; _recurringTabButtons = new Button[2];
            _recurringTabBtnImages = new Image[2]; _recurringTabBtnTexts = new Text[2];
            _activeRecurringTab = 0;
            _cryptoModal = null; _pinVerificationModal = null; _accountClosedModal = null;
            _allSettingsCards.Clear();
            _storageVaultPage = null; _onlineVaultPage = null;
            _onlineVaultUpgradeModal = null; _onlineVaultSelectorBar = null; _onlineVaultSelectorParent = null;
            _onlineVaultItemsContent = null; _onlineVaultItemRows.Clear();
            _onlineVaultSlotsText = null; _onlineVaultStackText = null; _onlineVaultSyncText = null;
            _onlineVaultStatusText = null; _onlineVaultWithdrawModal = null;
            // Re-runs the full startup path, including settings loads, the web API test and the
            // version check.
            InitUI();
            // A logged-in user goes straight back to a freshly built dashboard.
            if (!string.IsNullOrEmpty(_currentUser))
            {
                ShowDashboard(); // Refresh dashboard if logged in
            }
        }

        // ============================================================================
        // PER-FRAME UPDATE
        // ============================================================================
        private void Update()
        {
            // ================================================================
            // PERIODIC SYNC: Push portfolio and map view data to the website
            // ================================================================
            if (_webApiAvailable && _webApiUserId > 0 && !string.IsNullOrEmpty(_currentUser))
            {
                // Uses scaled Time.time, so these syncs pause while the game time scale is zero.
                // Portfolio data is pushed every 10 seconds.
                if (UnityEngine.Time.time - _lastPortfolioSyncTime >= 10f)
                {
                    _lastPortfolioSyncTime = UnityEngine.Time.time;
                    SyncPortfolioToWeb();
                }

                // Map view data is pushed every 2 seconds, but only when the server allows it and
                // the minimap is ready.
                if (WebApiClient.ServerAllowMapView &&
                    Minimap.MinimapManager.IsInitialized &&
                    UnityEngine.Time.time - _lastMapViewSyncTime >= 2f)
                {
                    _lastMapViewSyncTime = UnityEngine.Time.time;
                    SyncMapViewData();
                }
            }
            // ================================================================
            // ONLINE TEMP VAULT: Process background WebAPI results on main thread
            // ================================================================
            OnlineVaultManager.ProcessMainThreadQueue();

            // ================================================================
            // PROJECTOR UI: Update playback progress slider
            // ================================================================
            ProjectorUI.UpdatePlaybackControls();

            // ================================================================
            // LIVE REFRESH: Laundering UI auto-updates when operations change
            // ================================================================
            if (_launderingModal != null && _launderingModal.activeSelf && UnityEngine.Time.time - _launderRefreshTimer >= 3f)
            {
                // Checked every 3 seconds, and only while the laundering modal is visible.
                _launderRefreshTimer = UnityEngine.Time.time;
                try
                {
                    // Count businesses and their operations
                    var bizList = LaunderingSystem.GetOwnedBusinesses();
                    // A business that throws while its operations are read adds nothing to the
                    // total, so one bad entry does not stop the refresh.
                    int currentBizCount = bizList.Count;
                    int totalOps = 0;
                    foreach (var biz in bizList)
                    {
                        try
                        {
                            var ops = biz.LaunderingOperations;
                            if (ops != null) totalOps += ops.Count;
                        }
                        catch { }
                    }

                    // A change in business or operation count means rows were added or removed, so
                    // the modal is rebuilt. Otherwise only the values already shown are updated.
                    if (currentBizCount != _launderLastBizCount || totalOps != _launderLastOpCount)
                    {
                        // Structural change — full rebuild
                        RefreshLaunderingModal();
                    }
                    else
                    {
                        // Same structure — just update dynamic values in-place
                        UpdateLaunderingValues();
                    }
                }
                catch { }
            }

            // ================================================================
            // WEATHER AND WEIGHT SYSTEMS
            // ================================================================
            UpdateCustomRain();
            // These weather and weight updates run every frame, even while the bank UI is closed.
            UpdateLightningSystem();
            UpdateAutomaticWeather();
            UpdateWeightBasedSpeed();
            UpdateWeightAlert();

            // =============================================
            // HOTKEY REBINDING DETECTION
            // =============================================
            if (_isWaitingForVaultHotkey)
            {
                // Check all possible KeyCodes to find which key was pressed
                var allKeyCodes = System.Enum.GetValues(typeof(KeyCode));
                // Scans every KeyCode while a rebind is pending and takes the first one pressed,
                // in enum order. None, the left and right mouse buttons and Escape are skipped, so
                // clicks and Escape cannot become the hotkey.
                foreach (KeyCode keyCode in allKeyCodes)
                {
                    if (keyCode == KeyCode.None || keyCode == KeyCode.Mouse0 || keyCode == KeyCode.Mouse1 ||
                        keyCode == KeyCode.Escape)
                        continue;

                    if (Input.GetKeyDown(keyCode))
                    {
                        // Clearing the waiting flag ends the scan, and saving makes the new key
                        // persist.
                        VaultHotkeyKey = keyCode;
                        _isWaitingForVaultHotkey = false;

                        // Update button text
                        if (_vaultHotkeyButtonText != null)
                        {
                            _vaultHotkeyButtonText.text = keyCode.ToString();
                            _vaultHotkeyButtonText.color = new Color(0.6f, CHAT_HUD_ANIM_DURATION, 0.7f, 1f);
                        }

                        if (_storageVaultStatusText != null)
                            _storageVaultStatusText.text = $"Hotkey set to: {keyCode}";

                        SaveVaultSettings();
                        DabLogger.Info(DabLogger.LogModule.VAULT, $"Vault hotkey set to: {keyCode}");
                        break;
                    }
                }
            }

            // =============================================
            // BANKING HOTKEY - Open online storage
            // =============================================
            if (!_isOpen && VaultHotkeyEnabled && !string.IsNullOrEmpty(_currentUser))
            {
                // The vault hotkey opens the UI only when it is closed, the hotkey is enabled, a
                // user is logged in and no text field has focus.
                if (Input.GetKeyDown(VaultHotkeyKey) && !IsAnyInputFieldFocused())
                {
                    // Open can leave the UI closed, so the vault page is shown and the player
                    // locked only after checking _isOpen.
                    Open(); // Open banking UI
                    if (_isOpen)
                    {
                        if (_modalDim != null) _modalDim.SetActive(true);
                        OnStorageVaultClicked();

                        // Lock camera, movement and equipping while the UI is open
                        if (PlayerSingleton<PlayerCamera>.InstanceExists)
                        {
                            // Freezes camera look, frees the cursor and disables movement and
                            // equipping while the UI is open.
                            PlayerSingleton<PlayerCamera>.Instance.AddActiveUIElement("DopeBanking");
                            PlayerSingleton<PlayerCamera>.Instance.SetCanLook(false);
                            PlayerSingleton<PlayerCamera>.Instance.FreeMouse();
                        }
                        if (PlayerSingleton<PlayerMovement>.InstanceExists)
                        {
                            PlayerSingleton<PlayerMovement>.Instance.CanMove = false;
                        }
                        if (PlayerSingleton<PlayerInventory>.InstanceExists)
                        {
                            PlayerSingleton<PlayerInventory>.Instance.SetEquippingEnabled(false);
                        }

                        DabLogger.Info(DabLogger.LogModule.VAULT, "Vault opened via hotkey");
                        // Ending the frame here matters: the close check below would otherwise see
                        // the same key press with the vault page open and close the UI straight
                        // away.
                        return;
                    }
                }
            }

            // Close vault with same hotkey when already open
            if (_isOpen && VaultHotkeyEnabled &&
                _storageVaultPage != null && _storageVaultPage.activeSelf &&
                Input.GetKeyDown(VaultHotkeyKey) && !IsAnyInputFieldFocused())
            {
                // The same hotkey closes the UI, but only while the storage vault page is the one
                // showing.
                Close();
                DabLogger.Info(DabLogger.LogModule.VAULT, "Vault closed via hotkey");
                return;
            }

            // Everything after this point runs only while the UI is open.
            if (!_isOpen) return;

            // Ignore input briefly after the UI was toggled
            if (UnityEngine.Time.unscaledTime < _blockInputUntilTime) return;

            // Modal input visibility update (every frame)
            RefreshModalInputVisibility();

            // Debug logs refresh only while one of the debug pages is visible, at least 1 second
            // apart. For example, a setting of 0.5 still waits 1 second.
            if (_debugAutoRefreshEnabled)
            {
                bool debugModalVisible =
                    (_debugSettingsPage != null && _debugSettingsPage.activeSelf) ||
                    (_debugAdvancedSettingsPage != null && _debugAdvancedSettingsPage.activeSelf);

                if (debugModalVisible && Time.unscaledTime >= _debugNextAutoRefreshTime)
                {
                    RefreshDebugLogDisplay();
                    _debugNextAutoRefreshTime = Time.unscaledTime + Mathf.Max(1f, _debugAutoRefreshSeconds);
                }
            }

            // AUTO-UPDATE INVESTMENTS
            UpdateInvestmentAccounts();

            // AUTO-UPDATE LOAN TIMERS
            UpdateLoanTimers();

            // CHECK LOAN REMINDERS
            CheckLoanReminders();      

            // CHECK BALANCE SUMMARY
            CheckBalanceSummary();

            // UPDATE LIVE CRYPTO PRICES
            UpdateCryptoPrices();

            // UPDATE GAMES
            UpdateGames();

            // If version text still shows Checking..., retry display  
            if (_versionChecked && _versionText != null &&
                _versionText.text.Contains("Checking..."))
            {
                // Keeps retrying the version label while it still reads "Checking..." after the
                // check has finished.
                UpdateVersionDisplay();
            }

            // While a field has focus and the block flag is set, Escape and right-click are left
            // to the field instead of closing anything.
            if (!(_blockCloseWhenTyping && IsAnyInputFieldFocused()))
            {
                if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape))
                {
                    // The first press closes any open modals and keeps the player frozen; a press
                    // with no modal open closes the UI.
                    if (IsAnyModalOpen()) { CloseAllModals(); EnsureFrozen(); } else { Close(); }
                    return;
                }
                // Right-click closes too
                if (UnityEngine.Input.GetMouseButtonDown(1))
                {
                    if (IsAnyModalOpen()) { CloseAllModals(); EnsureFrozen(); } else { Close(); }
                    return;
                }
            }

            // Balance refresh
            _balanceRefreshTimer -= Time.unscaledDeltaTime;
            // Balances refresh every 0.25 seconds of unscaled time, while the animation runs every
            // frame.
            if (_balanceRefreshTimer <= 0f)
            {
                _balanceRefreshTimer = 0.25f;
                RefreshBalanceBox();
            }
            AnimateBalances();

            // Vault drag and drop
            UpdateVaultDragDrop();

            // Wage auto-pay
            CheckWageAutoPay();

            // Employee upgrades
            ApplyAllEmployeeUpgrades();

            // PULSE/GLITCH EFFECTS FOR ACCOUNT CLOSED MODAL
            if (_accountClosedModal != null && _accountClosedModal.activeSelf)
            {
                // The closed-account modal animates by finding its children by name each frame, so
                // renaming those children stops the effect silently.
                var box = _accountClosedModal.transform.Find("AccountClosedModal");
                if (box != null)
                {
                    var titleTf = box.Find("ClosedTitle");
                    if (titleTf != null)
                    {
                        var titleText = titleTf.GetComponent<Text>();
                        if (titleText != null)
                        {
                            // PingPong of time×3 over a range of 1 makes one full
                            // red-to-pale-to-red cycle take 2/3 of a second.
                            float pulse = Mathf.PingPong(Time.unscaledTime * 3f, 1f);
                            titleText.color = Color.Lerp(
                                new Color(1f, 0.05f, 0.05f),
                                new Color(1f, 0.8f, 0.8f),
                                pulse
                            );
                        }
                    }
                    var glitchTf = box.Find("GlitchText");
                    // The glitch text moves on about 10% of frames. It jumps up to 5 units
                    // sideways at a fixed height of -125, and on 30% of those frames takes a
                    // random red-orange colour instead of plain orange.
                    if (glitchTf != null && UnityEngine.Random.value < 0.1f)
                    {
                        var glitchText = glitchTf.GetComponent<Text>();
                        if (glitchText != null)
                        {
                            float ox = UnityEngine.Random.Range(-5f, 5f);
                            glitchText.rectTransform.anchoredPosition = new Vector2(ox, -125f);
                            if (UnityEngine.Random.value < 0.3f)
                            {
                                glitchText.color = new Color(
                                    UnityEngine.Random.Range(0.5f, 1f),
                                    UnityEngine.Random.Range(0f, 0.5f),
                                    0f
                                );
                            }
                            else
                            {
                                glitchText.color = new Color(1f, 0.3f, 0f);
                            }
                        }
                    }
                }
            }

            // PERIODIC TAMPER CHECK
            _tamperCheckTimer -= Time.unscaledDeltaTime;
            // Runs the tamper check every 2 seconds while a user is logged in. The timer keeps
            // counting down while no one is logged in, so the first check runs on the first open
            // frame after login.
            if (_tamperCheckTimer <= 0f && !string.IsNullOrEmpty(_currentUser))
            {
                _tamperCheckTimer = 2f;
                CheckForTampering();
            }

            // ================================================================
            // CHAT: Poll messages from WebAPI
            // ================================================================
            if (_chatSettings != null && _chatSettings.ChatEnabled && _webApiUserId > 0)
            {
                // Polls chat every 3 seconds of unscaled time, only with chat enabled and a web
                // user ID.
                _chatPollTimer -= UnityEngine.Time.unscaledDeltaTime;
                if (_chatPollTimer <= 0f)
                {
                    _chatPollTimer = 3f;
                    PollChatMessages();
                }

                // Clamped at zero so the rate-limit countdown never goes negative.
                _chatRateLimitTimer -= UnityEngine.Time.unscaledDeltaTime;
                if (_chatRateLimitTimer < 0f) _chatRateLimitTimer = 0f;

                // Process messages queued by background threads
                while (_pendingChatMessages.TryDequeue(out var messages))
                {
                    // Every batch the background threads queued is drained this frame. Each
                    // message is added to the chat UI and the HUD card gets the batch.
                    foreach (var msg in messages)
                    {
                        AddChatMessageToUI(msg);
                    }

                    // Update HUD card with newest messages
                    if (_chatSettings.HudOverlayEnabled && _chatHudCard != null)
                    {
                        UpdateChatHud(messages);
                    }
                }

                // Process pending website actions
                while (_pendingWebActions.TryDequeue(out var actions))
                {
                    try
                    {
                        // Each action batch is wrapped on its own, so one failing batch is logged
                        // and the rest of the queue still runs.
                        ProcessPendingWebsiteActions(actions);
                    }
                    catch (Exception ex)
                    {
                        DabLogger.Minor(DabLogger.LogModule.BANK, "Process pending web actions failed: " + ex.Message);
                    }
                }

                if (_chatSettings.HudOverlayEnabled)
                {
                    // The HUD animation advances every frame while the overlay is enabled, even
                    // when no new messages arrive.
                    UpdateChatHudAnimation();
                }
            }
        }

        // RIGHT-CLICK OPEN / CLOSE
        public void Toggle()
        {
            // Ignores UI input for DRAG_THRESHOLD_TIME seconds after each toggle, so the click
            // that opened the UI is not read again by Update.
            _blockInputUntilTime = UnityEngine.Time.unscaledTime + DRAG_THRESHOLD_TIME;

            // Real-time version check every time player tries to open
            bool wasLocked = _versionMismatch;
            try
            {
                // Applies the same lock rules as InitUI on every open attempt, so a server-side
                // change takes effect during play.
                var modVersionInfo = WebApiClient.CheckModVersion();
                if (modVersionInfo != null)
                {
                    _serverRequiredVersion = modVersionInfo.RequiredVersion;
                    _serverUpdateUrl = modVersionInfo.UpdateUrl ?? "";
                    if (!string.IsNullOrEmpty(_serverRequiredVersion) &&
                        _serverRequiredVersion != "0.0.0" &&
                        !string.Equals(_serverRequiredVersion, "V1.1.0", StringComparison.OrdinalIgnoreCase))
                    {
                        _versionMismatch = true;
                    }
                    else
                    {
                        _versionMismatch = false;
                    }
                }
                else
                {
                    _versionMismatch = false;
                }
            }
            catch { _versionMismatch = false; }

            // Mid-game version drop -> save all data before lock
            if (_versionMismatch && !wasLocked)
            {
                // Saves all banking data only when the lock first appears, going from unlocked to
                // locked, not on every later toggle.
                DabLogger.Info(DabLogger.LogModule.BANK,
                    $"Mid-game version mismatch detected (local=V1.1.0, server={_serverRequiredVersion}). Saving all data...");
                try
                {
                    SaveAllBankingData();
                }
                catch (Exception ex)
                {
                    DabLogger.Info(DabLogger.LogModule.BANK, $"Error saving data during version lock: {ex.Message}");
                }
            }

            // Block all access when server version mismatch
            if (_versionMismatch && _updateRequiredModal != null)
            {
                // While locked, toggling alternates between showing the canvas with only the
                // update modal and hiding them both.
                if (_updateRequiredModal.activeSelf)
                {
                    // Close update modal AND hide entire canvas
                    _updateRequiredModal.SetActive(false);
                    _canvasGO.SetActive(false);
                }
                else
                {
                    // Update Version info before open
                    if (_updateRequiredYourVer != null) _updateRequiredYourVer.text = "V1.1.0";
                    // Fills the version labels and message before showing the modal; "???" appears
                    // if no server version was stored.
                    if (_updateRequiredServerVer != null) _updateRequiredServerVer.text = _serverRequiredVersion ?? "???";
                    UpdateModalMessageForUrl();
                    // Show canvas WITH modal together (so it's visible)
                    _canvasGO.SetActive(true);
                    _updateRequiredModal.SetActive(true);
                }
                // A locked UI never reaches Open, so no banking page can be reached.
                return;
            }

            // The open or close choice follows _isOpen.
            if (_isOpen) Close();
            else Open();
        }

        // PUBLIC LIST METHODS FOR OTHER MODS
        public BankSubAccount GetAccountByNumber(string accountNumber)
        {
            // Returns null for a null or empty number, or when no account matches. With duplicate
            // numbers the first in list order wins.
            if (string.IsNullOrEmpty(accountNumber)) return null;
            return _subAccounts.FirstOrDefault(a => a.AccountNumber == accountNumber);
        }

        /// <summary>
        /// Returns a new list, so callers can add or remove entries without changing the
        /// controller's own list; the account objects are shared.
        /// </summary>
        public List<BankSubAccount> GetAllAccounts() => new List<BankSubAccount>(_subAccounts);

        /// <summary>
        /// Null or empty when no one is logged in.
        /// </summary>
        public string GetCurrentUsername() => _currentUser;
    }
}
