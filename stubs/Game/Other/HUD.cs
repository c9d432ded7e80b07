// Stand-in for the game's HUD (Il2CppScheduleOne.UI.HUD): a screen-space canvas showing the
// player's cash and, in cyan, the online balance, kept up to date every frame, and the item tiles
// of hotbar items that have their own (the trash grabber's).
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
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
            UpdateItemTiles();
        }

        // Hotbar items whose definition has its own item tile (the trash grabber's) show it.
        readonly System.Collections.Generic.Dictionary<HotbarSlot, Items.ItemUI> tiles = new System.Collections.Generic.Dictionary<HotbarSlot, Items.ItemUI>();
        void UpdateItemTiles()
        {
            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            if (inventory == null) return;
            foreach (var slot in inventory.hotbarSlots)
            {
                tiles.TryGetValue(slot, out var tile);
                if (tile != null && tile.itemInstance == slot.ItemInstance) continue;
                if (tile != null) Destroy(tile.gameObject);
                var prefab = slot.ItemInstance?.Definition?.CustomItemUI;
                tiles[slot] = tile = prefab == null ? null : Instantiate(prefab, transform);
                if (tile == null) continue;
                tile.gameObject.SetActive(true);
                tile.Setup(slot.ItemInstance);
            }
        }
    }
}
