/*
 * Runs the mod's two background jobs: a periodic auto-collect of dealer cash and a one-time
 * rebuild of the dealer management phone app. MelonLoader calls OnInitializeMelon once, which
 * applies this assembly's Harmony patches and starts the auto-collect coroutine for the life of
 * the process. Each pass of that coroutine reads the current user's dealer settings through the
 * bank controller on the "DradeNorLogic" object. For every dealer toggled on, it deposits that
 * dealer's cash into the target account or collects it the game's way. Separately, OnUpdate
 * retries SetupManualScrollArea every frame until it succeeds, and a scene unload clears the
 * _initialized flag so the rebuild runs again for the next scene's UI.
 */
using System;
using System.Collections;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using DradeNor;

namespace EnhancedDealers
{
    public class Core : MelonMod
    {
        public static string CurrentDisplayedDealerName = "";
        public static UnityEngine.UI.Button AutoCollectButton = null;
        /// <summary>
        /// Becomes true only at the very end of SetupManualScrollArea, so any early return there
        /// leaves it false and the next frame tries again.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Guards the coroutine start so a second call to OnInitializeMelon cannot run two
        /// collection loops at once.
        /// </summary>
        private bool _autoCollectStarted = false;

        public override void OnInitializeMelon()
        {
            var harmony = new HarmonyLib.Harmony("com.enhanceddealers.pelvozo");
            // PatchAll scans this assembly and applies every class marked with Harmony patch
            // attributes.
            harmony.PatchAll(typeof(Core).Assembly);
            
            DabLogger.Info(DabLogger.LogModule.DEALER, "Enhanced Dealers v2.0.0 (Dope Integration) Initialized");
            DabLogger.Info(DabLogger.LogModule.DEALER, "Now integrated with DradeNor system!");
            DabLogger.Info(DabLogger.LogModule.DEALER, "Configure through Banking Settings > Dealer Management");
            
            if (!_autoCollectStarted)
            {
                // The coroutine is not tied to a scene, so it keeps running across scene loads and
                // unloads.
                MelonCoroutines.Start(AutoCollectLoop());
                _autoCollectStarted = true;
            }
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            // Forces the phone UI rebuild to run again, because the next scene brings fresh UI
            // objects that do not have the extra entries or the scroll area.
            _initialized = false;
        }

        public override void OnUpdate()
        {
            if (!_initialized) { SetupManualScrollArea(); }
        }

