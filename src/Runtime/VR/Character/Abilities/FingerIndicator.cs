using Opsive.Shared.Game;
using Opsive.Shared.Input;
using Opsive.Shared.Utility;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Character.Abilities;
using Opsive.UltimateCharacterController.AddOns.VR.Input;
using UnityEngine;
using Opsive.Shared.Events;

namespace Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities
{
    /// <summary>
    /// Sets the finger pose of the hand based on the controller input.
    /// </summary>
    [DefaultStartType(AbilityStartType.Automatic)]
    [DefaultStopType(AbilityStopType.Automatic)]
    [DefaultItemStateIndex(0)]
    [AllowDuplicateTypes]
    [Group("VR")]
    public class FingerIndicator : Ability
    {
        /// <summary>
        /// The order must match GetEventName and GetEventAction, and index 3 also feeds the grip
        /// strength axis, so at least four entries are needed.
        /// </summary>
        [Tooltip("Specifies the input mapping for all of the possible finger indicators.")]
        [SerializeField] protected string[] m_Inputs = new string[] { "Index Trigger", "Index Near Touch", "Thumb Near Touch", "Hand Trigger" };
        [Tooltip("The slot that should be used.")]
        [SerializeField] protected int m_SlotID;
        [Tooltip("The prefix of the event and input strings.")]
        [SerializeField] protected string m_Prefix;

        /// <summary>
        /// The values 0, 1 and 2 are the digits used by GetStateIndex, so reordering changes every
        /// pose ID.
        /// </summary>
        private enum FingerStates { Resting, Expansion, Contraction }
        /// <summary>
        /// The order sets each finger's digit place in GetStateIndex.
        /// </summary>
        private enum Fingers { Index, Thumb, Hand}

        public int SlotID { get { return m_SlotID; } set { m_SlotID = value; } }
        public string Prefix { get { return m_Prefix; } set { m_Prefix = value; } }

        private UltimateCharacterLocomotionHandler m_Handler;
        private ActiveInputEvent[] m_InputEvents;
        private FingerStates[] m_FingerStates;
        private ChildAnimatorMonitor m_HandAnimatorMonitor;
        private float m_GripStrength;

        public override bool IsConcurrent { get { return true; } }

        /// <summary>
        /// Initialize the default values.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            // Cache the finger states.
            var fingerNames = System.Enum.GetNames(typeof(Fingers));
            m_FingerStates = new FingerStates[fingerNames.Length];
            var handHandler = m_GameObject.GetCachedComponent<HandHandler>();
            if (handHandler != null) {
                // The animator monitor is only found when the character has a HandHandler.
                var hand = handHandler.GetHand(m_SlotID);
                m_HandAnimatorMonitor = hand.GetCachedComponent<ChildAnimatorMonitor>();
            }

            for (int i = 0; i < m_Inputs.Length; ++i) {
                var eventName = GetEventName(i);
                // These names must equal the ones the input events raise in Start: Prefix "Right"
                // and index 0 give "OnFingerIndicatorRightIndexTriggerDownInput".
                EventHandler.RegisterEvent(m_GameObject, string.Format("OnFingerIndicator{0}{1}DownInput", m_Prefix, eventName), GetEventAction(i, true));
                EventHandler.RegisterEvent(m_GameObject, string.Format("OnFingerIndicator{0}{1}UpInput", m_Prefix, eventName), GetEventAction(i, false));
            }
            EventHandler.RegisterEvent<float>(m_GameObject, string.Format("OnFingerIndicator{0}GripStrengthInput", m_Prefix), OnGripStrengthInput);
        }

