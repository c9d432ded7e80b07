// Stand-in for Il2CppScheduleOne.Casino: the slot machine; pulling its handle (hover, then interact) takes the bet in
// cash and spins the reels for two seconds, which stop on a loss.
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

        float _spinLeft;

        void Awake()
        {
            if (HandleIntObj == null) HandleIntObj = gameObject.AddComponent<InteractableObject>();
            HandleIntObj.onHovered.AddListener(HandleHovered);
            HandleIntObj.onInteractStart.AddListener(HandleInteracted);
        }

        void Update() { if (IsSpinning && (_spinLeft -= Time.deltaTime) <= 0f) IsSpinning = false; }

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
            _spinLeft = 2f;
        }
    }
}
