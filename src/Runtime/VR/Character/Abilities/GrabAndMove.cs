namespace Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities
{
    using Opsive.Shared.Game;
    using Opsive.Shared.Utility;
    using Opsive.UltimateCharacterController.Character;
    using Opsive.UltimateCharacterController.Character.Abilities;
    using Opsive.UltimateCharacterController.Game;
    using Opsive.UltimateCharacterController.Utility;
    using UnityEngine;

    /// <summary>
    /// Allows the character to grab onto a collider and push / pull themselves to a new position.
    /// </summary>
    [DefaultStartType(AbilityStartType.ButtonDown)]
    [DefaultStopType(AbilityStopType.ButtonUp)]
    [DefaultInputName("Right Hand Trigger", 0)]
    [DefaultInputName("Left Hand Trigger", 1)]
    [DefaultUseGravity(AbilityBoolOverride.False)]
    [DefaultDetectHorizontalCollisions(AbilityBoolOverride.False)]
    [DefaultDetectVerticalCollisions(AbilityBoolOverride.False)]
    [Group("VR")]
    public class GrabAndMove : Ability
    {
        /// <summary>
        /// Every layer except the listed ones can be grabbed, so the character and sub-character
        /// layers never are.
        /// </summary>
        [Tooltip("The layers that the character can grab onto.")]
        [SerializeField] protected LayerMask m_GrabLayers = ~(1 << LayerManager.IgnoreRaycast | 1 << LayerManager.TransparentFX | 1 << LayerManager.UI | 1 << LayerManager.VisualEffect |
                                                             1 << LayerManager.Overlay | 1 << LayerManager.SubCharacter | 1 << LayerManager.Character );
        [Tooltip("The number of frames that should be kept in determining the velocity of the character.")]
        [SerializeField] protected int m_MaxVelocityHistoryFrameCount = 50;
        [Tooltip("The amount to multiply the force by.")]
        [SerializeField] protected float m_ForceMultiplier = 20;
        [Tooltip("The number of frames to distribute the force over.")]
        [SerializeField] protected int m_FrameCount = 10;

        /// <summary>Gets or sets the layers that the character can grab onto.</summary>
        public LayerMask GrabLayers { get { return m_GrabLayers; } set { m_GrabLayers = value; } }
        /// <summary>Gets or sets the multiplier to use when applying the force.</summary>
        public float ForceMultiplier { get { return m_ForceMultiplier; } set { m_ForceMultiplier = value; } }
        /// <summary>Gets or sets the number of frames to distribute the force.</summary>
        public int FrameCount { get { return m_FrameCount; } set { m_FrameCount = value; } }

        /// <summary>
        /// Can the ability be started while other abilities are active?
        /// </summary>
        public override bool IsConcurrent { get { return true; } }

        private HandHandler m_HandHandler;
        private GameObject m_RightHandGameObject;
        private GameObject m_LeftHandGameObject;
        private bool m_RightHand;
        private Vector3 m_PreviousPosition;

        /// <summary>
        /// Caches the component references.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            m_HandHandler = m_GameObject.GetCachedComponent<HandHandler>();
        }

        /// <summary>
        /// Can the ability be started?
        /// </summary>
        /// <returns>True if the ability can be started.</returns>
        public override bool CanStartAbility()
        {
            // Either hand touching a grabbable collider lets the ability start; the trigger
            // pressed then picks which hand drives the movement.
            if (!base.CanStartAbility()) {
                return false;
            }

            // The ability can start if the character is close to a collider with the proper layer.
            return m_RightHandGameObject != null || m_LeftHandGameObject != null;
        }

        /// <summary>
        /// The ability has started.
        /// </summary>
        protected override void AbilityStarted()
        {
            // InputIndex 0 is the Right Hand Trigger and 1 the Left, as set by the input name
            // attributes.
            m_RightHand = InputIndex == 0;

            base.AbilityStarted();

            m_CharacterLocomotion.ResetRotationPosition();
            m_PreviousPosition = GetHandPosition();
        }

        /// <summary>
        /// Updates the ability after the controller has been moved.
        /// </summary>
        public override void UpdatePosition()
        {
            // The character moves opposite to the hand's offset from where it was when the grab
            // started: pulling the hand 0.1 towards the body moves the character 0.1 the other
            // way.
            m_CharacterLocomotion.DesiredMovement = m_PreviousPosition - GetHandPosition();
        }

        /// <summary>
        /// Returns the position of the active hand.
        /// </summary>
        /// <returns>The position of the active hand.</returns>
        private Vector3 GetHandPosition()
        {
            if (!m_RightHand) {
                return m_HandHandler.LeftHand.position;
            }
            return m_HandHandler.RightHand.position;
        }

        /// <summary>
        /// The ability has stopped running.
        /// </summary>
        /// <param name="force">Should the ability be forced to stop?</param>
        protected override void AbilityStopped(bool force)
        {
            // Add the force the character should continue to move with.
            m_CharacterLocomotion.AddForce(m_HandHandler.GetVelocity(m_RightHand ? m_HandHandler.RightHandSlot : m_HandHandler.LeftHandSlot) * m_ForceMultiplier, m_FrameCount, false);

            // Runs after the release force is added: the hand's velocity times 20, spread over 10
            // frames by default, so the character keeps moving after letting go.
            base.AbilityStopped(force);
        }

        /// <summary>
        /// The hand collider has entered a trigger collider.
        /// </summary>
        /// <param name="rightHand">Was the right hand that triggered the event?</param>
        /// <param name="other">The collider that entered the trigger collider.</param>
        public void HandTriggerEnter(bool rightHand, Collider other)
        {
            // Trigger colliders and layers outside the mask are ignored, such as an item pickup's
            // trigger.
            if (other.isTrigger || !MathUtility.InLayerMask(other.gameObject.layer, m_GrabLayers)) {
                return;
            }

            if (rightHand) {
                // Only the most recent collider per hand is remembered.
                m_RightHandGameObject = other.gameObject;
            } else {
                m_LeftHandGameObject = other.gameObject;
            }
        }

        /// <summary>
        /// The hand collider has exited a trigger collider.
        /// </summary>
        /// <param name="rightHand">Was the right hand that triggered the event?</param>
        /// <param name="other">The collider that exited the trigger collider.</param>
        public void HandTriggerExit(bool rightHand, Collider other)
        {
            if (other.isTrigger || !MathUtility.InLayerMask(other.gameObject.layer, m_GrabLayers)) {
                return;
            }

            // Exit only clears a hand when it leaves the same object it last entered, so leaving
            // an older collider keeps the newer one.
            if (rightHand) {
                if (m_RightHandGameObject == other.gameObject) {
                    m_RightHandGameObject = null;
                }
            } else {
                if (m_LeftHandGameObject == other.gameObject) {
                    m_LeftHandGameObject = null;
                }
            }
        }
    }
}
