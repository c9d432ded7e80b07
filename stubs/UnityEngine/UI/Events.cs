// Stand-in for UnityEngine.Events (UnityAction, UnityEvent): listeners are kept in a list and run in order on Invoke.
// AddListener also takes System.Action forms, since the mod mixes both; the UnityAction overload wins for lambdas and method groups.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<Delegate> m_Calls = new List<Delegate>();

        [OverloadResolutionPriority(1)]
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        public void AddListener(Action call) => m_Calls.Add(call);

        public void Invoke()
        {
            foreach (var call in m_Calls.ToArray())
            {
                if (call is UnityAction u) u();
                else ((Action)call)();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<Delegate> m_Calls = new List<Delegate>();

        [OverloadResolutionPriority(1)]
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void AddListener(Action<T0> call) => m_Calls.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in m_Calls.ToArray())
            {
                if (call is UnityAction<T0> u) u(arg0);
                else ((Action<T0>)call)(arg0);
            }
        }
    }
}
