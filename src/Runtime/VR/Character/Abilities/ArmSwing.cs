/*
 * Turns hand-controller swinging into forward movement input. When the ability starts, it picks
 * which hands to track and records each hand's starting local position on the Y/Z plane. On each
 * Update, every tracked hand's new Y/Z position is compared with the stored one, the squared
 * displacements are averaged, scaled by the speed multiplier, clamped, and written to the vertical
 * component of the locomotion input vector. A tracking-status event handler, registered while the
 * ability runs, stores a fresh position when a hand regains tracking so the jump does not count as
 * a swing.
 */
using Opsive.Shared.Events;
using Opsive.UltimateCharacterController.AddOns.VR.Input;
using Opsive.UltimateCharacterController.Character.Abilities;
using Opsive.Shared.Utility;
using UnityEngine;
using UnityEngine.XR;

namespace Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities
{
    /// <summary>
    /// Allows the character to move in the direction based on the VR controller tracked position.
    /// </summary>
    [DefaultUseRootMotionPosition(AbilityBoolOverride.False)]
    [Group("VR")]
    public class ArmSwing : Ability
    {
        [Tooltip("Specifies if the left hand contributes to the arm swing.")]
        [SerializeField] protected bool m_LeftHandSwing = true;
        [Tooltip("Specifies if the right hand contributes to the arm swing.")]
        [SerializeField] protected bool m_RightHandSwing = true;
        /// <summary>
        /// The averaged squared displacement per frame is multiplied by this value, so it must be
        /// large to turn tiny per-frame distances into useful input.
        /// </summary>
        [Tooltip("A multiplier to apply to the node movement value.")]
        [SerializeField] protected float m_SpeedMultiplier = 450f;
        [Tooltip("The maximum value that can be set to the input vector.")]
        [SerializeField] protected float m_MaxInputValue = 2.0f;
        /// <summary>
        /// This is compared against the squared Y/Z displacement, not the distance itself, so 0.002
        /// corresponds to roughly 0.045 units of hand movement.
        /// </summary>
        [Tooltip("The distance that each node is required to move in order for the movement to be valid.")]
        [SerializeField] protected float m_RequiredMinDistance = 0.002f;

        public bool LeftHandSwing { get { return m_LeftHandSwing; } set { m_LeftHandSwing = value; } }
        public bool RightHandSwing { get { return m_RightHandSwing; } set { m_RightHandSwing = value; } }
        public float SpeedMultiplier { get { return m_SpeedMultiplier; } set { m_SpeedMultiplier = value; } }
        public float MaxInputValue { get { return m_MaxInputValue; } set { m_MaxInputValue = value; } }
        public float RequiredMinDistance { get { return m_RequiredMinDistance; } set { m_RequiredMinDistance = value; } }

        /// <summary>
        /// Index 0 holds the left hand when it is enabled; the right hand is at index 1 when both
        /// are enabled, otherwise at index 0. m_PrevLocalPosition uses the same indices.
        /// </summary>
        private XRNode[] m_TrackedNodes;
        private Vector2[] m_PrevLocalPosition;

        public override bool IsConcurrent { get { return true; } }

