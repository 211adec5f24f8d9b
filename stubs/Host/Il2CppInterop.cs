// Stand-in for Il2CppInterop, the layer between the IL2CPP game and managed mods: type injection
// and the object base whose Pointer names the native object.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));

        internal static bool IsRegistered(Type type) => Registered.Contains(type);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer;

        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        /// <summary>The native object: one per object.</summary>
        public IntPtr Pointer { get; }

        /// <summary>A fresh native object for a new managed one.</summary>
        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Increment(ref _lastPointer);
    }
}
