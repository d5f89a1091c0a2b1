// Stand-in for Unity's Object: identity, destroyed-equals-null, Destroy, Instantiate (a deep, remapping copy) and FindObjectsOfType.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";
        internal bool _destroyed;

        public HideFlags hideFlags { get; set; }
        public virtual string name { get => _name; set => _name = value ?? ""; }

        public int GetInstanceID() => _id;
        public bool WasCollected => _destroyed;

        private static bool Alive(Object o) => o is not null && !o._destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool lx = Alive(x), ly = Alive(y);
            return lx && ly ? ReferenceEquals(x, y) : lx == ly;
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => Alive(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj)
        {
            switch (obj)
            {
                case null: return;
                case GameObject go: go.DestroyNow(); break;
                case Transform: Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead."); break;
                // The component leaves its GameObject's component list at once in this stub,
                // unlike Unity, which delays actual destruction until after the current Update
                // loop, so GetComponent still finds it until then.
                case Component c: c.gameObject?._components.Remove(c); c.DestroyNow(); break;
                // Other objects are marked destroyed at once, so they compare equal to null
                // straight after the call; Unity delays actual destruction until after the current
                // Update loop.
                default: obj._destroyed = true; break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._scene = SceneManager.DontDestroyOnLoadScene;
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.Live.ToArray())
            {
                if (go._destroyed || !go.scene.isLoaded || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go._components)
                    if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, true, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Copy(original, null, true, (position, rotation));

        private static Object Copy(Object original, Transform parent, bool worldStays, (Vector3 Position, Quaternion Rotation)? pose)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                var asset = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = asset;
                Cloner.CopyFields(original, asset, map);
                asset.name = original.name + "(Clone)";
                asset.hideFlags = original.hideFlags;
                return asset;
            }

            var copy = Cloner.CopyHierarchy(sourceGo, map);
            copy.name = sourceGo.name + "(Clone)";
            var t = copy.transform;
            var from = sourceGo.transform;
            if (parent != null)
            {
                t._parent = parent;
                parent._children.Add(t);
            }
            else copy._scene = SceneManager.GetActiveScene();
            if (pose.HasValue)
            {
                t.position = pose.Value.Position;
                t.rotation = pose.Value.Rotation;
            }
            else if (worldStays)
            {
                t.position = from.position;
                t.rotation = from.rotation;
            }
            copy.AwakeTree();
            return original is GameObject ? copy : (Object)map[original];
        }
    }

    // The copy rule of Instantiate: objects inside the copied hierarchy are remapped to their copies, other
    // UnityEngine.Objects are kept, delegates are dropped (not serialized), everything else is deep-copied.
    internal static class Cloner
    {
        private static readonly HashSet<Type> Framework = new HashSet<Type>
            { typeof(Object), typeof(GameObject), typeof(Component), typeof(Transform) };
        private static readonly Dictionary<Type, bool> ShallowStructs = new Dictionary<Type, bool>();

        internal static GameObject CopyHierarchy(GameObject source, Dictionary<object, object> map)
        {
            var pairs = new List<(Component From, Component To)>();
            var root = Shell(source, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            return root;
        }

        private static GameObject Shell(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name, false) { _active = source._active, hideFlags = source.hideFlags };
            map[source] = go;
            foreach (var c in source._components)
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._gameObject = go;
                copy.hideFlags = c.hideFlags;
                go._components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
                if (c is Transform ct)
                {
                    var t = (Transform)copy;
                    t._localPosition = ct._localPosition;
                    t._localRotation = ct._localRotation;
                    t._localScale = ct._localScale;
                }
            }
            foreach (var child in source.transform._children)
            {
                var c = Shell(child.gameObject, map, pairs);
                c.transform._parent = go.transform;
                go.transform._children.Add(c.transform);
            }
            return go;
        }

        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (Framework.Contains(t)) continue;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Clone(f.GetValue(from), map));
            }
        }

        private static object Clone(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal || value is MemberInfo) return value;
            if (value is Object unity) return map.TryGetValue(unity, out var mapped) ? mapped : unity;
            if (value is Delegate || value is Il2CppSystem.Delegate) return null;
            if (type.IsValueType)
            {
                if (IsShallow(type)) return value;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(value, Clone(f.GetValue(value), map));
                return value;
            }
            if (map.TryGetValue(value, out var done)) return done;
            if (value is Array array)
            {
                var element = type.GetElementType();
                if (array.Rank != 1 || element.IsPrimitive || element.IsEnum)
                {
                    var flat = array.Clone();
                    map[value] = flat;
                    return flat;
                }
                var copy = Array.CreateInstance(element, array.Length);
                map[value] = copy;
                for (var i = 0; i < array.Length; i++) copy.SetValue(Clone(array.GetValue(i), map), i);
                return copy;
            }
            var obj = RuntimeHelpers.GetUninitializedObject(type);
            map[value] = obj;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(obj, Clone(f.GetValue(value), map));
            return obj;
        }

        private static bool IsShallow(Type type)
        {
            lock (ShallowStructs)
            {
                if (ShallowStructs.TryGetValue(type, out var known)) return known;
                var shallow = true;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var ft = f.FieldType;
                    if (!(ft.IsPrimitive || ft.IsEnum || (ft.IsValueType && ft != type && IsShallow(ft)))) { shallow = false; break; }
                }
                return ShallowStructs[type] = shallow;
            }
        }
    }
}
