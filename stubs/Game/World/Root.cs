// Stand-in for the Il2CppScheduleOne root namespace: the item registry, the game manager and the game's input buttons.
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public class Registry : Singleton<Registry>
    {
        readonly List<ItemDefinition> items = new List<ItemDefinition>();
        public static ItemDefinition GetItem(string ID) => Instance?.items.Find(i => i.ID == ID);
        public void AddToRegistry(ItemDefinition item) { items.RemoveAll(i => i.ID == item.ID); items.Add(item); }
        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems() => new Il2CppSystem.Collections.Generic.List<ItemDefinition>(items);
    }

    public class GameManager : NetworkSingleton<GameManager>
    {
        public Transform Temp;
    }

    public static class GameInput
    {
        public enum ButtonCode { PrimaryClick, SecondaryClick }
        public static bool GetButton(ButtonCode button) => Input.GetMouseButton(button == ButtonCode.PrimaryClick ? 0 : 1);
    }
}