        /// <summary>
        /// Returns the name of the event based on the index.
        /// </summary>
        private string GetEventName(int index)
        {
            switch (index)
            {
                case 0: return "IndexTrigger";
                case 1: return "IndexNearTouch";
                case 2: return "ThumbNearTouch";
                case 3: return "HandTrigger";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Returns the event action based on the index.
        /// </summary>
        private System.Action GetEventAction(int index, bool down)
        {
            switch (index)
            {
                case 0: return down ? OnIndexDown : OnIndexUp;
                case 1: return down ? OnIndexNearTouchDown : OnIndexNearTouchUp;
                case 2: return down ? OnThumbNearTouchDown : OnThumbNearTouchUp;
                case 3: return down ? OnHandDown : OnHandUp;
                default: return null;
            }
        }

        /// <summary>
        /// Cache the various component references.
        /// </summary>
        public override void Start()
        {
            // Cache the component references and register for any events.
            m_Handler = m_GameObject.GetCachedComponent<UltimateCharacterLocomotionHandler>();
            if (m_Handler != null) {

                // The hand should end up inheriting the controller's input events.
                var isViveController = VRInputTracker.GetDeviceName().Contains("vive");
                // Two events per input, down and up, plus one axis event for grip strength in the
                // last slot: four inputs give nine slots.
                m_InputEvents = new ActiveInputEvent[m_Inputs.Length * 2 + 1];
                // Otherwise the loop visits 0, 2, 4 and 6, one pair per input. On a Vive
                // controller it starts at Length - 3, so only the last input, the hand trigger, is
                // registered and the other slots stay null.
                for (int i = !isViveController ? 0 : m_InputEvents.Length - 3; i < m_InputEvents.Length - 1; i += 2) {
                    m_InputEvents[i] = GenericObjectPool.Get<ActiveInputEvent>();
                    m_InputEvents[i + 1] = GenericObjectPool.Get<ActiveInputEvent>();
                    var eventName = GetEventName(i / 2);
                    // The input name is the prefix and input joined by a space, such as "Right
                    // Index Trigger".
                    m_InputEvents[i].Initialize(ActiveInputEvent.Type.ButtonDown, string.Format("{0} {1}", m_Prefix, m_Inputs[i / 2]), string.Format("OnFingerIndicator{0}{1}DownInput", m_Prefix, eventName));
                    m_InputEvents[i + 1].Initialize(ActiveInputEvent.Type.ButtonUp, string.Format("{0} {1}", m_Prefix, m_Inputs[i / 2]), string.Format("OnFingerIndicator{0}{1}UpInput", m_Prefix, eventName));

                    m_Handler.RegisterInputEvent(m_InputEvents[i]);
                    m_Handler.RegisterInputEvent(m_InputEvents[i + 1]);
                }

                m_InputEvents[m_InputEvents.Length - 1] = GenericObjectPool.Get<ActiveInputEvent>();
                m_InputEvents[m_InputEvents.Length - 1].Initialize(ActiveInputEvent.Type.Axis, string.Format("{0} {1}", m_Prefix, m_Inputs[3]), string.Format("OnFingerIndicator{0}GripStrengthInput", m_Prefix));
                m_Handler.RegisterInputEvent(m_InputEvents[m_InputEvents.Length - 1]);

                // Based on the initial input values the finger pose may need to be determined immediately.
                var playerInput = m_Handler.gameObject.GetCachedComponent<IPlayerInput>();
                if (playerInput != null) {
                    if (!isViveController) {
                        // A pressed trigger contracts the index, an untouched one extends it, and
                        // touched but not pressed leaves it Resting. On a Vive controller these
                        // inputs are not read and the index and thumb stay Resting.
                        if (playerInput.GetButton(string.Format("{0} {1}", m_Prefix, m_Inputs[0]))) {
                            m_FingerStates[(int)Fingers.Index] = FingerStates.Contraction;
                        } else if (!playerInput.GetButton(string.Format("{0} {1}", m_Prefix, m_Inputs[1]))) {
                            m_FingerStates[(int)Fingers.Index] = FingerStates.Expansion;
                        }
                        if (!playerInput.GetButton(string.Format("{0} {1}", m_Prefix, m_Inputs[2]))) {
                            m_FingerStates[(int)Fingers.Thumb] = FingerStates.Expansion;
                        }
                    }
                    if (playerInput.GetButton(string.Format("{0} {1}", m_Prefix, m_Inputs[3]))) {
                        m_FingerStates[(int)Fingers.Hand] = FingerStates.Contraction;
                    }
                }
            }
        }

        /// <summary>
        /// Hands the finger pose and grip strength to the hand's animator.
        /// </summary>
        public override void Update()
        {
            m_HandAnimatorMonitor.SetFingerPose(GetStateIndex(), m_GripStrength);
        }

        /// <summary>
        /// Can the ability controller start the ability?
        /// </summary>
        /// <returns>True if the ability can be started.</returns>
        public override bool CanStartAbility()
        {
            // The matching item must be equipped.
            if (!m_HandAnimatorMonitor.isActiveAndEnabled) {
                return false;
            }

            return base.CanStartAbility();
        }

        /// <summary>
        /// Can the ability controller stop the ability?
        /// </summary>
        /// <param name="force">Should the ability be forcefully stopped?</param>
        /// <returns>True if the ability can be stopped.</returns>
        public override bool CanStopAbility(bool force)
        {
            // Allow the ability to be forced stopped.
            if (force) {
                return true;
            }

            // Stop the ability if the item is no longer equipped.
            return !m_HandAnimatorMonitor.isActiveAndEnabled;
        }

        /// <summary>
        /// Returns the hand pose ID.
        /// </summary>
        private int GetStateIndex()
        {
            // Builds a three-digit code with one decimal digit per finger in Fingers order: Index
            // is the ones, Thumb the tens, Hand the hundreds, each digit being the FingerStates
            // value. Index Contraction (2), Thumb Expansion (1) and Hand Resting give 2 + 10 = 12;
            // the range is 0 to 222.
            int stateIndex = 0;
            for (int i = 0; i < m_FingerStates.Length; ++i) {
                if (m_FingerStates[i] != 0) {
                    stateIndex += (int)m_FingerStates[i] * (int)Mathf.Pow(10, i);
                }
            }
            return stateIndex;
        }

        /// <summary>
        /// The index button has been pressed.
        /// </summary>
        private void OnIndexDown()
        {
            m_FingerStates[(int)Fingers.Index] = FingerStates.Contraction;
        }

        /// <summary>
        /// The index button has been released.
        /// </summary>
        private void OnIndexUp()
        {
            // Only a contraction is undone, so an extension set by the near-touch release is kept.
            if (m_FingerStates[(int)Fingers.Index] == FingerStates.Contraction)
            {
                m_FingerStates[(int)Fingers.Index] = FingerStates.Resting;
            }
        }

        /// <summary>
        /// The index has been touched.
        /// </summary>
        private void OnIndexNearTouchDown()
        {
            m_FingerStates[(int)Fingers.Index] = FingerStates.Resting;
        }

        /// <summary>
        /// The index has stopped being touched.
        /// </summary>
        private void OnIndexNearTouchUp()
        {
            m_FingerStates[(int)Fingers.Index] = FingerStates.Expansion;
        }

        /// <summary>
        /// The thumb has been touched.
        /// </summary>
        private void OnThumbNearTouchDown()
        {
            m_FingerStates[(int)Fingers.Thumb] = FingerStates.Resting;
        }

        /// <summary>
        /// The thumb has stopped being touched.
        /// </summary>
        private void OnThumbNearTouchUp()
        {
            m_FingerStates[(int)Fingers.Thumb] = FingerStates.Expansion;
        }

        /// <summary>
        /// The hand trigger has been activated.
        /// </summary>
        private void OnHandDown()
        {
            m_FingerStates[(int)Fingers.Hand] = FingerStates.Contraction;
        }

        /// <summary>
        /// The hand trigger has been deactivated.
        /// </summary>
        private void OnHandUp()
        {
            m_FingerStates[(int)Fingers.Hand] = FingerStates.Resting;
        }

        /// <summary>
        /// The grip strength input has been received.
        /// </summary>
        private void OnGripStrengthInput(float value)
        {
            m_GripStrength = value;
        }

        /// <summary>
        /// Unregister the events.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();

            if (m_Handler != null) {
                for (int i = 0; i < m_InputEvents.Length; ++i) {
                    // Only the last three input events are used on a Vive controller.
                    if (m_InputEvents[i] == null) {
                        continue;
                    }
                    m_Handler.UnregisterInputEvent(m_InputEvents[i]);
                    // Returned to the pool only after it is unregistered from the handler.
                    GenericObjectPool.Return(m_InputEvents[i]);
                }
            }

            for (int i = 0; i < m_Inputs.Length; ++i) {
                var eventName = GetEventName(i);
                // GetEventAction builds new delegates, but delegates over the same method and
                // instance compare equal, so these match the ones registered in Awake.
                EventHandler.UnregisterEvent(m_GameObject, string.Format("OnFingerIndicator{0}{1}DownInput", m_Prefix, eventName), GetEventAction(i, true));
                EventHandler.UnregisterEvent(m_GameObject, string.Format("OnFingerIndicator{0}{1}UpInput", m_Prefix, eventName), GetEventAction(i, false));
            }
            EventHandler.UnregisterEvent<float>(m_GameObject, string.Format("OnFingerIndicator{0}GripStrengthInput", m_Prefix), OnGripStrengthInput);
        }
    }
}
