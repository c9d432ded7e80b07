// Stand-in for Il2CppScheduleOne.Dialogue: dialogue containers and the NPC dialogue controllers; a choice with a price needs that much cash and is paid on pick.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using UnityEngine;

namespace Il2CppScheduleOne.Dialogue
{
    public class DialogueContainer : ScriptableObject
    {
    }

    public class DialogueController : MonoBehaviour
    {
        public Il2CppScheduleOne.NPCs.NPC npc => gameObject.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>();
        protected virtual float ChoiceCost(string choiceLabel) => 0f;
        protected virtual void Pay(string choiceLabel, float cost) => NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(-cost);
        protected virtual void Apply(string choiceLabel) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CheckChoice(string choiceLabel, out string invalidReason)
        {
            invalidReason = string.Empty;
            float cost = ChoiceCost(choiceLabel);
            var money = NetworkSingleton<MoneyManager>.Instance;
            if (cost > 0f && (money == null || money.cashBalance < cost))
            {
                invalidReason = "Insufficient cash";
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ChoiceCallback(string choiceLabel)
        {
            float cost = ChoiceCost(choiceLabel);
            if (cost > 0f) Pay(choiceLabel, cost);
            Apply(choiceLabel);
        }
    }

    public class DialogueController_Employee : DialogueController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckChoice(string choiceLabel, out string invalidReason) => base.CheckChoice(choiceLabel, out invalidReason);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ChoiceCallback(string choiceLabel) => base.ChoiceCallback(choiceLabel);
    }

    public class DialogueController_Fixer : DialogueController
    {
        public EEmployeeType selectedEmployeeType;
        protected override float ChoiceCost(string choiceLabel)
        {
            if (choiceLabel != "CONFIRM") return 0f;
            var prefab = NetworkSingleton<EmployeeManager>.Instance?.GetEmployeePrefab(selectedEmployeeType);
            return prefab != null ? prefab.SigningFee + Il2CppScheduleOne.NPCs.CharacterClasses.Fixer.GetAdditionalSigningFee() : 0f;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckChoice(string choiceLabel, out string invalidReason) => base.CheckChoice(choiceLabel, out invalidReason);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ChoiceCallback(string choiceLabel) => base.ChoiceCallback(choiceLabel);
    }

    public class DialogueController_Dealer : DialogueController
    {
        public Il2CppScheduleOne.Economy.Dealer Dealer;
        protected override float ChoiceCost(string choiceLabel) => choiceLabel == "CONFIRM" && Dealer != null ? Dealer.SigningFee : 0f;
        protected override void Apply(string choiceLabel) { if (choiceLabel == "CONFIRM" && Dealer != null) Dealer.IsRecruited = true; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckChoice(string choiceLabel, out string invalidReason) => base.CheckChoice(choiceLabel, out invalidReason);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ChoiceCallback(string choiceLabel) => base.ChoiceCallback(choiceLabel);
    }

    public class DialogueController_ArmsDealer : DialogueController
    {
        public class WeaponOption : Il2CppSystem.Object
        {
            public string Name;
            public float Price;
        }
        public WeaponOption chosenWeapon;
        public Il2CppSystem.Collections.Generic.List<WeaponOption> allWeapons = new Il2CppSystem.Collections.Generic.List<WeaponOption>();
        protected override float ChoiceCost(string choiceLabel) => choiceLabel == "CONFIRM" && chosenWeapon != null ? chosenWeapon.Price : 0f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckChoice(string choiceLabel, out string invalidReason) => base.CheckChoice(choiceLabel, out invalidReason);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ChoiceCallback(string choiceLabel) => base.ChoiceCallback(choiceLabel);
    }

    public class DialogueController_Sam : DialogueController
    {
        protected override float ChoiceCost(string choiceLabel) => choiceLabel == "CONFIRM_DIG" ? 10000f : 0f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckChoice(string choiceLabel, out string invalidReason) => base.CheckChoice(choiceLabel, out invalidReason);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ChoiceCallback(string choiceLabel) => base.ChoiceCallback(choiceLabel);
    }

    public class DialogueController_Jen : DialogueController
    {
        public StorableItemDefinition KeyItem;
        protected override float ChoiceCost(string choiceLabel) => choiceLabel == "CHOICE_CONFIRM" && KeyItem != null ? KeyItem.BasePurchasePrice : 0f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckChoice(string choiceLabel, out string invalidReason) => base.CheckChoice(choiceLabel, out invalidReason);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ChoiceCallback(string choiceLabel) => base.ChoiceCallback(choiceLabel);
    }

    public class DialogueController_Ming : DialogueController
    {
        public float Price;
        protected override float ChoiceCost(string choiceLabel) => choiceLabel == "CHOICE_CONFIRM" ? Price : 0f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckChoice(string choiceLabel, out string invalidReason) => base.CheckChoice(choiceLabel, out invalidReason);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ChoiceCallback(string choiceLabel) => base.ChoiceCallback(choiceLabel);
    }

    public class DialogueController_SkateboardSeller : DialogueController
    {
        public class Option : Il2CppSystem.Object
        {
            public string Name;
            public float Price;
        }
        public Option chosenWeapon;
        public Il2CppSystem.Collections.Generic.List<Option> Options = new Il2CppSystem.Collections.Generic.List<Option>();
        protected override float ChoiceCost(string choiceLabel) => choiceLabel == "CONFIRM" && chosenWeapon != null ? chosenWeapon.Price : 0f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckChoice(string choiceLabel, out string invalidReason) => base.CheckChoice(choiceLabel, out invalidReason);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ChoiceCallback(string choiceLabel) => base.ChoiceCallback(choiceLabel);
    }

    public class DialogueHandler_VehicleSalesman : DialogueController
    {
        public Il2CppScheduleOne.Vehicles.VehicleListing selectedVehicle;
        public Il2CppScheduleOne.NPCs.CharacterClasses.VehicleSalesman Salesman;
        protected override float ChoiceCost(string choiceLabel)
            => (choiceLabel == "BUY_CASH" || choiceLabel == "BUY_ONLINE") && selectedVehicle != null ? selectedVehicle.price : 0f;
        protected override void Pay(string choiceLabel, float cost)
        {
            if (choiceLabel == "BUY_ONLINE") NetworkSingleton<MoneyManager>.Instance.CreateOnlineTransaction(selectedVehicle.vehicleName + " purchase", -cost, 1f, string.Empty);
            else base.Pay(choiceLabel, cost);
        }
        protected override void Apply(string choiceLabel)
        {
            if ((choiceLabel == "BUY_CASH" || choiceLabel == "BUY_ONLINE") && selectedVehicle != null) Salesman?.Dealership?.SpawnVehicle(selectedVehicle.vehicleCode);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckChoice(string choiceLabel, out string invalidReason)
        {
            if (choiceLabel == "BUY_ONLINE")
            {
                invalidReason = string.Empty;
                var money = NetworkSingleton<MoneyManager>.Instance;
                if (selectedVehicle != null && (money == null || money.onlineBalance < selectedVehicle.price)) { invalidReason = "Insufficient balance"; return false; }
                return true;
            }
            return base.CheckChoice(choiceLabel, out invalidReason);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ChoiceCallback(string choiceLabel) => base.ChoiceCallback(choiceLabel);
    }
}
