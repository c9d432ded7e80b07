/*
 * Handles click-and-hold dragging of items between the storage vault list and the player's
 * inventory list. UpdateVaultDragDrop polls input every frame while the vault page is visible. A
 * press raycasts the UI for an object named with a VDRAG_ or IDRAG_ prefix and records that item
 * through an Initiate method. Holding past DRAG_THRESHOLD_TIME calls StartDrag, which builds a
 * ghost that follows the cursor and whose quantity the scroll wheel changes. Release calls
 * CompleteDrag to deposit or withdraw through StorageVaultManager, then CancelDrag clears the
 * shared _drag* fields; on success the display is rebuilt and a save is forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.UI;
using MelonLoader;
using Il2CppInterop.Runtime.Attributes;

namespace DradeNor
{
    public partial class BankController
    {
        /// <summary>
        /// Per-frame input poll with two modes. While _isDraggingVaultItem is true it adjusts
        /// quantity, moves the ghost and finishes on release. Otherwise it detects a press on a
        /// draggable row, times the hold, and promotes it to a real drag once the hold is long
        /// enough.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateVaultDragDrop()
        {
            // Nothing is polled while the vault page is hidden, so a pending press or drag stays
            // frozen until the page is shown again.
            if (_storageVaultPage == null || !_storageVaultPage.activeSelf) return;
            
            if (_isDraggingVaultItem)
            {
                float scroll = UnityEngine.Input.GetAxis("Mouse ScrollWheel");
                // GetAxis returns a float whose sign gives the direction; only the sign is used,
                // so one wheel notch changes the quantity by one step however large the axis value
                // is.
                if (scroll != 0f)
                {
                    int scrollDir = scroll > 0 ? 1 : -1;
                    bool isShiftHeld = UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);
                    bool isCtrlHeld = UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl);
                    
                    // Ctrl takes precedence over Shift: scrolling up jumps straight to
                    // _dragMaxQuantity and scrolling down drops to 1.
                    if (isCtrlHeld)
                    {
                        _dragQuantity = scroll > 0 ? _dragMaxQuantity : 1;
                    }
                    else if (isShiftHeld)
                    {
                        // With Shift held the step is ten, clamped to the range 1 to max. For
                        // example, quantity 7 and max 20 becomes 17 after one notch up, then 20
                        // rather than 27 after a second.
                        _dragQuantity = UnityEngine.Mathf.Clamp(_dragQuantity + (scrollDir * 10), 1, _dragMaxQuantity);
                    }
                    else
                    {
                        _dragQuantity = UnityEngine.Mathf.Clamp(_dragQuantity + scrollDir, 1, _dragMaxQuantity);
                    }
                    UpdateDragGhostText();
                }
                
                if (_dragGhostUI != null)
                {
                    var mousePos = UnityEngine.Input.mousePosition;
                    // Keeps the ghost 15 pixels up and right of the cursor, matching the offset
                    // used when it is created, so it does not jump on the first frame.
                    _dragGhostUI.transform.position = mousePos + new Vector3(15, 15, 0);
                }
                
                if (UnityEngine.Input.GetMouseButtonUp(0))
                {
                    CompleteDrag();
                }
            }
            else
            {
                // The _dragStartTime <= 0f guard stops a second press from re-initiating while an
                // earlier press is still pending.
                if (UnityEngine.Input.GetMouseButtonDown(0) && _dragStartTime <= 0f)
                {
                    var es = UnityEngine.EventSystems.EventSystem.current;
                    if (es != null)
                    {
                        var pointerData = new UnityEngine.EventSystems.PointerEventData(es);
                        pointerData.position = UnityEngine.Input.mousePosition;
                        
                        var hits = new Il2CppSystem.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
                        // RaycastAll fills hits with every UI element under the pointer, not just
                        // the topmost one, and the loop takes the first one that resolves to a
                        // draggable row.
                        es.RaycastAll(pointerData, hits);
                        
                        for (int i = 0; i < hits.Count; i++)
                        {
                            var hit = hits[i];
                            if (hit.gameObject == null) continue;
                            
                            GameObject go = hit.gameObject;
                            // Walks at most five levels up from the hit object, so a click on a
                            // row's text or icon still finds the row, provided the named row
                            // object is no more than four parents above the element that was hit.
                            for (int level = 0; level < 5 && go != null; level++)
                            {
                                string name = go.name;
                                if (name.StartsWith("VDRAG_"))
                                {
                                    // The row name carries its data as underscore-separated
                                    // fields: prefix, key, quantity, then the display name. The
                                    // final field is dropped by Take(parts.Length - 4), so
                                    // "VDRAG_ab_5_Iron_Ore_x" gives key "ab", quantity 5 and name
                                    // "Iron_Ore". Underscores inside the name survive because the
                                    // middle fields are re-joined.
                                    var parts = name.Split('_');
                                    if (parts.Length < 4) break;
                                    // For vault rows the key field is a stack id, which
                                    // CompleteDrag later passes to WithdrawFromStack.
                                    string sId = parts[1];
                                    int maxQty = 1;
                                    int.TryParse(parts[2], out maxQty);
                                    string iName = string.Join("_", parts.Skip(3).Take(parts.Length - 4));
                                    InitiateDragFromVault(sId, iName, maxQty);
                                    // This break only leaves the parent walk; the outer loop stops
                                    // through the _dragStartTime check below, which is positive
                                    // once an Initiate method has run.
                                    break;
                                }
                                else if (name.StartsWith("IDRAG_"))
                                {
                                    var parts = name.Split('_');
                                    if (parts.Length < 4) break;
                                    string iKey = parts[1];
                                    int maxQty = 1;
                                    int.TryParse(parts[2], out maxQty);
                                    string iName = string.Join("_", parts.Skip(3).Take(parts.Length - 4));
                                    InitiateDragFromInventory(iKey, iName, maxQty);
                                    break;
                                }
                                
                                go = go.transform.parent?.gameObject;
                            }
                            // Stops at the first hit that began a pending drag, so overlapping
                            // rows cannot overwrite each other's data.
                            if (_dragStartTime > 0f) break;
                        }
                    }
                }
                
                // StartDrag is tried on every held frame once the threshold passes, but it sets
                // _isDraggingVaultItem, so the next frame takes the dragging branch and this runs
                // at most once per hold.
                if (UnityEngine.Input.GetMouseButton(0) && _dragStartTime > 0f)
                {
                    float holdDuration = Time.unscaledTime - _dragStartTime;
                    if (holdDuration >= DRAG_THRESHOLD_TIME)
                    {
                        StartDrag();
                    }
                }
                
                // Releasing before the threshold clears the pending press, so a plain click never
                // moves items.
                if (UnityEngine.Input.GetMouseButtonUp(0))
                {
                    _dragStartTime = 0f;
                    _dragItemKey = "";
                }
            }
        }

        /// <summary>
        /// Turns a pending press into an active drag, starting at the full quantity of the row.
        /// </summary>
        [HideFromIl2Cpp]
        private void StartDrag()
        {
            // Returns without dragging if the press was already cleared, which keeps CompleteDrag
            // from acting on an empty key.
            if (string.IsNullOrEmpty(_dragItemKey)) return;
            
            _isDraggingVaultItem = true;
            _dragQuantity = _dragMaxQuantity;
            CreateDragGhost();
        }

        /// <summary>
        /// Builds the cursor-following ghost. Its colours and label come from
        /// _isDraggingFromInventory, gold with "DEP" for deposits and green with "TAKE" for
        /// withdrawals, so that flag must be set before this runs.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateDragGhost()
        {
            // Destroys any existing ghost first so that only one ever exists.
            if (_dragGhostUI != null)
            {
                UnityEngine.Object.Destroy(_dragGhostUI);
            }
            
            _dragGhostUI = new GameObject("DragGhost");
            _dragGhostUI.transform.SetParent(_canvasGO.transform, false);
            
            var ghostRect = _dragGhostUI.AddComponent<RectTransform>();
            ghostRect.sizeDelta = new Vector2(80f, 40f);
            
            var ghostImage = _dragGhostUI.AddComponent<Image>();
            ghostImage.color = _isDraggingFromInventory 
                ? new Color(0.35f, 0.28f, 0.15f, 0.95f)
                : new Color(0.2f, 0.35f, 0.25f, 0.95f);
            
            var outline = _dragGhostUI.AddComponent<Outline>();
            outline.effectColor = _isDraggingFromInventory 
                ? new Color(0.91f, 0.73f, 0.29f)
                : new Color(0.35f, 0.65f, 0.4f);
            outline.effectDistance = new Vector2(2f, -2f);
            
            var actionTextObj = _dragGhostUI.transform; 
            
            var actionText = CreateText(actionTextObj, _isDraggingFromInventory ? "DEP" : "TAKE", 9, 
                FontStyle.Bold, TextAnchor.MiddleCenter, 
                _isDraggingFromInventory ? new Color(0.91f, 0.73f, 0.29f) : new Color(0.45f, 0.85f, 0.55f));
            // The label fills the left 45% of the ghost's upper half and the quantity fills the
            // remaining 55% at full height.
            actionText.rectTransform.anchorMin = new Vector2(0, 0.5f);
            actionText.rectTransform.anchorMax = new Vector2(0.45f, 1);
            actionText.rectTransform.offsetMin = Vector2.zero;
            actionText.rectTransform.offsetMax = Vector2.zero;
            
            // _dragQuantityText is kept so UpdateDragGhostText can change the number without
            // rebuilding the ghost.
            _dragQuantityText = CreateText(actionTextObj, _dragQuantity.ToString(), 14, 
                FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _dragQuantityText.rectTransform.anchorMin = new Vector2(0.45f, 0);
            _dragQuantityText.rectTransform.anchorMax = new Vector2(1, 1);
            _dragQuantityText.rectTransform.offsetMin = Vector2.zero;
            _dragQuantityText.rectTransform.offsetMax = Vector2.zero;
            
            var hintObj = new GameObject("Hint");
            hintObj.transform.SetParent(_dragGhostUI.transform, false);
            var hintRect = hintObj.AddComponent<RectTransform>();
            // Anchors from -0.6 to 0 vertically place the hint in a strip 60% of the ghost's
            // height directly below it, outside its own rectangle.
            hintRect.anchorMin = new Vector2(0f, -0.6f);
            hintRect.anchorMax = new Vector2(1f, 0f);
            hintRect.offsetMin = Vector2.zero;
            hintRect.offsetMax = Vector2.zero;
            
            var hintText = CreateText(hintObj.transform, "Scroll: +/- | Shift: x10", 7, 
                FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            hintText.rectTransform.anchorMin = Vector2.zero;
            hintText.rectTransform.anchorMax = Vector2.one;
            hintText.rectTransform.offsetMin = Vector2.zero;
            hintText.rectTransform.offsetMax = Vector2.zero;
            
            _dragGhostUI.transform.position = UnityEngine.Input.mousePosition + new Vector3(15, 15, 0);
            
            // A nested Canvas with overrideSorting and sortingOrder 9999 draws the ghost above the
            // rest of the UI instead of in sibling order.
            var ghostCanvas = _dragGhostUI.AddComponent<Canvas>();
            ghostCanvas.overrideSorting = true;
            ghostCanvas.sortingOrder = 9999;
            _dragGhostUI.AddComponent<GraphicRaycaster>();
        }

        [HideFromIl2Cpp]
        private void UpdateDragGhostText()
        {
            if (_dragQuantityText != null)
            {
                _dragQuantityText.text = _dragQuantity.ToString();
            }
        }

        /// <summary>
        /// Applies the drag on release. The label in the status text is chosen by
        /// _isDraggingFromInventory, and the refresh and save run only when at least one item
        /// moved.
        /// </summary>
        [HideFromIl2Cpp]
        private void CompleteDrag()
        {
            if (!_isDraggingVaultItem) return;
            
            bool success = false;
            int actualQty = 0;
            
            if (_isDraggingFromInventory)
            {
                if (StorageVaultManager.CanDepositAny(_dragItemKey))
                {
                    // Deposits one unit per call and stops at the first refusal, so a partial
                    // deposit still counts. Dragging 10 into a vault that accepts 6 reports
                    // "Deposited 6x" with the item name.
                    for (int i = 0; i < _dragQuantity; i++)
                    {
                        if (StorageVaultManager.DepositItem(_dragItemKey, 1))
                            actualQty++;
                        else
                            break;
                    }
                    success = actualQty > 0;
                }
            }
            else
            {
                // Withdrawal is one call for the whole quantity, so it either moves all of
                // _dragQuantity or reports failure with actualQty left at 0.
                success = StorageVaultManager.WithdrawFromStack(_dragItemKey, _dragQuantity);
                if (success) actualQty = _dragQuantity;
            }
            
            // The status text is written before CancelDrag because CancelDrag empties
            // _dragItemName, which the message uses.
            if (_storageVaultStatusText != null)
            {
                if (success)
                {
                    _storageVaultStatusText.text = $"{(_isDraggingFromInventory ? "Deposited" : "Withdrew")} {actualQty}x {_dragItemName}";
                }
                else
                {
                    _storageVaultStatusText.text = _isDraggingFromInventory 
                        ? "Failed to deposit - vault may be full" 
                        : "Failed to withdraw - inventory may be full";
                }
            }
            
            // Runs before the refresh so the ghost and drag state are gone whatever the outcome.
            CancelDrag();
            
            if (success)
            {
                RefreshStorageVaultDisplay();
                ForceGameSave();
            }
        }

        [HideFromIl2Cpp]
        private void CancelDrag()
        {
            _isDraggingVaultItem = false;
            _dragItemKey = "";
            _dragItemName = "";
            _dragQuantity = 1;
            _dragMaxQuantity = 1;
            _dragStartTime = 0f;
            
            if (_dragGhostUI != null)
            {
                // _dragQuantityText is a child of the ghost and is destroyed with it, so its
                // reference is cleared at the same time.
                UnityEngine.Object.Destroy(_dragGhostUI);
                _dragGhostUI = null;
                _dragQuantityText = null;
            }
        }

        [HideFromIl2Cpp]
        private void InitiateDragFromInventory(string itemKey, string itemName, int maxQuantity)
        {
            _dragStartTime = Time.unscaledTime;
            _dragItemKey = itemKey;
            _dragItemName = itemName;
            _dragMaxQuantity = maxQuantity;
            _isDraggingFromInventory = true;
        }
        
        [HideFromIl2Cpp]
        private void InitiateDragFromVault(string stackId, string itemName, int maxQuantity)
        {
            _dragStartTime = Time.unscaledTime;
            _dragItemKey = stackId;
            _dragItemName = itemName;
            _dragMaxQuantity = maxQuantity;
            _isDraggingFromInventory = false;
        }

        [HideFromIl2Cpp]
        private void RefreshStorageVaultDisplay()
        {
            if (_storageVaultPage == null) return;
            
            if (_storageVaultSlotsText != null)
            {
                _storageVaultSlotsText.text = $"Slots: {StorageVaultManager.UsedSlots}/{StorageVaultManager.MaxSlots}";
            }
            
            if (_storageVaultStackText != null)
            {
                int ms = StorageVaultManager.MaxStackSize;
                // A max stack size of 9999 or more is shown as "Unlimited" instead of a number.
                _storageVaultStackText.text = ms >= 9999 ? "Stack: Unlimited" : $"Stack: {ms} max";
            }
            
            if (_storageVaultWeightText != null)
            {
                _storageVaultWeightText.text = $"Weight: {StorageVaultManager.CurrentWeight:F1}/{StorageVaultManager.MaxWeight:F0} lbs";
            }
            
            if (_storageVaultItemsContent != null)
            {
                // Destroy takes effect at the end of the frame, so the old rows still exist while
                // the new ones below are added in the same frame. Iterating by index from the end
                // is not affected by the deferral.
                for (int i = _storageVaultItemsContent.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.Destroy(_storageVaultItemsContent.GetChild(i).gameObject);
                }
            }
            
            var items = StorageVaultManager.GetSortedAndFilteredItems();
            
            // An empty vault gets a fixed 60-pixel placeholder row so the list area does not
            // collapse.
            if (items.Count == 0)
            {
                var emptyObj = new GameObject("EmptyMessage");
                emptyObj.transform.SetParent(_storageVaultItemsContent, false);
                var emptyLe = emptyObj.AddComponent<LayoutElement>();
                emptyLe.minHeight = 60f;
                emptyLe.preferredHeight = 60f;
                
                var emptyText = CreateText(emptyObj.transform, "Vault is empty\nDeposit items from your inventory", 12, 
                    FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
                emptyText.rectTransform.anchorMin = Vector2.zero;
                emptyText.rectTransform.anchorMax = Vector2.one;
                emptyText.rectTransform.offsetMin = Vector2.zero;
                emptyText.rectTransform.offsetMax = Vector2.zero;
            }
            else
            {
                foreach (var item in items)
                {
                    CreateVaultItemRow(item);
                }
            }
            
            if (_storageVaultStatusText != null)
            {
                // Precedence is full, then empty, then a count, so a full vault always shows the
                // upgrade message.
                if (StorageVaultManager.IsFull)
                {
                    _storageVaultStatusText.text = $"Vault is full! Upgrade for more space.";
                }
                else if (items.Count == 0)
                {
                    _storageVaultStatusText.text = $"Your secure item storage is empty.";
                }
                else
                {
                    _storageVaultStatusText.text = $"{items.Count} item(s) stored securely.";
                }
            }
            
            var stats = StorageVaultManager.GetVaultStats();
            float totalValue = StorageVaultManager.GetTotalVaultValue();
            
            if (_storageVaultStatsLeftText != null)
            {
                // The stats tuple supplies total count in Item1, distinct types in Item2 and
                // weight in Item4; Item3 is not shown here.
                _storageVaultStatsLeftText.text = $"Items: {stats.Item1} ({stats.Item2} types) | Weight: {stats.Item4:F1} lbs";
            }
            
            if (_storageVaultStatsValueText != null)
            {
                // N0 adds thousands separators and drops decimals; the dollar sign is literal text
                // ahead of the interpolation.
                _storageVaultStatsValueText.text = $"Est. Value: ${totalValue:N0}";
            }
            
            if (_storageVaultStatsRightText != null)
            {
                _storageVaultStatsRightText.text = $"Deposits: {StorageVaultManager.TotalDeposits} | Withdrawals: {StorageVaultManager.TotalWithdrawals}";
            }
            
            // The inventory list is rebuilt only when its container exists, unlike the vault list,
            // which is built even if _storageVaultItemsContent is null.
            if (_storageVaultInventoryContent != null)
            {
                for (int i = _storageVaultInventoryContent.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.Destroy(_storageVaultInventoryContent.GetChild(i).gameObject);
                }
                
                var inventoryItems = StorageVaultManager.GetPlayerInventoryItems();
                if (inventoryItems.Count == 0)
                {
                    var emptyObj = new GameObject("EmptyInventory");
                    emptyObj.transform.SetParent(_storageVaultInventoryContent, false);
                    var emptyLe = emptyObj.AddComponent<LayoutElement>();
                    emptyLe.minHeight = 60f;
                    emptyLe.preferredHeight = 60f;
                    
                    var emptyText = CreateText(emptyObj.transform, "No items in your hotbar\nPick up items to deposit", 12, 
                        FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
                    emptyText.rectTransform.anchorMin = Vector2.zero;
                    emptyText.rectTransform.anchorMax = Vector2.one;
                    emptyText.rectTransform.offsetMin = Vector2.zero;
                    emptyText.rectTransform.offsetMax = Vector2.zero;
                }
                else
                {
                    foreach (var invItem in inventoryItems)
                    {
                        // Each inventory entry is a six-field tuple passed through to
                        // CreateInventoryItemRow in order.
                        CreateInventoryItemRow(invItem.Item1, invItem.Item2, invItem.Item3, invItem.Item4, invItem.Item5, invItem.Item6);
                    }
                }
            }
        }
    }
}
