namespace Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities
{
    using Opsive.Shared.Events;
    using Opsive.Shared.Utility;
    using Opsive.UltimateCharacterController.Character;
    using Opsive.UltimateCharacterController.Character.Abilities;
    using Opsive.UltimateCharacterController.AddOns.VR.Input;
    using UnityEngine;
    using UnityEngine.XR;

    /// <summary>
    /// Simulates movement in VR by tracking the bobbing motion. The character must bob their head/hands up and down to
    /// cause the character to move.
    /// </summary>
    [DefaultUseRootMotionPosition(AbilityBoolOverride.False)]
    [Group("VR")]
    public class MoveInPlace : Ability
    {
        public enum HandMovementOptions { LeftHand, RightHand, BothHands, None }
        [Tooltip("Should the character move with the player's head bob?")]
        [SerializeField] protected bool m_MoveWithHead = true;
        [Tooltip("Specifies which of the player's hands should move the character.")]
        [SerializeField] protected HandMovementOptions m_HandMovementOptions = HandMovementOptions.None;
        [Tooltip("A multiplier to apply to the vertical node movement value.")]
        [SerializeField] protected float m_SpeedMultiplier = 250;
        [Tooltip("The maximum value that can be set to the input vector.")]
        [SerializeField] protected float m_MaxInputValue = 2;

        /// <summary>Gets or sets whether the character should move with the head.</summary>
        public bool MoveWithHead { get { return m_MoveWithHead; } set { m_MoveWithHead = value; } }
        /// <summary>Gets or sets which hand movement options should be tracked.</summary>
        public HandMovementOptions HandMovement { get { return m_HandMovementOptions; } set { m_HandMovementOptions = value; } }
        /// <summary>Gets or sets the speed multiplier.</summary>
        public float SpeedMultiplier { get { return m_SpeedMultiplier; } set { m_SpeedMultiplier = value; } }
        /// <summary>Gets or sets the maximum value that can be set to the input vector.</summary>
        public float MaxInputValue { get { return m_MaxInputValue; } set { m_MaxInputValue = value; } }

        /// <summary>
        /// Can the ability be started while other abilities are active?
        /// </summary>
        public override bool IsConcurrent {  get { return true; } }

        private XRNode[] m_TrackedNodes;
        private float[] m_PrevLocalHeight;

        /// <summary>
        /// The ability has been started.
        /// </summary>
        protected override void AbilityStarted()
        {
            base.AbilityStarted();

            // There needs to be at least one node to follow.
            var trackedNodes = m_MoveWithHead ? 1 : 0;
            // Both hands add two nodes and a single hand adds one, so the total ranges from 0 to
            // 3.
            if (m_HandMovementOptions == HandMovementOptions.BothHands) {
                trackedNodes += 2;
            } else if (m_HandMovementOptions != HandMovementOptions.None) {
                trackedNodes++;
            }
            // With no node, GetMoveDistance would divide by zero. The ability stops before any
            // array is built.
            if (trackedNodes == 0) {
                Debug.LogError("Error: At least one node must be tracked in order to move in place.");
                StopAbility();
                return;
            }

            // Arrays are reallocated only when the node count changes, so repeated starts with the
            // same settings reuse them.
            if (m_TrackedNodes == null) {
                m_TrackedNodes = new XRNode[trackedNodes];
                m_PrevLocalHeight = new float[trackedNodes];
            } else if (m_TrackedNodes.Length != trackedNodes) {
                // Every node slot is rewritten below. A height is rewritten only when its position
                // read succeeds.
                System.Array.Resize(ref m_TrackedNodes, trackedNodes);
                System.Array.Resize(ref m_PrevLocalHeight, trackedNodes);
            }

            // Slots are filled in a fixed order: head, then left hand, then right hand.
            // OnNodeStatusChange relies on this same layout to find a node's slot.
            var index = 0;
            var localPosition = Vector3.zero;
            if (m_MoveWithHead) {
                m_TrackedNodes[0] = XRNode.Head;
                // Seeding the baseline height makes the first Update measure only the motion since
                // the start.
                if (VRInputTracker.GetLocalPosition(XRNode.Head, ref localPosition)) {
                    m_PrevLocalHeight[0] = localPosition.y;
                }
                ++index;
            }
            if (m_HandMovementOptions == HandMovementOptions.LeftHand || m_HandMovementOptions == HandMovementOptions.BothHands) {
                m_TrackedNodes[index] = XRNode.LeftHand;
                if (VRInputTracker.GetLocalPosition(XRNode.LeftHand, ref localPosition)) {
                    m_PrevLocalHeight[index] = localPosition.y;
                }
                ++index;
            }
            if (m_HandMovementOptions == HandMovementOptions.RightHand || m_HandMovementOptions == HandMovementOptions.BothHands) {
                m_TrackedNodes[index] = XRNode.RightHand;
                if (VRInputTracker.GetLocalPosition(XRNode.RightHand, ref localPosition)) {
                    m_PrevLocalHeight[index] = localPosition.y;
                }
                ++index;
            }

            if (m_CharacterLocomotion.UseRootMotionPosition) {
                // This is only a warning; the ability keeps running.
                Debug.LogWarning("Warning: Root Motion is enabled on the Ultimate Character Locomotion. This will prevent the ability from moving the character.");
            }

            // Registered without a target object, so it must be paired with the unregistration in
            // AbilityStopped.
            EventHandler.RegisterEvent<XRNode, int, bool>("OnTrackedNodeStatusChange", OnNodeStatusChange);
        }

