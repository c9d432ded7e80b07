// Stand-in for Il2CppScheduleOne.NPCs.CharacterClasses: named characters (the fixer, the vehicle salesman).
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs.CharacterClasses
{
    public class Fixer : NPC
    {
        public static float AdditionalSigningFee;
        public static float GetAdditionalSigningFee() => AdditionalSigningFee;
    }

    public class VehicleSalesman : NPC
    {
        public Dealership Dealership;
    }
}
