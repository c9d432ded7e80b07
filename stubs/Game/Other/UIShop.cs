// Stand-in for the game's shop screen (Il2CppScheduleOne.UI.Shop): a shop with its listings and its cart of listings
// that checks out against the player's cash and puts the bought items in the inventory.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Shop
{
    public class ShopListing
    {
        public string name = "";
        public StorableItemDefinition Item;
        public float Price { get; set; }
    }

    public class ShopInterface : MonoBehaviour
    {
        public string ShopName = "";
        public string ShopCode = "";
        public List<ShopListing> Listings = new List<ShopListing>();
    }

    public class Cart : MonoBehaviour
    {
        public ShopInterface Shop;
        public Dictionary<ShopListing, int> cartDictionary = new Dictionary<ShopListing, int>();

        public float GetPriceSum()
        {
            float sum = 0f;
            foreach (var kvp in cartDictionary) sum += kvp.Key.Price * kvp.Value;
            return sum;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanCheckout(out string reason)
        {
            reason = string.Empty;
            if (cartDictionary.Count == 0)
            {
                reason = "Cart is empty";
                return false;
            }
            if (GetPriceSum() > NetworkSingleton<MoneyManager>.Instance.cashBalance)
            {
                reason = "Insufficient funds";
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Buy()
        {
            if (!CanCheckout(out _)) return;
            NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(-GetPriceSum());
            foreach (var kvp in cartDictionary)
                if (kvp.Key.Item != null) PlayerSingleton<PlayerInventory>.Instance.AddItemToInventory(kvp.Key.Item.GetDefaultInstance(kvp.Value));
            cartDictionary.Clear();
        }
    }
}
