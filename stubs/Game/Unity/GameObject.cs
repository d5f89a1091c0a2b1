// Stand-in for Unity's GameObject/Component model: hierarchy, activation, Awake/Update/OnDestroy (the real engine can't be had here).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal bool _active = true;
        internal Scene _scene;

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            _scene = SceneManager.GetActiveScene();
            Live.Add(this);
            if (withTransform) Attach(new Transform());
        }

        public Transform transform => (Transform)_components[0];
        public Scene scene => transform.root.gameObject._scene;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform._parent is null || transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _active = value;
            if (value) AwakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
                return type == typeof(RectTransform) ? EnsureRectTransform() : transform;
            if (typeof(IRectTransformUser).IsAssignableFrom(type)) EnsureRectTransform();
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.OnAttached();
            // Only Awake runs when a component is added to an active object; Unity also calls
            // OnEnable at once and Start before the first Update, neither of which this stub ever
            // calls.
            if (activeInHierarchy && scene.IsValid()) c.RunAwake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own is not null) return own;
            foreach (var child in transform._children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found is not null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        private void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in _components)
                if (c is T t) list.Add(t);
            foreach (var child in transform._children) child.gameObject.Collect(list, includeInactive);
        }

        private void Attach(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
        }

        private RectTransform EnsureRectTransform()
        {
            if (transform is RectTransform rect) return rect;
            var old = transform;
            rect = new RectTransform { _gameObject = this, _localPosition = old._localPosition, _localRotation = old._localRotation, _localScale = old._localScale };
            rect._parent = old._parent;
            if (old._parent is not null) old._parent._children[old._parent._children.IndexOf(old)] = rect;
            foreach (var child in old._children)
            {
                child._parent = rect;
                rect._children.Add(child);
            }
            _components[0] = rect;
            old._destroyed = true;
            return rect;
        }

        // Awake runs once per component, the first time its object is active in a loaded scene.
        internal void AwakeTree()
        {
            if (!activeInHierarchy || !scene.IsValid()) return;
            foreach (var c in _components.ToArray()) c.RunAwake();
            foreach (var child in transform._children.ToArray()) child.gameObject.AwakeTree();
        }

        internal void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var child in transform._children.ToArray()) child.gameObject.DestroyNow();
            var t = transform;
            if (t._parent is not null) t._parent._children.Remove(t);
            for (var i = _components.Count - 1; i >= 0; i--) _components[i].DestroyNow();
            Live.Remove(this);
            _destroyed = true;
        }
    }

    // Components that live on a RectTransform (UI); adding one turns the Transform into a RectTransform.
    internal interface IRectTransformUser
    {
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;

        public override string name
        {
            get => _gameObject?.name;
            set { if (_gameObject is not null) _gameObject.name = value; }
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        protected virtual void Awake() { }
        protected virtual void OnDestroy() { }
        internal virtual void OnAttached() { }

        internal void RunAwake()
        {
            if (_awoken || _destroyed) return;
            _awoken = true;
            if (this is MonoBehaviour mb && MonoBehaviour.HasUpdate(GetType())) MonoBehaviour.Updating.Add(mb);
            try { Awake(); }
            catch (Exception e) { Debug.LogError(e.ToString()); }
        }

        internal void DestroyNow()
        {
            if (_destroyed) return;
            if (_awoken)
            {
                try { OnDestroy(); }
                catch (Exception e) { Debug.LogError(e.ToString()); }
            }
            if (this is MonoBehaviour mb) MonoBehaviour.Updating.Remove(mb);
            _destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        /// <summary>
        /// Setting enabled here only stores the flag, which RunUpdates checks; Unity also calls
        /// OnEnable or OnDisable when the value changes on an active object.
        /// </summary>
        public bool enabled { get => _enabled; set => _enabled = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Updating = new List<MonoBehaviour>();
        private static readonly Dictionary<Type, bool> UpdateTypes = new Dictionary<Type, bool>();

        protected virtual void Update() { }

        internal static bool HasUpdate(Type type)
        {
            if (!UpdateTypes.TryGetValue(type, out var has))
                UpdateTypes[type] = has = type.GetMethod(nameof(Update), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null, Type.EmptyTypes, null)?.DeclaringType != typeof(MonoBehaviour);
            return has;
        }

        // One frame of the game's Update() on every awake, enabled, active behaviour.
        internal static void RunUpdates()
        {
            foreach (var mb in Updating.ToArray())
            {
                if (mb._destroyed || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                try { mb.Update(); }
                catch (Exception e) { Debug.LogError(e.ToString()); }
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub only constructs the object, while Unity's CreateInstance also calls the new
        /// object's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
