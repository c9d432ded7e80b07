// Stand-in for Il2CppScheduleOne.Storage: storage entities holding item slots, their interactable and their visual grids.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Interaction;
using UnityEngine;

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : NetworkBehaviour, IItemSlotOwner
    {
        public enum EAccessSettings { Closed, SinglePlayerOnly, Full }
        public int SlotCount = 5;
        public float MaxAccessDistance = 6f;
        public string StorageEntityName = "Storage Entity";
        public EAccessSettings AccessSettings = EAccessSettings.Full;
        public int DisplayRowCount = 1;
        public System.Action onContentsChanged;
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> ItemSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>();

        protected virtual void Awake()
        {
            for (int i = ItemSlots.Count; i < SlotCount; i++)
            {
                var slot = new Il2CppScheduleOne.ItemFramework.ItemSlot();
                slot.onItemDataChanged = ContentsChanged;
                slot.SetSlotOwner(this);
            }
        }

        public void ContentsChanged() => onContentsChanged?.Invoke();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetStoredInstance(NetworkConnection conn, int itemSlotIndex, ItemInstance instance)
        {
            if (instance != null) ItemSlots[itemSlotIndex].SetStoredItem(instance, true);
            else ItemSlots[itemSlotIndex].ClearStoredInstance(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetItemSlotQuantity(int itemSlotIndex, int quantity) => ItemSlots[itemSlotIndex].SetQuantity(quantity, true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendAccessor(NetworkConnection accessor) { }
    }

    public class StorageEntityInteractable : InteractableObject
    {
    }

    public class StorageTile : MonoBehaviour
    {
        public int x;
        public int y;
        public StorageGrid ownerGrid;
        public bool occupied;
    }

    public class CoordinateStorageTilePair : Il2CppSystem.Object
    {
        public Il2CppScheduleOne.Tiles.Coordinate coord;
        public StorageTile tile;
    }

    public class StorageGrid : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<StorageTile> storageTiles = new Il2CppSystem.Collections.Generic.List<StorageTile>();
        public Il2CppSystem.Collections.Generic.List<CoordinateStorageTilePair> coordinateStorageTilePairs = new Il2CppSystem.Collections.Generic.List<CoordinateStorageTilePair>();
        public int UnoccupiedTileCount { get { int n = 0; foreach (var t in storageTiles) if (!t.occupied) n++; return n; } }
    }

    public class StorageEntityVisualizer : MonoBehaviour
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<StorageGrid> StorageGrids;
        public Transform ItemContainer;
        public bool FullRefreshOnItemRemoved;
        public int totalFootprintCapacity { get { int n = 0; if (StorageGrids != null) foreach (var g in StorageGrids) n += g.storageTiles.Count; return n; } }
    }
}
