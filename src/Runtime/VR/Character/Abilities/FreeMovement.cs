namespace Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities
{
    using Opsive.Shared.Events;
    using Opsive.Shared.Game;
    using Opsive.Shared.Utility;
    using Opsive.UltimateCharacterController.Character;
    using Opsive.UltimateCharacterController.Character.Abilities;
    using Opsive.UltimateCharacterController.Camera;

    /// <summary>
    /// Rotates the character in the direction that the camera is looking based upon the VR HMD device.
    /// </summary>
    [DefaultUseGravity(AbilityBoolOverride.False)]
    [DefaultUseRootMotionPosition(AbilityBoolOverride.False)]
    [DefaultUseRootMotionRotation(AbilityBoolOverride.False)]
    [Group("VR")]
    public class FreeMovement : Ability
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

            // The look source may not be attached yet during Awake; the null-conditional then
            // leaves the controller null until OnAttachLookSource supplies one.
            m_CameraController = m_CharacterLocomotion.LookSource?.GameObject.GetCachedComponent<CameraController>();

            // Registered on this character's object so that a later attach replaces the cached
            // controller. A null look source clears it.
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
        /// Sets the desired rotation of the character to the camera rotation.
        /// </summary>
        public override void UpdatePosition()
        {
            // Uses the camera's full world rotation, so the character faces wherever the HMD
            // camera points.
            m_CharacterLocomotion.DesiredRotation = m_CameraController.CameraTransform.rotation;
        }

        /// <summary>
        /// The object has been destroyed.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();

            // Must match the registration in Awake (same object, event name and handler), or the
            // handler stays attached after destroy.
            EventHandler.UnregisterEvent<ILookSource>(m_GameObject, "OnCharacterAttachLookSource", OnAttachLookSource);
        }
    }
}
