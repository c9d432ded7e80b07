// Stand-in for MelonLoader's MelonBase/MelonMod, the MelonInfo/MelonGame/RegisterTypeInIl2Cpp
// attributes and MelonEvents: the hooks that MelonHost calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelonLoader
{
    public abstract class MelonBase
    {
        internal static readonly List<MelonBase> registered = new List<MelonBase>();
        public static IEnumerable<MelonBase> RegisteredMelons => registered;

        public MelonInfoAttribute Info { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        /// <summary>
        /// Only these hooks exist here; MelonLoader's MelonBase also offers others, such as
        /// OnFixedUpdate and OnLateUpdate.
        /// </summary>
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    }

    /// <summary>Types carrying this are registered with ClassInjector when their mod loads.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterTypeInIl2Cpp : Attribute { }

    public class MelonEvent
    {
        readonly List<(Action action, int priority)> subscribers = new List<(Action, int)>();
        /// <summary>
        /// This stub has no Unsubscribe, unlike MelonLoader's MelonEvent, so a subscriber added
        /// here is never removed.
        /// </summary>
        public void Subscribe(Action action, int priority = 0)
        {
            subscribers.Add((action, priority));
            subscribers.Sort((a, b) => a.priority.CompareTo(b.priority));
        }
        internal void Invoke()
        {
            foreach (var s in subscribers.ToArray())
                try { s.action(); } catch (Exception e) { MelonLogger.Error(e.ToString()); }
        }
    }

    public static class MelonEvents
    {
        public static readonly MelonEvent OnGUI = new MelonEvent();
    }
}
