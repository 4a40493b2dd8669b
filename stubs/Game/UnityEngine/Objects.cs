// Stand-in for UnityEngine's object model (the game's engine is not here): Unity null semantics, delayed
// Destroy against Time.time, GameObject/Component/Transform hierarchy, Time and Input set by the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private static readonly List<KeyValuePair<Object, float>> PendingDestroys = new List<KeyValuePair<Object, float>>();

        private readonly int instanceId = --nextId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => instanceId;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            PendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj)) obj.DestroyNow();
        }

        // Called by the host at the end of each frame: destroys what is due.
        public static void RunDueDestroys()
        {
            List<KeyValuePair<Object, float>> due = PendingDestroys.Where(p => p.Value <= Time.time).ToList();
            PendingDestroys.RemoveAll(p => p.Value <= Time.time);
            foreach (KeyValuePair<Object, float> pair in due)
            {
                if (!IsNull(pair.Key)) pair.Key.DestroyNow();
            }
        }

        internal virtual void DestroyNow() { destroyed = true; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        // Every live GameObject without a parent: what the scene holds.
        private static readonly List<GameObject> Roots = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf_ = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.Attach(this);
            components.Add(t);
            transform = t;
            Roots.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { activeSelf_ = value; }

        public static List<GameObject> RootObjects => Roots.Where(g => g != null).ToList();

        internal static void SetRoot(GameObject go, bool isRoot)
        {
            Roots.Remove(go);
            if (isRoot) Roots.Add(go);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.Attach(this);
            components.Add(component);
            component.OnAdded();
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault(c => !(c is Object o) || o);
        /// <summary>
        /// Searches every GameObject up the parent chain whatever its active state, while Unity's
        /// GetComponentInParent by default skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return new Il2CppArrayBase<T>(found.ToArray());
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children.ToList())
                Collect(child.gameObject, includeInactive, found);
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToList())
                child.gameObject.DestroyNow();
            foreach (Component c in components) c.destroyed = true;
            if (transform.parent != null) transform.parent.children.Remove(transform);
            Roots.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        private GameObject owner;

        internal void Attach(GameObject go) { owner = go; }
        internal virtual void OnAdded() { }

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() where T : class => owner.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => owner.GetComponentInParent<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            owner.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            base.DestroyNow();
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parent_;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parent_ != null && parent_.gameObject != null ? parent_ : null;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            if (parent_ != null) parent_.children.Remove(this);
            parent_ = newParent;
            if (newParent != null) newParent.children.Add(this);
            GameObject.SetRoot(gameObject, newParent == null);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            Vector3 ps = newParent != null ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
        }

        private static float Div(float a, float b) => Math.Abs(b) < 1e-8f ? a : a / b;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
    }

    public static class Time
    {
        // Set by the host every frame.
        public static float time { get; set; }
        public static float deltaTime { get; set; }
    }

    public static class Input
    {
        // The keys the host presses this frame.
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public enum KeyCode
    {
        None = 0,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        Insert = 277, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }
}
