// Stand-in for Il2CppScheduleOne.Product: drug products, their effects, lists and packaged instances.
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product.Packaging;

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { Marijuana, Methamphetamine, Cocaine, MDMA, Shrooms, Heroin }

    public class DrugTypeContainer : Il2CppSystem.Object
    {
        public EDrugType DrugType;
    }

    public class ProductEffect : UnityEngine.ScriptableObject
    {
        public string Name;
    }

    public class ProductDefinition : QualityItemDefinition
    {
        public Il2CppSystem.Collections.Generic.List<DrugTypeContainer> DrugTypes = new Il2CppSystem.Collections.Generic.List<DrugTypeContainer>();
        public Il2CppSystem.Collections.Generic.List<ProductEffect> Properties = new Il2CppSystem.Collections.Generic.List<ProductEffect>();
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance(this, quantity, DefaultQuality);
    }

    public class ProductItemInstance : QualityItemInstance
    {
        public PackagingDefinition AppliedPackaging;
        public ProductItemInstance() { }
        public ProductItemInstance(ItemDefinition definition, int quantity, EQuality quality, PackagingDefinition packaging = null) : base(definition, quantity, quality) { AppliedPackaging = packaging; }
        public override ItemInstance GetCopy(int overrideQuantity = -1)
            => new ProductItemInstance(Definition, overrideQuantity >= 0 ? overrideQuantity : Quantity, Quality, AppliedPackaging);
        public override Il2CppScheduleOne.Persistence.Datas.ItemData GetItemData()
        {
            var data = base.GetItemData();
            data.PackagingID = AppliedPackaging?.ID ?? string.Empty;
            return data;
        }
    }

    public class ProductList : Il2CppSystem.Object
    {
        public class Entry : Il2CppSystem.Object
        {
            public string ProductID;
            public EQuality Quality;
            public int Quantity;
        }
        public Il2CppSystem.Collections.Generic.List<Entry> entries = new Il2CppSystem.Collections.Generic.List<Entry>();
        public string GetCommaSeperatedString()
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (var e in entries) names.Add(e.Quantity + "x " + (Registry.GetItem(e.ProductID)?.Name ?? e.ProductID));
            return string.Join(", ", names);
        }
    }
}
