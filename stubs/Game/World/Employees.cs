// Stand-in for Il2CppScheduleOne.Employees: hired workers, their homes and the manager that lists them.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Il2CppScheduleOne.Employees
{
    public enum EEmployeeType { Botanist, Handler, Chemist, Cleaner }

    public class Employee : NPC
    {
        public EEmployeeType EmployeeType;
        public float DailyWage;
        public float SigningFee;
        public bool PaidForToday;
        public bool Fired;
        public Il2CppScheduleOne.Property.Property AssignedProperty;
        public Il2CppScheduleOne.NPCs.Behaviour.Behaviour WaitOutside;
        public EmployeeHome Home;

        public void SetIsPaid() => PaidForToday = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanWork()
        {
            var time = NetworkSingleton<TimeManager>.Instance;
            return PaidForToday && !Fired && GetHome() != null && (time == null || !time.IsEndOfDay);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetWorkIssue(out DialogueContainer notWorkingReason)
        {
            notWorkingReason = null;
            if (CanWork()) return false;
            notWorkingReason = new DialogueContainer { name = PaidForToday ? "NoHome" : "NotPaid" };
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual EmployeeHome GetHome() => Home;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void NetworkInitialize__Late() { }
    }

    public class Botanist : Employee
    {
        public int MaxAssignedPots = 8;
        public Il2CppScheduleOne.Management.BotanistConfiguration configuration = new Il2CppScheduleOne.Management.BotanistConfiguration();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override EmployeeHome GetHome() => Home;
    }

    public class Packager : Employee
    {
        public float PackagingSpeedMultiplier = 1f;
        public int MaxAssignedStations = 3;
        public Il2CppScheduleOne.Management.PackagerConfiguration configuration = new Il2CppScheduleOne.Management.PackagerConfiguration();
        public Il2CppScheduleOne.NPCs.Behaviour.PackagingStationBehaviour PackagingBehaviour;
        public Il2CppScheduleOne.NPCs.Behaviour.MoveItemBehaviour MoveItemBehaviour;
        public Il2CppScheduleOne.NPCs.Behaviour.BrickPressBehaviour BrickPressBehaviour;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override EmployeeHome GetHome() => Home;
    }

    public class Chemist : Employee
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override EmployeeHome GetHome() => Home;
    }

    public class Cleaner : Employee
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override EmployeeHome GetHome() => Home;
    }

    public class EmployeeHome : MonoBehaviour
    {
    }

    public class EmployeeManager : NetworkSingleton<EmployeeManager>
    {
        public Il2CppSystem.Collections.Generic.List<Employee> AllEmployees = new Il2CppSystem.Collections.Generic.List<Employee>();
        public System.Collections.Generic.List<Employee> EmployeePrefabs = new System.Collections.Generic.List<Employee>();
        public Employee GetEmployeePrefab(EEmployeeType type) => EmployeePrefabs.Find(e => e != null && e.EmployeeType == type);
    }
}
