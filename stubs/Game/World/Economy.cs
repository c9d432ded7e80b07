// Stand-in for Il2CppScheduleOne.Economy: dealers the player recruits and the customers they serve.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Quests;

namespace Il2CppScheduleOne.Economy
{
    public enum EDealWindow { Morning, Afternoon, Evening, Night }

    public static class DealWindowInfo
    {
        public static EDealWindow GetWindow(int time)
        {
            if (time >= 600 && time < 1200) return EDealWindow.Morning;
            if (time >= 1200 && time < 1800) return EDealWindow.Afternoon;
            if (time >= 1800) return EDealWindow.Evening;
            return EDealWindow.Night;
        }
    }

    public class Dealer : NPC
    {
        public static Il2CppSystem.Collections.Generic.List<Dealer> AllPlayerDealers = new Il2CppSystem.Collections.Generic.List<Dealer>();
        public bool IsRecruited;
        public float Cash;
        public float SigningFee;
        public Il2CppSystem.Collections.Generic.List<Customer> AssignedCustomers = new Il2CppSystem.Collections.Generic.List<Customer>();

        protected override void Awake() { base.Awake(); if (!AllPlayerDealers.Contains(this)) AllPlayerDealers.Add(this); }
        void OnDestroy() => AllPlayerDealers.Remove(this);

        public void SetCash(float cash) => Cash = System.Math.Max(0f, cash);
        public void CollectCash()
        {
            NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(Cash, true, true);
            SetCash(0f);
        }
        public void TryMoveOverflowItems() { }
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> GetAllSlots() => new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>(Inventory.ItemSlots);
    }

    public class Customer : UnityEngine.MonoBehaviour
    {
        public Dealer AssignedDealer;
        public Contract CurrentContract;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessHandover(Il2CppScheduleOne.UI.Handover.HandoverScreen.EHandoverOutcome outcome, Contract contract, Il2CppSystem.Collections.Generic.List<ItemInstance> items, bool handoverByPlayer, bool giveBonuses = true)
        {
            if (outcome != Il2CppScheduleOne.UI.Handover.HandoverScreen.EHandoverOutcome.Finalize || contract == null) return;
            if (handoverByPlayer) NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(contract.Payment, true, true);
            else if (AssignedDealer != null) AssignedDealer.SetCash(AssignedDealer.Cash + contract.Payment);
            contract.Complete();
            if (CurrentContract == contract) CurrentContract = null;
        }
    }
}