        /// <summary>
        /// Pads the app's CustomerEntries to 16 by cloning the last existing entry, then wraps the
        /// background's Title and Content in a new scrolling rect. If a later lookup fails and the
        /// frame retries, CustomerEntries already has 16 entries, so the cloning loop adds nothing
        /// the second time.
        /// </summary>
        private void SetupManualScrollArea()
        {
            GameObject playerObj = GameObject.Find("Player_Local");
            if (playerObj == null) return;
            
            Transform dealerMgmtTransform = playerObj.transform.Find("CameraContainer/Camera/OverlayCamera/GameplayMenu/Phone/phone/AppsCanvas/DealerManagement");
            GameObject dealerMgmt = dealerMgmtTransform != null ? dealerMgmtTransform.gameObject : null;
            if (dealerMgmt == null) return;

            DealerManagementApp dealerMgmtApp = dealerMgmt.GetComponent<DealerManagementApp>();
            if (dealerMgmtApp == null || dealerMgmtApp.CustomerEntries == null) return;
            
            int originalCount = dealerMgmtApp.CustomerEntries.Length;
            // Example: with 8 original entries, indexes 0–7 are copied and indexes 8–15 are clones
            // of entry 7.
            int newCount = 16;
            
            Il2CppReferenceArray<RectTransform> newArray = new Il2CppReferenceArray<RectTransform>(newCount);
            
            for (int i = 0; i < originalCount; i++)
            {
                newArray[i] = dealerMgmtApp.CustomerEntries[i];
            }
            
            for (int i = originalCount; i < newCount; i++)
            {
                RectTransform template = dealerMgmtApp.CustomerEntries[originalCount - 1];
                // The clone goes under the template's own parent, so it sits in the same layout as
                // the existing entries.
                RectTransform newEntry = UnityEngine.Object.Instantiate<RectTransform>(template, template.parent);
                newEntry.name = $"CustomerEntry ({i})";
                newArray[i] = newEntry;
            }
            
            // Replaces the whole array, so app code reading CustomerEntries now iterates all 16
            // slots.
            dealerMgmtApp.CustomerEntries = newArray;
            
            Transform container = dealerMgmt.transform.Find("Container/Background");
            if (container == null) return;
            
            RectTransform viewportRect = container.GetComponent<RectTransform>();
            
            GameObject scrollContentObj = new GameObject("ScrollingContent");
            scrollContentObj.transform.SetParent(container, false);
            RectTransform scrollContent = scrollContentObj.AddComponent<RectTransform>();
            // Anchors and pivot sit on the bottom edge, so the content grows upward from the
            // bottom of the viewport. It starts exactly one viewport tall.
            scrollContent.anchorMin = new Vector2(0, 0);
            scrollContent.anchorMax = new Vector2(1, 0);
            scrollContent.pivot = new Vector2(0.5f, 0);
            scrollContent.anchoredPosition = Vector2.zero;
            scrollContent.sizeDelta = new Vector2(0, viewportRect.rect.height);
            
            Transform title = container.Find("Title");
            Transform content = container.Find("Content");
            
            if (title == null || content == null) return;
            
            // worldPositionStays is true, so Title and Content keep their on-screen positions
            // while being moved under the scrolling rect.
            title.SetParent(scrollContent, true);
            content.SetParent(scrollContent, true);
            
            if (container.GetComponent<Mask>() == null)
            {
                // The mask clips the scrolled children to the background's shape, and
                // showMaskGraphic keeps the background itself drawn.
                Mask mask = container.gameObject.AddComponent<Mask>();
                mask.showMaskGraphic = true;
            }
            
            ScrollRect scrollRect = container.GetComponent<ScrollRect>();
            if (scrollRect == null)
            {
                scrollRect = container.gameObject.AddComponent<ScrollRect>();
            }
            
            scrollRect.viewport = viewportRect;
            scrollRect.content = scrollContent;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // Clamped movement with zero elasticity stops scrolling hard at either end, while
            // inertia still lets a flick glide until it reaches an edge.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.inertia = true;
            scrollRect.elasticity = 0f;
            
            float debtHeight = 650f;
            // Example: a 900-unit viewport gives content 1550 units tall, which leaves 650 units
            // of vertical scroll range.
            scrollContent.sizeDelta = new Vector2(scrollContent.sizeDelta.x, scrollContent.sizeDelta.y + debtHeight);
            
            // Rebuilds the layout first so the scroll rect sees the new content size before the
            // position is set.
            LayoutRebuilder.ForceRebuildLayoutImmediate(scrollContent);
            
            // A normalized position of 1 shows the top of the content.
            scrollRect.verticalNormalizedPosition = 1f;
            
            Transform customers = content.transform.Find("Customers");
            
            if (customers != null)
            {
                customers.localPosition = new Vector3(0, 300.6268f, 0.0001f);
                
                Transform assignButton = customers.Find("Assign");
                if (assignButton != null)
                {
                    // Moves Assign to child index 16 of Customers.
                    assignButton.SetSiblingIndex(16);
                    
                    int customerEntryCount = 0;
                    for (int i = 0; i < customers.childCount; i++)
                    {
                        Transform child = customers.GetChild(i);
                        // Only active children named "CustomerEntry…" are counted. Example: 12
                        // active entries keep Assign visible, and 16 hide it. The count is taken
                        // once here, not on later frames.
                        if (child.name.StartsWith("CustomerEntry") && child.gameObject.activeSelf)
                        {
                            customerEntryCount++;
                        }
                    }
                    
                    bool shouldShow = customerEntryCount < 16;
                    assignButton.gameObject.SetActive(shouldShow);
                }
            }
            
            // Also reached when Customers or Assign is missing, so those lookups are not retried.
            _initialized = true;
        }

