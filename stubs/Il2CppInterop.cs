// Stand-in for Il2CppInterop and the Il2CppSystem types it wraps. In the real game every managed
// wrapper points at an object in IL2CPP's heap; here the "pointer" is a GC handle of the managed
// object itself, so a wrapper made from a pointer finds the object behind it.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public IntPtr Pointer { get; }

        /// <summary>What a boxed value type holds (Il2CppSystem.Int32 and the like).</summary>
        internal object? boxed;

        protected Il2CppObjectBase() : this(IntPtr.Zero) { }

        /// <summary>Keeps the object behind a wrapper alive, as IL2CPP's GC handle does.</summary>
        private readonly object? wrapped;

        /// <summary>A wrapper of the object at ptr; zero makes a new object.</summary>
        public Il2CppObjectBase(IntPtr ptr)
        {
            Pointer = ptr != IntPtr.Zero ? ptr : GCHandle.ToIntPtr(GCHandle.Alloc(this, GCHandleType.Weak));
            wrapped = Target;
        }

        /// <summary>The object behind the pointer.</summary>
        internal object? Target => GCHandle.FromIntPtr(Pointer).Target;

        public T? TryCast<T>() where T : Il2CppObjectBase => Target as T;

        public T Unbox<T>() where T : unmanaged => (T)((Il2CppObjectBase)Target!).boxed!;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T>
    {
        private T[] items;

        public Il2CppArrayBase(int length) { items = new T[length]; }

        public T this[int i] { get => items[i]; set => items[i] = value; }

        /// <summary>Grows the store to at least n items, as a haxe Array does on push.</summary>
        internal void Grow(int n) { if (n > items.Length) System.Array.Resize(ref items, Math.Max(n, items.Length * 2)); }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>Managed types need no registration here; the call is kept for its order.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        private static readonly ConcurrentDictionary<Type, IntPtr> classes = new();
        private static readonly ConcurrentDictionary<IntPtr, IntPtr> names = new();

        /// <summary>A handle of the object's class.</summary>
        public static IntPtr il2cpp_object_get_class(IntPtr obj)
        {
            var type = GCHandle.FromIntPtr(obj).Target!.GetType();
            return classes.GetOrAdd(type, t => GCHandle.ToIntPtr(GCHandle.Alloc(t)));
        }

        /// <summary>The class's name as an ANSI string that lives as long as the process.</summary>
        public static IntPtr il2cpp_class_get_name(IntPtr klass)
            => names.GetOrAdd(klass, k => Marshal.StringToHGlobalAnsi(((Type)GCHandle.FromIntPtr(k).Target!).Name));
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr ptr) : base(ptr) { }

        public static implicit operator Object(int v) => new Int32 { m_value = v }.BoxIl2CppObject();

        /// <summary>The number a boxed Int32 or Double holds, as the game's Std.parseFloat reads it.</summary>
        internal double Number => Convert.ToDouble(boxed);
    }

    public struct Int32
    {
        public int m_value;
        public Object BoxIl2CppObject() => new Object { boxed = m_value };
    }

    public struct Boolean
    {
        public bool m_value;
        public Object BoxIl2CppObject() => new Object { boxed = m_value };
    }

    public struct Double
    {
        public double m_value;
        public Object BoxIl2CppObject() => new Object { boxed = m_value };
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> where TKey : notnull { }
}
