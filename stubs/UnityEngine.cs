// Stand-in for the Unity engine's objects, components, hierarchy, time, input and frame loop,
// which can't be had here. Nothing is drawn; Engine.Frame is the stand-in's own call that plays
// the engine's frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";

        public virtual string name { get { return _name; } set { _name = value; } }

        /// A component leaves its GameObject and its OnDestroy runs; a GameObject goes with its
        /// components and children; anything else is just dropped.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Component c) c.gameObject?.Remove(c);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            _components.Add(transform);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => true;

        /// Creates T and calls its Awake at once, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb) Engine.Register(mb);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in _components) if (c is T t) return t;
            return null;
        }

        public T GetComponentInChildren<T>() where T : class
        {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(found);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found) where T : class
        {
            foreach (Component c in _components) if (c is T t) found.Add(t);
            foreach (Transform child in transform.Children) child.gameObject.Collect(found);
        }

        internal void Remove(Component c)
        {
            if (!_components.Remove(c)) return;
            if (c is MonoBehaviour mb) Engine.Unregister(mb);
        }

        internal void DestroyAll()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyAll();
            foreach (Component c in _components.ToArray()) if (c != transform) Remove(c);
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() where T : class { return gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    /// Awake, Update, LateUpdate and OnDestroy are found by name, private or not.
    public class MonoBehaviour : Behaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    /// A parent/child hierarchy of positions and rotations, without scale.
    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        private Quaternion _localRotation = Quaternion.identity;

        public Vector3 localPosition;

        /// Kept at unit length, as the engine keeps it.
        public Quaternion localRotation
        {
            get { return _localRotation; }
            set
            {
                float m = (float)Math.Sqrt(Quaternion.Dot(value, value));
                _localRotation = m > 1e-6f ? new Quaternion(value.x / m, value.y / m, value.z / m, value.w / m) : Quaternion.identity;
            }
        }

        public Transform parent => _parent;
        internal List<Transform> Children => _children;

        /// Moves the transform under another (or to the root with null), keeping its world pose.
        public void SetParent(Transform parent)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            _parent?._children.Add(this);
            position = pos;
            rotation = rot;
        }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * p; }
        public Vector3 InverseTransformPoint(Vector3 p) { return Quaternion.Inverse(rotation) * (p - position); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    /// Keys are pressed, held and released by the host through the stand-in's own calls.
    public static class Input
    {
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return _down.Contains(key); }
        public static bool GetKey(KeyCode key) { return _held.Contains(key) || _down.Contains(key); }

        /// A press: the key is down in the next frame and up after it.
        public static void Press(KeyCode key) { _down.Add(key); }

        /// The key goes down in the next frame and stays held until Release.
        public static void Hold(KeyCode key)
        {
            if (_held.Add(key)) _down.Add(key);
        }

        public static void Release(KeyCode key) { _held.Remove(key); }

        internal static void EndFrame() { _down.Clear(); }
    }

    /// The engine's frame loop, which the real engine runs by itself.
    public static class Engine
    {
        private static readonly List<MonoBehaviour> _live = new List<MonoBehaviour>();

        /// Advances Time by dt, runs Update on every live MonoBehaviour, then LateUpdate on every
        /// one, in the order of DefaultExecutionOrder, then forgets the keys pressed in this frame.
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            MonoBehaviour[] order = _live.OrderBy(Order).ToArray();
            foreach (MonoBehaviour mb in order) Send(mb, "Update");
            foreach (MonoBehaviour mb in order) Send(mb, "LateUpdate");
            Input.EndFrame();
        }

        internal static void Register(MonoBehaviour mb)
        {
            _live.Add(mb);
            Call(mb, "Awake");
        }

        internal static void Unregister(MonoBehaviour mb)
        {
            if (_live.Remove(mb)) Call(mb, "OnDestroy");
        }

        private static int Order(MonoBehaviour mb)
        {
            return mb.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
        }

        private static void Send(MonoBehaviour mb, string message)
        {
            if (_live.Contains(mb) && mb.enabled) Call(mb, message);
        }

        private static void Call(MonoBehaviour mb, string message)
        {
            for (Type t = mb.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(mb, null);
                return;
            }
        }
    }
}
