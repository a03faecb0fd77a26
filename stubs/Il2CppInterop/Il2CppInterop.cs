// Stand-in for Il2CppInterop: with no IL2CPP runtime the managed types are the engine's types, so
// the arrays wrap plain .NET arrays and registering a type only records it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> _registered = new HashSet<Type>();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => _registered.Add(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => _registered.Contains(typeof(T));
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
        public static Il2CppSystem.Type From(Type t) => t == null ? null : new Il2CppSystem.Type(t);
        /// <summary>
        /// throwOnFailure is ignored here. A null type gives null and any other type succeeds,
        /// whereas Il2CppInterop can throw when throwOnFailure is set and the type has no IL2CPP
        /// counterpart.
        /// </summary>
        public static Il2CppSystem.Type From(Type t, bool throwOnFailure) => From(t);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>
        /// This is a plain .NET cast of this same object, while Il2CppInterop builds a new T
        /// wrapper over the same native pointer.
        /// </summary>
        public T Cast<T>() where T : class => (T)(object)this;
        public T TryCast<T>() where T : class => this as T;
        /// <summary>No native object stands behind a managed stand-in.</summary>
        public IntPtr Pointer => IntPtr.Zero;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] _a;
        protected Il2CppArrayBase(T[] a) { _a = a ?? new T[0]; }
        public int Length => _a.Length;
        public int Count => _a.Length;
        public T this[int i] { get => _a[i]; set => _a[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_a).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _a.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?._a;
        public static implicit operator Il2CppArrayBase<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(long n) : base(new T[n]) { }
        public Il2CppStructArray(T[] a) : base(a) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
        public static implicit operator T[](Il2CppStructArray<T> a) => a?._a;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long n) : base(new T[n]) { }
        public Il2CppReferenceArray(T[] a) : base(a) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
        public static implicit operator T[](Il2CppReferenceArray<T> a) => a?._a;
    }
}

namespace Il2CppSystem
{
    /// <summary>The engine-side type handle; here it carries the managed type.</summary>
    public class Type
    {
        public readonly System.Type Managed;
        public Type(System.Type t) { Managed = t; }
        public string Name => Managed.Name;
        public static implicit operator System.Type(Type t) => t?.Managed;
    }
}
