// Replacement of the character controller the add-on plugs into (its shared library): events, pools, input, states.
// The controller is its maker's own product and cannot be had here; this is written from the add-on's calls alone.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Opsive.Shared.Events
{
    /// <summary>
    /// A registry of named events, global or per object. Executing an event calls every handler registered under that
    /// object and name with the same argument types.
    /// </summary>
    public static class EventHandler
    {
        private static readonly object s_Global = new object();
        private static readonly Dictionary<object, Dictionary<string, List<Delegate>>> s_Handlers = new Dictionary<object, Dictionary<string, List<Delegate>>>();

        private static void Register(object obj, string eventName, Delegate handler)
        {
            if (!s_Handlers.TryGetValue(obj, out var events)) {
                s_Handlers[obj] = events = new Dictionary<string, List<Delegate>>();
            }
            if (!events.TryGetValue(eventName, out var handlers)) {
                events[eventName] = handlers = new List<Delegate>();
            }
            handlers.Add(handler);
        }

        private static void Unregister(object obj, string eventName, Delegate handler)
        {
            if (s_Handlers.TryGetValue(obj, out var events) && events.TryGetValue(eventName, out var handlers)) {
                handlers.Remove(handler);
            }
        }

        /// <summary>
        /// The handlers of the type registered under the object and name, copied so that they may unregister while called.
        /// </summary>
        private static List<T> Handlers<T>(object obj, string eventName) where T : Delegate
        {
            var found = new List<T>();
            if (s_Handlers.TryGetValue(obj, out var events) && events.TryGetValue(eventName, out var handlers)) {
                foreach (var handler in handlers) {
                    if (handler is T match) {
                        found.Add(match);
                    }
                }
            }
            return found;
        }

        public static void RegisterEvent(string eventName, Action handler) => Register(s_Global, eventName, handler);
        public static void RegisterEvent<T1, T2, T3>(string eventName, Action<T1, T2, T3> handler) => Register(s_Global, eventName, handler);
        public static void RegisterEvent(object obj, string eventName, Action handler) => Register(obj, eventName, handler);
        public static void RegisterEvent<T1>(object obj, string eventName, Action<T1> handler) => Register(obj, eventName, handler);
        public static void RegisterEvent<T1, T2>(object obj, string eventName, Action<T1, T2> handler) => Register(obj, eventName, handler);
        public static void RegisterEvent<T1, T2, T3>(object obj, string eventName, Action<T1, T2, T3> handler) => Register(obj, eventName, handler);

        public static void UnregisterEvent(string eventName, Action handler) => Unregister(s_Global, eventName, handler);
        public static void UnregisterEvent<T1, T2, T3>(string eventName, Action<T1, T2, T3> handler) => Unregister(s_Global, eventName, handler);
        public static void UnregisterEvent(object obj, string eventName, Action handler) => Unregister(obj, eventName, handler);
        public static void UnregisterEvent<T1>(object obj, string eventName, Action<T1> handler) => Unregister(obj, eventName, handler);
        public static void UnregisterEvent<T1, T2>(object obj, string eventName, Action<T1, T2> handler) => Unregister(obj, eventName, handler);
        public static void UnregisterEvent<T1, T2, T3>(object obj, string eventName, Action<T1, T2, T3> handler) => Unregister(obj, eventName, handler);

        public static void ExecuteEvent(string eventName) => ExecuteEvent(s_Global, eventName);
        public static void ExecuteEvent<T1, T2, T3>(string eventName, T1 arg1, T2 arg2, T3 arg3) => ExecuteEvent(s_Global, eventName, arg1, arg2, arg3);
        public static void ExecuteEvent(object obj, string eventName) => Handlers<Action>(obj, eventName).ForEach(handler => handler());
        public static void ExecuteEvent<T1>(object obj, string eventName, T1 arg1) => Handlers<Action<T1>>(obj, eventName).ForEach(handler => handler(arg1));
        public static void ExecuteEvent<T1, T2>(object obj, string eventName, T1 arg1, T2 arg2) => Handlers<Action<T1, T2>>(obj, eventName).ForEach(handler => handler(arg1, arg2));
        public static void ExecuteEvent<T1, T2, T3>(object obj, string eventName, T1 arg1, T2 arg2, T3 arg3) => Handlers<Action<T1, T2, T3>>(obj, eventName).ForEach(handler => handler(arg1, arg2, arg3));
    }
}

namespace Opsive.Shared.Game
{
    /// <summary>
    /// Component look-ups on a GameObject.
    /// </summary>
    public static class GameObjectExtensions
    {
        public static T GetCachedComponent<T>(this GameObject gameObject) => gameObject.GetComponent<T>();
        public static T GetCachedParentComponent<T>(this GameObject gameObject) => gameObject.transform.GetComponentInParent<T>();
    }

