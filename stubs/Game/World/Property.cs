// Stand-in for Il2CppScheduleOne.Property: properties the player owns and businesses that launder cash.
using Il2CppScheduleOne.Employees;
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new Il2CppSystem.Collections.Generic.List<Property>();
        public string PropertyName;
        public string PropertyCode;
        public bool IsOwned;
        public Il2CppSystem.Collections.Generic.List<Employee> Employees = new Il2CppSystem.Collections.Generic.List<Employee>();

        protected virtual void Awake() { if (IsOwned) SetOwned(); }
        protected virtual void OnDestroy() => OwnedProperties.Remove(this);
        public void SetOwned() { IsOwned = true; if (!OwnedProperties.Contains(this)) OwnedProperties.Add(this); }
    }

    public partial class Business : Property
    {
        public float LaunderCapacity = 1000f;
        public Il2CppSystem.Collections.Generic.List<LaunderingOperation> LaunderingOperations = new Il2CppSystem.Collections.Generic.List<LaunderingOperation>();
        public float appliedLaunderLimit { get { float t = LaunderCapacity; foreach (var op in LaunderingOperations) t -= op.amount; return t; } }
    }

    public class LaunderingOperation : Il2CppSystem.Object
    {
        public Business business;
        public float amount;
        public int minutesSinceStarted;
        public int completionTime_Minutes = 1440;
    }
}
