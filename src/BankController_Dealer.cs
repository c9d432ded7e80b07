/*
 * Builds and refreshes the dealer page of the bank UI. The page has a strip of selectable dealer
 * cards, summary texts for the selected dealer's slots and cash, a list of that dealer's slots
 * with take buttons, and a list of the player's hotbar items. RefreshDealerSelector rebuilds the
 * cards and keeps _selectedDealer pointing at a dealer that
 * DealerInventoryManager.GetRecruitedDealers still returns. Clicking a card goes through
 * SelectDealerByName, which changes the selection and redraws both the selector and the inventory
 * page. RefreshDealerInventoryDisplay reads _selectedDealer to fill the texts and rebuild both
 * lists through CreateDealerItemRow and CreateDealerEmptyMessage. Each refresh destroys and
 * recreates its child GameObjects, so every call replaces the previous content rather than
 * patching it.
 */
#nullable disable
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using MelonLoader;
using TMPro;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Phone.ItemListingApp;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Phone.BankApp;
using Il2CppScheduleOne.UI.Phone.PropertyListings;
using Il2CppScheduleOne.UI.Phone.TrendApp;
using Il2CppScheduleOne.UI.Phone.TboxApp;
using Il2CppScheduleOne.UI.Phone.Dark_Market;
using Il2CppScheduleOne.UI.Phone.Dark_Market.Drugs;
using Il2CppScheduleOne.UI.Phone.BusinessApp.Payroll;
using Il2CppScheduleOne.UI.Phone.AnnouncementsApp;
using Il2CppScheduleOne.UI.Phone.BusinessApp;
using Il2CppScheduleOne;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.Cartel.Deaddrop;
using Il2CppScheduleOne.UI.Phone.ContractsApp;
using Il2CppScheduleOne.UI.Phone.BusinessApp.TransferMenu;
using Il2CppScheduleOne.UI.Compass;
using Il2CppScheduleOne.ConstructableScripts;
using Il2CppScheduleOne.Vehicles.Modification;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Phone.Player;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.NPCs.Schedules;
using KeyboardButtonControl = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.UI.KeyboardButton>;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Phone;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Phone.BusinessApp.Listings;
using Il2CppScheduleOne.UI.Phone.Crime;
using Il2CppScheduleOne.UI.Phone.DarkMarket;
using Il2CppScheduleOne.UI.Phone.Messages.Schedule;
using Il2CppScheduleOne.UI.Phone.Proficiency;
using Il2CppScheduleOne.UI.Phone.VisibilityApp;
using Il2CppScheduleOne.Proficiency;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.UI.Items;
using Il2CppSteamworks;
using Il2CppScheduleOne.DevUtilities.Async;
using Il2CppScheduleOne.Leveling;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        
        /// <summary>
        /// Rebuilds the dealer card strip from scratch and settles which dealer is selected. It
        /// does nothing if the container has not been built. With no recruited dealers it shows one
        /// placeholder and clears _selectedDealer, so a later RefreshDealerInventoryDisplay takes
        /// its "no dealer" branch.
        /// </summary>
        [HideFromIl2Cpp]
        private void RefreshDealerSelector()
        {
            // Unity's Destroy is deferred to the end of the frame, so the old cards still exist as
            // children while the new ones are added below. They disappear before the next frame is
            // drawn.
            if (_dealerSelectorContainer == null) return;
            
            // Clear existing
            for (int i = _dealerSelectorContainer.childCount - 1; i >= 0; i--)
                Destroy(_dealerSelectorContainer.GetChild(i).gameObject);
            
            // Accent colour used only for the outline of the selected card.
            Color bankBlue = new Color(0.31f, 0.76f, 0.97f);
            
            var dealers = DealerInventoryManager.GetRecruitedDealers();
            
            // With an empty list there is nothing to select, so the method clears the selection
            // after adding the placeholder and returns before the card loop.
            if (dealers.Count == 0)
            {
                GameObject noDealersObj = new GameObject("NoDealers");
                noDealersObj.transform.SetParent(_dealerSelectorContainer, false);
                // The LayoutElement gives the placeholder a fixed 200x30 minimum size inside the
                // container's layout.
                LayoutElement le = noDealersObj.AddComponent<LayoutElement>();
                le.minWidth = 200;
                le.preferredWidth = 200;
                le.minHeight = 30;
                
                // The text is stretched over the whole placeholder by the anchors and zero offsets
                // below.
                Text noDealersText = CreateText(noDealersObj.transform, "No recruited dealers found", 10, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
                noDealersText.rectTransform.anchorMin = Vector2.zero;
                noDealersText.rectTransform.anchorMax = Vector2.one;
                noDealersText.rectTransform.offsetMin = Vector2.zero;
                noDealersText.rectTransform.offsetMax = Vector2.zero;
                // Clearing the selection here keeps the inventory page from showing a dealer that
                // is no longer listed.
                _selectedDealer = null;
                return;
            }
            
            // Auto-select first dealer if the current one is gone
            bool currentStillExists = false;
            // The selection is kept only if the same DealerRef object is still in the fresh list.
            // This is checked by reference, not by name.
            if (_selectedDealer != null)
            {
                foreach (var d in dealers)
                {
                    if (d.DealerRef == _selectedDealer) { currentStillExists = true; break; }
                }
            }
            // Example: if A was selected and the list is now [B, C], the selection becomes B. If
            // nothing was selected, the first dealer is picked, so the loop below always has a
            // selection to highlight.
            if (!currentStillExists) _selectedDealer = dealers[0].DealerRef;
            
            foreach (var dealer in dealers)
            {
                // The GameObject name only labels the card in the hierarchy. Clicks are routed
                // through the captured name below, not through this object name.
                GameObject capturedDealerCard = new GameObject("Dealer_" + dealer.Name);
                capturedDealerCard.transform.SetParent(_dealerSelectorContainer, false);
                
                LayoutElement le = capturedDealerCard.AddComponent<LayoutElement>();
                le.minWidth = 90;
                le.preferredWidth = 110;
                le.minHeight = 30;
                
                Image cardBg = capturedDealerCard.AddComponent<Image>();
                // This is computed after the selection was settled above, so the card whose
                // DealerRef matches gets the highlighted colours and white text.
                bool isSelected = dealer.DealerRef == _selectedDealer;
                cardBg.color = isSelected ? new Color(0.15f, 0.35f, 0.5f, 1f) : new Color(0.12f, 0.12f, 0.15f, 1f);
                
                Outline cardOutline = capturedDealerCard.AddComponent<Outline>();
                cardOutline.effectColor = isSelected ? bankBlue : new Color(0.25f, 0.25f, 0.3f, 0.5f);
                cardOutline.effectDistance = new Vector2(1, -1);
                
                Button cardBtn = capturedDealerCard.AddComponent<Button>();
                cardBtn.targetGraphic = cardBg;
                // The name is copied into a per-iteration local, so each card's lambda selects its
                // own dealer. SelectDealerByName picks the first dealer whose Name matches this
                // string. The Action cast lets the lambda convert to the interop UnityAction that
                // AddListener takes.
                string dealerName = dealer.Name;
                cardBtn.onClick.AddListener((Action)(() => SelectDealerByName(dealerName)));
                
                // Name + item count
                string displayText = $"{dealer.Name}\n<size=8><color=#aaaaaa>{dealer.TotalItems} items</color></size>";
                
                Text dealerText = CreateText(capturedDealerCard.transform, displayText, 10, FontStyle.Bold, TextAnchor.MiddleCenter, isSelected ? Color.white : BankTheme.TextSecondary);
                // Rich text must be on, or the size and color tags would appear literally on the
                // card.
                dealerText.supportRichText = true;
                dealerText.rectTransform.anchorMin = Vector2.zero;
                dealerText.rectTransform.anchorMax = Vector2.one;
                // A 4-pixel inset on the left and right keeps the text off the card edges.
                dealerText.rectTransform.offsetMin = new Vector2(4, 0);
                dealerText.rectTransform.offsetMax = new Vector2(-4, 0);
            }
        }
        
        /// <summary>
        /// Re-fetches the dealer list and selects the first dealer whose Name equals the clicked
        /// card's name. If no dealer matches, for example because it left the list after the cards
        /// were built, the selection stays as it was and nothing is redrawn. The selector is
        /// redrawn before the inventory page, so the highlight and the details show the same
        /// dealer.
        /// </summary>
        [HideFromIl2Cpp]
        private void SelectDealerByName(string dealerName)
        {
            var dealers = DealerInventoryManager.GetRecruitedDealers();
            foreach (var dealer in dealers)
            {
                if (dealer.Name == dealerName)
                {
                    _selectedDealer = dealer.DealerRef;
                    RefreshDealerSelector();
                    RefreshDealerInventoryDisplay();
                    break;
                }
            }
        }
        
        /// <summary>
        /// Fills the summary texts for _selectedDealer, then rebuilds the dealer item list and the
        /// player hotbar list. It returns immediately if the page has not been built. Each text and
        /// container field is checked on its own, so a missing one only skips its part.
        /// </summary>
        [HideFromIl2Cpp]
        private void RefreshDealerInventoryDisplay()
        {
            if (_dealerInventoryPage == null) return;
            
            // Update dealer info
            if (_selectedDealer != null)
            {
                try
                {
                    int maxSlots = DealerInventoryManager.GetMaxSlots(_selectedDealer!);
                    // usedSlots counts slots that hold an item with a positive quantity, and
                    // totalItems sums those quantities. Example: slots holding 5, 0 and 3 give
                    // "Slots: 2/N" and 8 items.
                    int usedSlots = 0, totalItems = 0;
                    
                    if (_selectedDealer.Inventory?.ItemSlots != null)
                        for (int i = 0; i < _selectedDealer.Inventory.ItemSlots.Count; i++)
                        {
                            var slot = _selectedDealer.Inventory.ItemSlots[i];
                            if (slot?.ItemInstance != null && slot.Quantity > 0) { usedSlots++; totalItems += slot.Quantity; }
                        }
                    
                    if (_dealerSlotCountText != null) _dealerSlotCountText.text = $"Slots: {usedSlots}/{maxSlots}";
                    
                    // Cash is read inside its own try. If reading it throws, the display shows $0
                    // and the remaining stats are still filled.
                    float dealerCash = 0f;
                    try { dealerCash = _selectedDealer.Cash; } catch { }
                    // N0 formats with no decimals and group separators, e.g. 2500 shows as "Cash:
                    // $2,500" in cultures that use a comma.
                    if (_dealerCashText != null) _dealerCashText.text = $"Cash: ${dealerCash:N0}";
                    
                    if (_dealerStatsLeftText != null)
                    {
                        int uniqueTypes = 0;
                        // HashSet.Add returns false for an ID already seen, so slots sharing an
                        // ItemInstance.ID count as one type. Example: IDs a, a, b give "(2
                        // types)".
                        HashSet<string> seenIDs = new HashSet<string>();
                        if (_selectedDealer.Inventory?.ItemSlots != null)
                            for (int i = 0; i < _selectedDealer.Inventory.ItemSlots.Count; i++)
                            {
                                var slot = _selectedDealer.Inventory.ItemSlots[i];
                                if (slot?.ItemInstance != null && slot.Quantity > 0 && seenIDs.Add(slot.ItemInstance.ID)) uniqueTypes++;
                            }
                        _dealerStatsLeftText.text = $"Items: {totalItems} ({uniqueTypes} types)";
                    }
                    if (_dealerStatsCashText != null) _dealerStatsCashText.text = $"Dealer Cash: ${dealerCash:N0}";
                }
                catch { }
                // This runs outside the try, so the status line is updated even when the stats
                // block fails.
                if (_dealerStatusText != null) _dealerStatusText.text = $"Managing inventory for {GetDealerDisplayName()}.";
            }
            else
            {
                // Placeholder values shown when no dealer is selected.
                if (_dealerSlotCountText != null) _dealerSlotCountText.text = "Slots: -/-";
                if (_dealerCashText != null) _dealerCashText.text = "Cash: $0";
                if (_dealerStatsLeftText != null) _dealerStatsLeftText.text = "";
                if (_dealerStatsCashText != null) _dealerStatsCashText.text = "";
                if (_dealerStatusText != null) _dealerStatusText.text = "Select a dealer to manage their inventory.";
            }
            
            // Populate dealer items
            if (_dealerInventoryItemsContent != null)
            {
                // The old rows are destroyed before the new ones are added, so the list mirrors
                // the dealer's current slots.
                for (int i = _dealerInventoryItemsContent.childCount - 1; i >= 0; i--)
                    Destroy(_dealerInventoryItemsContent.GetChild(i).gameObject);
                
                if (_selectedDealer == null)
                {
                    CreateDealerEmptyMessage(_dealerInventoryItemsContent, "Select a dealer above\nto view their inventory");
                }
                else
                {
                    // An empty result means the dealer has no slots at all. Empty slots come back
                    // as entries and get their own placeholder rows in CreateDealerItemRow.
                    var dealerItems = DealerInventoryManager.GetDealerInventory(_selectedDealer);
                    if (dealerItems.Count == 0)
                        CreateDealerEmptyMessage(_dealerInventoryItemsContent, "Dealer has no inventory slots");
                    else
                    {
                        foreach (var item in dealerItems) CreateDealerItemRow(item);
                    }
                }
            }
            
            // Populate player hotbar
            if (_dealerInventoryPlayerContent != null)
            {
                for (int i = _dealerInventoryPlayerContent.childCount - 1; i >= 0; i--)
                    Destroy(_dealerInventoryPlayerContent.GetChild(i).gameObject);
                
                // The player list is rebuilt whether or not a dealer is selected.
                var playerItems = StorageVaultManager.GetPlayerInventoryItems();
                if (playerItems.Count == 0)
                    CreateDealerEmptyMessage(_dealerInventoryPlayerContent, "No items in your hotbar\nPick up items to give to dealer");
                else
                {
                    // Each entry is a tuple. The price element is unpacked but not shown in this
                    // list.
                    foreach (var (itemID, itemName, qty, icon, quality, price) in playerItems)
                        CreateDealerPlayerItemRow(itemID, itemName, qty, icon, quality);
                }
            }
        }
        
        /// <summary>
        /// Adds a fixed 60-pixel-high row to parent with centred italic dim text. It is used for
        /// both lists when they have nothing to show.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateDealerEmptyMessage(RectTransform parent, string message)
        {
            GameObject emptyObj = new GameObject("EmptyMessage");
            emptyObj.transform.SetParent(parent, false);
            LayoutElement le = emptyObj.AddComponent<LayoutElement>();
            le.minHeight = 60;
            le.preferredHeight = 60;
            Text emptyText = CreateText(emptyObj.transform, message, 12, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            emptyText.rectTransform.anchorMin = Vector2.zero;
            emptyText.rectTransform.anchorMax = Vector2.one;
            emptyText.rectTransform.offsetMin = Vector2.zero;
            emptyText.rectTransform.offsetMax = Vector2.zero;
        }
        
        /// <summary>
        /// Returns "None" with no selection. Otherwise it returns the dealer's GameObject name with
        /// underscores turned into spaces, e.g. "Dealer_A" becomes "Dealer A". It falls back to
        /// "Dealer" when the name is null or reading it throws.
        /// </summary>
        [HideFromIl2Cpp]
        private string GetDealerDisplayName()
        {
            if (_selectedDealer == null) return "None";
            try { return _selectedDealer.gameObject.name?.Replace("_", " ") ?? "Dealer"; }
            catch { return "Dealer"; }
        }
        
        /// <summary>
        /// Adds one row for a dealer slot to the dealer items list. Empty slots get a short
        /// 35-pixel row with no buttons. Filled slots get a 65-pixel row laid out by horizontal
        /// anchors: icon at 2–12%, name and badges at 14–52%, quantity at 52–64%, and the take
        /// buttons or lock label at 65–97%.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateDealerItemRow(DealerSlotInfo slot)
        {
            // Overflow slots are left out entirely unless they hold a named item with a positive
            // quantity. Ordinary empty slots still get a placeholder row.
            if (slot.IsOverflow && (slot.IsEmpty || slot.Quantity <= 0 || string.IsNullOrEmpty(slot.ItemName))) return;
            Color bankBlue = new Color(0.31f, 0.76f, 0.97f);
            
            // Example row names are "Empty_Row_3" for an empty slot 3, or the item ID followed by
            // "_Row_3".
            string rowID = (slot.IsEmpty ? "Empty" : slot.ItemID) + "_Row_" + slot.SlotIndex;
            GameObject rowObj = new GameObject(rowID);
            rowObj.transform.SetParent(_dealerInventoryItemsContent, false);
            
            Image bg = rowObj.AddComponent<Image>();
            // The empty-slot branch returns early, so none of the filled-row parts below are
            // added.
            if (slot.IsEmpty)
            {
                // Empty slot: softer styling
                bg.color = new Color(0.04f, 0.04f, 0.06f, 0.6f);
                LayoutElement le = rowObj.AddComponent<LayoutElement>();
                le.minHeight = 35;
                le.preferredHeight = 35;
                Text emptyText = CreateText(rowObj.transform, slot.IsOverflow ? "─ Overflow Slot (empty)" : "─ Empty Slot", 9, FontStyle.Italic, TextAnchor.MiddleLeft, 
                    new Color(0.35f, 0.35f, 0.4f));
                emptyText.rectTransform.anchorMin = new Vector2(0.05f, 0);
                emptyText.rectTransform.anchorMax = new Vector2(0.95f, 1);
                emptyText.rectTransform.offsetMin = Vector2.zero;
                emptyText.rectTransform.offsetMax = Vector2.zero;
                Outline emptyOut = rowObj.AddComponent<Outline>();
                emptyOut.effectColor = new Color(0.18f, 0.18f, 0.22f, 0.3f);
                emptyOut.effectDistance = new Vector2(1, -1);
                return;
            }
            // Overflow rows get a warmer, brown-tinted background and outline so they stand apart
            // from regular slots.
            bg.color = slot.IsOverflow ? new Color(0.08f, 0.06f, 0.04f, 1f) : new Color(0.06f, 0.06f, 0.08f, 1f);
            
            LayoutElement itemLayout = rowObj.AddComponent<LayoutElement>();
            itemLayout.minHeight = 65;
            itemLayout.preferredHeight = 65;
            
            Outline rowOut = rowObj.AddComponent<Outline>();
            rowOut.effectColor = slot.IsOverflow ? new Color(0.4f, 0.3f, 0.15f, 0.5f) : new Color(0.25f, 0.22f, 0.18f, 0.5f);
            rowOut.effectDistance = new Vector2(1, -1);
            
            // Icon bg
            if (slot.Icon != null)
            {
                GameObject iconBg = new GameObject("IconBg");
                iconBg.transform.SetParent(rowObj.transform, false);
                Image iconBgImg = iconBg.AddComponent<Image>();
                iconBgImg.color = new Color(0.15f, 0.15f, 0.18f, 1f);
                RectTransform iconBgRect = iconBg.GetComponent<RectTransform>();
                iconBgRect.anchorMin = new Vector2(0.02f, 0.1f); iconBgRect.anchorMax = new Vector2(0.12f, 0.9f);
                iconBgRect.offsetMin = Vector2.zero; iconBgRect.offsetMax = Vector2.zero;
                
                GameObject iconObj = new GameObject("Icon");
                iconObj.transform.SetParent(iconBg.transform, false);
                Image iconImg = iconObj.AddComponent<Image>();
                // preserveAspect keeps the sprite from stretching inside the square-ish 80% inset
                // of its background box.
                iconImg.sprite = slot.Icon; iconImg.preserveAspect = true;
                RectTransform iconRect = iconObj.GetComponent<RectTransform>();
                iconRect.anchorMin = new Vector2(0.1f, 0.1f); iconRect.anchorMax = new Vector2(0.9f, 0.9f);
                iconRect.offsetMin = Vector2.zero; iconRect.offsetMax = Vector2.zero;
            }
            
            // The name occupies the top part of the row. The quality and packaging badges share
            // the lower part beneath it.
            Text itemNameText = CreateText(rowObj.transform, slot.ItemName ?? "Unknown", 11, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
            itemNameText.rectTransform.anchorMin = new Vector2(0.14f, 0.55f);
            itemNameText.rectTransform.anchorMax = new Vector2(0.52f, 0.95f);
            itemNameText.rectTransform.offsetMin = Vector2.zero; itemNameText.rectTransform.offsetMax = Vector2.zero;
            
            // Quality badge
            if (!string.IsNullOrEmpty(slot.Quality))
            {
                // The star and the quality label use the colour BankTheme maps from the quality
                // string.
                Color qColor = BankTheme.GetQualityColor(slot.Quality);
                Text starText = CreateText(rowObj.transform, "★", 12, FontStyle.Bold, TextAnchor.MiddleLeft, qColor);
                starText.rectTransform.anchorMin = new Vector2(0.14f, 0.1f); starText.rectTransform.anchorMax = new Vector2(0.18f, 0.55f);
                starText.rectTransform.offsetMin = Vector2.zero; starText.rectTransform.offsetMax = Vector2.zero;
                Text qText = CreateText(rowObj.transform, slot.Quality, 9, FontStyle.Bold, TextAnchor.MiddleLeft, qColor);
                qText.rectTransform.anchorMin = new Vector2(0.18f, 0.1f); qText.rectTransform.anchorMax = new Vector2(0.32f, 0.55f);
                qText.rectTransform.offsetMin = Vector2.zero; qText.rectTransform.offsetMax = Vector2.zero;
            }
            
            // Packaging badge
            if (!string.IsNullOrEmpty(slot.PackagingName))
            {
                // The packaging name is wrapped in brackets, e.g. "[Jar]", and placed after the
                // quality badge at 32–52%.
                Text pkgText = CreateText(rowObj.transform, "[" + slot.PackagingName + "]", 8, FontStyle.Italic, TextAnchor.MiddleLeft, BankTheme.TextDim);
                pkgText.rectTransform.anchorMin = new Vector2(0.32f, 0.1f); pkgText.rectTransform.anchorMax = new Vector2(0.52f, 0.55f);
                pkgText.rectTransform.offsetMin = Vector2.zero; pkgText.rectTransform.offsetMax = Vector2.zero;
            }
            
            // OVERFLOW badge
            if (slot.IsOverflow)
            {
                // This badge sits in the top quarter of the quantity column, at 50–64% wide and
                // 70–95% high, above the centred quantity text.
                Text overflowText = CreateText(rowObj.transform, "OVERFLOW", 7, FontStyle.Bold, TextAnchor.MiddleRight, new Color(0.85f, 0.55f, 0.25f, 0.7f));
                overflowText.rectTransform.anchorMin = new Vector2(0.5f, 0.7f);
                overflowText.rectTransform.anchorMax = new Vector2(0.64f, 0.95f);
                overflowText.rectTransform.offsetMin = Vector2.zero;
                overflowText.rectTransform.offsetMax = Vector2.zero;
            }
            
            // Quantity
            Text qtyText = CreateText(rowObj.transform, $"x{slot.Quantity}", 13, FontStyle.Bold, TextAnchor.MiddleCenter, bankBlue);
            // The quantity is shown as "x" plus the count in the accent blue, e.g. "x7".
            qtyText.rectTransform.anchorMin = new Vector2(0.52f, 0.1f); qtyText.rectTransform.anchorMax = new Vector2(0.64f, 0.9f);
            qtyText.rectTransform.offsetMin = Vector2.zero; qtyText.rectTransform.offsetMax = Vector2.zero;
            
            // TAKE buttons for unlocked slots
            if (!slot.IsLocked)
            {
                GameObject take1GO = new GameObject("Take1Btn");
                take1GO.transform.SetParent(rowObj.transform, false);
                Image take1Bg = take1GO.AddComponent<Image>();
                take1Bg.color = new Color(0.2f, 0.35f, 0.25f, 1f);
                
                RectTransform take1Rect = take1GO.GetComponent<RectTransform>();
                take1Rect.anchorMin = new Vector2(0.65f, 0.15f); take1Rect.anchorMax = new Vector2(0.80f, 0.85f);
                take1Rect.offsetMin = Vector2.zero; take1Rect.offsetMax = Vector2.zero;
                Outline take1Out = take1GO.AddComponent<Outline>();
                take1Out.effectColor = new Color(0.35f, 0.65f, 0.4f, 0.5f); take1Out.effectDistance = new Vector2(1, -1);
                
                Button take1Btn = take1GO.AddComponent<Button>();
                take1Btn.targetGraphic = take1Bg;
                // The slot index and amount are encoded in the button name, e.g. "DTAKE_4_1" for
                // slot 4. The name is set before the listener is added, and the lambda reads it at
                // click time, so OnDealerTakeClicked receives this string.
                take1GO.name = $"DTAKE_{slot.SlotIndex}_1";
                take1Btn.onClick.AddListener((Action)(() => OnDealerTakeClicked(take1GO.name)));
                
                Text take1Text = CreateText(take1GO.transform, "TAKE 1", 9, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.45f, 0.85f, 0.55f));
                take1Text.rectTransform.anchorMin = Vector2.zero; take1Text.rectTransform.anchorMax = Vector2.one;
                take1Text.rectTransform.offsetMin = Vector2.zero; take1Text.rectTransform.offsetMax = Vector2.zero;
                
                GameObject takeAllGO = new GameObject("TakeAllBtn");
                takeAllGO.transform.SetParent(rowObj.transform, false);
                Image ta = takeAllGO.AddComponent<Image>();
                ta.color = new Color(0.35f, 0.25f, 0.2f, 1f);
                
                RectTransform taRect = takeAllGO.GetComponent<RectTransform>();
                taRect.anchorMin = new Vector2(0.82f, 0.15f); taRect.anchorMax = new Vector2(0.97f, 0.85f);
                taRect.offsetMin = Vector2.zero; taRect.offsetMax = Vector2.zero;
                Outline taOut = takeAllGO.AddComponent<Outline>();
                taOut.effectColor = new Color(0.55f, 0.35f, 0.25f, 0.5f); taOut.effectDistance = new Vector2(1, -1);
                
                Button takeAllBtn = takeAllGO.AddComponent<Button>();
                takeAllBtn.targetGraphic = ta;
                // The same scheme with "ALL" as the amount, e.g. "DTAKE_4_ALL". This lets one
                // handler serve both buttons.
                takeAllGO.name = $"DTAKE_{slot.SlotIndex}_ALL";
                takeAllBtn.onClick.AddListener((Action)(() => OnDealerTakeClicked(takeAllGO.name)));
                
                Text taText = CreateText(takeAllGO.transform, "ALL", 9, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.85f, 0.55f, 0.45f));
                taText.rectTransform.anchorMin = Vector2.zero; taText.rectTransform.anchorMax = Vector2.one;
                taText.rectTransform.offsetMin = Vector2.zero; taText.rectTransform.offsetMax = Vector2.zero;
            }
            else
            {
                // The locked label spans 65–97%, the whole width the two buttons would otherwise
                // take.
                Text lockedText = CreateText(rowObj.transform, "🔒 Locked", 9, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.7f, 0.3f, 0.3f));
                lockedText.rectTransform.anchorMin = new Vector2(0.65f, 0.15f); lockedText.rectTransform.anchorMax = new Vector2(0.97f, 0.85f);
                lockedText.rectTransform.offsetMin = Vector2.zero; lockedText.rectTransform.offsetMax = Vector2.zero;
            }
        }
        
    }
}
