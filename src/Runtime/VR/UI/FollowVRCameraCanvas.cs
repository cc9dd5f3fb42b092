using Opsive.UltimateCharacterController.UI;
using Opsive.UltimateCharacterController.VR;
using UnityEngine;

namespace Opsive.UltimateCharacterController.AddOns.VR.UI
{
    /// <summary>
    /// The FollowVRCameraCanvas will position and rotate the UI element with respect to the VRCamera.
    /// </summary>
    public class FollowVRCameraCanvas : CharacterMonitor
    {
        [Tooltip("The position of the UI elements with respect to the VR camera.")]
        [SerializeField] protected Vector3 m_Offset = new Vector3(0, 0, 1);
        [Tooltip("The speed at which the UI elements should follow the VR camera.")]
        [Range(0, 1)] [SerializeField] protected float m_LerpSpeed = 1;

        private Transform m_Transform;
        protected Transform m_VRCameraTransform;
        /// <summary>
        /// Remaining FixedUpdate ticks during which LateUpdate snaps to the camera instead of
        /// lerping.
        /// </summary>
        private int m_ImmediateLerpCount;

        private const int c_ImmediateLerpStartCount = 3;

        public Vector3 Offset { get { return m_Offset; } set { m_Offset = value; } }
        public float LerpSpeed { get { return m_LerpSpeed; } set { m_LerpSpeed = value; } }

        /// <summary>
        /// Caches the reference to the transform.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            m_Transform = transform;

            // m_VRCameraTransform stays unset when there is no camera GameObject, and LateUpdate
            // reads it every frame.
            if (m_CameraGameObject != null) {
                var vrCameraIdentifier = m_CameraGameObject.GetComponentInChildren<VRCameraIdentifier>();
                if (vrCameraIdentifier == null) {
                    Debug.LogError("Error: The camera " + m_CameraGameObject.name + " must have a child VR Camera.");
                    enabled = false;
                    return;
                }
                m_VRCameraTransform = vrCameraIdentifier.transform;
            }

            // Almost all VR projects have problems with the UI. The easiest solution that requires the least amount of effort is to not allow the 
            // elements to be hidden behind the scenery. This is something that shouldn't be done in most cases, but in this instance since the camera
            // is never going to rotate too far off the UI the elements will never be incorrectly hidden. Some VR projects have been able to get around
            // this by moving the UI objects behind a close object (like the gun), but this requires more work and is still problematic.
            var graphics = GetComponentsInChildren<UnityEngine.UI.Graphic>();
            for (int i = 0; i < graphics.Length; ++i) {
                // Each graphic gets its own material copy, so changing the ZTest here does not
                // alter the shared UI material used by other canvases.
                var material = new Material(graphics[i].materialForRendering);
                material.SetInt("unity_GUIZTestMode", 8); // UnityEngine.Rendering.CompareFunction.Always
                graphics[i].material = material;
            }
            // Starts snapped, so the UI does not visibly fly in from its scene position on the
            // first frames.
            m_ImmediateLerpCount = c_ImmediateLerpStartCount;
        }

        /// <summary>
        /// The character has been attached.
        /// </summary>
        /// <param name="character">The character being attached to.</param>
        protected override void OnAttachCharacter(GameObject character)
        {
            // Unregisters before base.OnAttachCharacter replaces m_Character. Otherwise the
            // previous character would keep calling into this canvas.
            if (m_Character != null) {
                Shared.Events.EventHandler.UnregisterEvent<bool>(m_Character, "OnCharacterImmediateTransformChange", OnImmediateTransformChange);
            }

            base.OnAttachCharacter(character);

            if (m_Character != null) {
                Shared.Events.EventHandler.RegisterEvent<bool>(m_Character, "OnCharacterImmediateTransformChange", OnImmediateTransformChange);
            }
        }

        /// <summary>
        /// The character's transform has been immediately changed.
        /// </summary>
        /// <param name="snapAnimator">Should the animator snap to the new values?</param>
        private void OnImmediateTransformChange(bool snapAnimator)
        {
            // After a teleport the UI snaps for the next 3 fixed ticks rather than lerping across
            // the jump.
            m_ImmediateLerpCount = c_ImmediateLerpStartCount;
        }        

        /// <summary>
        /// Lerps the position and rotation of the UI elements towards the VR camera.
        /// </summary>
        private void LateUpdate()
        {
            // Lerp to the position and rotation of the VR camera.
            m_Transform.SetPositionAndRotation(Vector3.Lerp(m_Transform.position, m_VRCameraTransform.TransformPoint(m_Offset),
                                                m_ImmediateLerpCount > 0 ? 1 : m_LerpSpeed),
                                          Quaternion.Slerp(m_Transform.rotation, m_VRCameraTransform.rotation, 
                                                m_ImmediateLerpCount > 0 ? 1 : m_LerpSpeed));
        }

        /// <summary>
        /// Decrement the immediate snap frame count.
        /// </summary>
        private void FixedUpdate()
        {
            // Counted in fixed ticks rather than frames, so the snap time depends on the physics
            // rate and not on the frame rate.
            if (m_ImmediateLerpCount > 0) {
                m_ImmediateLerpCount--;
            }
        }
    }
}
