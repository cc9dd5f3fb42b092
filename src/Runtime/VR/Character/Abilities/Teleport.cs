namespace Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities
{
    using Opsive.UltimateCharacterController.Character.Abilities;
    using Opsive.Shared.Utility;
    using UnityEngine;

    /// <summary>
    /// Moves the character to a new position after evaluating an arc in a specified direction.
    /// </summary>
    [DefaultStartType(AbilityStartType.Custom)]
    [DefaultInputName("Right Horizontal Movement", 0)]
    [DefaultInputName("Right Vertical Movement", 1)]
    [DefaultInputName("Left Horizontal Movement", 2)]
    [DefaultInputName("Left Vertical Movement", 3)]
    [Group("VR")]
    public class Teleport : TrajectoryMove
    {
        /// <summary>
        /// Perform the move to the specified target.
        /// </summary>
        protected override void PerformMove()
        {
            // An invalid target leaves the character where it is.
            if (m_ValidLocation) {
                // The target direction is converted from local to world space through the
                // character transform, and the character is turned to face it about its up axis.
                m_CharacterLocomotion.SetPositionAndRotation(m_TargetPosition, Quaternion.LookRotation(m_Transform.TransformDirection(m_TargetDirection), m_CharacterLocomotion.Up), false, false);
            }

            // Stops in every case, so each start performs at most one move.
            StopAbility();
        }
    }
}
