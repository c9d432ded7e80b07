/*
 * Shows a small text panel listing product quantities from every contract whose journal entry is
 * visible, grouped by deal window. Initialize must run first: it builds the panel and its text,
 * and Update does nothing until that text exists. Once a second, Update rebuilds the summary,
 * resizes the panel to fit and refreshes visibility. The panel is shown only while the GPS flag
 * from ToggleVisibility is on and the last rebuild produced text. UpdatePosition moves the panel
 * between two fixed vertical offsets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;




namespace DradeNor.Minimap;

[RegisterTypeInIl2Cpp]
public class ProductSummaryDisplayView : MonoBehaviour
{
    private GameObject? summaryDisplayGo;
    private RectTransform? summaryDisplayRT;
    private Text? summaryText;
    private bool showWithGps;
    private bool hasSummaryContent;
    /// <summary>
    /// Starts at 0, so the first rebuild happens once Time.time reaches one second.
    /// </summary>
    private float lastUpdateTime;
    private const float UpdateInterval = 1f;
    private const int Width = 160;
    private const int MinHeight = 40;
    private const int MaxHeight = 220;
    /// <summary>
    /// These are negative y offsets from the parent's bottom edge; with the pivot at the panel's
    /// top, -118 puts the panel's top 118 units below that edge.
    /// </summary>
    private const float PosWhenAlone = -58f;
    private const float PosWhenWithTime = -118f;

    /// <summary>
    /// Fixed print order for the windows, so output does not depend on dictionary order.
    /// </summary>
    private static readonly EDealWindow[] WindowOrder = new[]
    {
        EDealWindow.Morning,
        EDealWindow.Afternoon,
        EDealWindow.Evening,
        EDealWindow.Night
    };

    public ProductSummaryDisplayView(IntPtr ptr) : base(ptr) { }

    public void ToggleVisibility(bool gpsVisible)
    {
        showWithGps = gpsVisible;
        // Re-applies visibility with the new flag and the content state already held.
        UpdateVisibility();
    }

    public void UpdatePosition(bool timeIsVisible)
    {
        // Calls made before Initialize are ignored.
        if (summaryDisplayRT != null)
        {
            float yOffset = timeIsVisible ? PosWhenWithTime : PosWhenAlone;
            summaryDisplayRT.anchoredPosition = new Vector2(0f, yOffset);
        }
    }

    [HideFromIl2Cpp]
    public void Initialize(RectTransform parent, bool initialGpsVisible)
    {
        showWithGps = initialGpsVisible;

        summaryDisplayGo = new GameObject("ProductSummaryDisplay");
        summaryDisplayGo.transform.SetParent(parent, false);
        summaryDisplayRT = summaryDisplayGo.AddComponent<RectTransform>();

        var bgImage = summaryDisplayGo.AddComponent<Image>();
        bgImage.sprite = MinimapUtils.CreateRoundedRectSprite(
            Width,
            MinHeight,
            8f,
            new Color(0f, 0f, 0f, 0.5f),
            2);
        // Sliced type lets the image follow the height that Update sets on the panel.
        bgImage.type = Image.Type.Sliced;

        // Anchors sit at the parent's bottom centre and the pivot at the panel's top, so the panel
        // hangs downward from that point.
        summaryDisplayRT.anchorMin = new Vector2(0.5f, 0f);
        summaryDisplayRT.anchorMax = new Vector2(0.5f, 0f);
        summaryDisplayRT.pivot = new Vector2(0.5f, 1f);
        summaryDisplayRT.anchoredPosition = new Vector2(0f, PosWhenWithTime);
        summaryDisplayRT.sizeDelta = new Vector2(Width, MinHeight);

        var textGo = new GameObject("ProductSummaryText");
        textGo.transform.SetParent(summaryDisplayRT, false);
        summaryText = textGo.AddComponent<Text>();
        summaryText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        summaryText.fontSize = 10;
        summaryText.alignment = TextAnchor.MiddleCenter;
        summaryText.color = Color.white;
        summaryText.horizontalOverflow = HorizontalWrapMode.Wrap;
        // Vertical overflow lets preferredHeight report the full text height, which Update uses to
        // grow the panel.
        summaryText.verticalOverflow = VerticalWrapMode.Overflow;
        summaryText.text = string.Empty;

        var textRt = textGo.GetComponent<RectTransform>();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        // Leaves 5 units of horizontal and 2 units of vertical padding inside the panel.
        textRt.offsetMin = new Vector2(5f, 2f);
        textRt.offsetMax = new Vector2(-5f, -2f);

        // The panel stays hidden until the first rebuild that yields text.
        hasSummaryContent = false;
        UpdateVisibility();
    }

    private void Update()
    {
        if (summaryText == null) return;

        float now = Time.time;
        // The timestamp is set before the rebuild, so a rebuild that throws still waits a full
        // second before the next try.
        if (now - lastUpdateTime < UpdateInterval) return;
        lastUpdateTime = now;

        try
        {
            string summary = BuildProductSummary();
            if (string.IsNullOrWhiteSpace(summary))
            {
                // The old text is kept, but the panel is hidden.
                hasSummaryContent = false;
                UpdateVisibility();
                return;
            }

            summaryText.text = summary;
            hasSummaryContent = true;

            // Forces a layout pass so preferredHeight reflects the text just assigned.
            Canvas.ForceUpdateCanvases();
            // Adds 12 units of padding, then clamps: a text height of 60 gives 72, 20 gives 32
            // raised to 40, and 300 gives 312 cut to 220.
            float desiredHeight = Mathf.Clamp(summaryText.preferredHeight + 12f, MinHeight, MaxHeight);
            // Initialize sets this transform together with summaryText, and the check at the top
            // of Update has already passed.
            summaryDisplayRT!.sizeDelta = new Vector2(Width, desiredHeight);

            UpdateVisibility();
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.MINIMAP, $"Product summary update error: {ex.Message}");
            // Any error hides the panel instead of leaving stale text on screen.
            hasSummaryContent = false;
            UpdateVisibility();
        }
    }

    [HideFromIl2Cpp]
    private void UpdateVisibility()
    {
        if (summaryDisplayGo != null)
        {
            summaryDisplayGo.SetActive(showWithGps && hasSummaryContent);
        }
    }

    [HideFromIl2Cpp]
    private string BuildProductSummary()
    {
        var allContracts = Contract.Contracts;
        // With no contracts the result is empty, which hides the panel.
        if (allContracts == null || allContracts.Count == 0)
        {
            return string.Empty;
        }

        var byWindow = new Dictionary<EDealWindow, Dictionary<string, int>>();
        int contractsWithProducts = 0;

        var enumerator = allContracts.GetEnumerator();
        while (enumerator.MoveNext())
        {
            Contract? contract = enumerator.Current;
            if (contract == null) continue;

            bool shouldShow;
            // A contract whose visibility check throws is skipped.
            try
            {
                shouldShow = contract.ShouldShowJournalEntry();
            }
            catch
            {
                continue;
            }

            if (!shouldShow) continue;

            var products = contract.ProductList?.entries;
            if (products == null || products.Count == 0) continue;

            // Counted before its entries are checked, so a window can end up with no totals; the
            // output loop skips such windows.
            contractsWithProducts++;

            // Morning is used when the contract has no delivery window or the window lookup
            // throws.
            EDealWindow window = EDealWindow.Morning;
            try
            {
                if (contract.DeliveryWindow != null)
                {
                    window = DealWindowInfo.GetWindow(contract.DeliveryWindow.WindowStartTime);
                }
            }
            catch
            {
                // Keep default window if lookup fails.
            }

            if (!byWindow.TryGetValue(window, out var productTotals))
            {
                // Case-insensitive keys merge names that differ only in letter case.
                productTotals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                byWindow[window] = productTotals;
            }

            var productEnumerator = products.GetEnumerator();
            while (productEnumerator.MoveNext())
            {
                var entry = productEnumerator.Current;
                if (entry == null || entry.Quantity <= 0) continue;

                string productId = entry.ProductID;
                if (string.IsNullOrWhiteSpace(productId)) continue;

                // Totals are keyed by display name, so different IDs that share a registry name
                // are added together; the raw ID is kept when there is no name.
                string displayName = productId;
                try
                {
                    var item = Il2CppScheduleOne.Registry.GetItem(productId);
                    if (item != null && !string.IsNullOrWhiteSpace(item.Name))
                    {
                        displayName = item.Name;
                    }
                }
                catch
                {
                    // Keep raw product id fallback.
                }

                // Sums across contracts, for example two Evening contracts each asking for 3 of
                // one product give 6.
                if (productTotals.ContainsKey(displayName))
                {
                    productTotals[displayName] += entry.Quantity;
                }
                else
                {
                    productTotals[displayName] = entry.Quantity;
                }
            }
        }

        if (contractsWithProducts == 0 || byWindow.Count == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        builder.AppendLine("Product Summary");

        foreach (EDealWindow window in WindowOrder)
        {
            // Windows with no totals are left out of the output.
            if (!byWindow.TryGetValue(window, out var productTotals) || productTotals.Count == 0) continue;

            var sortedNames = new List<string>(productTotals.Keys);
            // Names are listed alphabetically, ignoring case.
            sortedNames.Sort(StringComparer.OrdinalIgnoreCase);

            var parts = new List<string>(sortedNames.Count);
            foreach (string name in sortedNames)
            {
                parts.Add($"{productTotals[name]}x {name}");
            }

            // One line per window, for example "Evening: 2x A, 5x B"; the window prints as its
            // enum member name.
            builder.AppendLine($"{window}: {string.Join(", ", parts)}");
        }

        // TrimEnd drops the trailing newline from the last line.
        return builder.ToString().TrimEnd();
    }
}
