/*
 * Builds the settings page that lets game shops charge a bank account, and runs a keyboard mode
 * for moving and sizing the balance HUD. BuildGamePurchaseSettings creates the rows once and keeps
 * the controller and page in static fields. RefreshAccountDropdown then redraws the account list,
 * the status line and the HUD switch whenever a setting changes, including from its own account
 * buttons. Starting positioning hides the page and calls the controller's Toggle.
 * UpdateHUDPositioning reads held keys each time it is called, so it needs a call every frame,
 * until Enter or Escape toggles the controller back and shows the page again.
 */
using System;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// The Game Purchases settings page: switches paying shops from the bank on or off, picks the
    /// paying account, and shows and places the bank balance HUD. Changes are saved at once through
    /// ShopPaymentIntegration and BankBalanceHUD.
    /// </summary>
    public static class ShopPaymentUI
    {
        /// <summary>
        /// Set by BuildGamePurchaseSettings and replaced by any non-null controller passed to
        /// RefreshAccountDropdown; positioning will not start while it is null.
        /// </summary>
        private static BankController _controller;
        private static GameObject _page;
        private static Toggle _hudToggle;
        /// <summary>
        /// True from StartHUDPositioning until the Enter or Escape that ends the session; it blocks
        /// a second start and gates UpdateHUDPositioning.
        /// </summary>
        private static bool _positioning;
        /// <summary>
        /// The HUD placement and size as they were when positioning began, put back on Escape.
        /// </summary>
        private static float _origX, _origY, _origW, _origH;

        /// <summary>
        /// The pay toggle, the account list container and the status text go back through out
        /// parameters, so the caller can pass them to RefreshAccountDropdown later.
        /// </summary>
        public static void BuildGamePurchaseSettings(GameObject page, RectTransform content, BankController controller,
            out Toggle enableToggle, out GameObject accountDropdown, out Text statusText)
        {
            _controller = controller;
            _page = page;
            Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> text = SettingsRowUi.MakeText;

            // Declared before the toggle so its handler can capture them; they stay null until
            // assigned further down, which is why the handler checks them before refreshing.
            Text status = null;
            GameObject dropdown = null;
            enableToggle = SettingsRowUi.ToggleRow(content, "Pay game purchases from bank", (new Vector2(0f, 0.9f), new Vector2(1f, 1f)), text, v =>
            {
                bool changed = ShopPaymentIntegration.EnableBankPayments != v;   // not when the page only shows the saved state
                ShopPaymentIntegration.EnableBankPayments = v;
                ShopPaymentIntegration.SaveSettings();
                if (changed) BankContact.NotifyPaymentSettingsChange($"<b>PAYMENT SETTINGS</b>\nGame purchases from bank: {(v ? "ON" : "OFF")}");
                // Passes the HUD's current enabled state back in, so the HUD re-applies it after
                // the payment switch changes without altering the HUD setting itself.
                BankBalanceHUD.SetEnabled(BankBalanceHUD.IsEnabled);
                BankBalanceHUD.ForceRefresh();
                if (dropdown != null && status != null) RefreshAccountDropdown(dropdown, status, _controller);
            });
            // Setting isOn can run the handler above; at that point dropdown and status are still
            // null, so only the save and HUD steps run and the list is filled at the end instead.
            enableToggle.isOn = ShopPaymentIntegration.EnableBankPayments;

            var caption = text(content, "Pay from account:", 13, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            UiBuilders.Fill(caption.rectTransform, new Vector2(0f, 0.82f), new Vector2(1f, 0.89f));

            // The "dropdown" is a list of account buttons, rebuilt by RefreshAccountDropdown.
            dropdown = new GameObject("AccountDropdown");
            dropdown.transform.SetParent(content, false);
            UiBuilders.Fill(dropdown.AddComponent<RectTransform>(), new Vector2(0f, 0.4f), new Vector2(1f, 0.81f));
            dropdown.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.15f);
            var layout = dropdown.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4;
            layout.padding = new RectOffset(4, 4, 4, 4);
            // Children get the full width but keep their own height, which each account row sets
            // to 32 through a LayoutElement.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            status = text(content, "", 13, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
            UiBuilders.Fill(status.rectTransform, new Vector2(0f, 0.32f), new Vector2(1f, 0.39f));

            // This switch only saves the HUD setting; unlike the payment switch it sends no bank
            // notification.
            _hudToggle = SettingsRowUi.ToggleRow(content, "Show bank balance HUD", (new Vector2(0f, 0.2f), new Vector2(1f, 0.3f)), text, v =>
            {
                BankBalanceHUD.SetEnabled(v);
                BankBalanceHUD.SaveSettings();
            });
            _hudToggle.isOn = BankBalanceHUD.IsEnabled;
            SettingsRowUi.ButtonAt(content, "Position HUD", new Vector2(0.25f, 0.06f), new Vector2(0.75f, 0.17f), UiBuilders.GetFont(), StartHUDPositioning);

            accountDropdown = dropdown;
            statusText = status;
            // The first fill also sets the HUD switch and the status line from the saved settings.
            RefreshAccountDropdown(dropdown, status, controller);
        }

        /// <summary>Rebuilds the account buttons and the status line, and sets the HUD switch, from the current settings.</summary>
        public static void RefreshAccountDropdown(GameObject dropdown, Text statusText, BankController controller)
        {
            // A null controller keeps the stored one, and the buttons' own refresh calls pass
            // _controller back in.
            if (controller != null) _controller = controller;
            if (dropdown == null) return;
            // Walks the children from the last to the first and destroys each; Destroy finishes at
            // the end of the frame, so old rows linger until then.
            for (int i = dropdown.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(dropdown.transform.GetChild(i).gameObject);

            var accounts = ShopPaymentIntegration.GetAvailableAccounts();
            foreach (var acct in accounts)
            {
                // The handler below stores this number as the paying account when its button is
                // clicked.
                string number = acct.AccountNumber;
                bool selected = number == ShopPaymentIntegration.PaymentAccountNumber;
                // A selected account reads like "● Checking (****1234) — $2,500"; the N0 format
                // adds group separators and rounds the balance to whole dollars.
                var btn = UiBuilders.CreateButton(dropdown.transform, $"{(selected ? "● " : "")}{acct.FriendlyName} (****{acct.Last4}) — ${acct.Balance:N0}", 0f, 0f, 0f, () =>
                {
                    ShopPaymentIntegration.PaymentAccountNumber = number;
                    ShopPaymentIntegration.SaveSettings();
                    BankContact.NotifyPaymentSettingsChange($"<b>PAYMENT SETTINGS</b>\nGame purchases now paid from {acct.FriendlyName} (****{acct.Last4})");
                    BankBalanceHUD.ForceRefresh();
                    // The handler rebuilds the list it sits in, destroying its own button, so the
                    // dot and green colour move to the account just chosen.
                    RefreshAccountDropdown(dropdown, statusText, _controller);
                }, UiBuilders.GetFont());
                btn.gameObject.AddComponent<LayoutElement>().preferredHeight = 32f;
                if (selected) btn.GetComponent<Image>().color = new Color(0.13f, 0.52f, 0.26f, 1f);
            }
            // With no accounts the list shows one placeholder row of the same 32-unit height.
            if (accounts.Count == 0)
            {
                var none = new GameObject("NoAccounts");
                none.transform.SetParent(dropdown.transform, false);
                none.AddComponent<LayoutElement>().preferredHeight = 32f;
                SettingsRowUi.MakeText(none.transform, "No eligible accounts", 13, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            }

            // Keeps the HUD switch in step with changes made elsewhere; setting isOn may run its
            // handler, which saves the HUD setting again.
            if (_hudToggle != null) _hudToggle.isOn = BankBalanceHUD.IsEnabled;
            if (statusText == null) return;
            var payAcct = ShopPaymentIntegration.GetPaymentAccount();
            // Three states: payments off wins over any account, on with no resolvable account asks
            // for a choice, and on with an account names it.
            if (!ShopPaymentIntegration.EnableBankPayments)
                statusText.text = "Bank payments OFF — shops take cash and online balance";
            else if (payAcct == null)
                statusText.text = "<color=#FFB347>Bank payments ON — choose an account</color>";
            else
                statusText.text = $"<color=#21d463>Bank payments ON</color> — paying from {payAcct.FriendlyName} (****{payAcct.Last4})";
        }

        // ---- HUD positioning: arrows move, Page Up/Down resize, Enter saves, Escape cancels ----

        private static void StartHUDPositioning()
        {
            // Ignored while a session runs or before BuildGamePurchaseSettings has stored a
            // controller.
            if (_positioning || _controller == null) return;
            var s = BankBalanceHUD.GetSettings();
            // Snapshot taken before any key is read, so Escape can undo every change made during
            // the session.
            _origX = s.x; _origY = s.y; _origW = s.width; _origH = s.height;
            _positioning = true;
            // The page is hidden and Toggle is called here, and UpdateHUDPositioning reverses both
            // in the opposite order when the session ends.
            if (_page != null) _page.SetActive(false);
            _controller.Toggle();
            DabLogger.Info(DabLogger.LogModule.HUD, "Balance HUD positioning started (arrows move, PgUp/PgDn resize, Enter saves, Esc cancels)");
        }

        public static void UpdateHUDPositioning()
        {
            if (!_positioning) return;
            // The edits below are made on the object GetSettings returns and are then applied by
            // UpdatePosition and UpdateSize.
            var s = BankBalanceHUD.GetSettings();
            const float step = 3f;
            // Held keys act on every call, so the HUD moves 3 units per frame; Up adds to y and
            // Down subtracts from it.
            if (Input.GetKey(KeyCode.LeftArrow)) s.x -= step;
            if (Input.GetKey(KeyCode.RightArrow)) s.x += step;
            if (Input.GetKey(KeyCode.UpArrow)) s.y += step;
            if (Input.GetKey(KeyCode.DownArrow)) s.y -= step;
            if (Input.GetKey(KeyCode.PageUp)) { s.width += 2f; s.height += 0.4f; }
            // Page Down shrinks by 2 and 0.4 per frame but never below 80 wide or 20 high; for
            // example, a width of 81 becomes 80 and then stays there.
            if (Input.GetKey(KeyCode.PageDown)) { s.width = Mathf.Max(80f, s.width - 2f); s.height = Mathf.Max(20f, s.height - 0.4f); }
            BankBalanceHUD.UpdatePosition();
            BankBalanceHUD.UpdateSize();

            // GetKeyDown is true only in the frame of the press, so one Enter or Escape ends the
            // session; if both arrive in the same frame, Escape wins.
            bool save = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            bool cancel = Input.GetKeyDown(KeyCode.Escape);
            if (!save && !cancel) return;
            _positioning = false;
            if (cancel)
            {
                // Escape writes the snapshot back and re-applies it without saving, so the stored
                // settings keep the old placement.
                s.x = _origX; s.y = _origY; s.width = _origW; s.height = _origH;
                BankBalanceHUD.UpdatePosition();
                BankBalanceHUD.UpdateSize();
            }
            else
            {
                BankBalanceHUD.SaveSettings();
            }
            // Reverses the start: toggles the controller back and shows the settings page again.
            _controller?.Toggle();
            if (_page != null) _page.SetActive(true);
        }
    }
}
