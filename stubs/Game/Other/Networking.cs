// Stand-in for the game's Steam lobby (Il2CppScheduleOne.Networking): a four-seat Players array filled
// from the local Steam stand-in's lobby members when Steam calls back (lobby made, member joined).
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSteamworks;
using UnityEngine;

namespace Il2CppScheduleOne.Networking
{
    public class Lobby : MonoBehaviour
    {
        public const int MAX_PLAYERS = 4;

        public Il2CppStructArray<CSteamID> Players { get; set; } = new Il2CppStructArray<CSteamID>(MAX_PLAYERS);
        public CSteamID LobbySteamID { get; set; }
        public CSteamID LocalPlayerID { get; set; }
        public Action onLobbyChange;

        public bool IsInLobby => LobbySteamID != CSteamID.Nil;
        public bool IsHost => !IsInLobby || SteamMatchmaking.GetLobbyOwner(LobbySteamID) == LocalPlayerID;

        public int PlayerCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < Players.Length; i++) if (Players[i] != CSteamID.Nil) count++;
                return count;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            LocalPlayerID = SteamUser.GetSteamID();
            SteamMatchmaking.LobbyCreated += OnLobbyCreated;
            SteamMatchmaking.LobbyChatUpdate += OnLobbyChatUpdate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            UpdateLobbyMembers();
        }

        public void OnDestroy()
        {
            SteamMatchmaking.LobbyCreated -= OnLobbyCreated;
            SteamMatchmaking.LobbyChatUpdate -= OnLobbyChatUpdate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateLobby()
        {
            SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, MAX_PLAYERS);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryOpenInviteInterface()
        {
            if (!IsInLobby)
            {
                CreateLobby();
            }
            SteamFriends.ActivateGameOverlayInviteDialog(LobbySteamID);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateLobbyMembers()
        {
            for (int i = 0; i < Players.Length; i++) Players[i] = CSteamID.Nil;
            if (IsInLobby)
            {
                int count = Math.Min(SteamMatchmaking.GetNumLobbyMembers(LobbySteamID), Players.Length);
                for (int i = 0; i < count; i++) Players[i] = SteamMatchmaking.GetLobbyMemberByIndex(LobbySteamID, i);
            }
        }

        // Steam's callbacks read the members again, then raise the lobby change.
        private void OnLobbyCreated(CSteamID lobby)
        {
            LobbySteamID = lobby;
            UpdateLobbyMembers();
            onLobbyChange?.Invoke();
        }

        private void OnLobbyChatUpdate(CSteamID lobby)
        {
            if (lobby != LobbySteamID) return;
            UpdateLobbyMembers();
            onLobbyChange?.Invoke();
        }
    }
}
