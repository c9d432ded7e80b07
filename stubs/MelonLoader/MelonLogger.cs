// Stand-in for MelonLoader's MelonLogger: writes each line to the console.
using System;

namespace MelonLoader
{
    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[WARN] " + text);
        public static void Error(string text) => Console.WriteLine("[ERROR] " + text);
    }
}
