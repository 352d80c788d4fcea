// Stand-in for the Unity engine's object model and frame loop (UnityEngine): GameObjects, components,
// transforms, behaviours with their messages, coroutines and timed destruction. Engine.Frame runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name = string.Empty;

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// With t ≤ 0 the object is destroyed at once and tests false on the very next line, unlike
        /// Unity, which always defers destruction until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) => Engine.Destroy(obj, t);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public bool activeInHierarchy => this && _activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            // Only the flag changes and coroutines stop; no OnDisable or OnEnable is sent, unlike
            // Unity.
            _activeSelf = value;
            // Deactivating a GameObject stops the coroutines of the behaviours on it and under it.
            if (!value) Engine.coroutines.RemoveAll(c => c.owner && !c.owner.gameObject.activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            // Awake is sent but OnEnable is not, unlike Unity, which follows Awake with OnEnable
            // on an active, enabled behaviour.
            if (component is Behaviour behaviour && activeInHierarchy) Engine.Send(behaviour, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(components.Where(c => c).OfType<T>());
                foreach (Transform child in transform.children.ToArray())
                    if (child) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    /// <summary>Position, a rotation about z and a scale, each relative to the parent.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public float localAngle;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            // Only the world position is kept; the angle and scale stay local, so a reparented
            // object turns and scales with its new parent, where Unity keeps its world rotation
            // and scale as well.
            if (worldPositionStays) position = world;
        }

        public float angle => (parent ? parent.angle : 0f) + localAngle;
        public Vector3 lossyScale
        {
            get
            {
                Vector3 scale = parent ? parent.lossyScale : Vector3.one;
                return new Vector3(scale.x * localScale.x, scale.y * localScale.y, scale.z * localScale.z);
            }
        }
        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Vector3 up => Rotate(Vector3.up, angle);

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 scale = lossyScale;
            return position + Rotate(new Vector3(point.x * scale.x, point.y * scale.y, point.z * scale.z), angle);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 scale = lossyScale;
            Vector3 local = Rotate(point - position, -angle);
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }
        private static Vector3 Rotate(Vector3 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad, s = Mathf.Sin(r), c = Mathf.Cos(r);
            return new Vector3(v.x * c - v.y * s, v.x * s + v.y * c, v.z);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float waitUntil;
        internal Coroutine waitFor;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        /// <summary>Runs until the next yield that waits; a yielded IEnumerator runs to its end first.</summary>
        internal void Step()
        {
            if (!owner) { done = true; return; }
            if (Time.time < waitUntil || (waitFor != null && !waitFor.done)) return;
            waitFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds wait: waitUntil = Time.time + wait.seconds; return;
                    case Coroutine other: waitFor = other; if (!other.done) return; waitFor = null; continue;
                    default: return;
                }
            }
            done = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutine.Step();
            if (!coroutine.done) Engine.coroutines.Add(coroutine);
            return coroutine;
        }
        public void StopAllCoroutines() => Engine.coroutines.RemoveAll(c => c.owner == this);
    }

    /// <summary>
    /// The engine's frame loop: each frame moves time 0.02 s, then runs Start (once, before the first
    /// update), FixedUpdate, Update, the coroutines, the OnGUI passes and the timed destructions.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object Target, float At)> PendingDestroys = new List<(Object, float)>();
        private static readonly HashSet<Behaviour> Started = new HashSet<Behaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static int FrameCount { get; private set; }
        public static IEnumerable<GameObject> Objects => objects.Where(o => o);

        internal static void Send(Behaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException error) { Console.WriteLine("Exception in " + type.Name + "." + message + ": " + error.InnerException); }
        }

        private static List<Behaviour> LiveBehaviours() =>
            objects.Where(o => o && o.activeInHierarchy).SelectMany(o => o.components.OfType<Behaviour>()).ToList();

        private static void SendAll(string message)
        {
            foreach (Behaviour behaviour in LiveBehaviours())
            {
                if (!behaviour.isActiveAndEnabled) continue;
                if (Started.Add(behaviour)) Send(behaviour, "Start");
                if (behaviour.isActiveAndEnabled) Send(behaviour, message);
            }
        }

        public static void Frame()
        {
            FrameCount++;
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.deltaTime;
            // FixedUpdate runs exactly once per frame, before Update, while Unity runs it zero or
            // more times per frame as fixedDeltaTime steps build up.
            SendAll("FixedUpdate");
            SendAll("Update");
            foreach (Coroutine coroutine in coroutines.ToArray()) coroutine.Step();
            coroutines.RemoveAll(c => c.done);
            GUI.RunFrame(LiveBehaviours().Where(b => b.isActiveAndEnabled).ToList());
            foreach (var pending in PendingDestroys.Where(p => p.At <= Time.time).ToList())
            {
                PendingDestroys.Remove(pending);
                DestroyNow(pending.Target);
            }
        }

        /// <summary>Runs only the GUI passes, with the given input events between Layout and Repaint.</summary>
        public static void GuiEvents(params Event[] events) => GUI.RunFrame(LiveBehaviours().Where(b => b.isActiveAndEnabled).ToList(), events);

        internal static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            if (t > 0f) PendingDestroys.Add((obj, Time.time + t));
            else DestroyNow(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component part in gameObject.components.ToArray()) DestroyNow(part);
                gameObject.destroyed = true;
                objects.Remove(gameObject);
                gameObject.transform.SetParent(null, false);
                return;
            }
            if (obj is Behaviour behaviour) Send(behaviour, "OnDestroy");
            if (obj is MonoBehaviour owner) coroutines.RemoveAll(c => c.owner == owner);
            obj.destroyed = true;
            // A Transform destroyed directly is only marked destroyed and stays in the components
            // list, unlike Unity, which refuses to destroy a Transform and logs an error.
            if (obj is Component component && !(obj is Transform)) component.gameObject.components.Remove(component);
        }
    }
}
