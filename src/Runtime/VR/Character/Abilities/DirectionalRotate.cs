/*
 * Performs snap turns when the stick is pushed past a threshold. Axis input arrives through pooled
 * input events, which are registered with the locomotion handler when the ability starts. The
 * first input over the threshold latches m_Rotating, records its sign, and either asks the UI to
 * fade or marks the rotation for immediate application. When the rotation is applied,
 * UpdateRotation sets a fixed yaw or pitch delta, and LateUpdate clears the flag and announces an
 * immediate transform change. Without fading, the ability stops there; with fading, it stops on
 * OnFadeUIComplete. AbilityStopped resets state and releases all events.
 */
using Opsive.Shared.Events;
using Opsive.Shared.Game;
using Opsive.Shared.Input;
using Opsive.Shared.Utility;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Character.Abilities;
using UnityEngine;

namespace Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities
{
    /// <summary>
    /// Allows the character to rotate once the thumbstick is pressed in the up/down/left/right directions.
    /// </summary>
    [DefaultStartType(AbilityStartType.Axis)]
    [DefaultInputName("Right Horizontal Movement", 0)]
    [DefaultInputName("Right Vertical Movement", 1)]
    [Group("VR")]
    public class DirectionalRotate : Ability
    {
        /// <summary>
        /// Compared with the absolute axis value, so pushes in both the negative and positive
        /// direction can start a rotation.
        /// </summary>
        [Tooltip("The input magnitude must be greater than the specified value in order to start rotating.")]
        [SerializeField] protected float m_InputThreshold = 0.8f;
        [Tooltip("Should the ability wait for the UIFade component to fade?")]
        [SerializeField] protected bool m_WaitForFade = true;
        [Tooltip("The amount of time that it takes the UI to fade.")]        
        [SerializeField] protected float m_FadeDuration = 0.5f;
        /// <summary>
        /// Applied as one fixed step per trigger in either direction, for example +45 or -45
        /// degrees of yaw.
        /// </summary>
        [Tooltip("The number of degrees that the character should rotate.")]
        [SerializeField] protected float m_Degrees = 45;
        [Tooltip("Can the ability rotate the character along the pitch axis?")]
        [SerializeField] protected bool m_PitchRotation;

        /// <summary>
        /// Stays null when the character has no locomotion handler; the pooled input events are
        /// created and returned only when it is present.
        /// </summary>
        private UltimateCharacterLocomotionHandler m_Handler;
        private ActiveInputEvent m_HorizontalAxisInput;
        private ActiveInputEvent m_VerticalAxisInput;
        /// <summary>
        /// Stays true from the triggering input until AbilityStopped, so further stick movement is
        /// ignored during a rotation.
        /// </summary>
        private bool m_Rotating;
        /// <summary>
        /// Set either directly by input or by the fade event. It is consumed in LateUpdate, so each
        /// trigger applies the rotation once.
        /// </summary>
        private bool m_ApplyRotation;
        /// <summary>
        /// Only one component is nonzero during a rotation, because the first axis over the
        /// threshold latches m_Rotating and the other handler then returns early.
        /// </summary>
        private Vector2 m_InputValue;

        public float InputThreshold { get { return m_InputThreshold; } set { m_InputThreshold = value; } }
        public bool WaitForFade { get { return m_WaitForFade; } set { m_WaitForFade = value; } }
        public float FadeDuration { get { return m_FadeDuration; } set { m_FadeDuration = value; } }
        public float Degrees { get { return m_Degrees; } set { m_Degrees = value; } }
        public bool PitchRotation { get { return m_PitchRotation; } set { m_PitchRotation = value; } }

        /// <summary>
        /// Cache any component references that this ability requires.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            m_Handler = m_GameObject.GetCachedComponent<UltimateCharacterLocomotionHandler>();
        }

        /// <summary>
        /// The ability has started.
        /// </summary>
        protected override void AbilityStarted()
        {
            if (m_Handler != null) {
                m_HorizontalAxisInput = GenericObjectPool.Get<ActiveInputEvent>();
                m_VerticalAxisInput = GenericObjectPool.Get<ActiveInputEvent>();
                // These event names must match the names registered and unregistered on the game
                // object below, or the input never reaches the handlers.
                m_HorizontalAxisInput.Initialize(ActiveInputEvent.Type.Axis, m_InputNames[0], "OnRotateAbilityHorizontalAxisInput");
                m_VerticalAxisInput.Initialize(ActiveInputEvent.Type.Axis, m_InputNames[1], "OnRotateAbilityVerticalAxisInput");
                m_Handler.RegisterInputEvent(m_HorizontalAxisInput);
                m_Handler.RegisterInputEvent(m_VerticalAxisInput);
            }

            EventHandler.RegisterEvent<float>(m_GameObject, "OnRotateAbilityHorizontalAxisInput", OnHorizontalAxisInput);
            EventHandler.RegisterEvent<float>(m_GameObject, "OnRotateAbilityVerticalAxisInput", OnVerticalAxisInput);
            EventHandler.RegisterEvent(m_GameObject, "OnFadeUI", OnFade);
            EventHandler.RegisterEvent(m_GameObject, "OnFadeUIComplete", OnFadeComplete);

            base.AbilityStarted();
        }

