// A player's other mod: one preferences category, whose value it prints when it starts.
using MelonLoader;

[assembly: MelonInfo(typeof(OtherMod.Mod), "Other Mod", "1.0.0", "tester")]

namespace OtherMod
{
    public class Mod : MelonMod
    {
        public override void OnInitializeMelon()
        {
            var loud = MelonPreferences.CreateCategory("OtherMod").CreateEntry("Loud", false, "Loud Mode");
            MelonLogger.Msg("Other Mod: Loud Mode = " + loud.Value);
        }
    }
}
