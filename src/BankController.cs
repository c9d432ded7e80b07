/*
 * Declares the state of the BankController MonoBehaviour, which backs an in-game banking
 * interface. The fields hold references to its canvas, panels, modals, inputs, toggles and labels,
 * plus session flags, timers, selected list positions and cached values. Instance fields belong to
 * one component, while the static fields keep one copy for the whole process: the font, the
 * weather and overlay objects, and the positioning references. Fields without initializers start
 * at null, false or zero. The explicit initializers set the non-zero starting positions, one value
 * of -1, the default-on auto-save flag, the fixed intervals and the hashing parameters.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Il2CppFishNet;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using System.Text.Json;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Messaging.Channels;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.LevelManagement;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI;
using Il2CppFunly.SkyStudio;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        // ==================== GLOBAL FONT ====================
        private static UnityEngine.Font _font;

        // ==================== INTERNAL ====================
        private GameObject _canvasGO, _dimmer, _loginPanel, _registerPanel, _dashboardPanel;
        /// <summary>
        /// The login and registration inputs are distinct components, so text typed into one form
        /// stays separate from the other; all five are null until assigned.
        /// </summary>
        private InputField _loginUserInput, _loginPassInput, _regUserInput, _regPassInput, _regNickInput;
        /// <summary>
        /// Each form has its own error label, so a message written to one does not appear on the
        /// other.
        /// </summary>
        private Text _loginError, _registerError;
        private RawImage _avatarImage; // Passport photo from Web API
        /// <summary>
        /// Starts false, so a newly added component begins in the closed state.
        /// </summary>
        private bool _isOpen;
        /// <summary>
        /// Null until a user is stored; a null string and an empty string are different values for
        /// any check made against this field.
        /// </summary>
        private string _currentUser;
        private PassportPhotoBooth _photoBooth; // Photo booth instance

        // ==================== WEB API ====================
        private const string BaseUrl = "https://bank-service.example";
        
        /// <summary>
        /// Starts false, so the service is treated as unavailable until something records
        /// otherwise.
        /// </summary>
        private bool _webApiAvailable = false;
        /// <summary>
        /// Zero until assigned, so zero is the value read before any user id has been stored.
        /// </summary>
        private int _webApiUserId = 0;
        /// <summary>
        /// Paired with PORTFOLIO_SYNC_INTERVAL. Measured against a clock that starts near zero, the
        /// starting value of 0 means the first 10-unit interval is counted from the clock's start.
        /// </summary>
        private float _lastPortfolioSyncTime = 0f;
        /// <summary>
        /// A plain bool, unlike the volatile map-sync flags further down, so it carries no
        /// cross-thread visibility guarantee of its own.
        /// </summary>
        private bool _isProcessingWebActions = false; // Prevent race conditions
        private bool _accountFrozen = false; // Set to true when server returns ACCOUNT_FROZEN
        /// <summary>
        /// A const, so the value is fixed at compile time and copied into each place that reads it;
        /// changing it means rebuilding.
        /// </summary>
        private const float PORTFOLIO_SYNC_INTERVAL = 10.0f; // Sync portfolio every 10 seconds

        // Debug URL text tracking (for triple-tap debug)
        private Text _urlText;

        // Dashboard preview elements
        private float _blockInputUntilTime = 0f; // Prevent accidental clicks when opening dashboard
        /// <summary>
        /// Three separate Text references declared in one statement; none is assigned here.
        /// </summary>
        private Text _welcomeOnPhoto, _accountStatusText, _balancesText;

        // Version check - displayed in dashboard footer
        private Text _versionText;
        /// <summary>
        /// Kept separate from _versionCheckRunning, so a finished check and an in-progress check
        /// are tracked by different flags; both start false.
        /// </summary>
        private bool _versionChecked = false;
        private bool _versionCheckRunning = false;
        // Update required modal - shown when versions don't match
        private GameObject _updateRequiredModal;
        /// <summary>
        /// Written as a fully qualified type, which names the type exactly whichever using
        /// directives are in scope.
        /// </summary>
        private UnityEngine.UI.Text _updateRequiredYourVer;
        private UnityEngine.UI.Text _updateRequiredServerVer;
        /// <summary>
        /// Starts false, so no version mismatch is assumed until one is recorded.
        /// </summary>
        private bool _versionMismatch = false;
        private Text _updateRequiredMsgText;

        // Sub accounts
        private GameObject _accountsPanel;
        private Text _accountsHeader, _accountsEmptyText;
        /// <summary>
        /// The sub-account scroll area is held at three levels, as a GameObject, a RectTransform
        /// and a ScrollRect, so each can be used without looking up another component.
        /// </summary>
        private GameObject _accountsScrollGO;
        private RectTransform _accountsContent;
        private ScrollRect _accountsScroll;
        /// <summary>
        /// Both buttons are held as Button components rather than GameObjects, so their click
        /// handlers and interactable state can be reached directly.
        /// </summary>
        private Button _openAccountBtn;
        private Button _logoutBtn;
        
        // Open Account Modal
        private GameObject _modalDim;
        private GameObject _openAccountModal;
        /// <summary>
        /// These are separate Toggle references; nothing in these declarations places them in a
        /// ToggleGroup or makes them exclusive.
        /// </summary>
        private Toggle _toggleChecking, _toggleSavings, _toggleInvestment;
        /// <summary>
        /// The two funding-source toggles are also independent references, declared apart from the
        /// three account-type toggles above.
        /// </summary>
        private Toggle _fundCash, _fundCard;
        private InputField _friendlyNameInput, _depositInput;
        private Text _openAccountError;

        // Account closed modal
        private GameObject _accountClosedModal;
        /// <summary>
        /// The closed-account modal keeps one Text for its message, while the frozen modal below
        /// splits its content into a reason and a steps label.
        /// </summary>
        private Text _accountClosedText;
        
        // Account frozen modal - blocking overlay when server returns ACCOUNT_FROZEN
        private GameObject _accountFrozenModal;
        private Text _accountFrozenReasonText;
        private Text _accountFrozenStepsText;

        private GameObject _accountDetailModal;
        /// <summary>
        /// A single Text for the detail modal's body, next to the tab bar and the active-tab index
        /// declared below.
        /// </summary>
        private Text _accountDetailText;

        // Account Detail Modal Tab Bar
        private GameObject _accountDetailTabBar;
        private int _activeAccountDetailTab = 0; // 0=General, 1=Budget, 2=Portfolio
        /// <summary>
        /// Remembers which account the detail modal is showing, so each tab can be drawn for the
        /// same account.
        /// </summary>
        private BankSubAccount _currentViewedAccount; // track which account is being viewed

        /// <summary>
        /// The withdraw and deposit modals are declared together but are separate objects.
        /// </summary>
        private GameObject _withdrawModal, _depositModal;

        private GameObject _transferModal;
        private InputField _transferAmountInput;
        private Text _transferError;
        /// <summary>
        /// Start at 0 and 1, so the source and destination selections begin on different positions
        /// rather than the same one.
        /// </summary>
        private int _transferFromIndex = 0, _transferToIndex = 1;
        /// <summary>
        /// Labels for the two selected positions, declared next to the indices they describe.
        /// </summary>
        private Text _transferFromText, _transferToText;

        // Statement Modal
        private GameObject _statementModal;
        private Text _statementText;
        private int _statementRangeIndex = 0; // 0=1 month, 1=3 months, 2=6 months, 3=1 year, 4=all time

        // History Modal (per-account, grouped by day, search, filters)
        private GameObject _historyModal;
        /// <summary>
        /// Held apart from the scroll view's GameObject, so rows can be rebuilt under the content
        /// while the scroll view itself is shown or hidden.
        /// </summary>
        private GameObject _historyContent;   // inner content GO (child of scroll view "Content")
        private GameObject _historyScrollGO;  // ScrollView GO to toggle visibility
        private InputField _historySearchInput;
        /// <summary>
        /// Three filter toggles whose order lines up with the codes in _historyFilterMode; that
        /// mode's default of 0 corresponds to the first toggle.
        /// </summary>
        private Toggle _historyFilterAll, _historyFilterIn, _historyFilterOut;
        private int _historyFilterMode = 0; // 0=All, 1=In, 2=Out

        // Recurring Transfers
        private GameObject _recurringModal;
        private GameObject _recurringTabBar;
        /// <summary>
        /// Defaults to 0, so the recurring modal opens on the first of its two codes.
        /// </summary>
        private int _activeRecurringTab = 0; // 0=Create, 1=Manage
        private Text _recurringError;
        private Text _recurringFromText, _recurringToText;
        /// <summary>
        /// Starts at 1, the same initial value as _transferToIndex.
        /// </summary>
        private int _recurringToIndex = 1;
        /// <summary>
        /// Amount and interval are text inputs, so their contents arrive as strings that have to be
        /// parsed before use.
        /// </summary>
        private InputField _recurringAmountInput, _recurringEveryInput;
        private Text _recurringUnitText;
        private InputField _recurringLabelInput;
        private GameObject _recurringListContentGO;
        private RectTransform _recurringListContentRT;
        /// <summary>
        /// A next-time value of 0 is already reached by any non-negative clock reading, so a
        /// comparison against it passes on the first check.
        /// </summary>
        private float _nextRecurringCheckTime = 0f;

        private GameObject _settingsModal, _cryptoModal;

        // Displayed (animated) balance values
        private float _displayedCash, _displayedCard;
        /// <summary>
        /// The targets are separate floats from the displayed values declared above, so the shown
        /// balance can lag behind its target. A float keeps about seven significant digits; for
        /// example, 123456.78 is stored as 123456.78125.
        /// </summary>
        private float _targetCash, _targetCard;
        /// <summary>
        /// Starts false, so no balance animation is assumed to be running at start.
        /// </summary>
        private bool _balanceAnimating = false;
        /// <summary>
        /// Starts false, so the displayed balances are marked as not yet set.
        /// </summary>
        private bool _balanceInitialized = false;
        private float _balanceRefreshTimer = 0f; // Timer for periodic API balance refresh
        /// <summary>
        /// Starts at 0 like the refresh timer above, but as a separate field the two timers advance
        /// and reset independently.
        /// </summary>
        private float _tamperCheckTimer = 0f;
        
        // Game Purchase Settings Modal
        private GameObject _gamePurchaseSettingsPage;
        /// <summary>
        /// The enable toggle, account dropdown and status text make up the game-purchase page
        /// declared above.
        /// </summary>
        private UnityEngine.UI.Toggle _gamePurchaseEnableToggle;
        private GameObject _gamePurchaseAccountDropdown;
        private UnityEngine.UI.Text _gamePurchaseStatusText;
        private GameObject _cryptoListGO;
        private RectTransform _cryptoListRT;
        /// <summary>
        /// No initializer, so it starts at 0f.
        /// </summary>
        private float _nextCryptoUpdate;
        
        // Crypto Modals
        private GameObject _cryptoBuyModal;
        private GameObject _cryptoSellModal;
        private GameObject _cryptoChartModal;
        private InputField _cryptoAmountInput;
        private Text _cryptoCalculationText;
        /// <summary>
        /// Symbol and name are kept as separate strings and are null until a coin is chosen.
        /// </summary>
        private string _cryptoCurrentSymbol;
        private string _cryptoCurrentName;
        /// <summary>
        /// Price and holding are cached as floats for the current coin, so they keep their values
        /// until overwritten.
        /// </summary>
        private float _cryptoCurrentPrice;
        private float _cryptoCurrentHolding;
        /// <summary>
        /// Buy and sell each keep their own selected account, so choosing an account in one flow
        /// leaves the other unchanged.
        /// </summary>
        private BankSubAccount _cryptoSelectedAccount;
        private BankSubAccount _cryptoSellSelectedAccount;
        /// <summary>
        /// Starts false, so sell-all mode is off until it is switched on.
        /// </summary>
        private bool _sellAllMode = false;

        // Close Account
        private GameObject _closeAccountModal;
        private Text _closeAccountError;
        /// <summary>
        /// The close-account modal keeps separate info and error labels, so a message in one leaves
        /// the text in the other.
        /// </summary>
        private Text _closeAccountInfo;
        
        // Investment Portfolio
        private Text _portfolioTotalText;

        // Account count, renaming and close-account withdrawal
        private int _userAccountCount;
        /// <summary>
        /// Paired with _renamingAccount: one holds the input being edited and the other holds the
        /// account that input belongs to.
        /// </summary>
        private InputField _activeRenameInput;
        private BankSubAccount _renamingAccount;
        /// <summary>
        /// A toggle sitting next to the close-account modal fields declared above.
        /// </summary>
        private UnityEngine.UI.Toggle _closeAccountWithdrawToggle;

        /// <summary>
        /// Two Toggle references declared in one statement.
        /// </summary>
        private UnityEngine.UI.Toggle _overdraftToggle, _twoFactorToggle;
        /// <summary>
        /// Two InputFields declared in one statement.
        /// </summary>
        private InputField _pinInput, _savingsGoalInput;
        private Text _settingsError;
        /// <summary>
        /// Separate from _settingsError, so a summary and an error can be shown at the same time.
        /// </summary>
        private Text _settingsAccountSummaryText;
        // Bank Settings Modal
        private GameObject _bankSettingsModal;
        private GameObject _securitySettingsPage;
        
        // Money Laundering Modal
        private GameObject _launderingModal;
        private float _launderRefreshTimer = 0f;
        /// <summary>
        /// A const of 3.0, the same value as CHAT_POLL_INTERVAL, but kept as its own constant so
        /// the two can be changed independently.
        /// </summary>
        private const float LAUNDER_REFRESH_INTERVAL = 3.0f;
        /// <summary>
        /// Starts at 0, the first position in whatever list it indexes.
        /// </summary>
        private int _launderSelectedAccountIndex = 0;
        private Text _enforceLaunderingBadge;
        /// <summary>
        /// The bool and the badge Text are separate fields, so changing one does not change the
        /// other; the value starts false.
        /// </summary>
        private bool _enforceLaunderingValue = false;
        private Text _launderSummaryText;
        private Text _launderSourceLabel;
        private GameObject _launderUpgradePopup;
        /// <summary>
        /// Starts at -1, a value that no zero-based list position can equal, unlike the other
        /// selection indices here, which start at 0.
        /// </summary>
        private int _launderUpgradePayIndex = -1;

        // Bank Settings Tab Bar
        private GameObject _settingsTabBar;
        private InputField _settingsSearchInput;
        private int _activeSettingsTab = 0; // 0=General, 1=Security, 2=Products, 3=Mod Security, 4=Mod Config, 5=Minimap, 7=Shortcuts, 8=Debug
        private GameObject _modConfigPage;
        private RectTransform _modConfigModListContent;
        private RectTransform _modConfigSettingsContent;
        private Text _modConfigSelectedModText;
        private Text _modConfigStatusText;
        /// <summary>
        /// Explicitly null, so no mod is selected at start.
        /// </summary>
        private ModConfigManager.ModInfo _modConfigSelectedMod = null;
        private InputField _modConfigSearchInput;
        private Toggle _modConfigAutoSaveToggle;
        /// <summary>
        /// Starts true, unlike most flags in this class, so auto-save is on by default.
        /// </summary>
        private bool _modConfigAutoSave = true;
        private Text _modConfigModInfoText;
        private InputField _modConfigSettingFilterInput;
        /// <summary>
        /// Starts false, so the full rather than the compact view is the default.
        /// </summary>
        private bool _modConfigCompactView = false;
        private Toggle _modConfigCompactToggle;
        private GameObject _modConfigGlobalSearchPanel;
        private InputField _modConfigGlobalSearchInput;
        /// <summary>
        /// The global search has its own panel, input and results container, separate from the
        /// per-mod setting filter input above.
        /// </summary>
        private RectTransform _modConfigGlobalSearchResults;

        // Storage Vault
        private GameObject _storageVaultPage;
        private RectTransform _storageVaultItemsContent;
        /// <summary>
        /// Vault items and inventory items have separate content containers, so each list can be
        /// rebuilt on its own.
        /// </summary>
        private RectTransform _storageVaultInventoryContent;
        private Text _storageVaultStatusText;
        private Text _storageVaultSlotsText;
        private Text _storageVaultStackText;
        private Text _storageVaultWeightText;
        /// <summary>
        /// The statistics area is split across three Text labels: left, value and right.
        /// </summary>
        private Text _storageVaultStatsLeftText;
        private Text _storageVaultStatsValueText;
        private Text _storageVaultStatsRightText;
        private GameObject _storageVaultCategoryBar;

        // Online Vault
        private GameObject _onlineVaultPage;
        private RectTransform _onlineVaultItemsContent;
        private Text _onlineVaultStatusText;
        private Text _onlineVaultSlotsText;
        private Text _onlineVaultStackText;
        /// <summary>
        /// The online vault has a sync label, which the local storage vault fields do not have.
        /// </summary>
        private Text _onlineVaultSyncText;
        private Text _onlineVaultUpgradeSlotsText;
        private Text _onlineVaultUpgradeSlotsNextText;
        private Text _onlineVaultUpgradeStackText;
        private Text _onlineVaultUpgradeStackNextText;
        private Text _onlineVaultUpgradeAccountText;
        private Button _onlineVaultUpgradeSlotsBtn;
        private Button _onlineVaultUpgradeStackBtn;
        private GameObject _onlineVaultUpgradeAccountsParent;
        /// <summary>
        /// Starts at 0 like the other upgrade account indices.
        /// </summary>
        private int _onlineVaultUpgradeSelectedAccountIdx = 0;
        private GameObject _onlineVaultUpgradeModal;
        /// <summary>
        /// Starts false, so no online-vault refresh is marked as in progress at start.
        /// </summary>
        private bool _isRefreshingOnlineVault = false;
        private GameObject _onlineVaultSelectorBar;
        private GameObject _onlineVaultSelectorParent;

        // Online Vault Withdraw Modal
        private GameObject _onlineVaultWithdrawModal;
        private Text _onlineVaultWithdrawTitle;
        private Text _onlineVaultWithdrawQtyText;
        private Text _onlineVaultWithdrawMaxLabel;
        private Slider _onlineVaultWithdrawSlider;
        /// <summary>
        /// Stack id, maximum quantity and item name are plain fields, so they keep their values
        /// between openings of the withdraw modal until overwritten.
        /// </summary>
        private string _onlineVaultWithdrawStackId = "";
        private int _onlineVaultWithdrawMaxQty = 0;
        private string _onlineVaultWithdrawItemName = "";

        // Drag & Drop State (Polling-based for IL2CPP compatibility)
        private bool _isDraggingVaultItem = false;
        /// <summary>
        /// Separate from _isDraggingVaultItem, so the two drag directions keep their own flags;
        /// both start false.
        /// </summary>
        private bool _isDraggingFromInventory = false;
        /// <summary>
        /// Explicitly null, so no ghost object exists until a drag creates one.
        /// </summary>
        private GameObject _dragGhostUI = null;
        private Text _dragQuantityText = null;
        private float _dragStartTime = 0f;
        /// <summary>
        /// A const of 0.15; measured in seconds, that is 150 milliseconds.
        /// </summary>
        private const float DRAG_THRESHOLD_TIME = 0.15f;

        // Vault Upgrade Modal
        private GameObject _vaultUpgradeModal;
        /// <summary>
        /// Each row holds current, next and cost labels for one upgrade; there are three rows here
        /// for slots, stack and weight.
        /// </summary>
        private Text _vaultUpgradeSlotsCurrent, _vaultUpgradeSlotsNext, _vaultUpgradeSlotsCost;
        private Text _vaultUpgradeStackCurrent, _vaultUpgradeStackNext, _vaultUpgradeStackCost;
        private Text _vaultUpgradeWeightCurrent, _vaultUpgradeWeightNext, _vaultUpgradeWeightCost;
        private Text _vaultUpgradeAccountLabel;
        private int _vaultUpgradeSelectedAccountIndex = 0;

        // Sell Trash Modal
        private GameObject _sellTrashModal;
        private RectTransform _sellTrashListContent;
        private RectTransform _sellTrashAccountListContent;
        private Text _sellTrashTotalText;
        private Text _sellTrashError;
        private Text _sellTrashEmptyText;
        /// <summary>
        /// The selected account is kept as an account-number string instead of a list index, unlike
        /// most selection fields in this class.
        /// </summary>
        private string _sellTrashSelectedAccountNumber;

        // Vault Sell Item Confirmation Modal
        private GameObject _vaultSellModal;
        private Text _vaultSellItemName;
        private Text _vaultSellValueText;
        private Text _vaultSellAccountLabel;
        /// <summary>
        /// The confirmation toggle and the sell button are stored together for the sell modal.
        /// </summary>
        private UnityEngine.UI.Toggle _vaultSellConfirmToggle;
        private UnityEngine.UI.Button _vaultSellButton;
        private int _vaultSellSelectedAccountIndex = 0;
        private string _vaultSellCurrentStackId;
        /// <summary>
        /// The current value is held as a float alongside the stack id of the item being sold.
        /// </summary>
        private float _vaultSellCurrentValue;

        // Vault Weight Info Modal
        private GameObject _vaultWeightInfoModal;

        // Dealer Inventory Page
        private GameObject _dealerInventoryPage;
        private RectTransform _dealerInventoryItemsContent;
        private RectTransform _dealerInventoryPlayerContent;
        private Transform _dealerSelectorContainer;
        /// <summary>
        /// The game's Dealer type, fully qualified; null until a dealer is picked.
        /// </summary>
        private Il2CppScheduleOne.Economy.Dealer _selectedDealer;
        private Text _dealerSlotCountText;
        private Text _dealerCashText;
        private Text _dealerStatusText;
        private Text _dealerStatsLeftText;
        private Text _dealerStatsCashText;

        // Dealer Upgrade Modal
        private GameObject _dealerUpgradeModal;
        /// <summary>
        /// The dealer upgrade modal has two rows of labels, slots and stack, one fewer than the
        /// vault upgrade modal, which also has weight.
        /// </summary>
        private Text _dealerUpgradeSlotsCurrent, _dealerUpgradeSlotsNext, _dealerUpgradeSlotsCost;
        private Text _dealerUpgradeStackCurrent, _dealerUpgradeStackNext, _dealerUpgradeStackCost;
        private Text _dealerUpgradeAccountLabel;
        private int _dealerUpgradeSelectedAccountIndex = 0;

        // Employee Wage Management
        private GameObject _wageManagerPage;
        private RectTransform _wageManagerContent;
        private Text _wageManagerStatusText, _wageManagerSummaryText, _wageManagerPaySourceLabel;
        /// <summary>
        /// Starts false, so automatic payment is off by default.
        /// </summary>
        private bool _autoPayAll = false;
        private float _wageAutoPayLastCheck = 0f;
        /// <summary>
        /// Starts false, so no payment is marked as done for the current day at start.
        /// </summary>
        private bool _wageAutoPayDoneToday = false;
        private Text _wageAccountLabel;
        /// <summary>
        /// Starts at 0 like the other account selection indices.
        /// </summary>
        private int _wageSelectedAccountIndex = 0;
        
        // Master AI Assistant Button
        private Image _masterAiBtnImg;
        /// <summary>
        /// Each button keeps an Image and Text pair, so its background and its label can be changed
        /// separately; seven such pairs are declared here.
        /// </summary>
        private Text _masterAiBtnLabel;
        private Image _bedBtnImg;
        private Text _bedBtnLabel;
        private Image _w247BtnImg;
        private Text _w247BtnLabel;
        private Image _colBtnImg;
        private Text _colBtnLabel;
        private Image _unstuckBtnImg;
        private Text _unstuckBtnLabel;
        private Image _smartBtnImg;
        private Text _smartBtnLabel;
        private Image _autoPayBtnImg;
        private Text _autoPayBtnLabel;

        // Employee Upgrade Modal
        private GameObject _empUpgradeModal;
        private Text _empUpgradeTitleText, _empUpgradeSubtitleText, _empUpgradeStatusText;
        private Text _empUpgradeAccountText;
        private int _empUpgradeSelectedAccountIndex = 0;
        private RectTransform _empUpgradeContent;
        /// <summary>
        /// Fully qualified InputField, used for renaming the employee being managed.
        /// </summary>
        private UnityEngine.UI.InputField _empRenameInput;
        private string _empUpgradeCurrentGuid; // Track which employee we're managing
        private bool _empUpgradesApplied = false; // Guard against repeated upgrade application

        // Notification Settings
        private GameObject _notificationSettingsPage;
        /// <summary>
        /// Toggles declared on shared lines; each name is a separate field that is null until
        /// assigned.
        /// </summary>
        private UnityEngine.UI.Toggle _notifyDepositsToggle, _notifyWithdrawalsToggle, _notifyTransfersToggle, _notifyRecurringTransfersToggle;
        private UnityEngine.UI.Toggle _notifyInterestToggle, _notifyLowBalanceToggle, _notifyCryptoBuySellToggle, _notifyCryptoPriceAlertsToggle;
        private UnityEngine.UI.Toggle _notifyPortfolioChangesToggle, _notifyAchievementsToggle, _notifyGoalsProgressToggle, _notifyGoalsReachedToggle, _notifyNewGoalToggle;
        private UnityEngine.UI.Toggle _notifyLoansToggle, _notifyLoanRemindersToggle, _notifyPredictionsToggle, _notifyCreditScoreToggle, _notifyNewAccountToggle;
        private UnityEngine.UI.Toggle _notifyBalanceSummaryToggle;
        // New category toggles
        private UnityEngine.UI.Toggle _notifyDealerCollectionsToggle, _notifyPurchasesToggle, _notifyPurchaseAlertsToggle, _notifyPaymentSettingsToggle;
        private UnityEngine.UI.Toggle _notifyVaultUpgradesToggle, _notifyDealerUpgradesToggle, _notifyOnlineVaultToggle;
        private UnityEngine.UI.Toggle _notifyEmployeeUpgradesToggle, _notifyAutopayFailedToggle, _notifyWagePaymentsToggle;
        private UnityEngine.UI.Toggle _notifyStuckRecoveryToggle, _notifyTaskSpeedToggle, _notifyMiscSalesToggle;
        /// <summary>
        /// These two toggles sit with the notification toggles but belong to separate settings, the
        /// weight speed option and the vault hotkey.
        /// </summary>
        private UnityEngine.UI.Toggle _weightAffectsSpeedToggle;
        private UnityEngine.UI.Toggle _vaultHotkeyToggle;
        
        // Minimap Settings Page
        private GameObject _minimapSettingsPage;
        private Toggle _minimapEnabledToggle;
        private Toggle _minimapShowTimeToggle;
        private Toggle _minimapSquareShapeToggle;
        private Toggle _minimapTrackContractsToggle;
        private Toggle _minimapTrackPropertiesToggle;
        private Toggle _minimapTrackVehiclesToggle;
        private Toggle _minimapShowCompassToggle;
        private Toggle _minimapShowGpsToggle;
        private Toggle _minimapDayNightToggle;
        private Toggle _minimapSpeedometerToggle;
        /// <summary>
        /// The eleven minimap toggles match one-for-one with the eleven snapshot bools declared
        /// below.
        /// </summary>
        private Toggle _minimapTrackDealersToggle;
        
        // Security Cameras Page
        private GameObject _securityCamerasPage;

        // Trash Grabber Settings Page
        private GameObject _trashGrabberSettingsPage;
        private Toggle _trashGrabberEnabledToggle;
        private Toggle _trashGrabberOverfillToggle;
        private Toggle _trashGrabberAutoPickupToggle;
        private Toggle _trashGrabberQuickDumpToggle;
        private Toggle _trashGrabberMuteSoundToggle;
        private Toggle _trashGrabberAutoBagToggle;
        private Toggle _trashGrabberShowValueToggle;
        private Slider _trashGrabberRadiusSlider;
        private Text _trashGrabberRadiusValueLabel;
        /// <summary>
        /// An array of Images, null until created; _trashGrabberSelectedColorIndex is a position in
        /// this array.
        /// </summary>
        private Image[] _trashGrabberColorButtons;
        /// <summary>
        /// Starts at 0, the first color button.
        /// </summary>
        private int _trashGrabberSelectedColorIndex = 0;

        // Trash Grabber Snapshot (for reset to defaults)
        private bool _trashGrabberSnapEnabled, _trashGrabberSnapOverfill, _trashGrabberSnapAutoPickup;
        /// <summary>
        /// The snapshot keeps one bool for each of the seven trash grabber toggles.
        /// </summary>
        private bool _trashGrabberSnapQuickDump, _trashGrabberSnapMuteSound, _trashGrabberSnapAutoBag;
        private bool _trashGrabberSnapShowValue;
        /// <summary>
        /// Color is stored as three float components, while the page tracks the selection as a
        /// button index.
        /// </summary>
        private float _trashGrabberSnapRadius, _trashGrabberSnapColorR, _trashGrabberSnapColorG, _trashGrabberSnapColorB;

        // Minimap Snapshot (for reset to defaults)
        private bool _minimapSnapEnabled, _minimapSnapShowTime, _minimapSnapSquare;
        /// <summary>
        /// Together with the line above, these form eleven bools, one for each minimap toggle.
        /// </summary>
        private bool _minimapSnapTrackContracts, _minimapSnapTrackProperties, _minimapSnapTrackVehicles;
        private bool _minimapSnapShowCompass, _minimapSnapShowGps, _minimapSnapDayNight;
        private bool _minimapSnapSpeedometer, _minimapSnapTrackDealers;

        // Chat Settings Page
        private GameObject _chatSettingsPage;
        private Toggle _chatEnabledToggle;
        private Toggle _chatTimestampsToggle;
        private Toggle _chatHudToggle;
        private Toggle _chatNotifyToggle;
        private InputField _chatInputField;
        private Transform _chatMessageContainer;
        private ScrollRect _chatScrollRect;
        /// <summary>
        /// Starts at 0 and is paired with CHAT_POLL_INTERVAL, set to 3.0.
        /// </summary>
        private float _chatPollTimer = 0f;
        private const float CHAT_POLL_INTERVAL = 3.0f;
        /// <summary>
        /// A long, so message ids beyond the int range still fit; it starts at 0.
        /// </summary>
        private long _chatLastId = 0;
        private float _chatRateLimitTimer = 0f; // Client-side rate limit (15s between sends)

        // Map view sync (web platform reads the player's fullscreen map camera state)
        private volatile bool _isSyncingToWeb = false;
        /// <summary>
        /// Map-view sync uses a 2.0 interval, shorter than the portfolio's 10.0 and the chat poll's
        /// 3.0.
        /// </summary>
        private const float MAP_VIEW_SYNC_INTERVAL = 2.0f;
        private float _lastMapViewSyncTime = 0f;
        /// <summary>
        /// Declared volatile, so a value written on one thread is seen by reads on other threads
        /// without being cached.
        /// </summary>
        private volatile bool _isSyncingMapView = false;

        // Chat HUD notification overlay
        private GameObject _chatHudCanvas;
        private GameObject _chatHudCard;
        private CanvasGroup _chatHudCanvasGroup;
        private Image _chatHudCardBg;     // source-color-tinted card background
        private Text _chatHudSourceBadge; // "DISCORD" or "MOD CHAT"
        private Text _chatHudUsername;
        private Text _chatHudMessage;
        private Text _chatHudTimestamp;
        /// <summary>
        /// Timer, slide progress and the three state flags together describe where the overlay is
        /// in its show, stay and hide cycle; all start at zero or false.
        /// </summary>
        private float _chatHudTimer = 0f;
        private float _chatHudSlideProgress = 0f;
        private bool _chatHudIsVisible = false;
        private bool _chatHudIsAnimatingIn = false;
        private bool _chatHudIsAnimatingOut = false;
        /// <summary>
        /// A long like _chatLastId but kept separately, so the last id shown on the overlay can
        /// differ from the last id fetched.
        /// </summary>
        private long _chatHudLastShownId = 0;
        private const float CHAT_HUD_SHOW_DURATION = 3.0f;
        /// <summary>
        /// A const of 0.4, shorter than the 3.0 show duration.
        /// </summary>
        private const float CHAT_HUD_ANIM_DURATION = 0.4f;

        // Chat HUD positioning
        private static BankController _chatHudPositioningController;
        /// <summary>
        /// Static, so a single overlay and a single controller reference are shared by all
        /// instances of this class.
        /// </summary>
        private static GameObject _chatHudPositioningOverlay;
        /// <summary>
        /// These four statics keep the original anchor position and size. Since they are static,
        /// one saved set exists for the whole process.
        /// </summary>
        private static float _chatHudOrigAnchorX;
        private static float _chatHudOrigAnchorY;
        private static float _chatHudOrigWidth;
        private static float _chatHudOrigHeight;

        // Debug Settings Pages
        private GameObject _debugSettingsPage;
        private GameObject _debugAdvancedSettingsPage;
        private Toggle _debugEnabledToggle;
        private Toggle _debugMirrorToConsoleToggle;
        private Toggle _debugStackTraceToggle;
        private Toggle _debugMillisecondsToggle;
        private Toggle _debugAutoRefreshToggle;
        /// <summary>
        /// Four severity toggles, one for each severity named in the field names.
        /// </summary>
        private Toggle _debugSuccessSeverityToggle;
        private Toggle _debugMinorSeverityToggle;
        private Toggle _debugCriticalSeverityToggle;
        private Toggle _debugUnknownSeverityToggle;
        private Text _debugFileSizeText;
        private Text _debugBackupCountText;
        private Text _debugAutoRefreshSecondsText;
        private RectTransform _debugLogContent;
        private Text _debugLogCountText;
        private Text _debugStatsText;
        private Text _debugModuleFilterText;
        private InputField _debugSearchInput;
        /// <summary>
        /// Starts false, so automatic refresh is off until enabled.
        /// </summary>
        private bool _debugAutoRefreshEnabled;
        /// <summary>
        /// No initializer, so it starts at 0f.
        /// </summary>
        private float _debugNextAutoRefreshTime;
        private ScrollRect _debugLogScrollRect;

        // Furniture Shop Page
        private GameObject _furnitureShopPage;
        private Text _furnitureAccountLabel;
        private Text _furnitureStatusText;
        /// <summary>
        /// No initializer, so it starts at 0, the first account position.
        /// </summary>
        private int _furnitureSelectedAccountIndex;
        private RectTransform _furnitureContentRT;

        // Graffiti Settings Page
        private GameObject _graffitiSettingsPage;
        private Toggle _graffitiEnabledToggle;
        private Toggle _graffitiOverrideResolutionToggle;
        private Toggle _graffitiOverridePaintCapToggle;
        private Toggle _graffitiEnableMipmapsToggle;
        private Toggle _graffitiAllowAnywhereToggle;
        private Toggle _graffitiPlacementPreviewToggle;
        private Text _graffitiResolutionText;
        private Text _graffitiPaintCapText;
        private Text _graffitiStatusText;
        private GameObject _graffitiGalleryContainer;
        private string _selectedGraffitiImagePath;
        private Text _graffitiGalleryEmptyText;
        private RectTransform _graffitiContentRT;
        /// <summary>
        /// Four bools mirror four of the six graffiti toggles; mipmaps and placement preview have
        /// toggles but no bool here.
        /// </summary>
        private bool _graffitiToolkitEnabled;
        private bool _graffitiOverrideResolution;
        private bool _graffitiOverridePaintCap;
        private bool _graffitiAllowAnywhere;

        // ==================== RAINBOW SKY ====================
        private static GameObject _windParticleContainer;
        /// <summary>
        /// These statics hold one copy for the whole process and outlive any single component. A
        /// destroyed Unity object compares equal to null through UnityEngine.Object's equality
        /// operator.
        /// </summary>
        private static GameObject _rainbowObject;
        private static GameObject _heatHazeOverlay;
        private static GameObject _snowContainer;
        private static TimeOfDayController _timeOfDayController;
        private static WeatherController _weatherController;
        private static RainDownfallController _rainController;
        private static LightningController _lightningController;

        // ==================== RAIN SYSTEM ====================
        private static GameObject _rainContainer;
        /// <summary>
        /// Static rain camera and lightning objects, shared in the same way as the sky references
        /// above.
        /// </summary>
        private static Camera _rainCamera;
        private static GameObject _lightningCanvas;
        private static Image _lightningFlashImage;
        private static GameObject _lightningBoltContainer;

        // ==================== FOG SYSTEM ====================
        private static GameObject _fogOverlayCanvas;
        /// <summary>
        /// Static fog overlay and fog debug objects, each kept as a canvas plus a component for
        /// direct access.
        /// </summary>
        private static Image _fogOverlayImage;
        private static GameObject _fogDebugCanvas;
        private static Text _fogDebugText;

        // ==================== WEATHER ALERT SYSTEM ====================
        private static GameObject _weatherAlertCanvas;
        /// <summary>
        /// The alert keeps its title, message and background as separate statics, so each can be
        /// changed on its own.
        /// </summary>
        private static Text _weatherAlertTitle;
        private static Text _weatherAlertMessage;
        private static Image _weatherAlertBg;

        // ==================== WEATHER AUDIO ====================
        private static GameObject _weatherAudioHolder;
        /// <summary>
        /// Four static audio sources play six static clips: rain and light rain share one source,
        /// wind and strong wind share another, and snow and crickets have one source each.
        /// </summary>
        private static AudioSource _rainAudioSource;
        private static AudioSource _windAudioSource;
        private static AudioSource _snowAudioSource;
        private static AudioSource _cricketsAudioSource;
        private static AudioClip _rainClip;
        private static AudioClip _lightRainClip;
        private static AudioClip _windClip;
        private static AudioClip _windStrongClip;
        private static AudioClip _snowClip;
        private static AudioClip _cricketsClip;

        // ==================== WEATHER SETTINGS UI ====================
        private GameObject _weatherSettingsPage;
        private GameObject _weatherForecastPage;
        private Toggle _weatherEnabledToggle;
        private Slider _weatherVolumeSlider;
        private Text _weatherVolumeValueLabel;
        private Text _weatherStatusText;
        private Text _weatherCurrentText;
        private Text _weatherNextText;
        private Text _weatherDisabledOverlay;
        private Text _weatherStatsText;

        // ==================== WEIGHT ALERT POPUP ====================
        private static GameObject _weightAlertCanvas;
        /// <summary>
        /// Static icon, background and three text lines for the weight popup, declared after its
        /// canvas.
        /// </summary>
        private static Image _weightAlertBg;
        private static Image _weightAlertIcon;
        private static Text _weightAlertTitle;
        private static Text _weightAlertMessage;
        private static Text _weightAlertSubtext;

        // ==================== CLOUD SHADOW PROJECTOR ====================
        private static GameObject _cloudShadowProjector;

        // ==================== MINIMAP POSITIONING ====================
        private static BankController _minimapPositioningController;
        /// <summary>
        /// Static like the chat overlay positioning fields, so one saved original position and
        /// scale is kept for the process.
        /// </summary>
        private static GameObject _minimapPositioningOverlay;
        private static float _minimapOrigX;
        private static float _minimapOrigY;
        private static float _minimapOrigScale;

        // Account Shortcuts UI
        private bool _isWaitingForVaultHotkey = false;
        /// <summary>
        /// Shows the current vault hotkey; it is paired with _isWaitingForVaultHotkey, which starts
        /// false.
        /// </summary>
        private Text _vaultHotkeyButtonText;
        private UnityEngine.UI.Toggle _rememberMeToggle;
        private UnityEngine.UI.Toggle _autoLoginToggle;
        /// <summary>
        /// Starts false, so automatic login has not yet been tried when the component starts.
        /// </summary>
        private bool _autoLoginAttempted = false;
        /// <summary>
        /// Starts at 0 and is measured against BALANCE_SUMMARY_INTERVAL, which is 600.
        /// </summary>
        private float _lastBalanceSummaryTime = 0f;
        private const float BALANCE_SUMMARY_INTERVAL = 600f; // 10 minutes
        
        // Loan Management UI
        private GameObject _loanManagementPage;
        private GameObject _requestLoanModal;
        private GameObject _loanManagementExternalButton; // Separate button outside modal
        private InputField _loanAmountInput, _loanTermInput;
        /// <summary>
        /// Three term toggles for 3, 6 and 12 months, separate from the free-text term input above.
        /// </summary>
        private Toggle _loan3MonthToggle, _loan6MonthToggle, _loan12MonthToggle;
        private Text _loanPreviewText, _loanError;
        /// <summary>
        /// Both cooldowns start at 0, so neither delays its first check.
        /// </summary>
        private float _loanTimerUpdateCooldown = 0f;
        /// <summary>
        /// Starts at 0 like the other account selection indices.
        /// </summary>
        private int _loanDepositAccountIndex = 0;
        private Text _loanDepositAccountText;
        private float _loanReminderCheckCooldown = 0f;
        
        // Bank Setup UI (SYNCED toggles)
        private UnityEngine.UI.Toggle _bank2FAToggle;
        private InputField _bankPinInput;
        private InputField _bank2FAThresholdInput;
        private Text _bankSettingsError;
        
        // PIN Verification Modal
        private GameObject _pinVerificationModal;
        private InputField _pinVerificationInput;
        private Text _pinVerificationError;
        /// <summary>
        /// A single delegate slot: each assignment replaces the earlier callback, and it is null
        /// until set.
        /// </summary>
        private System.Action _pinVerificationCallback;
        
        // PIN Entry Modal (for verification on transfers/withdrawals)
        private GameObject _pinModal;
        /// <summary>
        /// A second PIN modal with its own input, error label and callback, separate from the
        /// verification modal above.
        /// </summary>
        private InputField _pinEntryInput;
        private Text _pinError;
        private System.Action _pinSuccessCallback;
        
        // Withdraw/Deposit Account Selection
        private InputField _withdrawAmountInput;
        
        // Goal Modal
        private GameObject _goalModal;
        private InputField _goalNameInput, _goalAmountInput;
        private Text _goalError;
        /// <summary>
        /// Null until a goal is being edited for an account.
        /// </summary>
        private BankSubAccount _goalEditingAccount;
        private InputField _depositAmountInput;
        /// <summary>
        /// Four separate toggles, two for withdrawal destinations and two for deposit sources.
        /// </summary>
        private UnityEngine.UI.Toggle _withdrawToCash, _withdrawToCard, _depositFromCash, _depositFromCard;
        private Text _withdrawError, _depositError;
        
        // Linked Savings Account Display
        private Text _linkedSavingsText;

        private int _currentGameCategory = 0; // 0=Free+Daily, 1=Pay Credits
        
        // Games Scroll View Management
        private GameObject _gamesScrollContent;
        
                // Games Category Tab Management
        private GameObject _gamesCategoryContainer;
        /// <summary>
        /// Three tab buttons with a matching Image for each, so a tab's look can be changed without
        /// fetching its image.
        /// </summary>
        private UnityEngine.UI.Button _freeTabBtn, _dailyTabBtn, _payTabBtn;
        private UnityEngine.UI.Image _freeTabImg, _dailyTabImg, _payTabImg;

        // Games Balance Display
        private Text _modConfigSelectedLabel;
        /// <summary>
        /// An int, unlike the float account balances above, so game funds hold whole numbers only;
        /// it starts at 0.
        /// </summary>
        private int _gameFundsBalance = 0;
        private Text _gameFundsText;
        private Text _gameBalanceText;
        private UnityEngine.UI.Text _gameFundsLimitText;
        /// <summary>
        /// The funds limit has a text label and its own background object.
        /// </summary>
        private GameObject _gameFundsLimitBg;
        
        // Cash Out System
        private GameObject _cashOutButton;
        /// <summary>
        /// A float total that starts at 0.
        /// </summary>
        private float _withdrawnThisPeriod = 0f;
        /// <summary>
        /// The unit is minutes here, while BALANCE_SUMMARY_INTERVAL gives the same 10 minutes as
        /// 600. A comparison with a clock counting seconds would need 10 × 60 = 600.
        /// </summary>
        private const float WITHDRAWAL_PERIOD_MINUTES = 10f;
        
        // Games Modal
        private GameObject _gamesModal;
        
        // Prediction Game Modal
        private GameObject _predictionModal;
        private InputField _predictionBetInput;
        private Text _predictionAccountLabel;
        private Text _predictionBalanceLabel;
        private Text _predictionWinningsLabel;
        /// <summary>
        /// This selection is separate from the crypto account selections, so each game or flow
        /// keeps its own choice.
        /// </summary>
        private BankSubAccount _predictionSelectedAccount;
        private float _nextPredictionRefresh = 0f;
        /// <summary>
        /// Starts false, so history is hidden by default.
        /// </summary>
        private bool _showPredictionHistory = false;
        /// <summary>
        /// Starts at 0, like _nextPredictionRefresh; the two next-times are kept apart.
        /// </summary>
        private float _nextPredictionTick = 0f;
        
        // Account reload prevention
        private float _nextAccountReloadTime = 0f;
        
        // Crypto Price Refresh Timer (30 seconds)
        private float _lastCryptoPriceRefresh = 0f;
        /// <summary>
        /// A const of 30: three times the portfolio interval of 10 and ten times the chat poll
        /// interval of 3.
        /// </summary>
        private const float CRYPTO_REFRESH_INTERVAL = 30f;
        /// <summary>
        /// Starts false, so no price fetch is marked as in flight.
        /// </summary>
        private bool _isFetchingPrices = false;

        // ==================== HELPERS ====================
        // Local PBKDF2 hash settings
        private const string LocalHashPrefix = "PBKDF2$SHA256$";
        /// <summary>
        /// PBKDF2 repeats its inner hashing this many times per output block, so raising it raises
        /// the cost of every hash in direct proportion. A different count yields a different key
        /// for the same password and salt.
        /// </summary>
        private const int LocalHashIterations = 210000;
        /// <summary>
        /// 16 bytes is 128 bits of salt.
        /// </summary>
        private const int LocalSaltBytes = 16;
        /// <summary>
        /// 32 bytes is 256 bits, equal to the SHA-256 output size, so PBKDF2 needs only one block.
        /// Asking for 33 to 64 bytes would need two blocks and twice the work.
        /// </summary>
        private const int LocalDerivedKeyBytes = 32;
    }
}
