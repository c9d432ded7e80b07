// Stand-in for Il2CppScheduleOne.Quests: quests and the delivery contracts customers offer.
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed, Failed, Expired, Cancelled }

    public class QuestWindowConfig : Il2CppSystem.Object
    {
        public bool IsEnabled = true;
        public int WindowStartTime;
        public int WindowEndTime;
    }

    public class Quest : MonoBehaviour
    {
        public string title;
        public EQuestState State = EQuestState.Active;
        public void Complete() => State = EQuestState.Completed;
        public bool ShouldShowJournalEntry() => State == EQuestState.Active;
    }

    public class Contract : Quest
    {
        public static Il2CppSystem.Collections.Generic.List<Contract> Contracts = new Il2CppSystem.Collections.Generic.List<Contract>();
        public float Payment;
        public ProductList ProductList = new ProductList();
        public Customer Customer;
        public QuestWindowConfig DeliveryWindow = new QuestWindowConfig();
        void Awake() { if (!Contracts.Contains(this)) Contracts.Add(this); }
        void OnDestroy() => Contracts.Remove(this);

        public float GetProductListMatch(Il2CppSystem.Collections.Generic.List<ItemInstance> items, out int matchedProductCount)
        {
            matchedProductCount = 0;
            int wanted = 0;
            foreach (var entry in ProductList.entries)
            {
                wanted += entry.Quantity;
                int have = 0;
                foreach (var item in items)
                    if (item != null && item.ID == entry.ProductID) have += item.Quantity;
                matchedProductCount += System.Math.Min(have, entry.Quantity);
            }
            return wanted > 0 ? matchedProductCount / (float)wanted : 0f;
        }
    }
}
