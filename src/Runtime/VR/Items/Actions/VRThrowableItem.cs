/*
 * Records the tracked velocity of the hand holding this item once per frame and, on request,
 * averages that history into a throw velocity. Awake picks the right-hand XR node if the item sits
 * in the HandHandler's right-hand slot and the left-hand node otherwise, and it sizes a ring
 * buffer. Equip enables the component and empties the buffer, Update adds samples while enabled,
 * GetVelocity reads them, and Unequip stops sampling.
 */
using Opsive.Shared.StateSystem;
using Opsive.Shared.Game;
using Opsive.UltimateCharacterController.AddOns.VR.Character;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Items;
using Opsive.UltimateCharacterController.VR;
using UnityEngine;
using UnityEngine.XR;
using Opsive.UltimateCharacterController.AddOns.VR.Input;

namespace Opsive.UltimateCharacterController.AddOns.VR.Items.Actions
{
    /// <summary>
    /// Tracks the hand velocity to determine the velocity of the thrown object.
    /// </summary>
    public class VRThrowableItem : StateBehavior, IVRThrowableItem
    {
        [Tooltip("The number of frames that should be kept in determining the velocity of the throwable item.")]
        [SerializeField] protected int m_MaxVelocityHistoryFrameCount = 50;
        [Tooltip("The threshold at which the velocity is considered to be forward.")]
        [SerializeField] [Range(0, 1)] protected float m_ForwardVelocityThreshold = 0.9f;
        [Tooltip("The multiplier to apply to the velocity instance when the velocity is forward.")]
        [SerializeField] protected float m_ForwardVelocityMultiplier = 15;
        [Tooltip("The multiplier to apply to the thrown object.")]
        [SerializeField] protected float m_VelocityMultiplier = 3;

        private CharacterItem m_CharacterItem;
        private UltimateCharacterLocomotion m_CharacterLocomotion;
        private Transform m_CharacterTransform;
        private XRNode m_XRNode;
        private Vector3[] m_Velocities;
        private int m_VelocityCount;
        private int m_VelocityIndex;

        public float VelocityMultiplier { get => m_VelocityMultiplier; set => m_VelocityMultiplier = value; }
        public float ForwardVelocityThreshold { get => m_ForwardVelocityThreshold; set => m_ForwardVelocityThreshold = value; }
        public float ForwardVelocityMultiplier { get => m_ForwardVelocityMultiplier; set => m_ForwardVelocityMultiplier = value; }

        /// <summary>
        /// Initialize the item default values.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            m_CharacterItem = gameObject.GetCachedComponent<CharacterItem>();
            m_CharacterLocomotion = gameObject.GetCachedParentComponent<UltimateCharacterLocomotion>();
            m_CharacterTransform = m_CharacterLocomotion.transform;
            var handHandler = m_CharacterLocomotion.GetComponent<HandHandler>();
            if (m_CharacterItem.SlotID == handHandler.RightHandSlot) {
                m_XRNode = XRNode.RightHand;
            } else {
                m_XRNode = XRNode.LeftHand;
            }

            // The buffer size is fixed here, so later changes to m_MaxVelocityHistoryFrameCount
            // have no effect. It must be at least one for Update to have a slot to write.
            m_Velocities = new Vector3[m_MaxVelocityHistoryFrameCount];
        }

        /// <summary>
        /// The item has been equipped.
        /// </summary>
        public void Equip()
        {
            enabled = true;

            // Clearing both counters discards the previous equip's samples, so a new throw does
            // not average stale hand motion.
            m_VelocityCount = m_VelocityIndex = 0;
        }

        /// <summary>
        /// Store a new velocity value for each frame.
        /// </summary>
        public void Update()
        {
            var velocity = Vector3.zero;
            // A frame with no reported velocity adds no sample, so the average covers only tracked
            // frames.
            if (!VRInputTracker.GetVelocity(m_XRNode, ref velocity)) {
                return;
            }

            m_Velocities[m_VelocityIndex] = velocity;
            // The count grows until the buffer is full and then stays at its length, while the
            // oldest sample is overwritten. For example, with a length of 50, after 60 samples the
            // index is 10 and the count is 50.
            if (m_VelocityCount < m_VelocityIndex + 1) {
                m_VelocityCount = m_VelocityIndex + 1;
            }
            m_VelocityIndex = (m_VelocityIndex + 1) % m_Velocities.Length;
        }

        /// <summary>
        /// Returns the velocity average of the item.
        /// </summary>
        /// <returns>The velocity of the item.</returns>
        public Vector3 GetVelocity()
        {
            if (m_VelocityCount == 0) {
                return Vector3.zero;
            }
            var velocity = Vector3.zero;
            for (int i = 0; i < m_VelocityCount; ++i) {
                // The loop walks from the oldest sample to the newest. Adding the length keeps the
                // C# remainder non-negative. For example, with a length of 50, an index of 10 and
                // a count of 50, i=0 gives (10-50+0+50)%50=10.
                var deltaVelocity = m_Velocities[(m_VelocityIndex - m_VelocityCount + i + m_Velocities.Length) % m_Velocities.Length];
                // If the velocity is more forward then the threshold then add an additional multiplier.
                if (Mathf.Abs(Vector3.Dot(deltaVelocity, m_CharacterTransform.forward)) > m_ForwardVelocityThreshold) {
                    // The dot product uses the raw velocity, so speed is compared with the
                    // threshold as well as direction. A 2-unit sample straight ahead or straight
                    // back gives an absolute value of 2, which is above 0.9, so it is scaled by
                    // 15.
                    deltaVelocity *= m_ForwardVelocityMultiplier;
                }
                velocity += deltaVelocity;
            }
            // With samples of 1 and 2 and a multiplier of 3, the result is 1.5*3=4.5.
            return (velocity / m_VelocityCount) * m_VelocityMultiplier;
        }

        /// <summary>
        /// The item has been unequipped.
        /// </summary>
        public void Unequip()
        {
            // Samples stay in the buffer, so GetVelocity still returns the last average until the
            // next Equip clears it.
            enabled = false;
        }
    }
}
