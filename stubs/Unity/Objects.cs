// Stand-in for Unity (engine): objects, components, the transform hierarchy, the engine's messages and a frame loop.
// Unity itself cannot be had here; this lets the add-on's scripts run as Unity would run them, without rendering.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Describes a field in the inspector.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    /// <summary>Marks a private field as saved with the scene.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    /// <summary>Limits a number field in the inspector.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    /// <summary>
    /// The base of everything in a scene.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Destroys the object now: a component leaves its GameObject, a GameObject leaves the scene with its children.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj is GameObject gameObject) {
                gameObject.Destroy();
            } else if (obj is Component component) {
                component.gameObject.RemoveComponent(component);
            }
        }

        /// <summary>
        /// The first component of the type on an active GameObject of the scene.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Component
        {
            foreach (var gameObject in GameObject.s_GameObjects) {
                if (gameObject.activeInHierarchy && gameObject.GetComponent<T>() is T component) {
                    return component;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// An object of the scene: a transform, a layer, an active flag and components.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();

        private readonly List<Component> m_Components = new List<Component>();
        private bool m_ActiveSelf = true;

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            m_Components.Add(transform);
            s_GameObjects.Add(this);
        }

        /// <summary>
        /// Activates or deactivates the GameObject, waking its components the first time they become active.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) {
                return;
            }
            var wasActive = activeInHierarchy;
            m_ActiveSelf = value;
            if (wasActive != activeInHierarchy) {
                HierarchyActiveChanged(!wasActive);
            }
        }

        /// <summary>
        /// The GameObject and those of its children that are active themselves have been activated or deactivated.
        /// </summary>
        internal void HierarchyActiveChanged(bool active)
        {
            foreach (var component in m_Components.ToArray()) {
                (component as Behaviour)?.HierarchyActiveChanged(active);
            }
            foreach (var child in transform.Children) {
                if (child.gameObject.m_ActiveSelf) {
                    child.gameObject.HierarchyActiveChanged(active);
                }
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            m_Components.Add(component);
            if (component is Behaviour behaviour) {
                Behaviour.s_Behaviours.Add(behaviour);
                if (activeInHierarchy) {
                    behaviour.HierarchyActiveChanged(true);
                }
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in m_Components) {
                if (component is T found) {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();

        /// <summary>
        /// Calls the named method with the value on each MonoBehaviour of an active GameObject.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            if (!activeInHierarchy) {
                return;
            }
            foreach (var component in m_Components.ToArray()) {
                (component as MonoBehaviour)?.Send(methodName, value);
            }
        }

        internal IEnumerable<Component> Components => m_Components;

        internal void RemoveComponent(Component component)
        {
            (component as Behaviour)?.Destroy();
            m_Components.Remove(component);
        }

        internal void Destroy()
        {
            foreach (var child in transform.Children) {
                child.gameObject.Destroy();
            }
            foreach (var component in m_Components.ToArray()) {
                (component as Behaviour)?.Destroy();
            }
            transform.parent?.m_Children.Remove(transform);
            s_GameObjects.Remove(this);
        }
    }

    /// <summary>
    /// A part of a GameObject.
    /// </summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var current = transform; current != null; current = current.parent) {
                if (current.gameObject.GetComponent<T>() is T found) {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        /// <summary>
        /// The components of the type on the GameObject and below it, depth first. Children that are switched off are
        /// passed over with their own children unless asked for, so that a GameObject being built inactive can be searched.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectComponents(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectComponents<T>(Transform current, bool includeInactive, List<T> found)
        {
            foreach (var component in current.gameObject.Components) {
                if (component is T match) {
                    found.Add(match);
                }
            }
            foreach (var child in current.Children) {
                if (includeInactive || child.gameObject.activeSelf) {
                    CollectComponents(child, includeInactive, found);
                }
            }
        }
    }

    /// <summary>
    /// A component that can be enabled, and that receives the engine's messages.
    /// </summary>
    public class Behaviour : Component
    {
        internal static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        private bool m_Enabled = true;
        private bool m_Awoken;
        internal bool m_StartSent;

        public bool enabled
        {
            get { return m_Enabled; }
            set {
                if (m_Enabled == value) {
                    return;
                }
                m_Enabled = value;
                if (m_Awoken && gameObject.activeInHierarchy) {
                    Send(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_Awoken && gameObject.activeInHierarchy;

        internal void HierarchyActiveChanged(bool active)
        {
            if (active) {
                if (!m_Awoken) {
                    m_Awoken = true;
                    Send("Awake");
                }
                if (m_Enabled) {
                    Send("OnEnable");
                }
            } else if (m_Enabled && m_Awoken) {
                Send("OnDisable");
            }
        }

        internal void Destroy()
        {
            if (isActiveAndEnabled) {
                Send("OnDisable");
            }
            if (m_Awoken) {
                Send("OnDestroy");
            }
            s_Behaviours.Remove(this);
        }

        /// <summary>
        /// Calls the message method of that name, found as Unity finds it: by name, whatever its access, on the class or a base class.
        /// </summary>
        internal void Send(string message, object value = null)
        {
            var key = (GetType(), message);
            if (!s_Messages.TryGetValue(key, out var method)) {
                var parameterCount = value == null ? 0 : 1;
                for (var type = GetType(); method == null && type != typeof(Behaviour); type = type.BaseType) {
                    foreach (var candidate in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        if (candidate.Name == message && candidate.GetParameters().Length == parameterCount) {
                            method = candidate;
                            break;
                        }
                    }
                }
                s_Messages[key] = method;
            }
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, value == null ? null : new[] { value }, null);
        }
    }

    /// <summary>
    /// The base of the scripts.
    /// </summary>
    public class MonoBehaviour : Behaviour { }

    /// <summary>
    /// The position and rotation of a GameObject, local to its parent.
    /// </summary>
    public class Transform : Component
    {
        private Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent => m_Parent;
        internal Transform[] Children => m_Children.ToArray();

        public Vector3 position
        {
            get { return m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition); }
            set { localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_Parent == null ? localRotation : m_Parent.rotation * localRotation; }
            set { localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        /// <summary>
        /// Moves the transform under a new parent (null: the scene's root), keeping its world pose.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            var wasActive = gameObject.activeInHierarchy;
            var worldPosition = position;
            var worldRotation = rotation;
            m_Parent?.m_Children.Remove(this);
            m_Parent = newParent;
            m_Parent?.m_Children.Add(this);
            SetPositionAndRotation(worldPosition, worldRotation);
            if (wasActive != gameObject.activeInHierarchy) {
                gameObject.HierarchyActiveChanged(!wasActive);
            }
        }
    }

    /// <summary>
    /// The clock of the frame loop.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Writes each message as a line on the standard output.
    /// </summary>
    public static class Debug
    {
        public static void LogWarning(object message, Object context = null) => Console.WriteLine(message);
        public static void LogError(object message, Object context = null) => Console.WriteLine(message);
    }

    /// <summary>
    /// Stand-in for Unity's player loop: the example and the tests step frames with it. Each frame advances the clock,
    /// starts the behaviours that have not started, then sends FixedUpdate, Update and LateUpdate to every active and
    /// enabled behaviour in the order they were added.
    /// </summary>
    public static class FrameLoop
    {
        /// <summary>The length of a frame in seconds.</summary>
        public static float FrameDuration { get; } = 1 / 60f;

        /// <summary>
        /// Runs the given number of frames.
        /// </summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; ++i) {
                Time.frameCount++;
                Time.deltaTime = FrameDuration;
                Time.time += FrameDuration;
                foreach (var behaviour in Behaviour.s_Behaviours.ToArray()) {
                    if (!behaviour.m_StartSent && behaviour.isActiveAndEnabled) {
                        behaviour.m_StartSent = true;
                        behaviour.Send("Start");
                    }
                }
                Send("FixedUpdate");
                Send("Update");
                Send("LateUpdate");
            }
        }

        private static void Send(string message)
        {
            foreach (var behaviour in Behaviour.s_Behaviours.ToArray()) {
                if (behaviour.m_StartSent && behaviour.isActiveAndEnabled) {
                    behaviour.Send(message);
                }
            }
        }

        /// <summary>
        /// Destroys every GameObject of the scene and sets the clock back to zero, for a new scene.
        /// </summary>
        public static void Reset()
        {
            foreach (var gameObject in GameObject.s_GameObjects.ToArray()) {
                if (gameObject.transform.parent == null) {
                    gameObject.Destroy();
                }
            }
            Time.time = Time.deltaTime = 0;
            Time.frameCount = 0;
        }
    }
}
