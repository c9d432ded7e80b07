/*
 * Raises the game's lobby capacity to PlayerLimit by Harmony-patching Lobby and LobbyInterface.
 * The Lobby's Players array is grown through reflection. Steamworks matchmaking and friends calls
 * are found by name and invoked through reflection, so lobby creation, member counts, member
 * lookup and the invite overlay all use the larger limit. When those calls are missing or throw,
 * the prefixes return true and the game's own method runs instead. On the UI side, extra slot rows
 * are cloned from the last existing row, UpdateButtons and UpdatePlayers are replaced, and the
 * title shows "Lobby (count/limit)". Reflection results are cached in static fields behind
 * once-only flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.UI.Multiplayer;
using UnityEngine;

namespace DradeNor
{
    public static class MultiplayerSlotsPatch
    {
        /// <summary>
        /// Target capacity; PlayerLimit clamps it so it can never fall below MinimumPlayerLimit.
        /// </summary>
        private const int DesiredPlayerLimit = 20;
        private const int MinimumPlayerLimit = 4;

        /// <summary>
        /// Each Ensure* flag is set before its lookup runs, so a failed lookup is never retried;
        /// from then on a null MethodInfo or PropertyInfo field means "let the original game method
        /// handle it".
        /// </summary>
        private static bool _steamReflectionInitialized;
        /// <summary>
        /// Shared by every WarnOnce call, not only Steam ones, so only the first warning of the
        /// whole session is logged and later failures of any kind are silent.
        /// </summary>
        private static bool _steamReflectionWarned;

        private static Type _steamMatchmakingType;
        private static Type _steamFriendsType;
        private static MethodInfo _miCreateLobby;
        private static MethodInfo _miGetNumLobbyMembers;
        private static MethodInfo _miGetLobbyMemberByIndex;
        private static MethodInfo _miActivateGameOverlayInviteDialog;

        private static bool _lobbyReflectionInitialized;
        private static PropertyInfo _piLobbyPlayers;
        private static PropertyInfo _piLobbySteamId;
        private static PropertyInfo _piLobbyLocalPlayerId;

        private static bool _lobbyInterfaceReflectionInitialized;
        private static MethodInfo _miUiSetPlayer;
        private static MethodInfo _miUiClearPlayer;

        /// <summary>
        /// With 20 and 4 this yields 20; setting DesiredPlayerLimit to 2 would still yield 4.
        /// </summary>
        private static int PlayerLimit => Math.Max(MinimumPlayerLimit, DesiredPlayerLimit);

        /// <summary>
        /// Resolves the Steamworks wrapper types by full name and picks public static methods by
        /// name and parameter count only, taking the first overload that matches.
        /// </summary>
        private static void EnsureSteamReflection()
        {
            if (_steamReflectionInitialized)
            {
                return;
            }
            // Set before the try block so an exception during lookup does not cause the lookup to
            // repeat on every later call.
            _steamReflectionInitialized = true;

            try
            {
                _steamMatchmakingType = AccessTools.TypeByName("Il2CppSteamworks.SteamMatchmaking");
                _steamFriendsType = AccessTools.TypeByName("Il2CppSteamworks.SteamFriends");

                if (_steamMatchmakingType != null)
                {
                    var methods = _steamMatchmakingType.GetMethods(BindingFlags.Public | BindingFlags.Static);
                    _miCreateLobby = methods.FirstOrDefault(m =>
                        m.Name == "CreateLobby" && m.GetParameters().Length == 2);
                    _miGetNumLobbyMembers = methods.FirstOrDefault(m =>
                        m.Name == "GetNumLobbyMembers" && m.GetParameters().Length == 1);
                    _miGetLobbyMemberByIndex = methods.FirstOrDefault(m =>
                        m.Name == "GetLobbyMemberByIndex" && m.GetParameters().Length == 2);
                }

                if (_steamFriendsType != null)
                {
                    _miActivateGameOverlayInviteDialog = _steamFriendsType
                        .GetMethods(BindingFlags.Public | BindingFlags.Static)
                        .FirstOrDefault(m => m.Name == "ActivateGameOverlayInviteDialog" && m.GetParameters().Length == 1);
                }
            }
            catch (Exception ex)
            {
                WarnOnce($"Steam reflection init failed: {ex.Message}");
            }
        }

        /// <summary>
        /// AccessTools.Property yields null for a property it cannot find, and every caller checks
        /// for null before use.
        /// </summary>
        private static void EnsureLobbyReflection()
        {
            if (_lobbyReflectionInitialized)
            {
                return;
            }

            _lobbyReflectionInitialized = true;
            _piLobbyPlayers = AccessTools.Property(typeof(Lobby), "Players");
            _piLobbySteamId = AccessTools.Property(typeof(Lobby), "LobbySteamID");
            _piLobbyLocalPlayerId = AccessTools.Property(typeof(Lobby), "LocalPlayerID");
        }

        /// <summary>
        /// SetPlayer is matched as the two-argument (slot, id) method and ClearPlayer as the
        /// one-argument (slot) method; UpdatePlayers falls back to the original when either is
        /// null.
        /// </summary>
        private static void EnsureLobbyInterfaceReflection()
        {
            if (_lobbyInterfaceReflectionInitialized)
            {
                return;
            }

            _lobbyInterfaceReflectionInitialized = true;
            _miUiSetPlayer = typeof(LobbyInterface).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "SetPlayer" && m.GetParameters().Length == 2);
            _miUiClearPlayer = typeof(LobbyInterface).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "ClearPlayer" && m.GetParameters().Length == 1);
        }

        private static void WarnOnce(string message)
        {
            if (_steamReflectionWarned)
            {
                return;
            }
            _steamReflectionWarned = true;
            DabLogger.Minor(DabLogger.LogModule.GAMES, $"[DAB/MP20] {message}");
        }

        /// <summary>
        /// Turns a boxed int into the parameter type a reflected Steam method expects. For example,
        /// 1 becomes the enum member with value 1 through Enum.ToObject. Other types go through
        /// Convert.ChangeType, which throws for targets that are not convertible; the callers catch
        /// that.
        /// </summary>
        private static object ConvertArgument(object value, Type targetType)
        {
            if (value == null)
            {
                return null;
            }
            if (targetType.IsInstanceOfType(value))
            {
                return value;
            }
            if (targetType.IsEnum)
            {
                return Enum.ToObject(targetType, value);
            }
            return Convert.ChangeType(value, targetType);
        }

        /// <summary>
        /// Reads the public Length property so it works on Il2Cpp array wrappers as well as managed
        /// arrays; null input or a missing Length gives 0, which callers treat as nothing to do.
        /// </summary>
        private static int GetArrayLength(object arrayObj)
        {
            if (arrayObj == null)
            {
                return 0;
            }
            var lengthProp = arrayObj.GetType().GetProperty("Length", BindingFlags.Public | BindingFlags.Instance);
            if (lengthProp == null)
            {
                return 0;
            }
            return Convert.ToInt32(lengthProp.GetValue(arrayObj));
        }

        /// <summary>
        /// "Item" is the name C# gives a default indexer, so this finds the wrapper's this[int]
        /// property.
        /// </summary>
        private static PropertyInfo GetArrayIndexer(object arrayObj)
        {
            return arrayObj?.GetType().GetProperty("Item", BindingFlags.Public | BindingFlags.Instance);
        }

        private static object GetArrayValue(object arrayObj, int index)
        {
            var indexer = GetArrayIndexer(arrayObj);
            return indexer?.GetValue(arrayObj, new object[] { index });
        }

        private static void SetArrayValue(object arrayObj, int index, object value)
        {
            var indexer = GetArrayIndexer(arrayObj);
            indexer?.SetValue(arrayObj, value, new object[] { index });
        }

        /// <summary>
        /// Walks up the base types to the first generic type with exactly one type argument and
        /// returns that argument; null when no such type exists, which callers treat as a reference
        /// element type.
        /// </summary>
        private static Type GetArrayElementType(object arrayObj)
        {
            var type = arrayObj?.GetType();
            while (type != null)
            {
                if (type.IsGenericType)
                {
                    var args = type.GetGenericArguments();
                    if (args.Length == 1)
                    {
                        return args[0];
                    }
                }
                type = type.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Relies on the array type having a constructor that takes a length; any failure returns
        /// null and the caller keeps the old array.
        /// </summary>
        private static object CreateSameArrayType(object templateArray, int length)
        {
            if (templateArray == null)
            {
                return null;
            }
            try
            {
                return Activator.CreateInstance(templateArray.GetType(), length);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Swaps the lobby's Players array for one of PlayerLimit entries with the old entries
        /// copied over. For example, 4 entries become 20, with indexes 0–3 copied and 4–19 left
        /// default. Once the length reaches PlayerLimit the method returns early, so the many
        /// patches that call it do no further work.
        /// </summary>
        private static void EnsureLobbyPlayerArrayCapacity(Lobby lobby)
        {
            if (lobby == null)
            {
                return;
            }

            EnsureLobbyReflection();
            if (_piLobbyPlayers == null)
            {
                return;
            }

            try
            {
                var currentArray = _piLobbyPlayers.GetValue(lobby);
                if (currentArray == null)
                {
                    return;
                }

                int currentLength = GetArrayLength(currentArray);
                if (currentLength >= PlayerLimit)
                {
                    return;
                }

                var newArray = CreateSameArrayType(currentArray, PlayerLimit);
                if (newArray == null)
                {
                    return;
                }

                // Min guards against a constructor that produces an array shorter than requested.
                int copyCount = Math.Min(currentLength, GetArrayLength(newArray));
                for (int i = 0; i < copyCount; i++)
                {
                    SetArrayValue(newArray, i, GetArrayValue(currentArray, i));
                }

                // Needs a writable Players property; a missing setter throws and is reported once
                // through WarnOnce.
                _piLobbyPlayers.SetValue(lobby, newArray);
            }
            catch (Exception ex)
            {
                WarnOnce($"Failed to resize lobby Players array: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true once the reflected CreateLobby call returns without throwing, with
        /// maxMembers as its member cap.
        /// </summary>
        private static bool TrySteamCreateLobby(int maxMembers)
        {
            EnsureSteamReflection();
            if (_miCreateLobby == null)
            {
                return false;
            }

            try
            {
                var parameters = _miCreateLobby.GetParameters();
                var args = new object[]
                {
                    ConvertArgument(1, parameters[0].ParameterType), // FriendsOnly
                    ConvertArgument(maxMembers, parameters[1].ParameterType)
                };
                _miCreateLobby.Invoke(null, args);
                return true;
            }
            catch (Exception ex)
            {
                WarnOnce($"CreateLobby invoke failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns the LobbySteamID value as an object, and the Steam helpers pass it to their
        /// calls unconverted.
        /// </summary>
        private static bool TryGetLobbySteamId(Lobby lobby, out object lobbyId)
        {
            lobbyId = null;
            EnsureLobbyReflection();
            if (lobby == null || _piLobbySteamId == null)
            {
                return false;
            }

            try
            {
                lobbyId = _piLobbySteamId.GetValue(lobby);
                return lobbyId != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// members stays -1 whenever the count can't be read, and callers also check members &gt;=
        /// 0 before using it.
        /// </summary>
        private static bool TrySteamGetNumLobbyMembers(Lobby lobby, out int members)
        {
            members = -1;
            EnsureSteamReflection();
            if (_miGetNumLobbyMembers == null || !TryGetLobbySteamId(lobby, out var lobbyId))
            {
                return false;
            }

            try
            {
                // The id is passed as-is, so its runtime type must match the Steam parameter; a
                // mismatch throws and yields false.
                var result = _miGetNumLobbyMembers.Invoke(null, new[] { lobbyId });
                if (result == null)
                {
                    return false;
                }
                members = Convert.ToInt32(result);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false both when the call fails and when it returns null; UpdateLobbyMembers then
        /// leaves that slot cleared.
        /// </summary>
        private static bool TrySteamGetLobbyMemberByIndex(Lobby lobby, int index, out object member)
        {
            member = null;
            EnsureSteamReflection();
            if (_miGetLobbyMemberByIndex == null || !TryGetLobbySteamId(lobby, out var lobbyId))
            {
                return false;
            }

            try
            {
                var parameters = _miGetLobbyMemberByIndex.GetParameters();
                var args = new object[]
                {
                    lobbyId,
                    ConvertArgument(index, parameters[1].ParameterType)
                };
                member = _miGetLobbyMemberByIndex.Invoke(null, args);
                return member != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the Steam invite overlay for this lobby's id; false tells the caller to run the
        /// game's own invite code.
        /// </summary>
        private static bool TrySteamActivateInviteOverlay(Lobby lobby)
        {
            EnsureSteamReflection();
            if (_miActivateGameOverlayInviteDialog == null || !TryGetLobbySteamId(lobby, out var lobbyId))
            {
                return false;
            }

            try
            {
                _miActivateGameOverlayInviteDialog.Invoke(null, new[] { lobbyId });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Chooses a count in order: null lobby gives 0; not in a lobby gives 1, the local player
        /// alone; then the Steam member count; then lobby.PlayerCount; then 0 if that throws.
        /// </summary>
        private static int GetEffectiveLobbyCount(Lobby lobby)
        {
            if (lobby == null)
            {
                return 0;
            }

            if (!lobby.IsInLobby)
            {
                return 1;
            }

            if (TrySteamGetNumLobbyMembers(lobby, out var members) && members >= 0)
            {
                return members;
            }

            try
            {
                return lobby.PlayerCount;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Grows PlayerSlots to PlayerLimit by cloning the last non-null slot. Clones are placed
        /// one step further along each time, where the step is the offset between slot 0 and slot
        /// 1. For example, slots at y=0 and y=-50 give a step of (0,-50), so with 4 slots the
        /// clones land 50, 100, … below slot 3.
        /// </summary>
        private static void EnsureLobbyInterfaceSlotCapacity(LobbyInterface lobbyInterface)
        {
            if (lobbyInterface == null || lobbyInterface.PlayerSlots == null)
            {
                return;
            }

            var slots = lobbyInterface.PlayerSlots;
            if (slots.Length >= PlayerLimit)
            {
                return;
            }

            RectTransform template = null;
            for (int i = slots.Length - 1; i >= 0; i--)
            {
                if (slots[i] != null)
                {
                    template = slots[i];
                    break;
                }
            }

            // When every slot is null there is nothing to clone and PlayerSlots is left unchanged.
            if (template == null)
            {
                return;
            }

            var expanded = new Il2CppReferenceArray<RectTransform>(PlayerLimit);
            for (int i = 0; i < slots.Length; i++)
            {
                expanded[i] = slots[i];
            }

            Vector2 spacing;
            if (slots.Length >= 2 && slots[0] != null && slots[1] != null)
            {
                spacing = slots[1].anchoredPosition - slots[0].anchoredPosition;
            }
            else
            {
                // Fallback step: one row height plus 8 downward, for example height 40 gives
                // (0,-48); a zero or negative height gives (0,-48) as well.
                spacing = new Vector2(0f, -(template.rect.height > 0f ? template.rect.height + 8f : 48f));
            }

            var previous = template;
            for (int i = slots.Length; i < expanded.Length; i++)
            {
                var clone = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
                clone.name = $"{template.gameObject.name}_{i + 1}";
                // New rows are inactive until UI code decides to show them.
                clone.SetActive(false);

                var cloneRect = clone.GetComponent<RectTransform>();
                if (cloneRect != null)
                {
                    // A clone without a RectTransform leaves previous unchanged, and a null is
                    // stored in its slot.
                    cloneRect.anchoredPosition = previous.anchoredPosition + spacing;
                    previous = cloneRect;
                }

                expanded[i] = cloneRect;
            }

            // Assigned only after every entry is filled, so the property never holds a partly
            // built array.
            lobbyInterface.PlayerSlots = expanded;
        }

        /// <summary>
        /// Exceptions are swallowed because this runs every LateUpdate and must not break the frame
        /// loop.
        /// </summary>
        private static void UpdateLobbyTitle(LobbyInterface lobbyInterface)
        {
            if (lobbyInterface == null || lobbyInterface.LobbyTitle == null || lobbyInterface.Lobby == null)
            {
                return;
            }

            try
            {
                int count = GetEffectiveLobbyCount(lobbyInterface.Lobby);
                lobbyInterface.LobbyTitle.text = $"Lobby ({count}/{PlayerLimit})";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Setting onLobbyChange to null first drops every handler already attached, so only this
        /// callback runs on lobby changes. It refreshes buttons, then players, then the title, and
        /// it captures this lobbyInterface.
        /// </summary>
        private static void ReplaceLobbyChangeDelegate(LobbyInterface lobbyInterface)
        {
            if (lobbyInterface?.Lobby == null)
            {
                return;
            }

            try
            {
                lobbyInterface.Lobby.onLobbyChange = null;
                Action callback = () =>
                {
                    try
                    {
                        lobbyInterface.UpdateButtons();
                        lobbyInterface.UpdatePlayers();
                        int count = GetEffectiveLobbyCount(lobbyInterface.Lobby);
                        lobbyInterface.LobbyTitle.text = $"Lobby ({count}/{PlayerLimit})";
                    }
                    catch
                    {
                    }
                };
                lobbyInterface.Lobby.onLobbyChange = callback;
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, $"[DAB/MP20] Failed to replace onLobbyChange delegate: {ex.Message}");
            }
        }

        /// <summary>
        /// Awake and Start both resize the array, so it is grown regardless of which runs first.
        /// </summary>
        [HarmonyPatch(typeof(Lobby), "Awake")]
        private static class Lobby_Awake_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(Lobby __instance)
            {
                EnsureLobbyPlayerArrayCapacity(__instance);
            }
        }

        [HarmonyPatch(typeof(Lobby), "Start")]
        private static class Lobby_Start_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(Lobby __instance)
            {
                EnsureLobbyPlayerArrayCapacity(__instance);
            }
        }

        /// <summary>
        /// Skips the original when the Steam lobby was requested with PlayerLimit members;
        /// otherwise the original creates the lobby with its own limit.
        /// </summary>
        [HarmonyPatch(typeof(Lobby), "CreateLobby")]
        private static class Lobby_CreateLobby_Patch
        {
            [HarmonyPrefix]
            private static bool Prefix(Lobby __instance)
            {
                EnsureLobbyPlayerArrayCapacity(__instance);
                if (TrySteamCreateLobby(PlayerLimit))
                {
                    return false;
                }
                return true; // If fail, run the original method
            }
        }

        /// <summary>
        /// Outside a lobby this calls CreateLobby, which goes through the patch above, instead of
        /// inviting. A full lobby logs and does nothing. Otherwise it opens the Steam invite
        /// overlay, and falls back to the original only when that fails.
        /// </summary>
        [HarmonyPatch(typeof(Lobby), "TryOpenInviteInterface")]
        private static class Lobby_TryOpenInviteInterface_Patch
        {
            [HarmonyPrefix]
            private static bool Prefix(Lobby __instance)
            {
                EnsureLobbyPlayerArrayCapacity(__instance);
                if (!__instance.IsInLobby)
                {
                    __instance.CreateLobby();
                    return false;
                }

                if (TrySteamGetNumLobbyMembers(__instance, out int members) && members >= PlayerLimit)
                {
                    DabLogger.Minor(DabLogger.LogModule.GAMES, $"[DAB/MP20] Lobby already at max capacity ({members}/{PlayerLimit}).");
                    return false;
                }

                if (TrySteamActivateInviteOverlay(__instance))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Clears every Players entry, then fills entries from Steam in member order. Outside a
        /// lobby the array stays cleared and the original is skipped. When the Steam count can't be
        /// read, the original runs on the cleared, resized array.
        /// </summary>
        [HarmonyPatch(typeof(Lobby), "UpdateLobbyMembers")]
        private static class Lobby_UpdateLobbyMembers_Patch
        {
            [HarmonyPrefix]
            private static bool Prefix(Lobby __instance)
            {
                EnsureLobbyPlayerArrayCapacity(__instance);
                EnsureLobbyReflection();

                if (__instance == null || _piLobbyPlayers == null)
                {
                    return true;
                }

                var currentArray = _piLobbyPlayers.GetValue(__instance);
                if (currentArray == null)
                {
                    return true;
                }

                int currentLength = GetArrayLength(currentArray);
                if (currentLength <= 0)
                {
                    return true;
                }

                var elementType = GetArrayElementType(currentArray);
                // Value-type elements are cleared to their default instance, for example 0 for a
                // numeric id; reference types are cleared to null.
                object empty = elementType != null && elementType.IsValueType ? Activator.CreateInstance(elementType) : null;

                for (int i = 0; i < currentLength; i++)
                {
                    SetArrayValue(currentArray, i, empty);
                }

                if (!__instance.IsInLobby)
                {
                    return false;
                }

                if (TrySteamGetNumLobbyMembers(__instance, out int memberCount) && memberCount >= 0)
                {
                    // For example, 25 members with a 20-entry array write only indexes 0–19.
                    int writeLimit = Math.Min(memberCount, currentLength);
                    for (int i = 0; i < writeLimit; i++)
                    {
                        if (TrySteamGetLobbyMemberByIndex(__instance, i, out var member))
                        {
                            SetArrayValue(currentArray, i, member);
                        }
                    }
                    return false;
                }

                return true; // Fallback to original if Steam APIs fail
            }
        }

        /// <summary>
        /// Order matters: the players array and slots are grown before the delegate is replaced and
        /// the title is drawn, because the callback reads both.
        /// </summary>
        [HarmonyPatch(typeof(LobbyInterface), "Awake")]
        private static class LobbyInterface_Awake_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(LobbyInterface __instance)
            {
                if (__instance?.Lobby == null)
                {
                    return;
                }

                EnsureLobbyPlayerArrayCapacity(__instance.Lobby);
                EnsureLobbyInterfaceSlotCapacity(__instance);
                ReplaceLobbyChangeDelegate(__instance);
                UpdateLobbyTitle(__instance);
            }
        }

        /// <summary>
        /// Start repeats the capacity checks and the title update but leaves the delegate set in
        /// Awake alone.
        /// </summary>
        [HarmonyPatch(typeof(LobbyInterface), "Start")]
        private static class LobbyInterface_Start_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(LobbyInterface __instance)
            {
                if (__instance?.Lobby == null)
                {
                    return;
                }

                EnsureLobbyPlayerArrayCapacity(__instance.Lobby);
                EnsureLobbyInterfaceSlotCapacity(__instance);
                UpdateLobbyTitle(__instance);
            }
        }

        /// <summary>
        /// Runs every frame, so the title follows member count changes even without a lobby-change
        /// event.
        /// </summary>
        [HarmonyPatch(typeof(LobbyInterface), "LateUpdate")]
        private static class LobbyInterface_LateUpdate_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(LobbyInterface __instance)
            {
                UpdateLobbyTitle(__instance);
            }
        }

        /// <summary>
        /// Shows Invite only to the host while the effective count is below PlayerLimit, and Leave
        /// only to non-hosts. The original is skipped whenever a Lobby exists.
        /// </summary>
        [HarmonyPatch(typeof(LobbyInterface), "UpdateButtons")]
        private static class LobbyInterface_UpdateButtons_Patch
        {
            [HarmonyPrefix]
            private static bool Prefix(LobbyInterface __instance)
            {
                if (__instance?.Lobby == null)
                {
                    return true;
                }

                int effectiveCount = GetEffectiveLobbyCount(__instance.Lobby);
                if (__instance.InviteButton != null)
                {
                    __instance.InviteButton.gameObject.SetActive(__instance.Lobby.IsHost && effectiveCount < PlayerLimit);
                }
                if (__instance.LeaveButton != null)
                {
                    __instance.LeaveButton.gameObject.SetActive(!__instance.Lobby.IsHost);
                }

                return false; // Bypass original to handle hide invite button properly at 20
            }
        }

        /// <summary>
        /// Inside a lobby, slot i shows Players[i] or is cleared when that entry is null or
        /// default, and slots past the players array are cleared. Outside a lobby, slot 0 shows the
        /// local player id when it can be read and every other slot is cleared. The original runs
        /// only when reflection lookups are missing.
        /// </summary>
        [HarmonyPatch(typeof(LobbyInterface), "UpdatePlayers")]
        private static class LobbyInterface_UpdatePlayers_Patch
        {
            [HarmonyPrefix]
            private static bool Prefix(LobbyInterface __instance)
            {
                if (__instance?.Lobby == null)
                {
                    return true;
                }

                EnsureLobbyInterfaceReflection();
                EnsureLobbyReflection();
                EnsureLobbyPlayerArrayCapacity(__instance.Lobby);
                EnsureLobbyInterfaceSlotCapacity(__instance);

                if (_piLobbyPlayers == null || _miUiSetPlayer == null || _miUiClearPlayer == null)
                {
                    return true;
                }

                var playerSlots = __instance.PlayerSlots;
                var playersArray = _piLobbyPlayers.GetValue(__instance.Lobby);
                if (playerSlots == null || playersArray == null || playerSlots.Length == 0)
                {
                    // Returns false here, so with no slots or no players array neither this code
                    // nor the original draws anything.
                    return false;
                }

                int slotCount = playerSlots.Length;
                int playersCount = GetArrayLength(playersArray);
                int displayCount = Math.Min(slotCount, playersCount);
                var elementType = GetArrayElementType(playersArray);
                object empty = elementType != null && elementType.IsValueType ? Activator.CreateInstance(elementType) : null;

                if (__instance.Lobby.IsInLobby)
                {
                    for (int i = 0; i < displayCount; i++)
                    {
                        var playerId = GetArrayValue(playersArray, i);
                        // Compares against the boxed default value, so for a value-type id a zero
                        // entry counts as an empty slot.
                        if (playerId == null || (empty != null && playerId.Equals(empty)))
                        {
                            _miUiClearPlayer.Invoke(__instance, new object[] { i });
                            continue;
                        }
                        _miUiSetPlayer.Invoke(__instance, new object[] { i, playerId });
                    }

                    for (int i = displayCount; i < slotCount; i++)
                    {
                        _miUiClearPlayer.Invoke(__instance, new object[] { i });
                    }
                }
                else
                {
                    object localId = null;
                    if (_piLobbyLocalPlayerId != null)
                    {
                        try
                        {
                            localId = _piLobbyLocalPlayerId.GetValue(__instance.Lobby);
                        }
                        catch
                        {
                        }
                    }

                    if (localId != null)
                    {
                        _miUiSetPlayer.Invoke(__instance, new object[] { 0, localId });
                    }
                    else
                    {
                        _miUiClearPlayer.Invoke(__instance, new object[] { 0 });
                    }

                    for (int i = 1; i < slotCount; i++)
                    {
                        _miUiClearPlayer.Invoke(__instance, new object[] { i });
                    }
                }

                UpdateLobbyTitle(__instance);
                return false;
            }
        }
    }

    /// <summary>
    /// Serializable record of one stored item stack; the constructor gives every new instance a
    /// short random StackId and an empty Properties list, so Properties is not null unless it is
    /// reassigned.
    /// </summary>
    [Serializable]
    public class OnlineVaultItem
    {
        public string StackId { get; set; }
        public string ItemID { get; set; }
        public int Quantity { get; set; }
        public string SerializedData { get; set; }
        public float Weight { get; set; }
        public string PackagingID { get; set; }
        public string PackagingName { get; set; }
        public string DrugType { get; set; }
        public List<string> Properties { get; set; }
        public float EstimatedValue { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsLocked { get; set; }
        public string DepositedAt { get; set; }
        public string IconBase64 { get; set; }

        public OnlineVaultItem()
        {
            // Format "N" gives 32 hex digits without hyphens, and the first 8 are kept, so ids are
            // short and drawn from 2^32 values rather than full GUIDs.
            StackId = Guid.NewGuid().ToString("N").Substring(0, 8);
            Properties = new List<string>();
        }
    }
}
