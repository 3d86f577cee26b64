// Stand-in for Unity's UnityEngine.Object/GameObject/Component/Behaviour/MonoBehaviour (no engine here).
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public class Object
    {
        static int _next;
        readonly int _id = --_next;
        internal bool _dead;
        string _name = "";
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        static bool Alive(Object? o) => o is not null && !o._dead;
        public static implicit operator bool(Object? o) => Alive(o);
        public static bool operator ==(Object? a, Object? b)
        {
            if (a is null && b is null) return true;
            if (b is null) return a!._dead;
            if (a is null) return b._dead;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? o) => o is Object x ? this == x : o is null && _dead;
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        // Unity destroys at the end of the current frame.
        public static void Destroy(Object? o) { if (Alive(o)) Engine.Doomed.Add(o!); }
        public static void DontDestroyOnLoad(Object o) { } // the stand-in has a single scene that is never unloaded
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
            => Engine.Objects.Where(g => !g._dead && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => g is T t ? new[] { t } : g._comps.OfType<T>()).Where(Alive).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _comps = new();
        bool _active = true;
        public Transform transform { get; private set; }
        /// <summary>
        /// Any int is accepted here, whereas Unity only allows layers 0 to 31 and reports an error
        /// for others.
        /// </summary>
        public int layer { get; set; }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.Objects.Add(this);
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !_dead && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == _active || _dead) return;
            bool was = activeInHierarchy;
            _active = value;
            Engine.Activation(transform, was);
        }
        void Attach(Component c) { c._go = this; _comps.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && transform is RectTransform) return transform;
            // uGUI components need a RectTransform, which Unity adds for them
            if ((typeof(EventSystems.UIBehaviour).IsAssignableFrom(type) || type == typeof(Canvas)) && transform is not RectTransform)
                AddComponent(typeof(RectTransform));
            var c = (Component)Activator.CreateInstance(type, true)!;
            if (c is Transform t)
            {   // a RectTransform replaces the plain Transform, keeping its place in the hierarchy
                var old = transform;
                t._go = this;
                t.CopyFrom(old);
                _comps[_comps.IndexOf(old)] = t;
                transform = t;
                return t;
            }
            Attach(c);
            if (c is Behaviour b && activeInHierarchy) Engine.Wake(b);
            if (c is Canvas) Engine.Resized(transform);
            return c;
        }
        public T GetComponent<T>() => _comps.OfType<T>().FirstOrDefault(c => c is Object o && !o._dead)!;
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) is not null;
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform? t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    if (t.gameObject.GetComponent<T>() is T found) return found;
            return default!;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default!;
            if (GetComponent<T>() is T found) return found;
            foreach (Transform c in transform._kids)
                if (c.gameObject.GetComponentInChildren<T>(includeInactive) is T f) return f;
            return default!;
        }
    }

    public class Component : Object
    {
        internal GameObject? _go;
        public GameObject gameObject => _go!;
        public Transform transform => _go!.transform;
        public override string name { get => _go!.name; set => _go!.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool _awake, _started;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                if (_awake && !_dead && gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && !_dead && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.Schedule(this, methodName, time, repeatRate);
        public void CancelInvoke() => Engine.Invokes.RemoveAll(i => i.Target == this);
    }
}
