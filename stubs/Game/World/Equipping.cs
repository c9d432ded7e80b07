// Stand-in for Il2CppScheduleOne.Equipping: items the player holds in hand, including buildable items and the trash grabber.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts.WateringCan;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Trash;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable : MonoBehaviour
    {
        public ItemInstance itemInstance;
        public virtual void Equip(ItemInstance item) => itemInstance = item;
        public virtual void Unequip() => itemInstance = null;
    }

    // A buildable item in hand is build mode: placing it is BuildManager's.
    public class Equippable_BuildableItem : Equippable
    {
        public override void Equip(ItemInstance item)
        {
            base.Equip(item);
            Singleton<Il2CppScheduleOne.Building.BuildManager>.Instance?.StartBuilding(item);
        }

        public override void Unequip()
        {
            base.Unequip();
            Singleton<Il2CppScheduleOne.Building.BuildManager>.Instance?.StopBuilding();
        }
    }

    public class TrashBag_Equippable : Equippable
    {
        public DecalProjector PickupAreaProjector;
    }

    public class Equippable_TrashGrabber : Equippable
    {
        public const int TrashCapacity = 20;
        public TrashGrabberInstance trashGrabberInstance;
        public Transform TrashContent;
        public Transform TrashContent_Min;
        public Transform TrashContent_Max;
        public Il2CppScheduleOne.Audio.AudioSourceController TrashDropSound;
        public float currentDropTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Equip(ItemInstance item)
        {
            base.Equip(item);
            trashGrabberInstance = item?.TryCast<TrashGrabberInstance>();
            RefreshVisuals();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Unequip() => base.Unequip();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (Input.GetKey(KeyCode.G)) currentDropTime += Time.deltaTime;
            else currentDropTime = 0f;
            // A click picks up the hovered trash.
            var hovered = Singleton<Il2CppScheduleOne.Interaction.InteractionManager>.Instance?.HoveredValidInteractableObject;
            if (Input.GetMouseButtonDown(0) && hovered != null) PickupTrash(hovered.GetComponent<TrashItem>());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetCapacity() => trashGrabberInstance == null ? 0 : TrashCapacity - trashGrabberInstance.GetTotalSize();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickupTrash(TrashItem item)
        {
            if (item == null || trashGrabberInstance == null || GetCapacity() < item.Size) return;
            trashGrabberInstance.AddTrash(item.ID, item.Size);
            Destroy(item.gameObject);
            RefreshVisuals();
        }

        public void EjectTrash()
        {
            if (trashGrabberInstance == null) return;
            var ids = trashGrabberInstance.GetTrashIDs();
            if (ids.Count == 0) return;
            trashGrabberInstance.RemoveTrash(ids[0], 1);
            var pos = PlayerSingleton<PlayerMovement>.Instance != null ? PlayerSingleton<PlayerMovement>.Instance.transform.position : transform.position;
            NetworkSingleton<TrashManager>.Instance?.CreateTrashItem(ids[0], pos + Vector3.forward, Quaternion.identity);
            RefreshVisuals();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshVisuals()
        {
            if (TrashContent == null || TrashContent_Min == null || TrashContent_Max == null || trashGrabberInstance == null) return;
            float fill = Mathf.Clamp01(trashGrabberInstance.GetTotalSize() / (float)TrashCapacity);
            TrashContent.localScale = Vector3.Lerp(TrashContent_Min.localScale, TrashContent_Max.localScale, fill);
        }
    }
}
