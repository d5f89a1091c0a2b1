// Stand-in for Il2CppInterop's object root, casts and arrays (the real IL2CPP interop layer can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> : IEnumerable<T> where T : class
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(T[] items) { _items = items ?? Array.Empty<T>(); }

        public int Length => _items.Length;
        /// <summary>
        /// Get-only in this stub, unlike Il2CppInterop's arrays, whose indexer also sets elements.
        /// </summary>
        public T this[int index] => _items[index];

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
