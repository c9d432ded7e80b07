/*
 * Sets up a hidden in-game contact that the player can text with, then turns banking, crypto,
 * loan, employee, vault and summary events into formatted rich-text messages in its conversation.
 * Initialize starts a coroutine that waits, finds the MessagingManager, loads an embedded icon,
 * and builds a hidden GameObject with a Dealer component. It then fills in that dealer's name,
 * avatar and unlocked relation data through reflection, takes or creates its conversation,
 * registers it, builds its UI, strips unneeded components and sends a welcome. All state is static
 * and shared by every caller. Each Notify method checks its own BankController toggle, builds text
 * and passes it to SendMessage, which adds a type icon and falls back to the MessagingManager if
 * the conversation send throws. Messages sent before the conversation exists are logged and
 * dropped, and Reset clears the state so Initialize can run again.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace DradeNor
{
    /// <summary>
    /// Static holder for the single bank contact, so every caller in the process shares one dealer,
    /// one conversation and one set of flags until Reset is called.
    /// </summary>
    public static class BankContact
    {
        /// <summary>
        /// Set on the first Initialize call, before the coroutine has done any work, so repeat
        /// calls during the startup wait or after a failed setup do nothing until Reset clears it.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Becomes true only at the end of the coroutine, after registration, UI creation and
        /// component cleanup, and IsReady pairs it with a non-null conversation.
        /// </summary>
        private static bool _conversationReady = false;
        /// <summary>
        /// Found once by the coroutine and kept for the fallback send path in TrySendViaManager;
        /// Reset nulls it.
        /// </summary>
        private static MessagingManager _messagingManager;
        /// <summary>
        /// Null until LoadBankIcon decodes a matching resource, and SetBankAvatar reads it, so the
        /// icon must load before the avatar step. Reset leaves it as is, and the next
        /// initialization loads and replaces it.
        /// </summary>
        private static Sprite _bankIconSprite;
        
        /// <summary>
        /// One value used in four places: the dealer's first name, the reflected full-name field,
        /// the conversation's contactName, and the contact key in the MessagingManager fallback.
        /// </summary>
        private const string BANK_CONTACT_NAME = "DradeNor";
        
        /// <summary>
        /// Null until the coroutine takes or creates a conversation, and null again after Reset;
        /// SendMessage uses this null check to decide whether a message can go out.
        /// </summary>
        public static MSGConversation BankConversation { get; private set; }
        /// <summary>
        /// The hidden NPC identity behind the contact; it also serves as the key under which the
        /// conversation is stored in ConversationMap.
        /// </summary>
        public static Dealer BankDealer { get; private set; }
        
        /// <summary>
        /// Returns at once; the contact is built later by the coroutine, so callers that need the
        /// conversation should check IsReady rather than assume it exists after this call.
        /// </summary>
        public static void Initialize()
        {
            // Guarding before starting the coroutine ensures that at most one setup coroutine is
            // launched per initialization cycle.
            if (_initialized) return;
            _initialized = true;
            
            DabLogger.Info(DabLogger.LogModule.CONTACT, "Starting bank contact initialization...");
            // The coroutine runs over several frames through MelonLoader's scheduler, so the rest
            // of the setup happens after this method has returned.
            MelonCoroutines.Start(InitializeConversation());
        }
        
        /// <summary>
        /// Steps run in a fixed order, because each reads what an earlier one produced. The icon
        /// must exist before the avatar is set, the dealer before the reflection writes, the frame
        /// wait before the conversation check, and the cleanup before the ready flag.
        /// </summary>
        private static IEnumerator InitializeConversation()
        {
            // Waits three seconds of scaled game time before searching the scene. There is no
            // retry, so if the manager is still absent after this wait, setup ends.
            yield return new WaitForSeconds(3f);
            
            // Find MessagingManager
            _messagingManager = UnityEngine.Object.FindObjectOfType<MessagingManager>();
            
            // Without the manager the coroutine stops early and leaves BankConversation null, so
            // every later notification is logged as not ready and dropped, while _initialized
            // stays true.
            if (_messagingManager == null)
            {
                DabLogger.Critical(DabLogger.LogModule.CONTACT, "MessagingManager not found!");
                yield break;
            }
            
            // From here on the manager reference is non-null, which the ConversationMap
            // registration and the fallback send both depend on.
            DabLogger.Info(DabLogger.LogModule.CONTACT, "Found MessagingManager");
            
            // Load the DAB icon first
            LoadBankIcon();
            
            // Create hidden dealer object
            GameObject bankObj = new GameObject("DradeNor_Dealer");
            // Keeps the dealer object alive across scene loads, so the contact does not vanish
            // when a new scene loads.
            UnityEngine.Object.DontDestroyOnLoad(bankObj);
            // HideAndDontSave keeps the object out of the hierarchy view and out of saved scenes.
            bankObj.hideFlags = HideFlags.HideAndDontSave;
            
            // The Dealer component gives the messaging system an NPC to attach a conversation to;
            // every later reflection write targets this instance.
            BankDealer = bankObj.AddComponent<Dealer>();
            
            // Set names - try both FirstName and our own tracking
            BankDealer.FirstName = BANK_CONTACT_NAME;
            
            // Some games use different field names - try to find fullName
            try
            {
                // Looks up a private instance field on NPC named "_fullName" first and "fullName"
                // second. If neither exists, nothing is set and nothing is logged.
                var fullNameField = typeof(NPC).GetField("_fullName", BindingFlags.NonPublic | BindingFlags.Instance)
                                 ?? typeof(NPC).GetField("fullName", BindingFlags.NonPublic | BindingFlags.Instance);
                // The write runs only when a field was found. Setting a string on a field of
                // another type throws, which lands in the catch below.
                if (fullNameField != null)
                {
                    fullNameField.SetValue(BankDealer, BANK_CONTACT_NAME);
                    DabLogger.Info(DabLogger.LogModule.CONTACT, "Set fullName via backing field");
                }
            }
            catch (Exception ex)
            {
                // Reflection failures are logged at Minor level and setup continues, so a missing
                // full name does not block the conversation.
                DabLogger.Minor(DabLogger.LogModule.CONTACT, "fullName reflection failed: " + ex.Message);
            }
            
            // Try to set avatar via reflection (multiple possible field names)
            SetBankAvatar();
            
            // Move far away
            bankObj.transform.position = new Vector3(99999f, -99999f, 99999f);
            
            // Pre-set RelationData as unlocked BEFORE awake runs
            SetupRelationData();
            
            // Wait for NPC initialization
            yield return null;
            
            // Create conversation
            if (BankDealer.MSGConversation != null)
            {
                // After the one-frame wait the dealer may already hold a conversation; reusing it
                // prevents a second conversation for the same NPC.
                BankConversation = BankDealer.MSGConversation;
                DabLogger.Info(DabLogger.LogModule.CONTACT, "Using auto-created MSGConversation");
            }
            else
            {
                // Fallback when no conversation was created automatically; it is built for
                // BankDealer under the contact name.
                BankConversation = new MSGConversation(BankDealer, BANK_CONTACT_NAME);
                DabLogger.Info(DabLogger.LogModule.CONTACT, "Created MSGConversation manually");
            }
            
            // Assigned in both branches, so an auto-created conversation also shows the constant
            // name.
            BankConversation.contactName = BANK_CONTACT_NAME;
            
            // Register in conversation map
            if (_messagingManager.ConversationMap != null)
            {
                // Any exception from touching the map is logged at Minor level and does not stop
                // UI creation or cleanup.
                try
                {
                    // An existing entry for this dealer is left untouched, so the map keeps
                    // whatever conversation was registered first.
                    if (!_messagingManager.ConversationMap.ContainsKey(BankDealer))
                    {
                        // The dealer instance is the key, which ties the map entry to this hidden
                        // object rather than to the contact name.
                        _messagingManager.ConversationMap[BankDealer] = BankConversation;
                        DabLogger.Info(DabLogger.LogModule.CONTACT, "Registered in ConversationMap");
                    }
                }
                catch (Exception ex)
                {
                    // A failed registration still leaves BankConversation set, so SendMessage will
                    // still try to post to it.
                    DabLogger.Minor(DabLogger.LogModule.CONTACT, "Registration failed: " + ex.Message);
                }
            }
            
            // Create UI
            try
            {
                // Any exception from CreateUI is swallowed without logging, and setup continues to
                // cleanup and the ready flag.
                BankConversation.CreateUI();
            }
            catch { }
            
            // Remove NPC components to avoid interference
            CleanupComponents(bankObj);
            
            // Set only after cleanup, so IsReady turns true once the object has been stripped of
            // its movement, renderer and collider.
            _conversationReady = true;
            // Diagnostic log showing whether a relation data object ended up on the dealer after
            // the reflection steps.
            DabLogger.Info(DabLogger.LogModule.CONTACT, $"Init complete - RelationData null? {BankDealer.RelationData == null}");
            // Diagnostic log showing whether the avatar sprite ended up on the dealer.
            DabLogger.Info(DabLogger.LogModule.CONTACT, $"MugshotSprite set? {BankDealer.MugshotSprite != null}");
            
            // Pauses one more second before the welcome text. That text is sent as Info, so it
            // takes the default icon from GetIconForType.
            yield return new WaitForSeconds(1f);
            
            // Send welcome
            SendMessage(
                "<color=#4CAF7D><b>DradeNor</b></color>\n\n" +
                "Welcome! You'll receive notifications here for deposits, withdrawals, transfers, and more.\n\n" +
                "<color=#9E9E9E>Manage in Settings > Notifications</color>",
                true, BankMessageType.Info);
        }
        
        /// <summary>
        /// Load the DAB icon image from embedded resource
        /// </summary>
        private static void LoadBankIcon()
        {
            // The whole load sits in one try, so any failure leaves _bankIconSprite null and setup
            // continues without an avatar.
            try
            {
                // Resources are read from the assembly that holds this code, so the icon must be
                // embedded there.
                var assembly = Assembly.GetExecutingAssembly();
                
                // List all resources to find ours
                var resources = assembly.GetManifestResourceNames();
                string resourceName = null;
                
                // Picks the first resource whose name matches and stops there; with several
                // matches, the one listed first wins.
                foreach (var res in resources)
                {
                    // Every name examined is logged before the match test, so the log lists
                    // resources up to and including the match.
                    DabLogger.Info(DabLogger.LogModule.CONTACT, "Found resource: " + res);
                    // Lowercasing makes the match ignore case, so names such as "Bank_Icon" or
                    // "BANKICON" anywhere in the resource name are accepted.
                    if (res.ToLower().Contains("bank_icon") || res.ToLower().Contains("bankicon"))
                    {
                        resourceName = res;
                        break;
                    }
                }
                
                // With no matching resource, nothing is read and only a Minor log is written.
                if (resourceName != null)
                {
                    // The using block disposes the stream once the bytes are copied, whether or
                    // not decoding succeeds.
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream != null)
                        {
                            // The buffer is sized to the full stream length, so the whole embedded
                            // file is handed to the decoder in one array.
                            byte[] imageData = new byte[stream.Length];
                            stream.Read(imageData, 0, imageData.Length);
                            
                            // The 128x128 size is only a starting allocation; Unity's LoadImage
                            // resizes the texture to the decoded image, which is why the log below
                            // reports the real width and height. Mipmaps are off.
                            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                            // LoadImage returns false for data it cannot decode, leaving the
                            // sprite null.
                            if (ImageConversion.LoadImage(texture, imageData))
                            {
                                // Set texture filtering to bilinear for smoother scaling
                                texture.filterMode = FilterMode.Bilinear;
                                // Clamp stops the edge pixels from sampling the opposite side of
                                // the image when the sprite is scaled.
                                texture.wrapMode = TextureWrapMode.Clamp;
                                
                                // The sprite covers the whole texture, with a centered pivot and
                                // 100 pixels per unit; a 256x256 image would span 2.56 units.
                                _bankIconSprite = Sprite.Create(
                                    texture,
                                    new Rect(0, 0, texture.width, texture.height),
                                    new Vector2(0.5f, 0.5f),
                                    100f
                                );
                                // Both the sprite and the texture it draws from are kept across
                                // scene loads; keeping only the sprite would let its texture be
                                // unloaded underneath it.
                                UnityEngine.Object.DontDestroyOnLoad(_bankIconSprite);
                                UnityEngine.Object.DontDestroyOnLoad(texture);
                                // Logs the decoded size, which can differ from the 128x128 given
                                // at creation.
                                DabLogger.Info(DabLogger.LogModule.CONTACT, $"Loaded bank icon sprite: {texture.width}x{texture.height}");
                            }
                            else
                            {
                                DabLogger.Minor(DabLogger.LogModule.CONTACT, "Failed to load image data into texture");
                            }
                        }
                    }
                }
                else
                {
                    DabLogger.Minor(DabLogger.LogModule.CONTACT, "bank_icon resource not found in assembly");
                }
            }
            catch (Exception ex)
            {
                // Logged as Critical but not rethrown, so the coroutine goes on to create the
                // dealer with no avatar.
                DabLogger.Critical(DabLogger.LogModule.CONTACT, "Failed to load bank icon: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Set the avatar for the bank contact using reflection
        /// </summary>
        private static void SetBankAvatar()
        {
            // Needs both _bankIconSprite and BankDealer, so it has to run after LoadBankIcon and
            // after the Dealer component is added.
            try
            {
                // With no sprite, nothing is attempted and the contact shows whatever default
                // avatar the NPC has.
                if (_bankIconSprite != null)
                {
                    // Try MugshotSprite property first
                    var mugshotProp = typeof(NPC).GetProperty("MugshotSprite");
                    // Looks up a public property named MugshotSprite. If it can be written, it is
                    // used and the field list below is skipped entirely.
                    if (mugshotProp != null && mugshotProp.CanWrite)
                    {
                        mugshotProp.SetValue(BankDealer, _bankIconSprite);
                        DabLogger.Info(DabLogger.LogModule.CONTACT, "Set MugshotSprite via property");
                    }
                    else
                    {
                        // Try different possible field names
                        string[] avatarFieldNames = {
                            "MugshotSprite", "_MugshotSprite", "mugshotSprite",
                            "PortraitSprite", "_PortraitSprite", "portrait", "_portrait"
                        };
                        
                        // Tries the names in order and stops at the first assignment; if none
                        // match, no avatar is set and nothing is logged.
                        foreach (var fieldName in avatarFieldNames)
                        {
                            var field = typeof(NPC).GetField(fieldName, 
                                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                            // The exact Sprite type check skips a same-named field of another type
                            // instead of letting SetValue throw.
                            if (field != null && field.FieldType == typeof(Sprite))
                            {
                                field.SetValue(BankDealer, _bankIconSprite);
                                DabLogger.Info(DabLogger.LogModule.CONTACT, $"Set avatar via field: {fieldName}");
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Logged at Info rather than as an error, because a missing icon is allowed.
                    DabLogger.Info(DabLogger.LogModule.CONTACT, "No bank icon sprite available, avatar will be blank");
                }
            }
            catch (Exception ex)
            {
                // Any reflection exception is logged at Minor level and does not stop the
                // coroutine.
                DabLogger.Minor(DabLogger.LogModule.CONTACT, "Avatar setup failed: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Set up RelationData to allow texting before conversation is ready
        /// </summary>
        private static void SetupRelationData()
        {
            // Runs after the avatar step and before the one-frame wait, so the dealer carries
            // unlocked relation data when the conversation is looked up.
            try
            {
                // A fresh object with Unlocked set to true is what lets the contact be texted; no
                // other relation values are set here.
                var relationData = new NPCRelationData();
                relationData.Unlocked = true;
                
                DabLogger.Info(DabLogger.LogModule.CONTACT, "Created NPCRelationData with Unlocked = true");
                
                // A public writable property is preferred; the field search below runs only when
                // the property is missing or read-only.
                var relationProp = typeof(NPC).GetProperty("RelationData", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                if (relationProp != null && relationProp.CanWrite)
                {
                    relationProp.SetValue(BankDealer, relationData);
                    DabLogger.Info(DabLogger.LogModule.CONTACT, "Assigned NPCRelationData via property");
                }
                else
                {
                    // Try field access
                    string[] fieldNames = { "RelationData", "_RelationData", "relationData", "_relationData" };
                    // Tries each name on NPC first, then on Dealer, and the first field found is
                    // written. Unlike the avatar search there is no type check, so a field of
                    // another type makes SetValue throw into the catch and ends the search.
                    foreach (var fieldName in fieldNames)
                    {
                        var field = typeof(NPC).GetField(fieldName, 
                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                            ?? typeof(Dealer).GetField(fieldName,
                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                        
                        if (field != null)
                        {
                            // Writes the same shared relation object created above, and the break
                            // stops after the first match.
                            field.SetValue(BankDealer, relationData);
                            DabLogger.Info(DabLogger.LogModule.CONTACT, $"Assigned NPCRelationData via field: {fieldName}");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure leaves RelationData as the dealer already had it, which the final init
                // log reports as null or not.
                DabLogger.Minor(DabLogger.LogModule.CONTACT, "RelationData setup failed: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so these components are gone just
        /// after this call rather than during it.
        /// </summary>
        private static void CleanupComponents(GameObject bankObj)
        {
            // One try covers all three removals, so an exception on the first stops the rest, and
            // it is not logged.
            try
            {
                // Removes movement so the hidden NPC does not try to move away from its far-off
                // position.
                var movement = bankObj.GetComponent<NPCMovement>();
                if (movement != null) UnityEngine.Object.Destroy(movement);
                
                // Only the first Renderer found on the object or its children is removed; any
                // others stay.
                var renderer = bankObj.GetComponentInChildren<Renderer>();
                if (renderer != null) UnityEngine.Object.Destroy(renderer);
                
                // Only a Collider on the root object is checked; colliders on child objects are
                // not.
                var collider = bankObj.GetComponent<Collider>();
                if (collider != null) UnityEngine.Object.Destroy(collider);
            }
            catch { }
        }
        
        /// <summary>
        /// Reset the initialization state to allow re-initialization after game load
        /// </summary>
        public static void Reset()
        {
            // Clearing this flag is what allows the next Initialize call to start a fresh
            // coroutine.
            _initialized = false;
            _conversationReady = false;
            // With the conversation null, SendMessage drops every message until a new
            // initialization completes.
            BankConversation = null;
            BankDealer = null;
            // The cached icon sprite is not cleared here; the next initialization reloads and
            // replaces it.
            _messagingManager = null;
            DabLogger.Info(DabLogger.LogModule.CONTACT, "BankContact reset for re-initialization.");
        }
        
        /// <summary>
        /// True only when the coroutine has finished and a conversation exists, so it is false
        /// before setup ends, after an early stop and after Reset.
        /// </summary>
        public static bool IsReady() => _conversationReady && BankConversation != null;
        
        /// <summary>
        /// Only BankConversation is checked, not the ready flag, so messages can be posted as soon
        /// as the conversation is assigned, even before cleanup finishes.
        /// </summary>
        public static void SendMessage(string text, bool notify = true, 
            BankMessageType messageType = BankMessageType.Info)
        {
            // Messages are dropped, not queued, so a notification raised during the startup delay
            // is lost.
            if (BankConversation == null)
            {
                DabLogger.Minor(DabLogger.LogModule.CONTACT, "Bank conversation not ready - cannot send message");
                return;
            }
            
            try
            {
                // The icon markup for the message type goes first, then a space and the caller's
                // text; a Deposit text starting with "<b>DEPOSIT" becomes the down-arrow markup
                // followed by that text.
                var message = new Message(
                    GetIconForType(messageType) + " " + text,
                    Message.ESenderType.Other,
                    false, -1
                );
                // The caller's notify flag is passed through, so the welcome and every Notify
                // method ask for a notification.
                BankConversation.SendMessage(message, notify, false);
                // The log records the caller's text without the icon prefix.
                DabLogger.Info(DabLogger.LogModule.CONTACT, "Bank text sent: " + text);
            }
            catch (Exception ex)
            {
                // A thrown send is logged as Critical and then retried once through the manager
                // with the same arguments.
                DabLogger.Critical(DabLogger.LogModule.CONTACT, "Failed to send bank message: " + ex.Message);
                
                // Try alternative method via MessagingManager
                TrySendViaManager(text, notify, messageType);
            }
        }
        
        /// <summary>
        /// Builds the same icon-prefixed message and sends it through the manager under the contact
        /// name. When the manager is null, it does nothing and logs nothing.
        /// </summary>
        private static void TrySendViaManager(string text, bool notify, BankMessageType messageType)
        {
            try
            {
                if (_messagingManager != null)
                {
                    var message = new Message(
                        GetIconForType(messageType) + " " + text,
                        Message.ESenderType.Other,
                        false, -1
                    );
                    _messagingManager.SendMessage(message, notify, BANK_CONTACT_NAME);
                    DabLogger.Info(DabLogger.LogModule.CONTACT, "Bank text sent via MessagingManager: " + text);
                }
            }
            catch (Exception ex)
            {
                // A second failure is only logged; the message is lost and no exception reaches
                // the caller.
                DabLogger.Critical(DabLogger.LogModule.CONTACT, "Alternative send also failed: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Returns TextMeshPro-style rich text, a colored symbol at size 18, which SendMessage puts
        /// in front of the text.
        /// </summary>
        private static string GetIconForType(BankMessageType type)
        {
            // Each listed type has its own color and symbol. Info and any value not listed fall to
            // the default green diamond.
            switch (type)
            {
                case BankMessageType.Deposit: return "<color=#4CAF7D><size=18>↓</size></color>";
                case BankMessageType.Withdrawal: return "<color=#D4726A><size=18>↑</size></color>";
                case BankMessageType.Transfer: return "<color=#5BB8AE><size=18>⇄</size></color>";
                case BankMessageType.Interest: return "<color=#E8C84A><size=18>★</size></color>";
                case BankMessageType.Alert: return "<color=#CF6B6B><size=18>●</size></color>";
                case BankMessageType.LowBalance: return "<color=#CF6B6B><size=18>▼</size></color>";
                case BankMessageType.Goal: return "<color=#5BA4CF><size=18>◎</size></color>";
                case BankMessageType.Crypto: return "<color=#D9883A><size=18>₿</size></color>";
                case BankMessageType.Loan: return "<color=#9B72CF><size=18>▤</size></color>";
                case BankMessageType.Achievement: return "<color=#D4AF5A><size=18>◆</size></color>";
                default: return "<color=#4CAF7D><size=18>◇</size></color>";
            }
        }
        
        // ============================================================
        // NOTIFICATION METHODS
        // ============================================================
        
        public static void NotifyDeposit(float amount, float newBalance, string accountName = null)
        {
            // Each Notify method starts with its own BankController toggle and returns silently
            // when that toggle is off.
            if (!BankController.NotifyDeposits) return;
            
            // Adds the account name in parentheses only when one is given; "Savings" gives
            // "DEPOSIT (Savings)", and null or empty gives plain "DEPOSIT".
            string accountInfo = string.IsNullOrEmpty(accountName) ? "" : $" ({accountName})";
            // N2 gives grouped thousands and two decimals in the current culture; in an en-US
            // culture, 1234.5 prints as "+$1,234.50".
            SendMessage($"<b>DEPOSIT{accountInfo}</b>\n<color=#4CAF7D>+${amount:N2}</color>\nBalance: ${newBalance:N2}",
                true, BankMessageType.Deposit);
        }
        
        /// <summary>
        /// The "current / target" line uses newBalance as the goal's current amount. goalPercent is
        /// used as given and is not checked against the balance.
        /// </summary>
        public static void NotifyDepositWithGoal(float amount, float newBalance, string accountName, 
            string goalName, float goalPercent, float goalTarget)
        {
            if (!BankController.NotifyDeposits) return;
            
            string accountInfo = string.IsNullOrEmpty(accountName) ? "" : $" ({accountName})";
            // The bar is built even when the 100% branch below replaces it.
            string progressBar = GetProgressBar(goalPercent);
            // At 100 or above the bar is replaced by a reached message. Below that, 45.26 shows a
            // bar with four filled cells and "45.3%".
            string percentText = goalPercent >= 100f ? "🎉 GOAL REACHED!" : $"{progressBar} {goalPercent:N1}%";
            
            SendMessage(
                $"<b>DEPOSIT{accountInfo}</b>\n" +
                $"<color=#4CAF7D>+${amount:N2}</color>\n" +
                $"Balance: ${newBalance:N2}\n\n" +
                $"<b>{goalName}</b>\n" +
                $"{percentText}\n" +
                $"${newBalance:N2} / ${goalTarget:N2}",
                true, BankMessageType.Deposit);
        }
        
        public static void NotifyWithdrawal(float amount, float newBalance, string accountName = null)
        {
            if (!BankController.NotifyWithdrawals) return;
            
            // Same optional account suffix as the deposit message, followed by the negative amount
            // and the remaining balance.
            string accountInfo = string.IsNullOrEmpty(accountName) ? "" : $" ({accountName})";
            SendMessage($"<b>WITHDRAWAL{accountInfo}</b>\n<color=#D4726A>-${amount:N2}</color>\nRemaining: ${newBalance:N2}",
                true, BankMessageType.Withdrawal);
        }
        
        public static void NotifyTransfer(float amount, string fromAccount, string toAccount)
        {
            // Uses the Transfer icon and the transfer toggle; account names are inserted as given.
            if (!BankController.NotifyTransfers) return;
            SendMessage($"<b>TRANSFER COMPLETE</b>\n${amount:N2}\n{fromAccount} → {toAccount}",
                true, BankMessageType.Transfer);
        }
        
        public static void NotifyRecurringTransfer(float amount, string fromAccount, string toAccount)
        {
            // Uses the same Transfer icon as manual transfers but has its own toggle, so automatic
            // transfers can be muted separately.
            if (!BankController.NotifyRecurringTransfers) return;
            SendMessage($"<b>AUTO TRANSFER</b>\n${amount:N2}\n{fromAccount} → {toAccount}",
                true, BankMessageType.Transfer);
        }
        
        public static void NotifyInterest(float amount, string accountName)
        {
            // Interest messages name the account before the amount.
            if (!BankController.NotifyInterest) return;
            SendMessage($"<b>INTEREST EARNED</b>\n{accountName}\n<color=#4CAF7D>+${amount:N2}</color>",
                true, BankMessageType.Interest);
        }
        
        public static void NotifyLowBalance(float balance, string accountName)
        {
            // Only formats and sends the warning; whether a balance counts as low is up to the
            // caller.
            if (!BankController.NotifyLowBalance) return;
            SendMessage($"<b>LOW BALANCE WARNING</b>\n{accountName}\nOnly <color=#D4726A>${balance:N2}</color> remaining!",
                true, BankMessageType.LowBalance);
        }
        
        public static void NotifyNewAccount(string accountType, string accountNumber)
        {
            if (!BankController.NotifyNewAccount) return;
            // Shows only the last four characters; Math.Max keeps the start index at zero or
            // above, so "12345678" shows "****5678" and "12" shows "****12".
            SendMessage($"<b>NEW ACCOUNT OPENED</b>\n{accountType}\nAccount: ****{accountNumber.Substring(Math.Max(0, accountNumber.Length - 4))}",
                true, BankMessageType.Info);
        }
        
        public static void NotifyAccountClosed(string accountName, string accountNumber)
        {
            // Gated by the same toggle as account openings, so one setting controls both messages.
            if (!BankController.NotifyNewAccount) return;
            // Gives the same result as the Math.Max form above: more than four characters keeps
            // the last four, and four or fewer keeps the whole string.
            string acctLast4 = accountNumber.Length > 4 ? accountNumber.Substring(accountNumber.Length-4) : accountNumber;
            SendMessage($"<b>ACCOUNT CLOSED</b>\n{accountName}\nAccount: ****{acctLast4}",
                true, BankMessageType.Alert);
        }
        
        public static void NotifyCryptoBuy(string symbol, float amount, float usdSpent, float pricePerCoin)
        {
            // Coin amounts use F6, so 0.0025 coins prints as "+0.002500"; money values use N2.
            if (!BankController.NotifyCryptoBuySell) return;
            SendMessage(
                $"<b>CRYPTO PURCHASED ₿</b>\n" +
                $"<color=#4CAF7D>+{amount:F6} {symbol}</color>\n" +
                $"Price: ${pricePerCoin:N2}/coin\n" +
                $"Total: <color=#D4726A>-${usdSpent:N2}</color>",
                true, BankMessageType.Crypto);
        }
        
        public static void NotifyCryptoSell(string symbol, float amount, float usdReceived, float pricePerCoin, float avgBuyPrice, float profit)
        {
            if (!BankController.NotifyCryptoBuySell) return;
            // A profit of exactly zero counts as a gain and shows in green with a plus sign.
            string profitColor = profit >= 0 ? "#4CAF7D" : "#D4726A";
            // For a loss no plus is added, and the minus comes from formatting the negative value
            // itself.
            string profitSign = profit >= 0 ? "+" : "";
            // The profit line appears only when avgBuyPrice is above zero, so callers without a
            // cost basis pass zero to leave it out.
            string profitText = avgBuyPrice > 0 ? $"\nProfit: <color={profitColor}>{profitSign}${profit:N2}</color>" : "";
            
            SendMessage(
                $"<b>CRYPTO SOLD ₿</b>\n" +
                $"<color=#D4726A>-{amount:F6} {symbol}</color>\n" +
                $"Price: ${pricePerCoin:N2}/coin\n" +
                $"Received: <color=#4CAF7D>+${usdReceived:N2}</color>{profitText}",
                true, BankMessageType.Crypto);
        }
        
        // Backwards compatible overloads
        public static void NotifyCryptoBuy(string symbol, float amount, float usdSpent)
        {
            // Derives the unit price from the totals; 50 spent for 0.002 coins gives 25000 per
            // coin, and an amount of zero or less gives 0 instead of dividing.
            float pricePerCoin = amount > 0 ? usdSpent / amount : 0f;
            NotifyCryptoBuy(symbol, amount, usdSpent, pricePerCoin);
        }
        
        public static void NotifyCryptoSell(string symbol, float amount, float usdReceived)
        {
            // Same price derivation as the buy overload, for the sale.
            float pricePerCoin = amount > 0 ? usdReceived / amount : 0f;
            // Passing zero for avgBuyPrice leaves out the profit line, since the average buy price
            // is unknown here.
            NotifyCryptoSell(symbol, amount, usdReceived, pricePerCoin, 0f, 0f);
        }
        
        public static void NotifyCryptoPriceAlert(string symbol, float oldPrice, float newPrice, float percentChange)
        {
            // Direction, color and arrow all follow the sign of percentChange, and a change of
            // exactly zero is shown as UP.
            if (!BankController.NotifyCryptoPriceAlerts) return;
            string direction = percentChange >= 0 ? "UP" : "DOWN";
            string color = percentChange >= 0 ? "#4CAF7D" : "#D4726A";
            string arrow = percentChange >= 0 ? "↑" : "↓";
            // The custom format "+0.00;-0.00" always shows a sign, so 3.456 prints "+3.46", -1.2
            // prints "-1.20" and 0 prints "+0.00".
            SendMessage(
                $"<b>{symbol} PRICE {direction} {arrow}</b>\n" +
                $"${oldPrice:N2} → <color={color}>${newPrice:N2}</color>\n" +
                $"Change: <color={color}>{percentChange:+0.00;-0.00}%</color>",
                true, BankMessageType.Crypto);
        }
        
        public static void NotifyPortfolioChange(float totalValue, float change, float percentChange, float totalCostBasis = 0f)
        {
            // Direction here follows the absolute change, while the percent is only displayed, so
            // their signs are not cross-checked.
            if (!BankController.NotifyPortfolioChanges) return;
            string direction = change >= 0 ? "UP" : "DOWN";
            string color = change >= 0 ? "#4CAF7D" : "#D4726A";
            string arrow = change >= 0 ? "📈" : "📉";
            
            // Build the message with profit info if we have cost basis
            string profitInfo = "";
            // Total profit or loss is shown only with a positive cost basis; the default of zero
            // leaves the line out.
            if (totalCostBasis > 0f)
            {
                // Profit is value minus cost; a value of 1200 on a cost of 1000 shows "+$200.00"
                // in green.
                float totalProfit = totalValue - totalCostBasis;
                string profitColor = totalProfit >= 0 ? "#4CAF7D" : "#D4726A";
                string profitSign = totalProfit >= 0 ? "+" : "";
                profitInfo = $"\nTotal P/L: <color={profitColor}>{profitSign}${totalProfit:N2}</color>";
            }
            
            SendMessage(
                $"<b>PORTFOLIO {direction} {arrow}</b>\n" +
                $"Value: ${totalValue:N2}\n" +
                $"Today: <color={color}>{(change >= 0 ? "+" : "")}${change:N2} ({percentChange:+0.00;-0.00}%)</color>{profitInfo}",
                true, BankMessageType.Crypto);
        }
        
        public static void NotifyPredictionWin(string symbol, string prediction, float payout)
        {
            // Wins and losses share one toggle, and the prediction text is inserted as given after
            // "went".
            if (!BankController.NotifyPredictions) return;
            SendMessage(
                $"<b>PREDICTION WON! 🎉</b>\n" +
                $"{symbol} went {prediction}\n" +
                $"Payout: <color=#4CAF7D>+${payout:N2}</color>",
                true, BankMessageType.Crypto);
        }
        
        public static void NotifyPredictionLoss(string symbol, string prediction, float wager)
        {
            // The wager is shown as the amount lost, in red with a minus sign.
            if (!BankController.NotifyPredictions) return;
            SendMessage(
                $"<b>PREDICTION LOST ❌</b>\n" +
                $"{symbol} didn't go {prediction}\n" +
                $"Lost: <color=#D4726A>-${wager:N2}</color>",
                true, BankMessageType.Crypto);
        }
        
        public static void NotifyGoalProgress(string goalName, float current, float target, int milestone = 0)
        {
            if (!BankController.NotifyGoalsProgress) return;
            // The percent is recomputed here from current and target; 250 of 1000 gives 25, shown
            // as "25%" with two filled bar cells.
            float percentComplete = (current / target) * 100;
            string progressBar = GetProgressBar(percentComplete);
            // A milestone of 0, the default, adds no milestone line; any positive value is shown
            // as given with a percent sign.
            string milestoneText = milestone > 0 ? $"\n🎯 {milestone}% milestone reached!" : "";
            
            SendMessage(
                $"<b>GOAL PROGRESS</b>\n" +
                $"{goalName}\n" +
                $"{progressBar} {percentComplete:N0}%\n" +
                $"${current:N2} / ${target:N2}{milestoneText}",
                true, BankMessageType.Goal);
        }
        
        public static void NotifyGoalReached(string goalName, float amount)
        {
            // The amount is shown as passed; this method does not check it against any target.
            if (!BankController.NotifyGoalsReached) return;
            SendMessage(
                $"<b>🎉 GOAL REACHED! 🎉</b>\n" +
                $"{goalName}\n" +
                $"<color=#4CAF7D>${amount:N2}</color>\n" +
                $"Congratulations!",
                true, BankMessageType.Goal);
        }
        
        public static void NotifyNewGoal(string goalName, float targetAmount)
        {
            // New goals have their own toggle, separate from progress and reached messages.
            if (!BankController.NotifyNewGoal) return;
            SendMessage(
                $"<b>NEW GOAL SET</b>\n" +
                $"{goalName}\n" +
                $"Target: <color=#5BA4CF>${targetAmount:N2}</color>",
                true, BankMessageType.Goal);
        }
        
        public static void NotifyLoanApproved(float amount, int termMonths, float interestRate)
        {
            // interestRate is treated as a fraction and multiplied by 100, so 0.075 shows as
            // "7.5%".
            if (!BankController.NotifyLoans) return;
            SendMessage(
                $"<b>LOAN APPROVED! 💵</b>\n" +
                $"Amount: ${amount:N2}\n" +
                $"Term: {termMonths} months\n" +
                $"Rate: {interestRate * 100f:F1}%",
                true, BankMessageType.Loan);
        }
        
        public static void NotifyLoanPayment(float amount, float remaining)
        {
            // Paid and remaining amounts are shown as given; no arithmetic happens here.
            if (!BankController.NotifyLoans) return;
            SendMessage(
                $"<b>LOAN PAYMENT MADE</b>\n" +
                $"Paid: <color=#4CAF7D>${amount:N2}</color>\n" +
                $"Remaining: ${remaining:N2}",
                true, BankMessageType.Loan);
        }
        
        public static void NotifyLoanPaidOff(string loanId)
        {
            // The loanId argument does not appear in the text, so every paid-off loan produces the
            // same message.
            if (!BankController.NotifyLoans) return;
            SendMessage(
                $"<b>🎉 LOAN PAID OFF! 🎉</b>\n" +
                $"Congratulations!\n" +
                $"Your loan is fully repaid.",
                true, BankMessageType.Loan);
        }
        
        public static void NotifyLoanReminder(float amount, string dueDate, int daysLeft)
        {
            if (!BankController.NotifyLoanReminders) return;
            // One day or less, including zero or negative, is urgent; two or three days is a
            // reminder; four or more is upcoming.
            string urgency = daysLeft <= 1 ? "⚠️ URGENT" : daysLeft <= 3 ? "⏰ REMINDER" : "📅 UPCOMING";
            SendMessage(
                $"<b>{urgency}: PAYMENT DUE</b>\n" +
                $"Amount: ${amount:N2}\n" +
                $"Due: {dueDate}\n" +
                $"{daysLeft} day(s) remaining",
                true, BankMessageType.Loan);
        }
        
        public static void NotifyCreditScoreChange(int oldScore, int newScore)
        {
            if (!BankController.NotifyCreditScore) return;
            // The change is new minus old; going from 700 to 720 shows "UP" and "+20". A fall
            // prints with the integer's own minus sign.
            int change = newScore - oldScore;
            string direction = change >= 0 ? "UP" : "DOWN";
            string color = change >= 0 ? "#4CAF7D" : "#D4726A";
            string arrow = change >= 0 ? "↑" : "↓";
            SendMessage(
                $"<b>CREDIT SCORE {direction} {arrow}</b>\n" +
                $"{oldScore} → <color={color}>{newScore}</color>\n" +
                $"Change: <color={color}>{(change >= 0 ? "+" : "")}{change}</color>",
                true, BankMessageType.Info);
        }
        
        public static void NotifyAchievement(string achievementName)
        {
            // The achievement name is shown after a fixed heading.
            if (!BankController.NotifyAchievements) return;
            SendMessage($"<b>🏆 ACHIEVEMENT UNLOCKED!</b>\n{achievementName}",
                true, BankMessageType.Achievement);
        }
        
        // ============================================================
        // PURCHASE / DEBT NOTIFICATIONS
        // ============================================================
        
        /// <summary>
        /// Notify about a purchase deficit/overdraft
        /// </summary>
        public static void NotifyPurchase(string message)
        {
            // The caller's text is sent unchanged apart from the Withdrawal icon, so the caller
            // supplies all formatting.
            if (!BankController.NotifyPurchases) return;
            SendMessage(message, true, BankMessageType.Withdrawal);
        }
        
        /// <summary>
        /// Notify about 24-hour purchase balance alerts (summary of multiple deficits)
        /// </summary>
        public static void NotifyPurchaseAlert(string message)
        {
            // Same pass-through as NotifyPurchase, but with the Alert icon and a separate toggle.
            if (!BankController.NotifyPurchaseAlerts) return;
            SendMessage(message, true, BankMessageType.Alert);
        }
        
        // ============================================================
        // DEALER / PAYMENT NOTIFICATIONS
        // ============================================================
        
        /// <summary>
        /// Notify about auto-collection of dealer cash
        /// </summary>
        public static void NotifyDealerCollection(decimal cashAmount, string dealerName)
        {
            // The cash amount is a decimal, not a float like the other amounts, and N2 formats it
            // the same way.
            if (!BankController.NotifyDealerCollections) return;
            SendMessage($"<b>DEALER COLLECTION</b>\nCollected <color=#4CAF7D>${cashAmount:N2}</color> from <color=#E8A849>{dealerName}</color>",
                true, BankMessageType.Deposit);
        }
        
        /// <summary>
        /// Notify about payment setting changes (default card, current card)
        /// </summary>
        public static void NotifyPaymentSettingsChange(string message)
        {
            // The text is passed through unchanged with the Info icon.
            if (!BankController.NotifyPaymentSettings) return;
            SendMessage(message, true, BankMessageType.Info);
        }
        
        // ============================================================
        // EMPLOYEE NOTIFICATIONS
        // ============================================================
        
        /// <summary>
        /// Notify about employee upgrade purchase (bedroom, den, performance)
        /// </summary>
        public static void NotifyEmployeeUpgrade(string empName, string upgradeLabel, string tierName, float cost, float newBalance, string accountName)
        {
            // Costs and balances use N0, so they are rounded to whole dollars; 1499.6 shows as
            // "1,500".
            if (!BankController.NotifyEmployeeUpgrades) return;
            SendMessage(
                $"<b>⬆ EMPLOYEE UPGRADE</b>\n" +
                $"{empName}: {upgradeLabel}\n" +
                $"Tier: <color=#40CCEF>{tierName}</color>\n" +
                $"Cost: <color=#D4726A>-${cost:N0}</color>\n" +
                $"Account: {accountName}\n" +
                $"New Balance: <color=#4CAF7D>${newBalance:N0}</color>",
                true, BankMessageType.Withdrawal);
        }
        
        /// <summary>
        /// Notify about autopay failure - paused due to insufficient funds
        /// </summary>
        public static void NotifyAutopayFailed(string empName, float wage)
        {
            // Only sends the notice. The text says autopay was disabled, but disabling it is left
            // to the caller.
            if (!BankController.NotifyAutopayFailed) return;
            SendMessage(
                $"<b>AUTOPAY FAILED</b>\n" +
                $"<color=#D4726A>Insufficient funds</color>\n\n" +
                $"Employee: {empName}\n" +
                $"Wage due: <color=#D4726A>${wage:N0}</color>\n\n" +
                $"<color=#9E9E9E>Autopay has been disabled. Pay manually or add funds and re-enable.</color>",
                true, BankMessageType.Alert);
        }
        
        /// <summary>
        /// Notify about a successful wage payment
        /// </summary>
        public static void NotifyWagePaid(string empName, float wage, string source)
        {
            // The wage is rounded to whole dollars with N0, and the source is shown as given.
            if (!BankController.NotifyWagePayments) return;
            SendMessage(
                $"<b>WAGE PAID</b>\n" +
                $"{empName}: <color=#D4726A>-${wage:N0}</color>\n" +
                $"Source: {source}",
                true, BankMessageType.Withdrawal);
        }
        
        /// <summary>
        /// Notify about stuck employee recovery
        /// </summary>
        public static void NotifyStuckRecovery(string empName, int tier, string reason)
        {
            // The tier number and reason are inserted as given.
            if (!BankController.NotifyStuckRecovery) return;
            SendMessage(
                $"<b>STUCK RECOVERY</b>\n" +
                $"{empName} was stuck ({reason})\n" +
                $"Recovery: Tier {tier}",
                true, BankMessageType.Alert);
        }
        
        /// <summary>
        /// Notify about a speed-boosted task completion
        /// </summary>
        public static void NotifyTaskSpeedComplete(string empName, float originalTime, float actualTime, float multiplier)
        {
            // Times are shown with one decimal, so 12.34 becomes "12.3s"; the multiplier uses
            // default float formatting.
            if (!BankController.NotifyTaskSpeed) return;
            SendMessage(
                $"<b>TASK SPEED</b>\n" +
                $"{empName} task completed\n" +
                $"{originalTime:F1}s → {actualTime:F1}s ({multiplier}x)",
                true, BankMessageType.Info);
        }
        
        // ============================================================
        // VAULT NOTIFICATIONS
        // ============================================================
        
        /// <summary>
        /// Notify about vault spawn count upgrade
        /// </summary>
        public static void NotifyVaultUpgrade(string upgradeType, string newValue, float cost, string accountName)
        {
            // New value and account name are shown as given, and the cost is rounded to whole
            // dollars.
            if (!BankController.NotifyVaultUpgrades) return;
            SendMessage(
                $"<b>🔒 VAULT UPGRADED</b>\n" +
                $"{upgradeType}\n" +
                $"New: <color=#E8A849>{newValue}</color>\n" +
                $"Cost: <color=#D4726A>-${cost:N0}</color>\n" +
                $"From: {accountName}",
                true, BankMessageType.Info);
        }

        /// <summary>
        /// Notify about dealer purchase upgrade (scales, laptops, packaging, rolling tables)
        /// </summary>
        public static void NotifyDealerUpgrade(string dealerName, string upgradeType, string newValue, float cost, string accountName)
        {
            // Uses the Withdrawal icon, unlike the vault upgrade, which uses Info.
            if (!BankController.NotifyDealerUpgrades) return;
            SendMessage(
                $"<b>📦 DEALER UPGRADED</b>\n" +
                $"{dealerName}: {upgradeType}\n" +
                $"New: <color=#40CCEF>{newValue}</color>\n" +
                $"Cost: <color=#D4726A>-${cost:N0}</color>\n" +
                $"From: {accountName}",
                true, BankMessageType.Withdrawal);
        }
        
        // ============================================================
        // MISC SALES NOTIFICATIONS
        // ============================================================
        
        /// <summary>
        /// Notify about a Fill Misc Sales transaction
        /// </summary>
        public static void NotifyMiscSale(string itemName, int quantity, float saleValue, float previousBalance, float newBalance, string accountName)
        {
            // The "(50% value)" label is fixed text; saleValue is shown as given and is not
            // computed here.
            if (!BankController.NotifyMiscSales) return;
            
            SendMessage(
                $"<b>🗑️ ITEM SOLD</b>\n" +
                $"{quantity}x {itemName}\n" +
                $"<color=#4CAF7D>+${saleValue:N2}</color> (50% value)\n" +
                $"\n" +
                $"Account: {accountName}\n" +
                $"Previous: ${previousBalance:N2}\n" +
                $"New Balance: <color=#4CAF7D>${newBalance:N2}</color>",
                true, BankMessageType.Deposit);
        }

        /// <summary>
        /// Notify about online vault deposit (Fill Online Vault)
        /// </summary>
        public static void NotifyOnlineVaultDeposit(int itemCount, string summary)
        {
            // The deposit, withdraw and upgrade messages for the online vault all share this one
            // toggle.
            if (!BankController.NotifyOnlineVault) return;
            SendMessage(
                $"<b>☁ ONLINE VAULT DEPOSIT</b>\n" +
                $"<color=#4CAF7D>+{itemCount} item(s) sent online</color>\n" +
                $"{summary}",
                true, BankMessageType.Deposit);
        }

        /// <summary>
        /// Notify about online vault withdraw (Empty Online Vault)
        /// </summary>
        public static void NotifyOnlineVaultWithdraw(int itemCount, string summary)
        {
            // The same toggle controls this message; the item count is shown in red as retrieved.
            if (!BankController.NotifyOnlineVault) return;
            SendMessage(
                $"<b>☁ ONLINE VAULT WITHDRAW</b>\n" +
                $"<color=#D4726A>{itemCount} item(s) retrieved</color>\n" +
                $"{summary}",
                true, BankMessageType.Withdrawal);
        }

        /// <summary>
        /// Notify about online vault upgrade purchase
        /// </summary>
        public static void NotifyOnlineVaultUpgrade(string upgradeType, string newValue, float cost, string accountName)
        {
            // The upgrade message reuses the vault upgrade layout, under the online vault toggle.
            if (!BankController.NotifyOnlineVault) return;
            SendMessage(
                $"<b>☁ ONLINE VAULT UPGRADED</b>\n" +
                $"{upgradeType}\n" +
                $"New: <color=#E8A849>{newValue}</color>\n" +
                $"Cost: <color=#D4726A>-${cost:N0}</color>\n" +
                $"From: {accountName}",
                true, BankMessageType.Info);
        }

        // ============================================================
        // BALANCE SUMMARY NOTIFICATIONS
        // ============================================================
        
        /// <summary>
        /// Notify about balance summary until touch grass
        /// </summary>
        public static void NotifyBalanceSummary(float totalBalance, int accountCount, float cryptoValue)
        {
            // The crypto line appears only for a value above zero.
            if (!BankController.NotifyBalanceSummary) return;
            string cryptoText = cryptoValue > 0f ? $"\nCrypto: ${cryptoValue:N2}" : "";
            // Net worth is bank plus crypto; 5000 plus 1250.5 shows "Total: $6,250.50".
            float netWorth = totalBalance + cryptoValue;
            SendMessage(
                $"<b>🌿 BALANCE SUMMARY</b>\n" +
                $"Bank: ${totalBalance:N2} ({accountCount} accounts){cryptoText}\n" +
                $"Total: <color=#4CAF7D>${netWorth:N2}</color>",
                true, BankMessageType.Info);
        }

        /// <summary>
        /// Builds a ten-cell bar from green filled blocks and grey empty blocks. The filled and
        /// empty counts always add up to ten.
        /// </summary>
        private static string GetProgressBar(float percent)
        {
            // Each full 10% fills one cell, the fraction is cut off and the count is capped at
            // ten; 67.9 gives six filled cells and 150 gives ten.
            int filled = Math.Min(10, (int)(percent / 10));
            int empty = 10 - filled;
            // The two runs of blocks sit in separate color tags, so the filled and empty parts are
            // drawn in different colors.
            string bar = "<color=#4CAF7D>";
            for (int i = 0; i < filled; i++) bar += "█";
            bar += "</color><color=#707070>";
            for (int i = 0; i < empty; i++) bar += "░";
            bar += "</color>";
            return bar;
        }
    }
}
