// Stand-in for Il2CppInterop.Runtime: type injection (recorded only), interop object casts,
// delegate conversion and the interop array wrappers, which here hold a managed array.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Wraps a delegate as another delegate type of the same signature.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate
        {
            if (@delegate == null || @delegate is T same) return (T)@delegate;
            return (T)Delegate.CreateDelegate(typeof(T), @delegate, @delegate.GetType().GetMethod("Invoke"));
        }
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    // The mod imports this namespace; nothing in it is called.
    internal static class NamespaceAnchor { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        static readonly HashSet<Type> registered = new HashSet<Type>();
        /// <summary>
        /// This stub only adds the type to a set. Il2CppInterop instead creates an IL2CPP class for
        /// it, so that native code can create and call it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => registered.Add(typeof(T));
        internal static void RegisterTypeInIl2Cpp(Type type) => registered.Add(type);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        static long nextPointer;
        /// <summary>
        /// Pointer here is just the next number from a shared counter. In Il2CppInterop it is the
        /// address of the native IL2CPP object that the wrapper stands for.
        /// </summary>
        readonly IntPtr pointer = new IntPtr(System.Threading.Interlocked.Increment(ref nextPointer));
        public IntPtr Pointer => pointer;
        /// <summary>
        /// This stub uses a plain managed cast. Il2CppInterop checks the native object's IL2CPP
        /// class and wraps the same pointer in a new T.
        /// </summary>
        public T Cast<T>() where T : class => (T)(object)this;
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected T[] items;
        /// <summary>
        /// The elements live in a managed array here. Il2CppInterop reads and writes them in IL2CPP
        /// memory through the array's native pointer.
        /// </summary>
        protected Il2CppArrayBase(T[] items) { this.items = items ?? Array.Empty<T>(); }

        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        public static implicit operator Il2CppArrayBase<T>(T[] array) => array == null ? null : new Il2CppArrayBase<T>(array);
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] array) : base(array) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] array) => array == null ? null : new Il2CppReferenceArray<T>(array);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] array) : base(array) { }
        public static implicit operator Il2CppStructArray<T>(T[] array) => array == null ? null : new Il2CppStructArray<T>(array);
    }
}
