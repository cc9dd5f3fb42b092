using UnityEngine;
using UnityEngine.XR;
using Opsive.Shared.Events;
using Opsive.Shared.StateSystem;
using Opsive.Shared.Utility;

namespace Opsive.UltimateCharacterController.AddOns.VR.Input
{
    /// <summary>
    /// Handles the rotation of the VR head.
    /// </summary>
    public class HeadTracker : StateBehavior
    {
        [Tooltip("The positional offset of the head.")]
        [SerializeField] protected Vector3 m_PositionOffset;

        /// <summary>
        /// Applied after recentering, so it offsets the head relative to the recentered origin.
        /// </summary>
        public Vector3 PositionOffset { get { return m_PositionOffset; } set { m_PositionOffset = value; } } // Allow the offset too be set at runtime.

        private bool m_Recenter;
        private Vector3 m_CenterOffset;
        private Transform m_Transform;

        /// <summary>
        /// Initialize the default values.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            m_Transform = transform;
            EventHandler.RegisterEvent("OnTryRecenterTracking", TryRecenter);
            // The first tracked position becomes the origin.
            m_Recenter = true;
        }

        /// <summary>
        /// Update the head rotation.
        /// </summary>
        private void LateUpdate()
        {
            var position = Vector3.zero;
            if (VRInputTracker.GetLocalPosition(XRNode.Head, ref position))
            {
                // The current head position becomes the new origin. Until recentered again,
                // movement is measured from here.
                if (m_Recenter) {
                    m_CenterOffset = position;
                    m_Recenter = false;
                }
                // Example: origin (0, 1.6, 0), position (0.1, 1.6, 0), zero offset gives a local
                // position of (0.1, 0, 0).
                m_Transform.localPosition = m_PositionOffset - m_CenterOffset + position;
            }
            var rotation = Quaternion.identity;
            if (VRInputTracker.GetLocalRotation(XRNode.Head, ref rotation))
            {
                // Rotation is applied unchanged; recentering only affects position.
                m_Transform.localRotation = rotation;
            }
        }

        /// <summary>
        /// Tries to recenter the position.
        /// </summary>
        private void TryRecenter()
        {
            // Deferred to the next LateUpdate with a tracked position, since one may not be
            // available now.
            m_Recenter = true;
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