        /// <summary>
        /// The ability has started.
        /// </summary>
        protected override void AbilityStarted()
        {
            base.AbilityStarted();

            // The count is 2 only when both hands are enabled, otherwise 1.
            var trackedNodeCount = m_RightHandSwing && m_LeftHandSwing ? 2 : 1;
            if (m_TrackedNodes == null) {
                m_TrackedNodes = new XRNode[trackedNodeCount];
                m_PrevLocalPosition = new Vector2[trackedNodeCount];
            } else if (m_TrackedNodes.Length != trackedNodeCount) {
                // Resizing keeps both arrays the same length so the indices in GetMoveDistance and
                // OnNodeStatusChange stay valid after the hand settings change between runs.
                System.Array.Resize(ref m_TrackedNodes, trackedNodeCount);
                System.Array.Resize(ref m_PrevLocalPosition, trackedNodeCount);
            }

            if (m_LeftHandSwing) {
                m_TrackedNodes[0] = XRNode.LeftHand;
                var position = Vector3.zero;
                VRInputTracker.GetLocalPosition(XRNode.LeftHand, ref position);
                // Storing the current position stops the first Update from treating the distance
                // from the origin as a swing.
                m_PrevLocalPosition[0] = new Vector2(position.y, position.z);
            }
            if (m_RightHandSwing) {
                var index = m_LeftHandSwing ? 1 : 0;
                m_TrackedNodes[index] = XRNode.RightHand;
                var position = Vector3.zero;
                VRInputTracker.GetLocalPosition(XRNode.RightHand, ref position);
                m_PrevLocalPosition[index] = new Vector2(position.y, position.z);
            }

            EventHandler.RegisterEvent<XRNode, int, bool>("OnTrackedNodeStatusChange", OnNodeStatusChange);
        }
        
        /// <summary>
        /// Calculate the input value and use the distance to update.
        /// </summary>
        public override void Update()
        {
            var inputVector = m_CharacterLocomotion.InputVector;
            // Example: both hands move 0.004 and 0.006 squared units, average 0.005, times 450
            // gives 2.25, clamped to 2. The lower bound of 0 means swinging never produces
            // backward input.
            inputVector.y = Mathf.Clamp(GetMoveDistance() * m_SpeedMultiplier, 0, m_MaxInputValue);

            m_CharacterLocomotion.InputVector = inputVector;
        }

        /// <summary>
        /// Returns the distance that the controllers have moved.
        /// </summary>
        private float GetMoveDistance()
        {
            float movement = 0;
            for (int i = 0; i < m_TrackedNodes.Length; ++i) {
                var position = Vector3.zero;
                // If any tracked hand cannot report a position, the whole frame yields no
                // movement.
                if (!VRInputTracker.GetLocalPosition(m_TrackedNodes[i], ref position)) {
                    return 0;
                }
                var localPosition = new Vector2(position.y, position.z);
                // Every tracked hand must pass the threshold; one still hand zeroes the result.
                // Hands checked earlier in the loop have already had their stored positions
                // advanced by then.
                if (Mathf.Abs((localPosition - m_PrevLocalPosition[i]).sqrMagnitude) < m_RequiredMinDistance) {
                    return 0;
                }

                movement += Mathf.Abs((localPosition - m_PrevLocalPosition[i]).sqrMagnitude);
                m_PrevLocalPosition[i] = localPosition;
            }

            // Averaging by node count keeps one-hand and two-hand setups on the same scale.
            return movement / m_TrackedNodes.Length;
        }

        /// <summary>
        /// Cache the tracked position once the node is tracked.
        /// </summary>
        private void OnNodeStatusChange(XRNode node, int index, bool tracked)
        {
            if (!tracked) {
                return;
            }

            var position = Vector3.zero;
            if (node == XRNode.LeftHand && m_LeftHandSwing) {
                if (VRInputTracker.GetLocalPosition(XRNode.LeftHand, ref position)) {
                    m_PrevLocalPosition[0] = new Vector2(position.y, position.z);
                }
            } else if (node == XRNode.RightHand && m_RightHandSwing) {
                if (VRInputTracker.GetLocalPosition(XRNode.RightHand, ref position)) {
                    // The index follows the same layout that AbilityStarted uses for the right
                    // hand.
                    m_PrevLocalPosition[m_LeftHandSwing ? 1 : 0] = new Vector2(position.y, position.z);
                }
            }
        }

        /// <summary>
        /// The ability has stopped running.
        /// </summary>
        /// <param name="force">Was the ability force stopped?</param>
        protected override void AbilityStopped(bool force)
        {
            base.AbilityStopped(force);

            // The handler must be unregistered with the same event name and signature used in
            // AbilityStarted.
            EventHandler.UnregisterEvent<XRNode, int, bool>("OnTrackedNodeStatusChange", OnNodeStatusChange);
        }
    }
}