    /// <summary>
    /// Reuses objects that have been returned instead of creating new ones.
    /// </summary>
    public static class GenericObjectPool
    {
        private static readonly Dictionary<Type, Stack<object>> s_Pools = new Dictionary<Type, Stack<object>>();

        public static T Get<T>() where T : new()
        {
            if (s_Pools.TryGetValue(typeof(T), out var pool) && pool.Count > 0) {
                return (T)pool.Pop();
            }
            return new T();
        }

        /// <summary>
        /// Gives the object back for reuse. Null is ignored.
        /// </summary>
        public static void Return(object obj)
        {
            if (obj == null) {
                return;
            }
            if (!s_Pools.TryGetValue(obj.GetType(), out var pool)) {
                s_Pools[obj.GetType()] = pool = new Stack<object>();
            }
            pool.Push(obj);
        }
    }
}

namespace Opsive.Shared.Input
{
    using Opsive.Shared.Events;

    /// <summary>
    /// The player's buttons and axes.
    /// </summary>
    public interface IPlayerInput
    {
        bool IsControllerConnected();
        bool GetButton(string buttonName);
        float GetAxisRaw(string axisName);
    }

    /// <summary>
    /// The input of the simulated VR controllers: the example and the tests set its buttons, axes and connection.
    /// </summary>
    public class SimulatedPlayerInput : MonoBehaviour, IPlayerInput
    {
        private readonly Dictionary<string, bool> m_Buttons = new Dictionary<string, bool>();
        private readonly Dictionary<string, float> m_Axes = new Dictionary<string, float>();
        private bool m_Connected = true;

        /// <summary>
        /// Connects or disconnects the controllers, executing OnInputControllerConnected on the character when that changes.
        /// </summary>
        public bool ControllerConnected
        {
            set {
                if (m_Connected == value) {
                    return;
                }
                m_Connected = value;
                EventHandler.ExecuteEvent(gameObject, "OnInputControllerConnected", value);
            }
        }

        public void SetButton(string buttonName, bool pressed) => m_Buttons[buttonName] = pressed;
        public void SetAxis(string axisName, float value) => m_Axes[axisName] = value;

        public bool IsControllerConnected() => m_Connected;
        public bool GetButton(string buttonName) => m_Buttons.TryGetValue(buttonName, out var pressed) && pressed;
        public float GetAxisRaw(string axisName) => m_Axes.TryGetValue(axisName, out var value) ? value : 0;
    }

    /// <summary>
    /// An input that the locomotion handler turns into an event on the character.
    /// </summary>
    public class ActiveInputEvent
    {
        /// <summary>
        /// When the event is executed: Axis every frame with the value, Button while held, ButtonDown and ButtonUp on the change.
        /// </summary>
        public enum Type { Axis, Button, ButtonDown, ButtonUp }

        public Type InputType { get; private set; }
        public string InputName { get; private set; }
        public string EventName { get; private set; }

        public void Initialize(Type type, string inputName, string eventName)
        {
            InputType = type;
            InputName = inputName;
            EventName = eventName;
        }
    }
}

namespace Opsive.Shared.StateSystem
{
    /// <summary>
    /// A component whose values states may change.
    /// </summary>
    public class StateBehavior : MonoBehaviour
    {
        /// <summary>
        /// Initializes the component. The replacement has no state presets to load, so there is nothing to do here.
        /// </summary>
        protected virtual void Awake() { }
    }

    /// <summary>
    /// Records which named states are active on each GameObject.
    /// </summary>
    public static class StateManager
    {
        private static readonly Dictionary<GameObject, HashSet<string>> s_ActiveStates = new Dictionary<GameObject, HashSet<string>>();

        public static void SetState(GameObject gameObject, string stateName, bool active)
        {
            if (!s_ActiveStates.TryGetValue(gameObject, out var states)) {
                s_ActiveStates[gameObject] = states = new HashSet<string>();
            }
            if (active) {
                states.Add(stateName);
            } else {
                states.Remove(stateName);
            }
        }

        /// <summary>
        /// The states that are active on the GameObject.
        /// </summary>
        public static IReadOnlyCollection<string> GetActiveStates(GameObject gameObject)
        {
            return s_ActiveStates.TryGetValue(gameObject, out var states) ? states : new HashSet<string>();
        }
    }
}

namespace Opsive.Shared.Utility
{
    /// <summary>Groups a type in the editor's lists.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class GroupAttribute : Attribute
    {
        public GroupAttribute(string name) { }
    }

    /// <summary>Allows more than one object of the type to be added to the same list.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AllowDuplicateTypes : Attribute { }
}
