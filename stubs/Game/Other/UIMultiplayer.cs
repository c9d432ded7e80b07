// Stand-in for the game's lobby panel (Il2CppScheduleOne.UI.Multiplayer): one slot per seat showing the
// member's name, the Invite/Leave buttons and a "Lobby (n/4)" title.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Multiplayer
{
    public class LobbyInterface : MonoBehaviour
    {
        public Lobby Lobby;
        public TextMeshProUGUI LobbyTitle;
        public Il2CppReferenceArray<RectTransform> PlayerSlots;
        public Button InviteButton;
        public Button LeaveButton;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            if (Lobby == null) Lobby = FindObjectOfType<Lobby>();
            if (Lobby == null) return;
            Lobby.onLobbyChange += () => { UpdateButtons(); UpdatePlayers(); };
            if (InviteButton != null) InviteButton.onClick.AddListener(Lobby.TryOpenInviteInterface);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            UpdateButtons();
            UpdatePlayers();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (Lobby != null && LobbyTitle != null) LobbyTitle.text = $"Lobby ({Lobby.PlayerCount}/{Lobby.MAX_PLAYERS})";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateButtons()
        {
            if (Lobby == null) return;
            if (InviteButton != null) InviteButton.gameObject.SetActive(Lobby.IsHost && Lobby.PlayerCount < Lobby.MAX_PLAYERS);
            if (LeaveButton != null) LeaveButton.gameObject.SetActive(Lobby.IsInLobby && !Lobby.IsHost);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePlayers()
        {
            if (Lobby == null || PlayerSlots == null) return;
            for (int i = 0; i < PlayerSlots.Length; i++)
            {
                CSteamID id = Lobby.IsInLobby
                    ? (i < Lobby.Players.Length ? Lobby.Players[i] : CSteamID.Nil)
                    : (i == 0 ? Lobby.LocalPlayerID : CSteamID.Nil);
                if (id == CSteamID.Nil) ClearPlayer(i); else SetPlayer(i, id);
            }
        }

        public void SetPlayer(int index, CSteamID player)
        {
            var slot = PlayerSlots[index];
            if (slot == null) return;
            slot.gameObject.SetActive(true);
            var label = slot.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null) label.text = SteamFriends.GetFriendPersonaName(player);
        }

        public void ClearPlayer(int index)
        {
            var slot = PlayerSlots[index];
            if (slot != null) slot.gameObject.SetActive(false);
        }
    }
}
