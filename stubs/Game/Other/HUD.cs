// Stand-in for the game's HUD (Il2CppScheduleOne.UI.HUD): a screen-space canvas showing the
// player's cash and, in cyan, the online balance, kept up to date every frame.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI
{
    public class HUD : Singleton<HUD>
    {
        public Text cashLabel;
        public Text onlineBalanceLabel;

        protected override void Awake()
        {
            base.Awake();
            gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            cashLabel = Label("Cash", Color.white);
            onlineBalanceLabel = Label("OnlineBalance", Color.cyan);
            Update();
        }

        Text Label(string name, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<RectTransform>();
            var text = go.AddComponent<Text>();
            text.fontSize = 14;
            text.color = color;
            return text;
        }

        void Update()
        {
            var money = NetworkSingleton<MoneyManager>.Instance;
            if (money == null) return;
            cashLabel.text = $"${money.cashBalance:N0}";
            onlineBalanceLabel.text = $"${money.onlineBalance:N0}";
        }
    }
}
