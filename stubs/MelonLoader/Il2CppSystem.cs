// Stand-in for the Il2CppSystem class library: the interop base object and the collections the
// mod and the game use, here plain .NET collections.
using System.Collections.Generic;

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(int capacity) : base(capacity) { }
        public List(IEnumerable<T> collection) : base(collection) { }
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
    {
        public Dictionary() { }
    }
}

namespace Il2CppSystem.Reflection
{
    // The mod imports this namespace; nothing in it is called.
    internal static class NamespaceAnchor { }
}

namespace Il2CppSystem.Net.Http
{
    // The mod imports this namespace; nothing in it is called.
    internal static class NamespaceAnchor { }
}
