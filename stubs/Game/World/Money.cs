// Stand-in for Il2CppScheduleOne.Money: cash and online balances.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance { get; set; }
        public float onlineBalance { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false)
        {
            cashBalance = System.Math.Max(0f, cashBalance + change);
            if (playCashSound) PlayCashSound();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateOnlineTransaction(string _transaction_Name, float _unit_Amount, float _quantity, string _transaction_Note)
        {
            onlineBalance += _unit_Amount * _quantity;
        }

        public void PlayCashSound() { }
    }
}
