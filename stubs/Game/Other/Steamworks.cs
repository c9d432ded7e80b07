// Stand-in for Steamworks.NET as the IL2CPP game exposes it (Il2CppSteamworks): one local user, other users who join
// through JoinLobby, and lobbies kept in memory; no Steam client is reached.
using System;
using System.Collections.Generic;

namespace Il2CppSteamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = default;
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    }

    public enum ELobbyType
    {
        k_ELobbyTypePrivate,
        k_ELobbyTypeFriendsOnly,
        k_ELobbyTypePublic,
        k_ELobbyTypeInvisible
    }

    public static class SteamUser
    {
        public static CSteamID LocalUser = new CSteamID(76561190000000001UL);

        public static CSteamID GetSteamID() => LocalUser;
    }

    public static class SteamFriends
    {
        public static string PersonaName = "Player";
        /// <summary>The lobby whose invite dialog was opened last.</summary>
        public static CSteamID LastInviteDialogLobby;
        /// <summary>Other users' names, as their profiles give them.</summary>
        public static readonly Dictionary<CSteamID, string> Names = new Dictionary<CSteamID, string>();

        public static string GetFriendPersonaName(CSteamID id) =>
            id == SteamUser.GetSteamID() ? PersonaName : Names.TryGetValue(id, out var name) ? name : "Friend " + id;

        public static void ActivateGameOverlayInviteDialog(CSteamID lobby) { LastInviteDialogLobby = lobby; }
    }

    public static class SteamMatchmaking
    {
        private sealed class LobbyRecord
        {
            public int MaxMembers;
            public readonly List<CSteamID> Members = new List<CSteamID>();
        }

        private static readonly Dictionary<CSteamID, LobbyRecord> Lobbies = new Dictionary<CSteamID, LobbyRecord>();
        private static ulong _nextLobbyId = 109775240000000001UL;

        /// <summary>Raised when a lobby made by CreateLobby exists, as Steam's LobbyCreated callback.</summary>
        public static event Action<CSteamID> LobbyCreated;
        /// <summary>Raised when a member joins a lobby, as Steam's LobbyChatUpdate callback.</summary>
        public static event Action<CSteamID> LobbyChatUpdate;

        public static CSteamID CreateLobby(ELobbyType type, int maxMembers)
        {
            var id = new CSteamID(_nextLobbyId++);
            var record = new LobbyRecord { MaxMembers = maxMembers };
            record.Members.Add(SteamUser.GetSteamID());
            Lobbies[id] = record;
            LobbyCreated?.Invoke(id);
            return id;
        }

        /// <summary>Adds a member to a lobby, as when another user joins; false when the lobby is full.</summary>
        public static bool JoinLobby(CSteamID lobby, CSteamID member)
        {
            if (!Lobbies.TryGetValue(lobby, out var record) || record.Members.Count >= record.MaxMembers) return false;
            if (!record.Members.Contains(member)) record.Members.Add(member);
            LobbyChatUpdate?.Invoke(lobby);
            return true;
        }

        public static int GetNumLobbyMembers(CSteamID lobby) => Lobbies.TryGetValue(lobby, out var r) ? r.Members.Count : 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index) =>
            Lobbies.TryGetValue(lobby, out var r) && index >= 0 && index < r.Members.Count ? r.Members[index] : CSteamID.Nil;

        public static CSteamID GetLobbyOwner(CSteamID lobby) => GetLobbyMemberByIndex(lobby, 0);
    }
}
