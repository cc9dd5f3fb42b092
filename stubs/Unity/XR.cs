// Stand-in for Unity (headset and controllers): the XR node states, devices and input subsystem that the add-on reads,
// fed by a simulated headset whose poses, tracked flags and name the example and the tests set.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.XR;

namespace UnityEngine
{
    /// <summary>
    /// Hands out the running subsystems.
    /// </summary>
    public static class SubsystemManager
    {
        public static void GetInstances<T>(List<T> subsystems)
        {
            subsystems.Clear();
            if (SimulatedHeadset.Subsystem is T subsystem) {
                subsystems.Add(subsystem);
            }
        }
    }
}

namespace UnityEngine.XR
{
    /// <summary>The tracked parts of the player.</summary>
    public enum XRNode { Head, LeftHand, RightHand }

    /// <summary>The kinds of device.</summary>
    [System.Flags]
    public enum InputDeviceCharacteristics { None = 0, HeadMounted = 1 }

    /// <summary>
    /// What a node reports in one frame. Nothing is reported for a node that is not tracked.
    /// </summary>
    public struct XRNodeState
    {
        public XRNode nodeType { get; internal set; }
        public bool tracked { get; internal set; }
        internal Vector3 m_Position;
        internal Quaternion m_Rotation;
        internal Vector3 m_Velocity;

        /// <summary>
        /// Gives true whenever the node is tracked, unlike Unity, where each of these getters
        /// reports whether that particular piece of data is available for the node.
        /// </summary>
        public bool TryGetPosition(out Vector3 position) { position = m_Position; return tracked; }
        public bool TryGetRotation(out Quaternion rotation) { rotation = m_Rotation; return tracked; }
        public bool TryGetVelocity(out Vector3 velocity) { velocity = m_Velocity; return tracked; }
    }

    /// <summary>
    /// Reads the node states.
    /// </summary>
    public static class InputTracking
    {
        /// <summary>
        /// Fills the list with one state for each node whose device is switched on, in XRNode order.
        /// </summary>
        public static void GetNodeStates(List<XRNodeState> nodeStates)
        {
            nodeStates.Clear();
            nodeStates.AddRange(SimulatedHeadset.GetStates());
        }
    }

    /// <summary>
    /// A connected device.
    /// </summary>
    public struct InputDevice
    {
        public string name { get; internal set; }
    }

    /// <summary>
    /// Lists the connected devices.
    /// </summary>
    public static class InputDevices
    {
        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics characteristics, List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
            if ((characteristics & InputDeviceCharacteristics.HeadMounted) != 0 && !string.IsNullOrEmpty(SimulatedHeadset.DeviceName)) {
                inputDevices.Add(new InputDevice { name = SimulatedHeadset.DeviceName });
            }
        }
    }

    /// <summary>
    /// The tracking space of the headset.
    /// </summary>
    public class XRInputSubsystem
    {
        /// <summary>
        /// Makes the head's current place on the floor the origin of the reported positions.
        /// </summary>
        public bool TryRecenter()
        {
            // Always succeeds here, while Unity's returns false when the subsystem cannot
            // recenter.
            SimulatedHeadset.Recenter();
            return true;
        }
    }

    /// <summary>
    /// The simulated headset and controllers: the example and the tests set what they report.
    /// </summary>
    public static class SimulatedHeadset
    {
        private static readonly XRNodeState[] s_States = NewStates();
        private static Vector3 s_Origin;
        private static readonly HashSet<XRNode> s_SwitchedOff = new HashSet<XRNode>();

        /// <summary>The headset's name, empty when no headset is connected.</summary>
        public static string DeviceName { get; set; } = "Simulated Headset";
        internal static XRInputSubsystem Subsystem { get; } = new XRInputSubsystem();

        /// <summary>
        /// The node is tracked with the pose, relative to the tracking origin.
        /// </summary>
        public static void SetPose(XRNode node, Vector3 position, Quaternion rotation)
        {
            s_States[(int)node].tracked = true;
            s_States[(int)node].m_Position = position;
            s_States[(int)node].m_Rotation = rotation;
        }

        public static void SetVelocity(XRNode node, Vector3 velocity) => s_States[(int)node].m_Velocity = velocity;
        public static void Untrack(XRNode node) => s_States[(int)node].tracked = false;

        /// <summary>
        /// The node's device is switched off: the node is left out of the node states.
        /// </summary>
        public static void SwitchOff(XRNode node) => s_SwitchedOff.Add(node);

        internal static IEnumerable<XRNodeState> GetStates()
        {
            var states = (XRNodeState[])s_States.Clone();
            for (int i = 0; i < states.Length; ++i) {
                states[i].m_Position -= s_Origin;
            }
            return states.Where(state => !s_SwitchedOff.Contains(state.nodeType));
        }

        internal static void Recenter()
        {
            var head = s_States[(int)XRNode.Head].m_Position;
            s_Origin = new Vector3(head.x, 0, head.z);
        }

        /// <summary>
        /// Nothing tracked, every device switched on, the origin and name back to their defaults.
        /// </summary>
        public static void Reset()
        {
            NewStates().CopyTo(s_States, 0);
            s_SwitchedOff.Clear();
            s_Origin = Vector3.zero;
            DeviceName = "Simulated Headset";
        }

        private static XRNodeState[] NewStates()
        {
            var states = new XRNodeState[3];
            for (int i = 0; i < states.Length; ++i) {
                states[i].nodeType = (XRNode)i;
                states[i].m_Rotation = Quaternion.identity;
            }
            return states;
        }
    }
}
