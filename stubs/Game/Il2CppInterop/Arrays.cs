// Stand-in for Il2CppInterop's array wrappers (the game's runtime is not here): plain managed arrays inside.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] items;

        public Il2CppArrayBase(T[] items) { this.items = items; }

        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items;
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        /// <summary>
        /// Converting from T[] wraps the same array rather than copying it, so writes through the
        /// wrapper change the caller's array; Il2CppInterop copies the values into a new IL2CPP
        /// array.
        /// </summary>
        public static implicit operator Il2CppStructArray<T>(T[] array) => array == null ? null : new Il2CppStructArray<T>(array);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] array) => array == null ? null : new Il2CppReferenceArray<T>(array);
    }
}
