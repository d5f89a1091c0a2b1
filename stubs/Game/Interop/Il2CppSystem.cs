// Stand-in for the IL2CPP corlib types the mod touches: Object, Type, Action<T>, List<T> (the real interop corlib can't be had here).
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Type GetIl2CppType() => Type.From(GetType());
    }

    public sealed class Type : Object
    {
        private readonly System.Type _type;

        private Type(System.Type type) { _type = type; }

        internal static Type From(System.Type type) => type == null ? null : new Type(type);

        public string Name => _type.Name;
        public Type BaseType => From(_type.BaseType);
    }

    public abstract class Delegate : Object
    {
    }

    public sealed class Action<T> : Delegate
    {
        private readonly System.Action<T> _invoke;

        public Action(System.Action<T> invoke) { _invoke = invoke; }

        public void Invoke(T arg) => _invoke?.Invoke(arg);

        public static implicit operator Action<T>(System.Action<T> invoke) => invoke == null ? null : new Action<T>(invoke);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public int Count => _items.Count;
        /// <summary>
        /// Get-only in this stub, whereas the IL2CPP List&lt;T&gt; indexer also sets items.
        /// </summary>
        public T this[int index] => _items[index];

        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        public Enumerator GetEnumerator() => new Enumerator(this);

        public sealed class Enumerator
        {
            private readonly List<T> _list;
            private int _index = -1;

            internal Enumerator(List<T> list) { _list = list; }

            public T Current => _list[_index];
            public bool MoveNext() => ++_index < _list.Count;
        }
    }
}
