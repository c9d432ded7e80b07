// Stand-in for MelonLoader.Utils.MelonEnvironment: folders under the game folder the host gave.
using System.IO;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string GameRootDirectory { get; internal set; } = Directory.GetCurrentDirectory();
        public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");
        public static string ModsDirectory => Path.Combine(GameRootDirectory, "Mods");
        public static string UserLibsDirectory => Path.Combine(GameRootDirectory, "UserLibs");
    }
}
