namespace Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities.Items
{
    using Opsive.UltimateCharacterController.Character.Abilities;
    using Opsive.UltimateCharacterController.Character.Abilities.Items;
    using Opsive.UltimateCharacterController.Utility;
    using Opsive.Shared.Utility;
    using UnityEngine;

    /// <summary>
    /// Reloads the item with a flick motion.
    /// </summary>
    [DefaultStartType(AbilityStartType.Manual)]
    [DefaultItemStateIndex(3)]
    [AllowDuplicateTypes]
    [Group("VR")]
    public class FlickReload : Reload
    {
        /// <summary>
        /// Specifies the direction of the flick when it should start.
        /// </summary>
        public enum StartFlickDirection { UpDown, DownUp, RightLeft, LeftRight }

        [Tooltip("Specifies the type of flick required in order to start the ability.")]
        [SerializeField] protected StartFlickDirection m_FlickDirection = StartFlickDirection.DownUp;
        [Tooltip("The size of the angle required in order for a flick to have occurred.")]
        [SerializeField] protected float m_MinPeakAngle = 30f;
        [Tooltip("The amount of time the entire motion must be executed in.")]
        [SerializeField] protected float m_MaxFlickDuration = 1.5f;
        [Tooltip("The threshold for how much the angle will \"give\" before the flick motion is reset.")]
        [SerializeField] protected float m_AngleBuffer = 2f;

        public StartFlickDirection FlickDirection { get => m_FlickDirection; set { m_FlickDirection = value; m_Multiplier = m_FlickDirection == StartFlickDirection.DownUp || m_FlickDirection == StartFlickDirection.RightLeft ? 1 : -1; } }
        public float MinPeakAngle { get { return m_MinPeakAngle; } set { m_MinPeakAngle = value; } }
        public float MaxFlickDuration { get { return m_MaxFlickDuration; } set { m_MaxFlickDuration = value; } }
        public float AngleBuffer { get { return m_AngleBuffer; } set { m_AngleBuffer = value; } }

        private Transform m_Hand;
        private bool m_HandDetected;
        private float m_StartAngle;
        private float m_StartTime;
        private float m_LastAngle;
        private bool m_ReachedPeak;
        private float m_PeakAngle;
        private bool m_Reset;
        private int m_Multiplier;

        /// <summary>
        /// Cache the component references and initialize the default values.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            // Find the hand transform associated with the slot.
            var handHandler = GetComponent<HandHandler>();
            if (handHandler != null) {
                m_Hand = handHandler.GetHandTransform(m_SlotID);
            }
            if (m_Hand == null) {
                Debug.LogError("Error: There is no hand associated with slot " + m_SlotID);
                // m_Hand is read on every InactiveUpdate, so the ability is disabled when the slot
                // has no hand.
                Enabled = false;
            }

            // The serialized field bypasses the FlickDirection setter, so the sign is derived here
            // as well. DownUp and RightLeft count increasing angles as forward (+1), and the other
            // two count decreasing angles as forward (-1).
            m_Multiplier = m_FlickDirection == StartFlickDirection.DownUp || m_FlickDirection == StartFlickDirection.RightLeft ? 1 : -1;
            m_Reset = true;
            m_StartTime = Time.time;
        }

