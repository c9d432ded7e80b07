/*
 * Builds the changing part of the laundering screen. It gathers the player's sub-accounts that
 * still hold unlaundered money, picks one as the source, records business and operation counts,
 * and lists each owned business as a card. Everything goes under one DynContent child so a refresh
 * can remove it with a single destroy. The summary and source label are created empty and filled
 * by UpdateLaunderingValues, which must therefore run last. The selected source index survives
 * rebuilds and resets to 0 when it falls out of range.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;
using DradeNor.Economy;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Builds the laundering modal's changing part under one child named "DynContent", which
        /// RefreshLaunderingModal destroys before calling this again: the summary line, the source
        /// account selector and one card per owned business.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildLaunderingContent()
        {
            var dyn = new GameObject("DynContent");
            dyn.transform.SetParent(_launderingModal.transform, false);
            UiBuilders.Fill(dyn.AddComponent<RectTransform>(), new Vector2(0.02f, 0.02f), new Vector2(0.98f, 0.95f));

            // Source accounts: real accounts holding dirty money.
            _launderEligibleAccounts.Clear();
            if (_subAccounts != null)
            {
                foreach (var acct in _subAccounts)
                {
                    if (acct == null || IsPaperAccount(acct) || IsGameFundsAccount(acct) || IsOnlineGameBalanceAccount(acct)) continue;
                    if (acct.UnlaunderedBalance > 0f) _launderEligibleAccounts.Add(acct);
                }
            }
            // Clamps after the list shrinks: index 2 with only two eligible accounts becomes 0,
            // and a negative index also resets to 0. With no eligible accounts the source is null,
            // and both the source row and each card receive that null.
            if (_launderSelectedAccountIndex >= _launderEligibleAccounts.Count || _launderSelectedAccountIndex < 0) _launderSelectedAccountIndex = 0;
            BankSubAccount source = _launderEligibleAccounts.Count > 0 ? _launderEligibleAccounts[_launderSelectedAccountIndex] : null;

            var bizList = LaunderingSystem.GetOwnedBusinesses();
            int totalOps = 0;
            foreach (var b in bizList)
            {
                // A business whose operations throw counts as zero operations instead of stopping
                // the build.
                try { var ops = b.LaunderingOperations; if (ops != null) totalOps += ops.Count; } catch { }
            }
            // Stored on every build, even when the list is empty. The totals cover all owned
            // businesses, including any whose card fails below.
            _launderLastBizCount = bizList.Count;
            _launderLastOpCount = totalOps;

            // Left empty here; UpdateLaunderingValues writes the summary.
            _launderSummaryText = CreateText(dyn.transform, "", 12, FontStyle.Normal, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
            _launderSummaryText.rectTransform.anchorMin = new Vector2(0f, 0.93f);
            _launderSummaryText.rectTransform.anchorMax = new Vector2(1f, 1f);

            // Source row: [◄] account — $dirty [►]
            var srcRow = CreateBox(dyn.transform, new Vector2(0f, 0.86f), new Vector2(1f, 0.92f));
            srcRow.name = "SourceRow";
            var fromLabel = CreateText(srcRow.transform, "Launder from:", 11, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextDim);
            fromLabel.rectTransform.anchorMin = new Vector2(0.02f, 0f);
            fromLabel.rectTransform.anchorMax = new Vector2(0.2f, 1f);
            // The arrows and the source label exist only when there is a source; the arrows call
            // CycleLaunderSourceAccount with -1 or +1.
            if (source != null)
            {
                SettingsRowUi.ButtonAt(srcRow.transform, "◄", new Vector2(0.2f, 0.1f), new Vector2(0.27f, 0.9f), _font, () => CycleLaunderSourceAccount(-1));
                _launderSourceLabel = CreateText(srcRow.transform, "", 11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.5f, 1f, 0.6f));
                _launderSourceLabel.rectTransform.anchorMin = new Vector2(0.27f, 0f);
                _launderSourceLabel.rectTransform.anchorMax = new Vector2(0.91f, 1f);
                SettingsRowUi.ButtonAt(srcRow.transform, "►", new Vector2(0.91f, 0.1f), new Vector2(0.98f, 0.9f), _font, () => CycleLaunderSourceAccount(1));
            }
            else
            {
                var none = CreateText(srcRow.transform, "No unlaundered funds in your accounts", 11, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
                none.rectTransform.anchorMin = new Vector2(0.2f, 0f);
            }

            // Business cards in a scroll list; each card sets its own preferred height.
            var listRegion = CreateBox(dyn.transform, Vector2.zero, new Vector2(1f, 0.85f));
            listRegion.name = "BizList";
            listRegion.GetComponent<Image>().color = new Color(0.06f, 0.06f, 0.08f, 1f);
            listRegion.AddComponent<Mask>().showMaskGraphic = true;
            var scroll = listRegion.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            var content = new GameObject("Content");
            content.transform.SetParent(listRegion.transform, false);
            var contentRT = content.AddComponent<RectTransform>();
            contentRT.anchorMin = new Vector2(0f, 1f);
            contentRT.anchorMax = new Vector2(1f, 1f);
            contentRT.pivot = new Vector2(0.5f, 1f);
            contentRT.sizeDelta = Vector2.zero;
            // Width is stretched, and heights come from each card's preferred size without being
            // expanded. The ContentSizeFitter then sizes the content to the total: two cards of
            // 100 give 6+100+6+100+6 = 218.
            var layout = content.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 6;
            layout.padding = new RectOffset(6, 6, 6, 6);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = contentRT;

            // With no businesses only this placeholder is added, and the loop below runs zero
            // times.
            if (bizList.Count == 0)
            {
                var empty = new GameObject("NoBusinesses");
                empty.transform.SetParent(content.transform, false);
                empty.AddComponent<LayoutElement>().preferredHeight = 60f;
                CreateText(empty.transform, "You don't own any businesses yet.\nBuy one in the game to launder money.", 12, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            }
            // A null account list is replaced by an empty one so every card receives a list.
            var accounts = _subAccounts ?? new List<BankSubAccount>();
            foreach (var biz in bizList)
            {
                // Each card is built inside its own try, so one failing business is logged and
                // skipped while the rest still appear.
                try { BuildBusinessLaunderCard(content.transform, biz, source, accounts); }
                catch (System.Exception ex) { DabLogger.Minor(DabLogger.LogModule.LAUNDER, "Business card failed: " + ex.Message); }
            }

            // Fills the summary, source label and live values.
            UpdateLaunderingValues();
        }
    }
}
