// Stand-in for the game's Menu scene (Il2CppScheduleOne.UI.MainMenu): the MainMenu canvas with its
// background and buttons, the start-up disclaimer that fades out by itself, the backdrop props, the
// avatar rig, the lobby panel and the menu camera, made when scene Menu becomes active.
using System.Collections;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.MainMenu
{
    public class Disclaimer : MonoBehaviour
    {
        IEnumerator Start()
        {
            yield return new WaitForSeconds(4f);
            gameObject.SetActive(false);
        }
    }

    static class MenuScene
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook() => SceneManager.activeSceneChanged += (old, scene) => { if (scene.name == "Menu") Build(); };

        static TextMeshProUGUI Text(Transform parent, string name, string text)
        {
            var t = new GameObject(name).AddComponent<TextMeshProUGUI>();
            t.transform.SetParent(parent, false);
            t.text = text;
            t.fontMaterial = new Material(Shader.Find("TextMeshPro/Distance Field"));
            return t;
        }

        static void Build()
        {
            var camera = new GameObject("Camera").AddComponent<Camera>();
            camera.gameObject.tag = "MainCamera";
            var scene = new GameObject("Scene").transform;
            foreach (var prop in new[] { "Plane", "RV", "Props" }) new GameObject(prop).transform.SetParent(scene, false);
            var rig = new GameObject("Rig").transform;
            new GameObject("Avatar").transform.SetParent(rig, false);

            var menu = new GameObject("MainMenu");
            menu.AddComponent<Canvas>();
            var background = new GameObject("Background").AddComponent<Image>();
            background.transform.SetParent(menu.transform, false);
            Text(menu.transform, "Title", "SCHEDULE  I");
            Text(menu.transform, "Version", "v0.4.0");
            foreach (var label in new[] { "Continue", "New Game", "Settings", "Credits", "Quit" })
            {
                var button = new GameObject(label).AddComponent<Button>();
                button.transform.SetParent(menu.transform, false);
                Text(button.transform, "Text", label);
            }

            // The lobby panel: the Lobby, and its interface with a title, four player slots and the
            // Invite/Leave buttons, filled in before the interface wakes.
            new GameObject("Lobby").AddComponent<Il2CppScheduleOne.Networking.Lobby>();
            var panel = new GameObject("LobbyInterface");
            panel.transform.SetParent(menu.transform, false);
            panel.SetActive(false);
            var lobby = panel.AddComponent<Il2CppScheduleOne.UI.Multiplayer.LobbyInterface>();
            lobby.LobbyTitle = Text(panel.transform, "Title", "Lobby");
            lobby.PlayerSlots = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<RectTransform>(4);
            for (int i = 0; i < 4; i++)
            {
                var slot = new GameObject("PlayerSlot");
                slot.transform.SetParent(panel.transform, false);
                lobby.PlayerSlots[i] = slot.AddComponent<RectTransform>();
                Text(slot.transform, "Name", "");
            }
            foreach (var label in new[] { "Invite", "Leave" })
            {
                var button = new GameObject(label).AddComponent<Button>();
                button.transform.SetParent(panel.transform, false);
                Text(button.transform, "Text", label);
                if (label == "Invite") lobby.InviteButton = button; else lobby.LeaveButton = button;
            }
            panel.SetActive(true);

            var disclaimer = new GameObject("Disclaimer");
            disclaimer.AddComponent<Canvas>();
            disclaimer.AddComponent<CanvasGroup>();
            disclaimer.AddComponent<Disclaimer>();
            Text(disclaimer.transform, "Text", "This game is a work of fiction and does not condone the use or sale of drugs.");
            Text(disclaimer.transform, "Logo", "Don't do drugs.");
        }
    }
}
