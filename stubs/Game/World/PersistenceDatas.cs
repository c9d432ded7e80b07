// Stand-in for Il2CppScheduleOne.Persistence.Datas: saved data read back into the world.
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.Persistence.Datas
{
    public class ItemData : Il2CppSystem.Object
    {
        public string ID { get; set; }
        public int Quantity { get; set; }
        public string Quality { get; set; }
        public string PackagingID { get; set; }
        public ItemData() { }
        public ItemData(string id, int quantity) { ID = id; Quantity = quantity; }
        // The data fields only: the object's IL2CPP Pointer is no data.
        public string GetJson(bool prettyPrint = true) =>
            JsonSerializer.Serialize(new { ID, Quantity, Quality, PackagingID }, new JsonSerializerOptions { WriteIndented = prettyPrint });
    }

    public class DeserializedItemSet : Il2CppSystem.Object
    {
        public ItemInstance[] Items;
        public DeserializedItemSet(ItemInstance[] items) { Items = items; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadTo(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> slots)
        {
            for (int i = 0; i < Items.Length && i < slots.Count; i++)
                if (Items[i] != null) slots[i].SetStoredItem(Items[i]);
        }
    }
}
