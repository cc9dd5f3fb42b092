namespace Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities
{
    using Opsive.Shared.Events;
    using Opsive.Shared.Game;
    using Opsive.Shared.Utility;
    using Opsive.UltimateCharacterController.Character;
    using Opsive.UltimateCharacterController.Character.Abilities;
    using Opsive.UltimateCharacterController.Camera;
    using Opsive.UltimateCharacterController.Utility;
    using UnityEngine;

    /// <summary>
    /// Rotates their character root in the direction their camera based upon the VR HMD device.
    /// </summary>
    [Group("VR")]
    public class RotateWithHead : Ability
    {
        private CameraController m_CameraController;

        /// <summary>
        /// Can the ability be started while other abilities are active?
        /// </summary>
        public override bool IsConcurrent { get { return true; } }

        /// <summary>
        /// Caches the component references.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            // A null look source during Awake leaves the controller null until OnAttachLookSource
            // runs.
            m_CameraController = m_CharacterLocomotion.LookSource?.GameObject.GetCachedComponent<CameraController>();

            EventHandler.RegisterEvent<ILookSource>(m_GameObject, "OnCharacterAttachLookSource", OnAttachLookSource);
        }

        /// <summary>
        /// The ILookSource object has been attached to the character.
        /// </summary>
        /// <param name="lookSource">The new Look Source.</param>
        private void OnAttachLookSource(ILookSource lookSource)
        {
            m_CameraController = lookSource?.GameObject.GetCachedComponent<CameraController>();
        }

        /// <summary>
        /// Can the ability be started?
        /// </summary>
        /// <returns>True if the ability can be started.</returns>
        public override bool CanStartAbility()
        {
            if (!base.CanStartAbility()) {
                return false;
            }

            // UpdateRotation reads the camera transform, so the ability cannot start without a
            // camera controller.
            return m_CameraController != null;
        }

        /// <summary>
        /// Updates the rotation while the ability is active.
        /// </summary>
        public override void UpdateRotation()
        {
            // The y rotation vector should be updated by the camera.
            var rotation = MathUtility.InverseTransformQuaternion(m_Transform.rotation, m_CameraController.CameraTransform.rotation).eulerAngles;
            // The camera rotation is expressed relative to the character, so its y is the yaw
            // still to turn. Character yaw 30 with camera yaw 75 gives 45, and a camera 10 degrees
            // to the left gives 350. Only y is replaced; x and z keep their values.
            var deltaRotation = m_CharacterLocomotion.DeltaRotation;
            deltaRotation.y = rotation.y;
            m_CharacterLocomotion.DeltaRotation = deltaRotation;
        }

        /// <summary>
        /// The object has been destroyed.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();

            // Must match the registration in Awake.
            EventHandler.UnregisterEvent<ILookSource>(m_GameObject, "OnCharacterAttachLookSource", OnAttachLookSource);
        }
    }
}
