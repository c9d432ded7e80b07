// Stand-in for Il2CppScheduleOne.NPCs.Relation: an NPC's relationship with the player.
namespace Il2CppScheduleOne.NPCs.Relation
{
    public class NPCRelationData : Il2CppSystem.Object
    {
        public bool Unlocked;
    }
}
