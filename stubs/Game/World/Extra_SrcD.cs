// Stand-in for the laundering part of Il2CppScheduleOne.Property.Business: starting an operation,
// its progress one game minute per real second, and its completion (patched by the mod).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    public partial class Business
    {
        float minuteTimer;

        public void StartLaunderingOperation(float amount, int minutesSinceStarted = 0)
        {
            LaunderingOperations.Add(new LaunderingOperation { business = this, amount = amount, minutesSinceStarted = minutesSinceStarted });
        }

        void Update()
        {
            minuteTimer += Time.deltaTime;
            while (minuteTimer >= 1f) { minuteTimer -= 1f; MinPass(); }
        }

        public void MinPass()
        {
            foreach (var op in new System.Collections.Generic.List<LaunderingOperation>(LaunderingOperations))
                if (++op.minutesSinceStarted >= op.completionTime_Minutes) CompleteOperation(op);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void CompleteOperation(LaunderingOperation op) => LaunderingOperations.Remove(op);
    }
}
