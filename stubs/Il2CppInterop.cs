// Stand-in for Il2CppInterop (the runtime that wraps IL2CPP objects for managed plug-ins) and for the
// Il2CppSystem types it exposes. Objects here are plain managed objects: Pointer is a unique id,
// TryCast is a managed type test, and the arrays wrap managed arrays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next;

        public IntPtr Pointer { get; } = (IntPtr)Interlocked.Increment(ref _next);

        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;

        public Il2CppArrayBase(T[] items) { Items = items; }

        public int Length => Items.Length;

        public T this[int i] { get => Items[i]; set => Items[i] = value; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }

        public Il2CppStructArray(T[] items) : base(items) { }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));

        // Types of the stand-ins are native to the game; any other type must be registered first.
        public static bool IsKnown(Type t) => t.Assembly == typeof(ClassInjector).Assembly || Registered.Contains(t);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => new Type(GetType());
    }

    public class Type
    {
        public Type(System.Type managed) { Managed = managed; }

        public System.Type Managed { get; }
        public string Name => Managed.Name;
        public string FullName => Managed.FullName;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
