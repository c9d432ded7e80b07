// Stand-in for Il2CppScheduleOne.Management: employee configurations (how many stations or pots one may take).
namespace Il2CppScheduleOne.Management
{
    public class ObjectListField : Il2CppSystem.Object
    {
        public int MaxItems = 1;
    }

    public class EntityConfiguration : Il2CppSystem.Object
    {
    }

    public class BotanistConfiguration : EntityConfiguration
    {
        public ObjectListField Assigns = new ObjectListField { MaxItems = 8 };
    }

    public class PackagerConfiguration : EntityConfiguration
    {
        public ObjectListField Stations = new ObjectListField { MaxItems = 3 };
    }
}
