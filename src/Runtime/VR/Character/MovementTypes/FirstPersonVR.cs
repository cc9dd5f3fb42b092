using UnityEngine;
using Opsive.Shared.Utility;
using Opsive.UltimateCharacterController.Utility;

namespace Opsive.UltimateCharacterController.AddOns.VR.Character.MovementTypes
{
    /// <summary>
    /// The first person movement type designed for VR. Rotates the character to face the same direction the look source is in.
    /// </summary>
    [Group("VR")]
    public class FirstPersonVR : Opsive.UltimateCharacterController.Character.MovementTypes.MovementType
    {
        [Tooltip("Should the ability block any input from passing to the controller?")]
        [SerializeField] protected bool m_BlockInput = true;

        public bool BlockInput { get { return m_BlockInput; } set { m_BlockInput = value; } }

        public override bool FirstPersonPerspective { get { return true; } }

        /// <summary>
        /// Returns the amount to rotate the character along the y axis in yaw degrees. If no rotation is required 0 will be returned.
        /// </summary>
        /// <param name="characterHorizontalMovement">The horizontal movement of the character.</param>
        /// <param name="characterForwardMovement">The forward movement of the character.</param>
        /// <param name="cameraHorizontalMovement">The horizontal movement of the camera.</param>
        /// <param name="cameraVerticalMovement">The vertical movement of the camera.</param>
        public override float GetDeltaYawRotation(float characterHorizontalMovement, float characterForwardMovement, float cameraHorizontalMovement, float cameraVerticalMovement)
        {
            // When input is blocked, the character never turns from camera input.
            if (!m_BlockInput) {
                var desiredDirection = Vector3.zero;
                desiredDirection.Set(cameraHorizontalMovement, 0, cameraVerticalMovement);
                // Dead zone on the squared magnitude. Input (0.3, 0.3) gives 0.18 and turns the
                // character; (0.2, 0.2) gives 0.08 and is ignored.
                if (desiredDirection.sqrMagnitude > 0.1) {
                    // The camera input is treated as a direction relative to the look source and
                    // turned into a world-space facing.
                    var targetRotation = Quaternion.LookRotation(m_LookSource.Transform.rotation * desiredDirection.normalized);

                    // The target yaw is based off of the world space.
                    return MathUtility.ClampInnerAngle(MathUtility.InverseTransformQuaternion(m_Rigidbody.rotation, targetRotation).eulerAngles.y);
                }
            }

            return 0;
        }

        /// <summary>
        /// Gets the input vector.
        /// </summary>
        /// <param name="inputVector">The current input vector.</param>
        /// <returns>The new input vector.</returns>
        public override Vector2 GetInputVector(Vector2 inputVector)
        {
            // Blocking input zeroes the movement vector, so only tracked motion moves the
            // character.
            if (m_BlockInput) {
                return Vector2.zero;
            }
            return inputVector;
        }

        /// <summary>
        /// Returns true if independent looking should be used.
        /// </summary>
        /// <param name="characterLookDirection">True if the character is rotating to face the same direction as the look direction.</param>
        /// <returns>True if independent looking should be used.</returns>
        public override bool UseIndependentLook(bool characterLookDirection)
        {
            // Always true: the head looks around independently of the character's facing.
            return true;
        }
    }
}
