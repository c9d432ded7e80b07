/*
 * Drives a banking window that is built in code on a Unity canvas. It also builds the window's
 * sign-in and account-creation pages. Open shows the canvas and picks the dashboard or the login
 * page by whether _currentUser is set. It then freezes the player's camera look, movement and item
 * equipping. Close saves funds for a signed-in user, hides the canvas and undoes each freeze.
 * EnsureFrozen reapplies the freeze only while the window is open. The login page keeps its
 * Remember Me and Auto Login toggles consistent with each other and persists them through
 * SaveLoginSettings. ShowLogin and ShowRegister switch panels by toggling GameObject activity and
 * null-check each panel first.
 */
using System;
using System.Linq;
using System.Text.Json;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine.SceneManagement;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Messaging;

namespace DradeNor;

public partial class BankController : MonoBehaviour
{
    /// <summary>
    /// Makes the window visible, routes to a page and takes control away from the player; Close
    /// must undo every step done here.
    /// </summary>
    private void Open()
    {
        _isOpen = true;
        _canvasGO.SetActive(true);
        // Clears any modal left over from the last session before a page is shown, so a new open
        // never starts with a stale dialog on top.
        CloseAllModals();
        // A non-empty _currentUser means a session is still signed in, so the dashboard is
        // reopened directly instead of asking for credentials again.
        if (!string.IsNullOrEmpty(_currentUser))
        {
            ShowDashboard();
            RefreshDashboardHeader();
        }
        else
        {
            ShowLogin();
        }
        // When the balances can't be read, the targets keep their previous values and no animation
        // is started.
        if (GameBalances.TryGet(out var cash, out var card))
        {
            // On the first successful read the shown values jump straight to the real ones.
            // Animating from zero would make the totals visibly count up the first time the window
            // opens; the flag only has AnimateBalances write them once.
            if (!_balanceInitialized)
            {
                _displayedCash = _targetCash = cash;
                _displayedCard = _targetCard = card;
                _balanceInitialized = true;
                _balanceAnimating = true;
            }
            else
            {
                // Later opens only move the targets; the displayed values are left where they were
                // so the change can be animated from the old amounts.
                _targetCash = cash;
                _targetCard = card;
                _balanceAnimating = true;
            }
        }
        if (PlayerSingleton<PlayerCamera>.InstanceExists)
        {
            // The "DopeBanking" key must match the one removed in Close and checked in
            // EnsureFrozen, or the camera's active UI list would keep a dead entry.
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
        // Records a deadline of now plus DRAG_THRESHOLD_TIME on the unscaled clock, so the
        // deadline still runs out when the game's time scale is changed or zero.
        _blockInputUntilTime = Time.unscaledTime + DRAG_THRESHOLD_TIME;
    }

    /// <summary>
    /// Mirrors Open step by step, but funds are saved first, while the signed-in user is still
    /// known.
    /// </summary>
    private void Close()
    {
        _isOpen = false;
        // Saving is skipped with no user signed in, since there is no account to attach the funds
        // or withdrawal state to.
        if (!string.IsNullOrEmpty(_currentUser))
        {
            SaveGameFunds();
            SaveGameFundsWithdrawalState();
        }
        CloseAllModals();
        _canvasGO.SetActive(false);
        if (PlayerSingleton<PlayerCamera>.InstanceExists)
        {
            PlayerSingleton<PlayerCamera>.Instance.RemoveActiveUIElement("DopeBanking");
            PlayerSingleton<PlayerCamera>.Instance.SetCanLook(true);
            PlayerSingleton<PlayerCamera>.Instance.LockMouse();
        }
        if (PlayerSingleton<PlayerMovement>.InstanceExists)
        {
            PlayerSingleton<PlayerMovement>.Instance.CanMove = true;
        }
        if (PlayerSingleton<PlayerInventory>.InstanceExists)
        {
            PlayerSingleton<PlayerInventory>.Instance.SetEquippingEnabled(true);
        }
        // Closing sets the same input deadline as opening, so a click that closes the window is
        // treated the same way as one that opens it.
        _blockInputUntilTime = Time.unscaledTime + DRAG_THRESHOLD_TIME;
    }

    /// <summary>
    /// Safe to call repeatedly: when the window is closed it returns at once, and otherwise it
    /// reasserts the freeze in case something else released the camera, movement or equipping.
    /// </summary>
    private void EnsureFrozen()
    {
        if (!_isOpen)
        {
            return;
        }
        if (PlayerSingleton<PlayerCamera>.InstanceExists)
        {
            var pc = PlayerSingleton<PlayerCamera>.Instance;
            // The membership check stops repeated calls from adding the same UI key more than
            // once, which a single RemoveActiveUIElement in Close would then have to clear.
            if (!pc.activeUIElements.Contains("DopeBanking"))
            {
                pc.AddActiveUIElement("DopeBanking");
            }
            pc.SetCanLook(false);
            pc.FreeMouse();
        }
        if (PlayerSingleton<PlayerMovement>.InstanceExists)
        {
            PlayerSingleton<PlayerMovement>.Instance.CanMove = false;
        }
        if (PlayerSingleton<PlayerInventory>.InstanceExists)
        {
            PlayerSingleton<PlayerInventory>.Instance.SetEquippingEnabled(false);
        }
    }

    /// <summary>
    /// Builds the login page under parent and stores the error label, both inputs and both toggles
    /// in fields that ShowLogin and OnLoginClicked use later. The panel stays active, so login is
    /// the default visible page.
    /// </summary>
    private void SetupLogin(Transform parent)
    {
        _loginPanel = new GameObject("LOGIN_Page");
        _loginPanel.transform.SetParent(parent, false);
        var prt = _loginPanel.AddComponent<RectTransform>();
        // Zero offsets with 0..1 anchors stretch the panel to fill its parent at any resolution;
        // every element below uses the same anchor-only sizing.
        prt.anchorMin = Vector2.zero;
        prt.anchorMax = Vector2.one;
        prt.offsetMin = Vector2.zero;
        prt.offsetMax = Vector2.zero;
        _loginPanel.AddComponent<Image>().color = BankTheme.PanelBg;

        var authCard = new GameObject("LoginAuthCard");
        authCard.transform.SetParent(_loginPanel.transform, false);
        var authRt = authCard.AddComponent<RectTransform>();
        // The card takes 40% of the page width (0.30 to 0.70) and 72% of its height (0.14 to
        // 0.86), centred.
        authRt.anchorMin = new Vector2(0.30f, 0.14f);
        authRt.anchorMax = new Vector2(0.70f, 0.86f);
        authRt.offsetMin = Vector2.zero;
        authRt.offsetMax = Vector2.zero;
        authCard.AddComponent<Image>().color = BankTheme.CardBg;
        var authOutline = authCard.AddComponent<Outline>();
        authOutline.effectColor = (BankTheme.IsDark ? new Color(0.360f, 0.360f, 0.420f, 1f) : new Color(0.700f, 0.700f, 0.760f, 1f));
        authOutline.effectDistance = new Vector2(1f, -1f);
        ApplySoftShadow(authCard, 0.3f, -3f);

        var headerBar = new GameObject("LoginHeaderBar");
        headerBar.transform.SetParent(authCard.transform, false);
        var headerBarRt = headerBar.AddComponent<RectTransform>();
        // The accent strip is 1.5% of the card height (0.900 to 0.915), drawn as a thin line above
        // the logo.
        headerBarRt.anchorMin = new Vector2(0.04f, 0.900f);
        headerBarRt.anchorMax = new Vector2(0.96f, 0.915f);
        headerBarRt.offsetMin = Vector2.zero;
        headerBarRt.offsetMax = Vector2.zero;
        headerBar.AddComponent<Image>().color = BankTheme.Accent;

        var logoText = CreateText(authCard.transform, "DradeNor", 22, FontStyle.Bold, TextAnchor.UpperCenter, BankTheme.Accent);
        logoText.rectTransform.anchorMin = new Vector2(0.05f, 0.800f);
        logoText.rectTransform.anchorMax = new Vector2(0.95f, 0.890f);
        logoText.rectTransform.offsetMin = Vector2.zero;
        logoText.rectTransform.offsetMax = Vector2.zero;
        var loginSubtitle = CreateText(authCard.transform, "Sign in to continue to your account dashboard.", 13, FontStyle.Italic, TextAnchor.UpperCenter, BankTheme.TextSecondary);
        loginSubtitle.rectTransform.anchorMin = new Vector2(0.08f, 0.750f);
        loginSubtitle.rectTransform.anchorMax = new Vector2(0.92f, 0.800f);
        loginSubtitle.rectTransform.offsetMin = Vector2.zero;
        loginSubtitle.rectTransform.offsetMax = Vector2.zero;

        CreateAuthBadge(authCard.transform, "SECURE SESSION", new Vector2(0.08f, 0.690f), new Vector2(0.48f, 0.740f));
        CreateAuthBadge(authCard.transform, "ANTI-TAMPER ACTIVE", new Vector2(0.52f, 0.690f), new Vector2(0.92f, 0.740f));

        // The error label starts empty and is filled later; its red colour is fixed and does not
        // follow the theme.
        _loginError = CreateText(authCard.transform, "", 13, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.35f, 0.35f));
        _loginError.rectTransform.anchorMin = new Vector2(0.08f, 0.610f);
        _loginError.rectTransform.anchorMax = new Vector2(0.92f, 0.680f);
        _loginError.rectTransform.offsetMin = Vector2.zero;
        _loginError.rectTransform.offsetMax = Vector2.zero;

        _loginUserInput = CreateModalInputCard(authCard.transform, "USERNAME", "username", new Vector2(0.08f, 0.480f), new Vector2(0.92f, 0.630f));
        _loginPassInput = CreateModalInputCard(authCard.transform, "PASSWORD", "password", new Vector2(0.08f, 0.310f), new Vector2(0.92f, 0.460f));
        // Password mode masks the typed characters in the field; it is set after creation because
        // CreateModalInputCard builds a plain field.
        _loginPassInput.contentType = InputField.ContentType.Password;

        var rememberMeObj = new GameObject("RememberMeCheck");
        rememberMeObj.transform.SetParent(authCard.transform, false);
        var rmRt = rememberMeObj.AddComponent<RectTransform>();
        rmRt.anchorMin = new Vector2(0.08f, 0.250f);
        rmRt.anchorMax = new Vector2(0.120f, 0.300f);
        rmRt.offsetMin = Vector2.zero;
        rmRt.offsetMax = Vector2.zero;
        var rmBg = rememberMeObj.AddComponent<Image>();
        rmBg.color = new Color(0.15f, 0.15f, 0.18f, 1f);
        var rmOutline = rememberMeObj.AddComponent<Outline>();
        rmOutline.effectColor = new Color(0.4f, 0.4f, 0.45f, 1f);
        rmOutline.effectDistance = new Vector2(1f, -1f);
        var rmCheck = CreateText(rememberMeObj.transform, "", 14, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.3f, 0.7f, 0.4f, 1f));
        rmCheck.rectTransform.anchorMin = Vector2.zero;
        rmCheck.rectTransform.anchorMax = Vector2.one;
        rmCheck.rectTransform.offsetMin = Vector2.zero;
        rmCheck.rectTransform.offsetMax = Vector2.zero;
        _rememberMeToggle = rememberMeObj.AddComponent<Toggle>();
        _rememberMeToggle.targetGraphic = rmBg;
        // The initial state comes from the persisted setting, and the check mark text is set by
        // hand because this toggle has no graphic assigned to show its checked state.
        _rememberMeToggle.isOn = RememberCredentials;
        rmCheck.text = RememberCredentials ? "X" : "";
        _rememberMeToggle.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<bool>>(new Action<bool>((val) => {
            RememberCredentials = val;
            rmCheck.text = val ? "X" : "";
            // Unchecking Remember Me disables Auto Login and wipes the saved username and
            // password, so nothing stays stored after the user opts out.
            if (!val)
            {
                // turning off remember me also turns off auto login
                AutoLoginEnabled = false;
                // Setting isOn on a Unity Toggle fires that toggle's own listener when the value
                // changes, so the Auto Login handler also runs here and clears its check mark and
                // saves.
                if (_autoLoginToggle != null) _autoLoginToggle.isOn = false;
                _savedUsername = "";
                _savedPassword = "";
            }
            // Settings are saved on every change in either direction, so the stored state always
            // matches the checkboxes.
            SaveLoginSettings();
        })));
        var rmLabel = CreateText(authCard.transform, "Remember Me", 11, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
        rmLabel.rectTransform.anchorMin = new Vector2(0.13f, 0.250f);
        rmLabel.rectTransform.anchorMax = new Vector2(0.45f, 0.300f);
        rmLabel.rectTransform.offsetMin = Vector2.zero;
        rmLabel.rectTransform.offsetMax = Vector2.zero;

        var autoLoginObj = new GameObject("AutoLoginCheck");
        autoLoginObj.transform.SetParent(authCard.transform, false);
        var alRt = autoLoginObj.AddComponent<RectTransform>();
        alRt.anchorMin = new Vector2(0.520f, 0.250f);
        alRt.anchorMax = new Vector2(0.560f, 0.300f);
        alRt.offsetMin = Vector2.zero;
        alRt.offsetMax = Vector2.zero;
        var alBg = autoLoginObj.AddComponent<Image>();
        alBg.color = new Color(0.15f, 0.15f, 0.18f, 1f);
        var alOutline = autoLoginObj.AddComponent<Outline>();
        alOutline.effectColor = new Color(0.4f, 0.4f, 0.45f, 1f);
        alOutline.effectDistance = new Vector2(1f, -1f);
        var alCheck = CreateText(autoLoginObj.transform, "", 14, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.3f, 0.7f, 0.4f, 1f));
        alCheck.rectTransform.anchorMin = Vector2.zero;
        alCheck.rectTransform.anchorMax = Vector2.one;
        alCheck.rectTransform.offsetMin = Vector2.zero;
        alCheck.rectTransform.offsetMax = Vector2.zero;
        _autoLoginToggle = autoLoginObj.AddComponent<Toggle>();
        _autoLoginToggle.targetGraphic = alBg;
        _autoLoginToggle.isOn = AutoLoginEnabled;
        alCheck.text = AutoLoginEnabled ? "X" : "";
        _autoLoginToggle.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<bool>>(new Action<bool>((val) => {
            AutoLoginEnabled = val;
            alCheck.text = val ? "X" : "";
            // auto login requires remember me, enable it automatically
            if (val)
            {
                RememberCredentials = true;
                if (_rememberMeToggle != null) _rememberMeToggle.isOn = true;
                rmCheck.text = "X";
            }
            SaveLoginSettings();
        })));
        var alLabel = CreateText(authCard.transform, "Auto Login", 11, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
        alLabel.rectTransform.anchorMin = new Vector2(0.570f, 0.250f);
        alLabel.rectTransform.anchorMax = new Vector2(0.920f, 0.300f);
        alLabel.rectTransform.offsetMin = Vector2.zero;
        alLabel.rectTransform.offsetMax = Vector2.zero;

        // The login button submits through OnLoginClicked, and the second button switches pages in
        // place through ShowRegister without rebuilding anything.
        CreateAccountDetailActionButton(authCard.transform, "LoginSubmitBtn", "LOGIN", new Vector2(0.08f, 0.140f), new Vector2(0.92f, 0.240f), new Action(OnLoginClicked), true, false);
        CreateAccountDetailActionButton(authCard.transform, "GoRegisterBtn", "CREATE NEW ACCOUNT", new Vector2(0.08f, 0.030f), new Vector2(0.92f, 0.120f), new Action(ShowRegister), false, false);

        var authFooter = CreateText(authCard.transform, "Protected by anti-tamper account controls", 12, FontStyle.Italic, TextAnchor.LowerCenter, BankTheme.TextDim);
        authFooter.rectTransform.anchorMin = new Vector2(0.08f, 0.000f);
        authFooter.rectTransform.anchorMax = new Vector2(0.92f, 0.045f);
        authFooter.rectTransform.offsetMin = Vector2.zero;
        authFooter.rectTransform.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Builds the account-creation page with the same structure as the login page. The page is
    /// slightly wider and taller, with 42% of the width and 80% of the height. It is left inactive
    /// until ShowRegister activates it.
    /// </summary>
    private void SetupRegister(Transform parent)
    {
        _registerPanel = new GameObject("CREATE_ACCOUNT_Page");
        _registerPanel.transform.SetParent(parent, false);
        var prt = _registerPanel.AddComponent<RectTransform>();
        prt.anchorMin = Vector2.zero;
        prt.anchorMax = Vector2.one;
        prt.offsetMin = Vector2.zero;
        prt.offsetMax = Vector2.zero;
        _registerPanel.AddComponent<Image>().color = BankTheme.PanelBg;

        var authCard = new GameObject("RegisterAuthCard");
        authCard.transform.SetParent(_registerPanel.transform, false);
        var authRt = authCard.AddComponent<RectTransform>();
        authRt.anchorMin = new Vector2(0.29f, 0.10f);
        authRt.anchorMax = new Vector2(0.71f, 0.90f);
        authRt.offsetMin = Vector2.zero;
        authRt.offsetMax = Vector2.zero;
        authCard.AddComponent<Image>().color = BankTheme.CardBg;
        var authOutline = authCard.AddComponent<Outline>();
        authOutline.effectColor = (BankTheme.IsDark ? new Color(0.360f, 0.360f, 0.420f, 1f) : new Color(0.700f, 0.700f, 0.760f, 1f));
        authOutline.effectDistance = new Vector2(1f, -1f);
        ApplySoftShadow(authCard, 0.3f, -3f);

        var headerBar = new GameObject("RegisterHeaderBar");
        headerBar.transform.SetParent(authCard.transform, false);
        var headerBarRt = headerBar.AddComponent<RectTransform>();
        headerBarRt.anchorMin = new Vector2(0.04f, 0.910f);
        headerBarRt.anchorMax = new Vector2(0.96f, 0.925f);
        headerBarRt.offsetMin = Vector2.zero;
        headerBarRt.offsetMax = Vector2.zero;
        headerBar.AddComponent<Image>().color = BankTheme.Accent;

        var title = CreateText(authCard.transform, "CREATE YOUR ACCOUNT", 22, FontStyle.Bold, TextAnchor.UpperCenter, BankTheme.Accent);
        title.rectTransform.anchorMin = new Vector2(0.08f, 0.830f);
        title.rectTransform.anchorMax = new Vector2(0.92f, 0.900f);
        title.rectTransform.offsetMin = Vector2.zero;
        title.rectTransform.offsetMax = Vector2.zero;
        var regSubtitle = CreateText(authCard.transform, "Choose credentials and a nickname for your primary account.", 13, FontStyle.Italic, TextAnchor.UpperCenter, BankTheme.TextSecondary);
        regSubtitle.rectTransform.anchorMin = new Vector2(0.08f, 0.780f);
        regSubtitle.rectTransform.anchorMax = new Vector2(0.92f, 0.830f);
        regSubtitle.rectTransform.offsetMin = Vector2.zero;
        regSubtitle.rectTransform.offsetMax = Vector2.zero;

        CreateAuthBadge(authCard.transform, "UNIQUE USERNAME", new Vector2(0.08f, 0.710f), new Vector2(0.48f, 0.760f));
        CreateAuthBadge(authCard.transform, "NO SETUP FEES", new Vector2(0.52f, 0.710f), new Vector2(0.92f, 0.760f));

        // Unlike the login error, this label anchors to the top and is set up for rich text and
        // wrapping, because ShowRegister writes a coloured, multi-word warning into it.
        _registerError = CreateText(authCard.transform, "", 13, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.35f, 0.35f));
        _registerError.rectTransform.anchorMin = new Vector2(0.08f, 0.610f);
        _registerError.rectTransform.anchorMax = new Vector2(0.92f, 0.700f);
        _registerError.rectTransform.offsetMin = Vector2.zero;
        _registerError.rectTransform.offsetMax = Vector2.zero;
        _registerError.supportRichText = true;
        _registerError.horizontalOverflow = HorizontalWrapMode.Wrap;
        // Vertical overflow lets a wrapped warning spill below its 9% tall box instead of being
        // cut off.
        _registerError.verticalOverflow = VerticalWrapMode.Overflow;

        _regUserInput = CreateModalInputCard(authCard.transform, "USERNAME", "user", new Vector2(0.08f, 0.440f), new Vector2(0.92f, 0.590f));
        _regPassInput = CreateModalInputCard(authCard.transform, "PASSWORD", "pass", new Vector2(0.08f, 0.280f), new Vector2(0.92f, 0.430f));
        _regPassInput.contentType = InputField.ContentType.Password;
        // The nickname field is a third input only on this page, and OnRegisterClicked reads it
        // with the username and password.
        _regNickInput = CreateModalInputCard(authCard.transform, "NICKNAME", "main", new Vector2(0.08f, 0.120f), new Vector2(0.92f, 0.270f));

        // The two buttons split the bottom row at 0.49 and 0.51, leaving a small gap between
        // submit and back.
        CreateAccountDetailActionButton(authCard.transform, "RegisterSubmitBtn", "CREATE ACCOUNT", new Vector2(0.08f, 0.030f), new Vector2(0.49f, 0.110f), new Action(OnRegisterClicked), true, false);
        CreateAccountDetailActionButton(authCard.transform, "BackToLoginBtn", "BACK TO LOGIN", new Vector2(0.51f, 0.030f), new Vector2(0.92f, 0.110f), new Action(ShowLogin), false, false);

        // Hidden once built, so that only the login page is visible when both pages share a
        // parent.
        _registerPanel.SetActive(false);
    }

    /// <summary>
    /// The attribute keeps this helper out of the class's Il2Cpp registration, so it is only
    /// callable from managed code such as the setup methods here.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void CreateAuthBadge(Transform parent, string text, Vector2 anchorMin, Vector2 anchorMax)
    {
        // Spaces are stripped from the object name, so "SECURE SESSION" becomes
        // "AuthBadge_SECURESESSION"; two badges with the same text would share a name.
        var badge = new GameObject("AuthBadge_" + text.Replace(" ", ""));
        badge.transform.SetParent(parent, false);
        var rt = badge.AddComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        var img = badge.AddComponent<Image>();
        // Badge colours follow BankTheme.IsDark at build time only; a later theme change does not
        // recolour badges that already exist.
        img.color = BankTheme.IsDark ? new Color(0.16f, 0.16f, 0.21f, 1f) : new Color(0.9f, 0.9f, 0.94f, 1f);
        var outline = badge.AddComponent<Outline>();
        outline.effectColor = BankTheme.IsDark ? new Color(0.340f, 0.340f, 0.400f, 1f) : new Color(0.720f, 0.720f, 0.780f, 1f);
        outline.effectDistance = new Vector2(1f, -1f);
        var label = CreateText(badge.transform, text, 10, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent);
        label.rectTransform.anchorMin = Vector2.zero;
        label.rectTransform.anchorMax = Vector2.one;
        // The label fills the badge minus 6 pixels on each side, so text centred in a narrow badge
        // does not touch the outline.
        label.rectTransform.offsetMin = new Vector2(6f, 0f);
        label.rectTransform.offsetMax = new Vector2(-6f, 0f);
    }

    /// <summary>
    /// Hides the dashboard and register panels and shows login. This is also the page Open falls
    /// back to when no user is signed in.
    /// </summary>
    private void ShowLogin()
    {
        if (_dashboardPanel)
        {
            _dashboardPanel.SetActive(false);
        }
        if (_registerPanel)
        {
            _registerPanel.SetActive(false);
        }
        if (_loginPanel)
        {
            _loginPanel.SetActive(true);
        }
        // UpdateUrl("/login") is called on every switch, even when the panels were already in this
        // state.
        UpdateUrl("/login");
        
        // Pre-fill saved credentials if Remember Me is enabled
        if (RememberCredentials && !string.IsNullOrEmpty(_savedUsername))
        {
            if (_loginUserInput != null)
            {
                _loginUserInput.text = _savedUsername;
            }
            if (_loginPassInput != null)
            {
                // The password is filled whenever a username was saved, even if the saved password
                // is empty.
                _loginPassInput.text = _savedPassword;
            }
        }
        
        // Restore toggle states
        if (_rememberMeToggle != null)
        {
            _rememberMeToggle.isOn = RememberCredentials;
        }
        if (_autoLoginToggle != null)
        {
            _autoLoginToggle.isOn = AutoLoginEnabled;
        }
    }

    /// <summary>
    /// Switches from login to account creation. It recomputes the warning each time because the
    /// violation state can change between visits.
    /// </summary>
    private void ShowRegister()
    {
        if (_loginPanel)
        {
            _loginPanel.SetActive(false);
        }
        if (_registerPanel)
        {
            _registerPanel.SetActive(true);
        }
        UpdateUrl("/register");
        // The prior-violation check reads from Main.AccountsPath on every visit, so a new
        // violation recorded since the last visit shows up here.
        if (BankSecurity.HasPriorViolations(Main.AccountsPath))
        {
            UiBuilders.SetError(_registerError, "<color=red>WARNING: $5,000 PENALTY applies due to prior security violation!</color>");
        }
        else
        {
            // Clearing the label on the clean path stops an earlier penalty warning or
            // registration error from lingering on the page.
            UiBuilders.SetError(_registerError, "");
        }
    }
}
