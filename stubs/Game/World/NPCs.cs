// Stand-in for Il2CppScheduleOne.NPCs: non-player characters, their movement, behaviour stack and inventory.
using System;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string ID;
        public string FirstName;
        public string LastName;
        public Guid GUID = Guid.NewGuid();
        public NPCMovement Movement;
        public NPCBehaviour Behaviour;
        public NPCInventory Inventory;
        public Il2CppScheduleOne.NPCs.Relation.NPCRelationData RelationData { get; set; } = new Il2CppScheduleOne.NPCs.Relation.NPCRelationData();
        public Il2CppScheduleOne.Messaging.MSGConversation MSGConversation { get; set; }
        public Sprite MugshotSprite { get; set; }
        public string fullName => string.IsNullOrEmpty(LastName) ? FirstName : FirstName + " " + LastName;

        protected virtual void Awake()
        {
            if (Movement == null) Movement = gameObject.GetComponent<NPCMovement>() ?? gameObject.AddComponent<NPCMovement>();
            if (Behaviour == null) Behaviour = gameObject.GetComponent<NPCBehaviour>() ?? gameObject.AddComponent<NPCBehaviour>();
            if (Inventory == null) Inventory = gameObject.GetComponent<NPCInventory>() ?? gameObject.AddComponent<NPCInventory>();
        }
    }

    public class NPCMovement : MonoBehaviour
    {
        public NavMeshAgent Agent;
        public float MoveSpeedMultiplier = 1f;
        public CapsuleCollider CapsuleCollider;
        void Awake()
        {
            if (Agent == null) Agent = gameObject.GetComponent<NavMeshAgent>() ?? gameObject.AddComponent<NavMeshAgent>();
            if (CapsuleCollider == null) CapsuleCollider = gameObject.GetComponent<CapsuleCollider>() ?? gameObject.AddComponent<CapsuleCollider>();
        }
        public void Warp(Vector3 position) { if (Agent != null) Agent.Warp(position); else transform.position = position; }
    }

    public class NPCBehaviour : MonoBehaviour
    {
        public Il2CppScheduleOne.NPCs.Behaviour.Behaviour activeBehaviour;
        public void Update()
        {
            if (activeBehaviour != null && activeBehaviour.Active && activeBehaviour.Enabled) return;
            activeBehaviour = null;
            foreach (var b in gameObject.GetComponentsInChildren<Il2CppScheduleOne.NPCs.Behaviour.Behaviour>())
                if (b.Enabled) { b.Active = true; activeBehaviour = b; return; }
        }
    }

    public class NPCInventory : MonoBehaviour, IItemSlotOwner
    {
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> ItemSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>();
    }
}
