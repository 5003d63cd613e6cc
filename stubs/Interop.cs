// Stand-in for the interop layer between the game's IL2CPP runtime and managed mods (Il2CppInterop,
// Il2CppSystem) and for the network layer's flags (FishNet). Plain managed code: arrays, lists and
// delegates are the ordinary .NET ones underneath.
using System.Collections;

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Makes a delegate of the wanted type that calls the given one.</summary>
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>The base of every object that lives on the game's side.</summary>
    public abstract class Il2CppObjectBase { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) => Items = items;
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.Items;
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long length) : base(new T[length]) { }
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long length) : base(new T[length]) { }
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }
}

namespace Il2CppSystem
{
    /// <summary>The game's own Action: a managed one underneath, combined with += like any delegate.</summary>
    public sealed class Action
    {
        private readonly System.Action _call;
        private Action(System.Action call) => _call = call;
        public void Invoke() => _call?.Invoke();
        public static implicit operator Action(System.Action a) => a == null ? null : new Action(a);
        public static Action operator +(Action a, Action b) => new Action((System.Action)System.Delegate.Combine(a?._call, b?._call));
        public static Action operator -(Action a, Action b) => new Action((System.Action)System.Delegate.Remove(a?._call, b?._call));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> items) : base(items) { }
    }
}

namespace Il2CppFishNet
{
    /// <summary>The network layer's flags: both on for the machine that hosts, client only for a guest, both off offline.</summary>
    public static class InstanceFinder
    {
        public static bool IsServer { get; set; }
        public static bool IsClient { get; set; }
    }
}
