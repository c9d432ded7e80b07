// Stand-in for Il2CppScheduleOne.Casino: the slot machine; pulling its handle takes the bet in cash.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Money;
using UnityEngine;

namespace Il2CppScheduleOne.Casino
{
    public class SlotMachine : MonoBehaviour
    {
        public static int[] BetAmounts = { 5, 10, 25, 50, 100 };
        public InteractableObject HandleIntObj;
        public int currentBetIndex;
        public bool IsSpinning;
        public int currentBetAmount => BetAmounts[currentBetIndex];

        void Awake() { if (HandleIntObj == null) HandleIntObj = gameObject.AddComponent<InteractableObject>(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleHovered()
        {
            if (IsSpinning) { HandleIntObj.SetInteractableState(InteractableObject.EInteractableState.Disabled); return; }
            if (NetworkSingleton<MoneyManager>.Instance.cashBalance >= currentBetAmount)
            {
                HandleIntObj.SetInteractableState(InteractableObject.EInteractableState.Default);
                HandleIntObj.SetMessage("Pull handle");
            }
            else
            {
                HandleIntObj.SetInteractableState(InteractableObject.EInteractableState.Invalid);
                HandleIntObj.SetMessage("Insufficient cash");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleInteracted()
        {
            if (IsSpinning) return;
            var money = NetworkSingleton<MoneyManager>.Instance;
            if (money.cashBalance < currentBetAmount) return;
            money.ChangeCashBalance(-currentBetAmount, true, true);
            IsSpinning = true;
        }
    }
}