        /// <summary>
        /// The character has moved along the horizontal axis.
        /// </summary>
        /// <param name="axisValue">The axis movement value.</param>
        protected virtual void OnHorizontalAxisInput(float axisValue)
        {
            if (m_Rotating) {
                return;
            }

            if (Mathf.Abs(axisValue) >= m_InputThreshold) {
                m_Rotating = true;
                m_InputValue.x = axisValue;
                if (m_WaitForFade) {
                    // With fading enabled, the rotation waits until the fade system raises
                    // OnFadeUI, and the ability ends on OnFadeUIComplete.
                    EventHandler.ExecuteEvent(m_GameObject, "OnStartUIFade", m_FadeDuration);
                } else {
                    m_ApplyRotation = true;
                }
            } else {
                // Input below the threshold clears the component, so stale values cannot decide
                // the direction in UpdateRotation.
                m_InputValue.x = 0;
            }
        }

        /// <summary>
        /// The character has moved along the vertical axis.
        /// </summary>
        /// <param name="axisValue">The axis movement value.</param>
        protected virtual void OnVerticalAxisInput(float axisValue)
        {
            if (m_Rotating) {
                return;
            }

            // Vertical input can start a rotation only when pitch rotation is enabled; otherwise y
            // stays 0 and only yaw is possible.
            if (m_PitchRotation && Mathf.Abs(axisValue) >= m_InputThreshold) {
                m_Rotating = true;
                m_InputValue.y = axisValue;
                if (m_WaitForFade) {
                    EventHandler.ExecuteEvent(m_GameObject, "OnStartUIFade", m_FadeDuration);
                } else {
                    m_ApplyRotation = true;
                }
            } else {
                m_InputValue.y = 0;
            }
        }

        /// <summary>
        /// The UI is about to fade out.
        /// </summary>
        private void OnFade()
        {
            m_ApplyRotation = true;
        }

        /// <summary>
        /// Rotate the character if needed.
        /// </summary>
        public override void UpdateRotation()
        {
            if (!m_ApplyRotation) {
                return;
            }

            // Yaw is chosen when horizontal input dominates, for example x = -0.9 and y = 0 gives
            // -45 degrees of yaw. Otherwise the y sign picks a positive or negative pitch about
            // the X axis.
            if (Mathf.Abs(m_InputValue.x) > Mathf.Abs(m_InputValue.y)) {
                m_CharacterLocomotion.DeltaRotation = new Vector3(0, (m_InputValue.x > 0 ? m_Degrees : -m_Degrees), 0);
            } else {
                m_CharacterLocomotion.DeltaRotation = new Vector3((m_InputValue.y > 0 ? m_Degrees : -m_Degrees), 0, 0);
            }
        }
        /// <summary>
        /// Updates the camera rotation.
        /// </summary>
        public override void LateUpdate()
        {
            if (!m_ApplyRotation) {
                return;
            }
            // Clearing the flag here limits the rotation to one frame. m_Rotating stays set, so no
            // new rotation can start before the ability stops.
            m_ApplyRotation = false;

            // The transform needs to be updated after the character's rotation has changed.
            EventHandler.ExecuteEvent(m_GameObject, "OnCharacterImmediateTransformChange", false);

            // With fading enabled, stopping is left to OnFadeComplete, so the ability stays active
            // until the fade finishes.
            if (!m_WaitForFade) {
                StopAbility();
            }
        }

        /// <summary>
        /// The UI has faded.
        /// </summary>
        private void OnFadeComplete()
        {
            // The rotation is complete once the UI has faded.
            StopAbility();
        }

        /// <summary>
        /// The ability has stopped running.
        /// </summary>
        /// <param name="force">Was the ability force stopped?</param>
        protected override void AbilityStopped(bool force)
        {
            base.AbilityStopped(force);

            // Resetting these lets the next start accept input from a clean state.
            m_Rotating = false;
            m_ApplyRotation = false;
            m_InputValue = Vector2.zero;

            // Uses the same null check as AbilityStarted, so pooled events are unregistered and
            // returned only if they were taken.
            if (m_Handler != null) {
                m_Handler.UnregisterInputEvent(m_HorizontalAxisInput);
                m_Handler.UnregisterInputEvent(m_VerticalAxisInput);
                GenericObjectPool.Return(m_HorizontalAxisInput);
                GenericObjectPool.Return(m_VerticalAxisInput);
            }

            // Unregistering with identical names and delegates is required; otherwise the handlers
            // stay attached after the ability stops and react to later input.
            EventHandler.UnregisterEvent<float>(m_GameObject, "OnRotateAbilityHorizontalAxisInput", OnHorizontalAxisInput);
            EventHandler.UnregisterEvent<float>(m_GameObject, "OnRotateAbilityVerticalAxisInput", OnVerticalAxisInput);
            EventHandler.UnregisterEvent(m_GameObject, "OnFadeUI", OnFade);
            EventHandler.UnregisterEvent(m_GameObject, "OnFadeUIComplete", OnFadeComplete);
        }
    }
}
