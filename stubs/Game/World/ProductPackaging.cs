// Stand-in for Il2CppScheduleOne.Product.Packaging: packaging (baggie, jar, ...) that products are packed into.
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.Product.Packaging
{
    public class PackagingDefinition : StorableItemDefinition
    {
    }
}
