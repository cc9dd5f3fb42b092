using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;
using Opsive.Shared.Events;

namespace Opsive.UltimateCharacterController.AddOns.VR.Input
{
    /// <summary>
    /// Updates the location of the VR hand.
    /// </summary>
    public class VRInputTracker : MonoBehaviour
    {
        /// <summary>
        /// Static and reused every call to avoid allocations. All instances share the same
        /// snapshot.
        /// </summary>
        private static List<XRNodeState> s_NodeStates = new List<XRNodeState>();
        private static List<InputDevice> s_InputDevices = new List<InputDevice>();
        private static List<XRInputSubsystem> s_XRSubsystems = new List<XRInputSubsystem>();
        private static bool[] s_TrackedNodes;

        /// <summary>
        /// Initialize the default values.
        /// </summary>
        private void Start()
        {
            // Taken in Start so the tracked-flag array matches the current node count.
            InputTracking.GetNodeStates(s_NodeStates);
            s_TrackedNodes = new bool[s_NodeStates.Count];

            // Runs once right away. Every node that is already tracked raises an event with
            // tracked = true, because the flags start out false.
            Update();

            // Listens for recenter requests. The handler recenters the XR subsystems and then
            // raises a separate completion event.
            EventHandler.RegisterEvent("OnTryRecenterTracking", TryRecenter);
        }

        /// <summary>
        /// Updates the state of the XRNodes
        /// </summary>
        private void Update()
        {
            // Snapshot used by all the static getters until the next Update.
            InputTracking.GetNodeStates(s_NodeStates);

            if (s_TrackedNodes.Length != s_NodeStates.Count) {
                // Resizing keeps existing flags; new entries start false.
                System.Array.Resize(ref s_TrackedNodes, s_NodeStates.Count);
            }
            for (int i = 0; i < s_NodeStates.Count; ++i) {
                // Flags are compared by position in the list, so an event fires whenever the node
                // at an index changes its tracked state.
                if (s_TrackedNodes[i] != s_NodeStates[i].tracked) {
                    EventHandler.ExecuteEvent("OnTrackedNodeStatusChange", s_NodeStates[i].nodeType, i, s_NodeStates[i].tracked);
                    s_TrackedNodes[i] = s_NodeStates[i].tracked;
                }
            }
        }

        /// <summary>
        /// Returns the VR device name.
        /// </summary>
        /// <returns>The VR device name.</returns>
        public static string GetDeviceName()
        {
            InputDevices.GetDevicesWithCharacteristics(InputDeviceCharacteristics.HeadMounted, s_InputDevices);
            if (s_InputDevices == null || s_InputDevices.Count == 0) {
                return string.Empty;
            }
            // Only the first head-mounted device is used, and its name is lower-cased.
            return s_InputDevices[0].name.ToLower();
        }

        /// <summary>
        /// Returns the index of the specified node within the node states.
        /// </summary>
        /// <param name="node">The node being queried.</param>
        /// <returns>The index of the node, or -1 if the node isn't in the node states.</returns>
        private static int GetNodeIndex(XRNode node)
        {
            // Linear search; the first entry with a matching node type wins.
            for (int i = 0; i < s_NodeStates.Count; ++i) {
                if (s_NodeStates[i].nodeType == node) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Is the specified node active?
        /// </summary>
        /// <param name="node">The node being queried.</param>
        /// <returns>True if the node is found.</returns>
        public static bool IsTracked(XRNode node)
        {
            var index = GetNodeIndex(node);
            if (index != -1) {
                return s_NodeStates[index].tracked;
            }
            return false;
        }

        /// <summary>
        /// Returns the local position of the specified node.
        /// </summary>
        /// <param name="node">The node to get the position of.</param>
        /// <param name="position">The node's local position.</param>
        /// <returns>True if the position was returned.</returns>
        public static bool GetLocalPosition(XRNode node, ref Vector3 position)
        {
            var index = GetNodeIndex(node);
            if (index != -1) {
                // Reads from the snapshot taken in the last Update, not live device data.
                if (s_NodeStates[index].TryGetPosition(out position)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the local rotation of the specified node.
        /// </summary>
        /// <param name="node">The node to get the rotation of.</param>
        /// <param name="rotation">The node's local rotation.</param>
        /// <returns>True if the rotation was returned.</returns>
        public static bool GetLocalRotation(XRNode node, ref Quaternion rotation)
        {
            var index = GetNodeIndex(node);
            if (index != -1) {
                if (s_NodeStates[index].TryGetRotation(out rotation)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the velocity of the specified node.
        /// </summary>
        /// <param name="node">The node to get the velocity of.</param>
        /// <param name="velocity">The node's velocity.</param>
        /// <returns>True if the velocity was returned.</returns>
        public static bool GetVelocity(XRNode node, ref Vector3 velocity)
        {
            var index = GetNodeIndex(node);
            if (index != -1) {
                if (s_NodeStates[index].TryGetVelocity(out velocity)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries to recenter the tracking.
        /// </summary>
        public static void TryRecenter()
        {
            // The XR node needs to be recentered.
            SubsystemManager.GetInstances(s_XRSubsystems);
            for (int i = 0; i < s_XRSubsystems.Count; ++i) {
                // Every XR input subsystem is asked to recenter. The per-subsystem result is not
                // checked.
                s_XRSubsystems[i].TryRecenter();
            }

            // Allow others to listen for the recenter.
            EventHandler.ExecuteEvent("OnRecenterTracking");
        }

        /// <summary>
        /// The component has been destroyed.
        /// </summary>
        private void OnDestroy()
        {
            EventHandler.UnregisterEvent("OnTryRecenterTracking", TryRecenter);
        }
    }
}
