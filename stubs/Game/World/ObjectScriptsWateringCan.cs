// Stand-in for Il2CppScheduleOne.ObjectScripts.WateringCan: item instances that carry contents (the trash grabber's trash).
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.ObjectScripts.WateringCan
{
    public class TrashGrabberInstance : StorableItemInstance
    {
        readonly List<string> ids = new List<string>();
        readonly List<int> quantities = new List<int>();
        public TrashGrabberInstance() { }
        public TrashGrabberInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }
        public int GetTotalSize() { int n = 0; foreach (var q in quantities) n += q; return n; }
        public Il2CppSystem.Collections.Generic.List<string> GetTrashIDs() => new Il2CppSystem.Collections.Generic.List<string>(ids);
        public Il2CppSystem.Collections.Generic.List<int> GetTrashQuantities() => new Il2CppSystem.Collections.Generic.List<int>(quantities);
        public void AddTrash(string id, int quantity)
        {
            int i = ids.IndexOf(id);
            if (i < 0) { ids.Add(id); quantities.Add(quantity); } else quantities[i] += quantity;
            onDataChanged?.Invoke();
        }
        public void RemoveTrash(string id, int quantity)
        {
            int i = ids.IndexOf(id);
            if (i < 0) return;
            quantities[i] -= quantity;
            if (quantities[i] <= 0) { ids.RemoveAt(i); quantities.RemoveAt(i); }
            onDataChanged?.Invoke();
        }
        public override ItemInstance GetCopy(int overrideQuantity = -1)
        {
            var copy = new TrashGrabberInstance(Definition, overrideQuantity >= 0 ? overrideQuantity : Quantity);
            for (int i = 0; i < ids.Count; i++) copy.AddTrash(ids[i], quantities[i]);
            return copy;
        }
    }
}
