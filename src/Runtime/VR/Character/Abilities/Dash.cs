using UnityEngine;
using Opsive.Shared.StateSystem;
using Opsive.Shared.Utility;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Character.Abilities;

namespace Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities
{
    /// <summary>
    /// Move the character towards the location based on the thumbstick.
    /// </summary>
    [DefaultStartType(AbilityStartType.Axis)]
    [DefaultInputName("Right Horizontal Movement", 0)]
    [DefaultInputName("Right Vertical Movement", 1)]
    [DefaultInputName("Left Horizontal Movement", 2)]
    [DefaultInputName("Left Vertical Movement", 3)]
    [DefaultUseRootMotionPosition(AbilityBoolOverride.False)]
    [DefaultDetectHorizontalCollisions(AbilityBoolOverride.False)]
    [Group("VR")]
    public class Dash : TrajectoryMove
    {
        [Tooltip("The speed at which the character moves towards the destination.")]
        [SerializeField] protected float m_MoveSpeed = 0.2f;
        [Tooltip("The character has arrived at their destination when the distance between the target position and character position is less than the specified value.")]
        [SerializeField] protected float m_ArrivedDistance = 0.1f;
        [Tooltip("The character has arrived at their destination when the delta angle between the target rotation and character rotation is less than the specified value.")]
        [SerializeField] protected float m_ArrivedRotationDelta = 0.1f;
        [Tooltip("The name of the state when the character is dashing to the destination location.")]
        [SerializeField] protected string m_MovementStateName = "DashMovement";

        public float MoveSpeed { get { return m_MoveSpeed; } set { m_MoveSpeed = value; } }
        public float ArrivedDistance { get { return m_ArrivedDistance; } set { m_ArrivedDistance = value; } }
        public float ArrivedRotationDelta { get { return m_ArrivedRotationDelta; } set { m_ArrivedRotationDelta = value; } }

        private bool m_Dash;
        private Quaternion m_TargetRotation;

        /// <summary>
        /// The ability has started.
        /// </summary>
        protected override void AbilityStarted()
        {
            base.AbilityStarted();

            // Each start begins in the aiming phase; the dash itself only begins in PerformMove.
            m_Dash = false;
        }

        /// <summary>
        /// Update the yaw of the character.
        /// </summary>
        public override void Update()
        {
            if (m_Dash) {
                // Rotate to the target rotation just like the DirectionalRotate.
                var deltaRotation = m_TargetRotation * Quaternion.Inverse(m_Transform.rotation);
                m_CharacterLocomotion.DeltaRotation = deltaRotation.eulerAngles;
                // Stop the ability once the destination location has been reached.
                var localTargetPosition = m_Transform.InverseTransformPoint(m_TargetPosition);
                // The squared distance is compared with ArrivedDistance as given, so the default
                // 0.1 counts as arrived within about 0.32 units. Both this and the angle test must
                // pass before the ability stops.
                if (localTargetPosition.sqrMagnitude < m_ArrivedDistance) {
                    if (Quaternion.Angle(m_TargetRotation, m_Transform.rotation) < m_ArrivedRotationDelta) {
                        StopAbility();
                    }
                }
                // While dashing, the base update is skipped so the trajectory is no longer aimed.
                return;
            }
            base.Update();
        }

        /// <summary>
        /// Moves the character towards the target position while dashing.
        /// </summary>
        public override void UpdatePosition()
        {
            if (!m_Dash) {
                return;
            }

            var direction = m_TargetPosition - m_Transform.position;
            // A fixed step of MoveSpeed per update, 0.2 by default, whatever the remaining
            // distance; ApplyPosition trims the last step.
            m_CharacterLocomotion.DesiredMovement = direction.normalized * m_MoveSpeed;
        }

        /// <summary>
        /// Apply the position updates.
        /// </summary>
        public override void ApplyPosition()
        {
            var localMovement = m_Transform.InverseTransformDirection(m_CharacterLocomotion.DesiredMovement);
            // Each local axis is clamped to the remaining offset so a step never passes the
            // target: with 0.05 left on z and a 0.2 step, z becomes 0.05. The y axis is not
            // clamped.
            var localDirection = m_Transform.InverseTransformPoint(m_TargetPosition);

            // Don't move further away from the target location.
            if (Mathf.Abs(localMovement.x) > Mathf.Abs(localDirection.x)) {
                localMovement.x = localDirection.x;
            }
            if (Mathf.Abs(localMovement.z) > Mathf.Abs(localDirection.z)) {
                localMovement.z = localDirection.z;
            }

            m_CharacterLocomotion.DesiredMovement = m_Transform.TransformDirection(localMovement);
        }

        /// <summary>
        /// The character has moved along the horizontal axis.
        /// </summary>
        /// <param name="axisValue">The axis movement value.</param>
        protected override void OnHorizontalAxisInput(float axisValue)
        {
            // Axis input is ignored once dashing, so the target direction cannot change mid-dash.
            if (m_Dash) {
                return;
            }

            base.OnHorizontalAxisInput(axisValue);
        }

        /// <summary>
        /// The character has moved along the vertical axis.
        /// </summary>
        /// <param name="axisValue">The axis movement value.</param>
        protected override void OnVerticalAxisInput(float axisValue)
        {
            if (m_Dash) {
                return;
            }

            base.OnVerticalAxisInput(axisValue);
        }

        /// <summary>
        /// Performs the move to the specified location.
        /// </summary>
        protected override void PerformMove()
        {
            // An invalid location ends the ability without moving.
            if (!m_ValidLocation) {
                StopAbility();
                return;
            }

            m_Dash = true; 
            // Faces the local target direction, turned into world space, around the character's
            // up.
            m_TargetRotation = Quaternion.LookRotation(m_Transform.TransformDirection(m_TargetDirection), m_CharacterLocomotion.Up);
            m_TrajectoryObject.ClearTrajectory();
            if (m_SurfaceIndicator != null) {
                m_SurfaceIndicator.gameObject.SetActive(false);
            }

            if (!string.IsNullOrEmpty(m_MovementStateName)) {
                StateManager.SetState(m_GameObject, m_MovementStateName, true);
            }
        }

        /// <summary>
        /// The ability has stopped.
        /// </summary>
        /// <param name="force">Was the ability force stopped?</param>
        protected override void AbilityStopped(bool force)
        {
            base.AbilityStopped(force);

            // Be sure to diable the state after it has moved to the destination.
            if (!string.IsNullOrEmpty(m_MovementStateName)) {
                // Cleared on every stop, forced or not, so the movement state does not outlive the
                // dash.
                StateManager.SetState(m_GameObject, m_MovementStateName, false);
            }
        }
    }
}