        /// <summary>
        /// Waits 5 seconds, runs one pass, then waits 295 more, so a full cycle is 300 seconds.
        /// When settings are missing or auto-collect is off, continue skips the 295-second wait,
        /// and the settings are checked again every 5 seconds. Both waits sit outside the try
        /// block, because a yield cannot appear inside a try that has a catch.
        /// </summary>
        private IEnumerator AutoCollectLoop()
        {
            while (true)
            {
                yield return new WaitForSeconds(5f);
                
                try
                {
                    var settings = LoadDopeDealerSettings();
                    if (settings == null || !settings.AutoCollectEnabled) continue;
                    
                    // Names and toggles are paired by index. Each name is also the scene object
                    // name that TryAutoCollectDealer looks up.
                    string[] dealerNames = { "Brad", "Jane", "Benji", "Leo", "Wei", "Molly" };
                    bool[] toggles = { 
                        settings.AutoCollectBrad, 
                        settings.AutoCollectJane, 
                        settings.AutoCollectBenji, 
                        settings.AutoCollectLeo, 
                        settings.AutoCollectWei, 
                        settings.AutoCollectMolly 
                    };
                    
                    for (int i = 0; i < dealerNames.Length; i++)
                    {
                        if (toggles[i])
                        {
                            TryAutoCollectDealer(dealerNames[i], settings);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catching here keeps the coroutine alive after an error, so the next cycle
                    // still runs.
                    DabLogger.Critical(DabLogger.LogModule.DEALER, "Auto-collect error: " + ex.Message);
                }
                
                yield return new WaitForSeconds(295f);
            }
        }

        /// <summary>
        /// Does nothing unless a scene object with the dealer's name has a Dealer component holding
        /// more than zero cash. With a target account, the cash goes to the bank, and the
        /// unlaundered path is used when laundering is enforced. Without a target account, the
        /// dealer's own CollectCash is used instead.
        /// </summary>
        private void TryAutoCollectDealer(string dealerName, DopeDealerSettings settings)
        {
            try
            {
                GameObject dealerObj = GameObject.Find(dealerName);
                if (dealerObj != null)
                {
                    Dealer dealer = dealerObj.GetComponent<Dealer>();
                    if (dealer != null && dealer.Cash > 0)
                    {
                        // Example: a dealer cash value of 1234.5 becomes 1234.5m and is logged as
                        // "$1234.50".
                        decimal cashAmount = (decimal)dealer.Cash;
                        
                        if (!string.IsNullOrEmpty(settings.TargetAccountNumber))
                        {
                            // The dealer's cash is cleared before the deposit call, so the game
                            // save that the deposit makes holds the collected cash. If the bank
                            // controller is missing or the deposit fails, the dealer gets the cash
                            // back for a later pass.
                            dealer.SetCash(0);
                            bool deposited;
                            if (DealerSettingsUI.IsLaunderingEnforced)
                            {
                                deposited = DepositUnlaunderedToBankAccount(settings.TargetAccountNumber, cashAmount, $"Auto-collected from {dealerName} (pending laundering)");
                            }
                            else
                            {
                                deposited = DepositToBankAccount(settings.TargetAccountNumber, cashAmount, $"Auto-collected from {dealerName}");
                            }
                            if (!deposited)
                            {
                                // The restored value goes back as a float. No notification or log
                                // is written for a failed deposit.
                                dealer.SetCash((float)cashAmount);
                                return;
                            }
                        }
                        else
                        {
                            dealer.CollectCash();
                        }
                        
                        // Reached only after a successful deposit or after CollectCash.
                        BankContact.NotifyDealerCollection(cashAmount, dealerName);
                        DabLogger.Info(DabLogger.LogModule.DEALER, $"Auto-collected ${cashAmount:F2} from {dealerName}");
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.DEALER, "Failed to collect from " + dealerName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the bank controller or the username is unavailable, or when loading
        /// throws, and the loop treats null as "skip this cycle". Otherwise, it copies the stored
        /// DradeNor settings field by field into this mod's own DopeDealerSettings type.
        /// </summary>
        private DopeDealerSettings LoadDopeDealerSettings()
        {
            try
            {
                var bankController = FindBankController();
                if (bankController == null) return null;
                
                string username = GetCurrentUsername(bankController);
                if (string.IsNullOrEmpty(username)) return null;
                
                var settings = DealerSettingsStorage.LoadDopeDealer(Main.AccountsPath, username);
                
                return new DopeDealerSettings
                {
                    AutoCollectEnabled = settings.AutoCollectEnabled,
                    TargetAccountNumber = settings.TargetAccountNumber,
                    CreatePerDealerAccounts = settings.CreatePerDealerAccounts,
                    AutoCollectIntervalSeconds = settings.AutoCollectIntervalSeconds,
                    AutoCollectBrad = settings.AutoCollectBrad,
                    AutoCollectJane = settings.AutoCollectJane,
                    AutoCollectBenji = settings.AutoCollectBenji,
                    AutoCollectLeo = settings.AutoCollectLeo,
                    AutoCollectWei = settings.AutoCollectWei,
                    AutoCollectMolly = settings.AutoCollectMolly
                };
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.DEALER, "Failed to load settings: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the controller's own result when the "DradeNorLogic" object and its
        /// BankController exist. It returns false when either is missing or the call throws.
        /// </summary>
        private bool DepositToBankAccount(string accountNumber, decimal amount, string description)
        {
            try
            {
                GameObject logicObj = GameObject.Find("DradeNorLogic");
                if (logicObj != null)
                {
                    BankController bankController = logicObj.GetComponent<BankController>();
                    if (bankController != null)
                    {
                        return bankController.DepositDealerCash(accountNumber, amount, description);
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.DEALER, $"Failed to deposit ${amount:F2}: {ex.Message}");
            }
            return false;
        }

        private bool DepositUnlaunderedToBankAccount(string accountNumber, decimal amount, string description)
        {
            try
            {
                GameObject logicObj = GameObject.Find("DradeNorLogic");
                if (logicObj != null)
                {
                    BankController bankController = logicObj.GetComponent<BankController>();
                    if (bankController != null)
                    {
                        // This path hands the controller a float amount, while the laundered path
                        // passes the decimal unchanged.
                        return bankController.DepositUnlaundered(accountNumber, (float)amount, description);
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.DEALER, $"Failed to unlaundered deposit ${amount:F2}: {ex.Message}");
            }
            return false;
        }

        private BankController FindBankController()
        {
            try
            {
                GameObject logicObj = GameObject.Find("DradeNorLogic");
                if (logicObj != null)
                {
                    return logicObj.GetComponent<BankController>();
                }
            }
            catch (Exception ex)
            {
                // Lookup failures are logged at minor level, because a missing controller simply
                // makes callers skip their work.
                DabLogger.Minor(DabLogger.LogModule.DEALER, "Could not find banking controller: " + ex.Message);
            }
            return null;
        }

        private string GetCurrentUsername(BankController bankController)
        {
            try
            {
                // The null-conditional returns null for a null controller without throwing.
                return bankController?.GetCurrentUsername();
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.DEALER, "Could not get username: " + ex.Message);
            }
            return null;
        }
    }

    /// <summary>
    /// A default instance has every toggle off and an empty account number. With the account number
    /// empty, collection goes through the dealer's CollectCash rather than a bank deposit.
    /// </summary>
    [Serializable]
    public class DopeDealerSettings
    {
        public bool AutoCollectEnabled = false;
        public string TargetAccountNumber = "";
        public bool CreatePerDealerAccounts = false;
        public int AutoCollectIntervalSeconds = 300;
        public bool AutoCollectBrad = false;
        public bool AutoCollectJane = false;
        public bool AutoCollectBenji = false;
        public bool AutoCollectLeo = false;
        public bool AutoCollectWei = false;
        public bool AutoCollectMolly = false;
    }
}
