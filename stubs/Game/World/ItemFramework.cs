// Stand-in for Il2CppScheduleOne.ItemFramework: item definitions, instances and the slots that hold them.
using System;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EItemCategory { Product, Packaging, Growing, Tools, Furniture, Lighting, Cash, Consumable, Equipment, Ingredient, Decoration, Clothing }
    public enum EQuality { Trash, Poor, Standard, Premium, Heavenly }

    public interface IItemSlotOwner
    {
        Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; }
    }

    public static class ItemSlotOwnerCasts
    {
        public static T TryCast<T>(this IItemSlotOwner owner) where T : class => owner as T;
        public static T Cast<T>(this IItemSlotOwner owner) where T : class => (T)owner;
    }

    public class ItemDefinition : ScriptableObject
    {
        public string ID;
        public string Name;
        public string Description;
        public Sprite Icon;
        public EItemCategory Category;
        public int StackLimit = 10;
        public Il2CppScheduleOne.Equipping.Equippable Equippable;
        public Il2CppScheduleOne.UI.Items.ItemUI CustomItemUI;
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice;
    }

    public class BuildableItemDefinition : StorableItemDefinition
    {
        public Il2CppScheduleOne.EntityFramework.BuildableItem BuiltItem;
    }

    public class QualityItemDefinition : StorableItemDefinition
    {
        public EQuality DefaultQuality = EQuality.Standard;
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new QualityItemInstance(this, quantity, DefaultQuality);
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition;
        public int Quantity;
        public Action onDataChanged;
        public ItemInstance() { }
        public ItemInstance(ItemDefinition definition, int quantity) { Definition = definition; Quantity = quantity; }
        public string ID => Definition != null ? Definition.ID : "";
        public string Name => Definition != null ? Definition.Name : "";
        public Sprite Icon => Definition?.Icon;
        public int StackLimit => Definition != null ? Definition.StackLimit : 1;
        public bool IsValidInstance() => Definition != null && Quantity > 0;
        public virtual Il2CppScheduleOne.Persistence.Datas.ItemData GetItemData() => new Il2CppScheduleOne.Persistence.Datas.ItemData(ID, Quantity);
        public void SetQuantity(int quantity) { Quantity = quantity; onDataChanged?.Invoke(); }
        public void ChangeQuantity(int change) => SetQuantity(Quantity + change);
        public virtual ItemInstance GetCopy(int overrideQuantity = -1) => new ItemInstance(Definition, overrideQuantity >= 0 ? overrideQuantity : Quantity);
        public virtual float GetMonetaryValue() => (Definition as StorableItemDefinition)?.BasePurchasePrice * Quantity ?? 0f;
    }

    public class StorableItemInstance : ItemInstance
    {
        public StorableItemInstance() { }
        public StorableItemInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }
        public override ItemInstance GetCopy(int overrideQuantity = -1) => new StorableItemInstance(Definition, overrideQuantity >= 0 ? overrideQuantity : Quantity);
    }

    public class QualityItemInstance : StorableItemInstance
    {
        public EQuality Quality = EQuality.Standard;
        public QualityItemInstance() { }
        public QualityItemInstance(ItemDefinition definition, int quantity, EQuality quality) : base(definition, quantity) { Quality = quality; }
        public override ItemInstance GetCopy(int overrideQuantity = -1) => new QualityItemInstance(Definition, overrideQuantity >= 0 ? overrideQuantity : Quantity, Quality);
        public override Il2CppScheduleOne.Persistence.Datas.ItemData GetItemData() => new Il2CppScheduleOne.Persistence.Datas.ItemData(ID, Quantity) { Quality = Quality.ToString() };
    }

    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance;
        public IItemSlotOwner SlotOwner;
        public int SlotIndex;
        public bool IsLocked;
        public Action onItemDataChanged;
        public int Quantity => ItemInstance != null ? ItemInstance.Quantity : 0;
        public void SetSlotOwner(IItemSlotOwner owner)
        {
            SlotOwner = owner;
            if (owner.ItemSlots == null) owner.ItemSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            if (!owner.ItemSlots.Contains(this)) { SlotIndex = owner.ItemSlots.Count; owner.ItemSlots.Add(this); }
        }
        public virtual void SetStoredItem(ItemInstance instance, bool _internal = false)
        {
            ItemInstance = instance;
            onItemDataChanged?.Invoke();
        }
        public virtual void ClearStoredInstance(bool _internal = false) => SetStoredItem(null, _internal);
        public void SetQuantity(int amount, bool _internal = false)
        {
            if (ItemInstance == null) return;
            if (amount <= 0) { ClearStoredInstance(_internal); return; }
            ItemInstance.SetQuantity(amount);
            onItemDataChanged?.Invoke();
        }
        public void ChangeQuantity(int change, bool _internal = false) => SetQuantity(Quantity + change, _internal);
    }

    public class HotbarSlot : ItemSlot
    {
    }

    public class ItemSlotSiblingSet : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<ItemSlot> Slots;
        public ItemSlotSiblingSet(Il2CppSystem.Collections.Generic.List<ItemSlot> slots)
        {
            Slots = slots;
        }
    }
}