        /// <summary>
        /// Calculates to see if the hand had flicked.
        /// </summary>
        public override void InactiveUpdate()
        {
            base.InactiveUpdate();

            // Don't bother calculating anything if the ability can't be started.
            if (!CanStartAbility()) {
                // While the ability can't start, the flick is kept reset, so tracking begins fresh
                // from the pose at the moment it can.
                m_HandDetected = true;
                m_Reset = true;
                return;
            }

            // The Oculus Rift doesn't have 6-axis detection - checking for 0,0,0 quaternion will make sure the Oculus Rift won't cause an invalid flick.
            if (Quaternion.Angle(m_Hand.rotation, Quaternion.identity) < 0.0001f) {
                m_HandDetected = false;
                return;
            }

            // Tracking has just returned, so the flick starts over rather than reading the jump as
            // motion.
            if (!m_HandDetected) {
                m_HandDetected = true;
                m_Reset = true;
            }

            // Reset variables before starting.
            if (m_Reset) {
                ResetFlick();
            }

            // If the current angle is greater than the last angle then the hand went forwared. Otherwise the hand is going backwards.
            var currentAngle = GetHandAngle();
            // DeltaAngle handles the 0/360 wrap of Euler angles: going from 350 to 10 gives +20,
            // not -340.
            var angleDifference = Mathf.DeltaAngle(m_LastAngle, currentAngle);
            m_LastAngle = currentAngle;
            // The hand is going in the opposite direction.
            if ((angleDifference * m_Multiplier) < 0) {
                // If the peak has been reached then a full flick may have occurred.
                if (m_ReachedPeak) {
                    // The flick completes once the hand has come back more than MinPeakAngle from
                    // the peak. With DownUp and a MinPeakAngle of 30, a peak at 35 completes when
                    // the angle drops below 5.
                    if ((Mathf.DeltaAngle(m_PeakAngle, m_LastAngle) * m_Multiplier) < -m_MinPeakAngle) {
                        m_Reset = true;
                        // A full flick has occurred - start the ability.
                        StartAbility();
                    }
                } else if ((angleDifference * m_Multiplier) < -m_AngleBuffer) {
                    m_Reset = true; // The hand didn't reach the minimum peak angle - reset.
                }
            } else if ((angleDifference * m_Multiplier) > 0) {
                // If the peak has been reached and the current hand orientation is past the current hand orientation then update the peak.
                if (m_ReachedPeak) {
                    // The peak only ever moves further from the start angle, never back toward it.
                    if ((Mathf.DeltaAngle(m_StartAngle, m_LastAngle) * m_Multiplier) > (Mathf.DeltaAngle(m_StartAngle, m_PeakAngle) * m_Multiplier)) {
                        m_PeakAngle = m_LastAngle;
                    }
                } else if ((Mathf.DeltaAngle(m_StartAngle, m_LastAngle) * m_Multiplier) > m_MinPeakAngle) {
                    // If the peak has not been reached but the hand exceeded the minimum peak angle then the hand has reached the peak.
                    m_ReachedPeak = true;
                    m_PeakAngle = m_LastAngle;
                }
            }

            // Update the start time when the angle is within a specific threshold of the starting angle. This will allow the entire motion to be longer.
            if (Mathf.Abs(Mathf.DeltaAngle(m_StartAngle, m_LastAngle)) < m_AngleBuffer) {
                m_StartTime = Time.time;
            }
            // Reset if the motion has taken too long.
            if (Time.time > (m_StartTime + m_MaxFlickDuration)) {
                m_Reset = true;
            }
        }

        /// <summary>
        /// Resets the angles used for the calculation.
        /// </summary>
        private void ResetFlick()
        {
            // All three angles start at the current pose, so the next frame's difference is
            // measured from here.
            m_PeakAngle = m_LastAngle = m_StartAngle = GetHandAngle();
            m_ReachedPeak = false;
            m_Reset = false;
        }

        /// <summary>
        /// Returns the angle based on the direction of the flick.
        /// </summary>
        /// <returns>The angle.</returns>
        private float GetHandAngle()
        {
            // Vertical flicks use the pitch (x) and horizontal flicks the yaw (y); both are in the
            // 0 to 360 range.
            if (m_FlickDirection == StartFlickDirection.DownUp || m_FlickDirection == StartFlickDirection.UpDown) {
                return m_Hand.eulerAngles.x;
            } else {
                return m_Hand.eulerAngles.y;
            }
        }

        /// <summary>
        /// The ability has stopped.
        /// </summary>
        /// <param name="force">Was the ability force stopped.</param>
        protected override void AbilityStopped(bool force)
        {
            base.AbilityStopped(force);

            // After a reload stops, forced or not, the next flick starts from scratch.
            m_Reset = true;
        }
    }
}