        /// <summary>
        /// Update is called every frame.
        /// </summary>
        public override void Update()
        {
            // Determine the change in height for the tracked nodes.
            var inputVector = m_CharacterLocomotion.InputVector;
            // Input is forward only. For example, an average change of 0.003 times 250 gives 0.75,
            // while 0.01 gives 2.5, which is clamped to 2.
            inputVector.y = Mathf.Clamp(GetMoveDistance() * m_SpeedMultiplier, 0, m_MaxInputValue);
            m_CharacterLocomotion.InputVector = inputVector;
        }

        /// <summary>
        /// Gets the relative amount of movement from the last update call.
        /// </summary>
        /// <returns>The amount of movement.</returns>
        private float GetMoveDistance()
        {
            var averageDistance = 0f;
            var localPosition = Vector3.zero;
            for (int i = 0; i < m_TrackedNodes.Length; ++i) {
                if (VRInputTracker.GetLocalPosition(m_TrackedNodes[i], ref localPosition)) {
                    // The absolute value means that upward and downward bobbing both count as
                    // movement.
                    averageDistance += Mathf.Abs(localPosition.y - m_PrevLocalHeight[i]);
                    m_PrevLocalHeight[i] = localPosition.y;
                }
            }
            // Nodes whose position could not be read still count in the divisor. With two nodes,
            // where one moved 0.004 and one was unreadable, the result is 0.002. Length is never
            // zero, because a start with no nodes stops the ability.
            return averageDistance / m_TrackedNodes.Length;
        }

        /// <summary>
        /// A node has been tracked or invalidated.
        /// </summary>
        /// <param name="node">The node that was changed.</param>
        /// <param name="index">The index of the tracked node.</param>
        /// <param name="tracked">Has the node been tracked?</param>
        private void OnNodeStatusChange(XRNode node, int index, bool tracked)
        {
            // Only a node that regains tracking needs a fresh baseline. A lost node simply adds
            // nothing in GetMoveDistance.
            if (!tracked) {
                return;
            }

            var localPosition = Vector3.zero;
            if (node == XRNode.Head && m_MoveWithHead) {
                if (VRInputTracker.GetLocalPosition(XRNode.Head, ref localPosition)) {
                    // Re-seeding keeps the jump between losing and regaining tracking from
                    // counting as a step.
                    m_PrevLocalHeight[0] = localPosition.y;
                }
            } else if (node == XRNode.LeftHand && (m_HandMovementOptions == HandMovementOptions.LeftHand || m_HandMovementOptions == HandMovementOptions.BothHands)) {
                if (VRInputTracker.GetLocalPosition(XRNode.LeftHand, ref localPosition)) {
                    // The left hand sits right after the head slot when the head is tracked.
                    m_PrevLocalHeight[m_MoveWithHead ? 1 : 0] = localPosition.y;
                }
            } else if (node == XRNode.RightHand && (m_HandMovementOptions == HandMovementOptions.RightHand || m_HandMovementOptions == HandMovementOptions.BothHands)) {
                if (VRInputTracker.GetLocalPosition(XRNode.RightHand, ref localPosition)) {
                    // The right hand comes after whichever of the head and left hand are present.
                    // Head plus both hands gives slot 2; right hand alone gives slot 0.
                    m_PrevLocalHeight[m_MoveWithHead ? ((m_HandMovementOptions == HandMovementOptions.BothHands) ? 2 : 1) : ((m_HandMovementOptions == HandMovementOptions.BothHands) ? 1 : 0)] = localPosition.y;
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

            // Matches the registration in AbilityStarted, so each start adds exactly one handler.
            EventHandler.UnregisterEvent<XRNode, int, bool>("OnTrackedNodeStatusChange", OnNodeStatusChange);
        }
    }
}
