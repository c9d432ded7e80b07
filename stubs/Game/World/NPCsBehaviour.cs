// Stand-in for Il2CppScheduleOne.NPCs.Behaviour: the behaviours an NPC runs; the "is at" checks compare the NPC's position with its target.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public class Behaviour : MonoBehaviour
    {
        public bool Enabled = true;
        public bool Active;
        public void Disable_Networked(NetworkConnection conn) { Enabled = false; }
        public void Deactivate_Networked(NetworkConnection conn) { Active = false; }
        public NPC Npc => gameObject.GetComponentInParent<NPC>();
        public Transform Target;
        public float ArriveDistance = 1f;
        protected bool IsAtTarget() => Target != null && Npc != null && Vector3.Distance(Npc.transform.position, Target.position) <= ArriveDistance;
    }

    public class BrickPressBehaviour : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAtStation() => IsAtTarget();
    }

    public class StartLabOvenBehaviour : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAtStation() => IsAtTarget();
    }

    public class FinishLabOvenBehaviour : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAtStation() => IsAtTarget();
    }

    public class StartChemistryStationBehaviour : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAtStation() => IsAtTarget();
    }

    public class StartMixingStationBehaviour : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAtStation() => IsAtTarget();
    }

    public class StartCauldronBehaviour : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAtStation() => IsAtTarget();
    }

    public class PackagingStationBehaviour : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAtStation() => IsAtTarget();
    }

    public class DisposeTrashBagBehaviour : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAtDestination() => IsAtTarget();
    }

    public class MoveItemBehaviour : Behaviour
    {
        public Transform Source;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAtSource() => Source != null && Npc != null && Vector3.Distance(Npc.transform.position, Source.position) <= ArriveDistance;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAtDestination() => IsAtTarget();
    }

    public class GrowContainerBehaviour : Behaviour
    {
        public enum EState { Idle, WalkingToSupplies, GrabbingSupplies, WalkingToTarget, Pickup }
        public EState _currentState;
        public Botanist _botanist;
        public Il2CppScheduleOne.ObjectScripts.GrowContainer _growContainer;
        public float ActionDuration = 5f;
        public Transform Supplies;

        public float GetActionDuration() => ActionDuration;
        public void StopAllRoutines() { StopAllCoroutines(); }
        public void OnStopPerformAction() => _currentState = EState.Idle;
        public string[] GetRequiredItemSuitableIDs(Il2CppScheduleOne.ObjectScripts.GrowContainer container) => container != null ? container.RequiredItemIDs.ToArray() : new string[0];
        public Il2CppScheduleOne.ItemFramework.ItemSlot GetItemSlotContainingRequiredItem(IItemSlotOwner owner, string[] suitableIDs)
        {
            foreach (var slot in owner.ItemSlots)
                if (slot.ItemInstance != null && System.Array.IndexOf(suitableIDs, slot.ItemInstance.ID) >= 0) return slot;
            return null;
        }
        public void OnActionSuccess(ItemInstance usedItem) { if (_growContainer != null) _growContainer.ActionsCompleted++; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAtGrowContainer() => IsAtTarget();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAtSupplies() => Supplies != null && Npc != null && Vector3.Distance(Npc.transform.position, Supplies.position) <= ArriveDistance;
    }
}
