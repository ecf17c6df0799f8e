/*
 * STAND-IN for Il2CppInterop (the interop runtime BepInEx ships) and the parts of Il2CppSystem the
 * plug-in calls. There is no native IL2CPP runtime here: every wrapped object is a managed object
 * registered under a made-up pointer. A wrapper built from a pointer of a live object shares that
 * object's state (Original and the slot store), as real interop wrappers share the native object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Live = new Dictionary<IntPtr, WeakReference<Il2CppObjectBase>>();

        /// <summary>Values stored by the stand-in members, one store per native object.</summary>
        private readonly Dictionary<string, object> _slots;

        /// <summary>The object first registered under this pointer; a wrapper reaches its state through it.</summary>
        protected readonly Il2CppObjectBase Original;

        public IntPtr Pointer { get; }
        public bool WasCollected => false;

        protected Il2CppObjectBase() : this(IntPtr.Zero) { }

        protected Il2CppObjectBase(IntPtr pointer)
        {
            var live = Resolve(pointer);
            if (live != null)
            {
                Pointer = pointer;
                Original = live;
                _slots = live._slots;
                return;
            }
            Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(System.Threading.Interlocked.Add(ref _nextPointer, 16));
            Original = this;
            _slots = new Dictionary<string, object>();
            lock (Live) Live[Pointer] = new WeakReference<Il2CppObjectBase>(this);
        }

        /// <summary>The live object registered under a pointer, or null.</summary>
        public static Il2CppObjectBase Resolve(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) return null;
            lock (Live) return Live.TryGetValue(pointer, out var w) && w.TryGetTarget(out var o) ? o : null;
        }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T ?? Original as T;

        protected T Get<T>([CallerMemberName] string name = null)
        {
            lock (_slots) return _slots.TryGetValue(name, out var v) && v is T t ? t : default;
        }

        protected void Set<T>(T value, [CallerMemberName] string name = null)
        {
            lock (_slots) _slots[name] = value;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>An interop array: real storage, shared with every wrapper of its pointer.</summary>
    internal interface IArrayStorage { Array Storage { get; } }

    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>, IArrayStorage
    {
        internal readonly T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items; }

        Array IArrayStorage.Storage => Items;
        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
        public static Il2CppSystem.Type From(System.Type type) =>
            new Il2CppSystem.Type(type ?? throw new ArgumentNullException(nameof(type)));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>Nothing to do: the stand-in runtime can create any managed type already.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace Il2CppSystem
{
    using Il2CppInterop.Runtime.InteropTypes;

    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public class Type : Object
    {
        internal readonly System.Type Managed;
        internal Type(System.Type managed) { Managed = managed; }
        public override string ToString() => Managed.FullName;
    }

    public sealed class String : Object
    {
        private readonly string _value;
        public String(string value) { _value = value; }
        public static implicit operator string(String s) => s?._value;
        public override string ToString() => _value;
    }

    /// <summary>An untyped view of a registered interop array.</summary>
    public class Array : Object
    {
        internal readonly System.Array Storage;

        public Array(IntPtr pointer) : base(pointer)
        {
            Storage = (Resolve(pointer) as Il2CppInterop.Runtime.InteropTypes.Arrays.IArrayStorage)?.Storage
                      ?? throw new ArgumentException("no interop array at that pointer");
        }

        public static void Copy(Array sourceArray, Array destinationArray, int length) =>
            System.Array.Copy(sourceArray.Storage, destinationArray.Storage, length);
    }
}
