/*
 * Rotates this GameObject locally to follow whichever VR controller rotated in the current frame,
 * with the right controller checked first. The controller rotation comes from VRInputTracker; the
 * offset is added to its Euler angles, and each axis is clamped to its pitch, yaw or roll limits.
 * A previous rotation is stored per hand and compared each frame, so only a changed pose is
 * applied. These stored rotations are seeded in Awake and refreshed when a hand regains tracking.
 */
using UnityEngine;
using UnityEngine.XR;
using Opsive.Shared.Events;
using Opsive.Shared.StateSystem;
using Opsive.UltimateCharacterController.Utility;
using Opsive.UltimateCharacterController.Character;

namespace Opsive.UltimateCharacterController.AddOns.VR.Input
{
    /// <summary>
    /// Handles the rotation of the VR hand.
    /// </summary>
    public class HandTracker : StateBehavior
    {
        /// <summary>
        /// Added to the controller's Euler angles before the per-axis clamp, not applied as a
        /// separate rotation.
        /// </summary>
        [Tooltip("The offset of the controller's rotation.")]
        [SerializeField] protected Vector3 m_RotationOffset;
        /// <summary>
        /// Pitch, yaw and roll limits bound the x, y and z Euler angles respectively in
        /// ApplyRotation.
        /// </summary>
        [Tooltip("The minimum pitch angle (in degrees).")]
        [SerializeField] protected float m_MinPitchLimit = -5;
        [Tooltip("The maximum pitch angle (in degrees).")]
        [SerializeField] protected float m_MaxPitchLimit = 15;
        [Tooltip("The minimum yaw angle (in degrees).")]
        [SerializeField] protected float m_MinYawLimit = -30;
        [Tooltip("The maximum yaw angle (in degrees).")]
        [SerializeField] protected float m_MaxYawLimit = 15;
        [Tooltip("The minimum roll angle (in degrees).")]
        [SerializeField] protected float m_MinRollLimit = -5;
        [Tooltip("The maximum roll angle (in degrees).")]
        [SerializeField] protected float m_MaxRollLimit = 5;

        public Vector3 RotationOffset { get { return m_RotationOffset; } set { m_RotationOffset = value; } } // Allow the RotationOffset too be set at runtime.
        public float MinPitchLimit { get => m_MinPitchLimit; set => m_MinPitchLimit = value; }
        public float MaxPitchLimit { get => m_MaxPitchLimit; set => m_MaxPitchLimit = value; }
        public float MinYawLimit { get => m_MinYawLimit; set => m_MinYawLimit = value; }
        public float MaxYawLimit { get => m_MaxYawLimit; set => m_MaxYawLimit = value; }
        public float MinRollLimit { get => m_MinRollLimit; set => m_MinRollLimit = value; }
        public float MaxRollLimit { get => m_MaxRollLimit; set => m_MaxRollLimit = value; }


        private Transform m_Transform;
        private UltimateCharacterLocomotion m_CharacterLocomotion;
        /// <summary>
        /// Last rotation seen per hand; a hand's rotation is only applied when it differs from this
        /// value.
        /// </summary>
        private Quaternion m_PrevRightHandRotation;
        private Quaternion m_PrevLeftHandRotation;

        /// <summary>
        /// Initialize the default values.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            m_Transform = transform;
            m_CharacterLocomotion = GetComponentInParent<UltimateCharacterLocomotion>();
            var rotation = Quaternion.identity;
            // Seeds the previous rotations so an unchanged pose is not applied on the first frame;
            // a hand with no rotation available keeps its default value.
            if (VRInputTracker.GetLocalRotation(XRNode.RightHand, ref rotation)) {
                m_PrevRightHandRotation = rotation;
            }
            if (VRInputTracker.GetLocalRotation(XRNode.LeftHand, ref rotation)) {
                m_PrevLeftHandRotation = rotation;
            }

            // Global event, not tied to this GameObject, raised by VRInputTracker.Update whenever
            // a node's tracked flag flips.
            EventHandler.RegisterEvent<XRNode, int, bool>("OnTrackedNodeStatusChange", OnNodeStatusChange);
        }

        /// <summary>
        /// Update the controller rotation.
        /// </summary>
        private void LateUpdate()
        {
            var rotation = Quaternion.identity;
            // The right hand is checked first; the left hand drives the rotation only in frames
            // where the right one is unreported or unchanged, so a moving right controller
            // overrides the left.
            if (VRInputTracker.GetLocalRotation(XRNode.RightHand, ref rotation) && Quaternion.Angle(rotation, m_PrevRightHandRotation) > 0) {
                ApplyRotation(rotation);
                m_PrevRightHandRotation = rotation;
            } else if (VRInputTracker.GetLocalRotation(XRNode.LeftHand, ref rotation) && Quaternion.Angle(rotation, m_PrevLeftHandRotation) > 0) {
                ApplyRotation(rotation);
                m_PrevLeftHandRotation = rotation;
            }
        }

        /// <summary>
        /// Applies the rotation to the GameObject.
        /// </summary>
        /// <param name="rotation">The rotation to apply.</param>
        private void ApplyRotation(Quaternion rotation)
        {
            // The offset is added in Euler space, and each axis is clamped separately before being
            // rebuilt into a quaternion and set as the local rotation.
            var eulerAngles = rotation.eulerAngles + m_RotationOffset;
            eulerAngles.x = MathUtility.ClampAngle(eulerAngles.x, m_MinPitchLimit, m_MaxPitchLimit);
            eulerAngles.y = MathUtility.ClampAngle(eulerAngles.y, m_MinYawLimit, m_MaxYawLimit);
            eulerAngles.z = MathUtility.ClampAngle(eulerAngles.z, m_MinRollLimit, m_MaxRollLimit);
            m_Transform.localRotation = Quaternion.Euler(eulerAngles);
        }

        /// <summary>
        /// The XRNode status has changed.
        /// </summary>
        /// <param name="node">The node that has changed state.</param>
        /// <param name="index">The index of the node.</param>
        /// <param name="tracked">Is the node tracked?</param>
        private void OnNodeStatusChange(XRNode node, int index, bool tracked)
        {
            // Losing tracking needs no action here; only regaining it resets the stored rotation.
            if (!tracked) {
                return;
            }

            // Storing the current pose as the previous one means the reacquired hand drives the
            // rotation only after it actually moves.
            var rotation = Quaternion.identity;
            if (node == XRNode.RightHand && VRInputTracker.GetLocalRotation(XRNode.RightHand, ref rotation)) {
                m_PrevRightHandRotation = rotation;
            } else if (node == XRNode.LeftHand && VRInputTracker.GetLocalRotation(XRNode.LeftHand, ref rotation)) {
                m_PrevLeftHandRotation = rotation;
            }
        }

        /// <summary>
        /// The component has been destroyed.
        /// </summary>
        private void OnDestroy()
        {
            // Unregisters the global handler so the event no longer calls into a destroyed
            // component.
            EventHandler.UnregisterEvent<XRNode, int, bool>("OnTrackedNodeStatusChange", OnNodeStatusChange);
        }
    }
}
