/*
 * Drives a concurrent ability that aims a movement target with a hand controller, draws the path
 * to it and triggers a subclass-defined move. On start it picks the right or left hand from the
 * input index and registers axis and button input events. Each Update casts from that hand to find
 * a target point, checks the surface slope, draws the trajectory, fades the line color between
 * valid and invalid and places the surface indicator. The axis callbacks steer the indicator's
 * facing, and either a perform-movement button event or, on devices whose name contains "vive",
 * letting the stick fall back near its center calls PerformMove. Stopping undoes the registrations
 * and records the frame so the ability cannot restart for a few frames.
 */
namespace Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities
{
    using Opsive.Shared.Events;
    using Opsive.Shared.Game;
    using Opsive.Shared.Input;
    using Opsive.Shared.Utility;
    using Opsive.UltimateCharacterController.AddOns.VR.Input;
    using Opsive.UltimateCharacterController.Camera;
    using Opsive.UltimateCharacterController.Character;
    using Opsive.UltimateCharacterController.Character.Abilities;
    using Opsive.UltimateCharacterController.Objects;
    using Opsive.UltimateCharacterController.Utility;
    using UnityEngine;

    /// <summary>
    /// A seperate layer which allows the character to move to a point determined by a trajectory path.
    /// </summary>
    [Group("VR")]
    public abstract class TrajectoryMove : Ability
    {
        /// <summary>
        /// Used by both sphere casts in Update, the forward cast along the hand and the downward
        /// fallback cast.
        /// </summary>
        [Tooltip("The radius of the cast when determining if a location is valid.")]
        [SerializeField] protected float m_CastRadius = 0.2f;
        [Tooltip("The offset of the trajectory start point.")]
        [SerializeField] protected Vector3 m_StartTrajectoryOffset;
        [Tooltip("Should the character be rotated based on the directional input?")]
        [SerializeField] protected bool m_AllowRotationalChanges = true;
        [Tooltip("The minimum value of the axis in order for it to be considered a valid movement direction.")]
        [SerializeField] protected float m_MinAxisMagnitude = 0.9f;
        /// <summary>
        /// Index 0 is used for right-hand input and index 1 for left-hand input when the
        /// perform-movement button event is registered.
        /// </summary>
        [Tooltip("The name of the button when the ability should perform its movement.")]
        [SerializeField] protected string[] m_PerformMovementButtonName = new string[] { "Right Thumb Near Touch", "Left Thumb Near Touch" };
        /// <summary>
        /// Only read when m_MoveOnZeroInput is true; the axis callbacks then call PerformMove once
        /// the stick magnitude drops to this value or below.
        /// </summary>
        [Tooltip("Perform the movement when the axis magnitude is less than the specified value. This is only used for Vive headsets.")]
        [SerializeField] protected float m_PerformMovementMagnitude = 0.35f;
        [Tooltip("The object which draws the trajectory.")]
        [SerializeField] protected TrajectoryObject m_TrajectoryObject;
        [Tooltip("Color that indicates a valid teleport location.")]
        [SerializeField] protected Color m_ValidLocationColor = Color.green;
        [Tooltip("Color that indicates an invalid teleport location.")]
        [SerializeField] protected Color m_InvalidLocationColor = Color.red;
        [Tooltip("Specifies the lerp duration for changing the color.")]
        [SerializeField] protected float m_ColorChangeDuration = 0.2f;
        [Tooltip("The transform used to indicate the surface. Can be null.")]
        [SerializeField] protected Transform m_SurfaceIndicator;
        [Tooltip("The offset when positioning the surface indicator.")]
        [SerializeField] protected Vector3 m_SurfaceIndicatorOffset = new Vector3(0, 0.1f, 0);
        [Tooltip("Should the surface indicator's material color be adjusted?")]
        [SerializeField] protected bool m_AdjustSurfaceIndicatorColor = true;

        public Vector3 StartTrajectoryOffset { get => m_StartTrajectoryOffset; set => m_StartTrajectoryOffset = value; }
        public float CastRadius { get => m_CastRadius; set => m_CastRadius = value; }
        public bool AllowRotationalChanges { get => m_AllowRotationalChanges; set => m_AllowRotationalChanges = value; }
        public float MinAxisMagnitude { get => m_MinAxisMagnitude; set => m_MinAxisMagnitude = value; }
        public TrajectoryObject TrajectoryObject { get => m_TrajectoryObject; set => m_TrajectoryObject = value; }
        public float PerformMovementMagnitude { get => m_PerformMovementMagnitude; set => m_PerformMovementMagnitude = value; }
        public Color ValidLocationColor { get => m_ValidLocationColor; set => m_ValidLocationColor = value; }
        public Color InvalidLocationColor { get => m_InvalidLocationColor; set => m_InvalidLocationColor = value; }
        public float ColorChangeDuration { get => m_ColorChangeDuration; set => m_ColorChangeDuration = value; }
        public Transform SurfaceIndicator { get => m_SurfaceIndicator; set => m_SurfaceIndicator = value; }
        public Vector3 SurfaceIndicatorOffset { get => m_SurfaceIndicatorOffset; set => m_SurfaceIndicatorOffset = value; }
        public bool AdjustSurfaceIndicatorColor { get => m_AdjustSurfaceIndicatorColor; set => m_AdjustSurfaceIndicatorColor = value; }
        public override bool IsConcurrent => true;

        private HandHandler m_HandHandler;
        private CameraController m_CameraController;
        private UltimateCharacterLocomotionHandler m_Handler;
        private IPlayerInput m_PlayerInput;
        private ActiveInputEvent m_HorizontalAxisInput;
        private ActiveInputEvent m_VerticalAxisInput;
        private ActiveInputEvent m_PerformMovementInput;
        private Transform m_StartTrajectory;
        private RaycastHit m_RaycastHit;
        private Renderer m_SurfaceIndicatorRenderer;
        /// <summary>
        /// Set in Start; when true no perform-movement button event is registered, and the move is
        /// triggered by the stick magnitude instead.
        /// </summary>
        private bool m_MoveOnZeroInput;
        protected Vector3 m_TargetPosition;
        protected bool m_ValidLocation;
        protected Vector3 m_TargetDirection;
        /// <summary>
        /// A value of -1 means no color transition is running, and the Lerp in Update then uses a
        /// factor of 1 so the color snaps to its target. A change of location validity sets it to
        /// 0, and it grows by deltaTime / m_ColorChangeDuration each frame; with a duration of 0.2
        /// at 60 frames per second it reaches 1 after about 12 frames.
        /// </summary>
        private float m_ValidLocationLerpTime = -1;
        private Quaternion m_StartRotation;
        private Vector2 m_InputDirection;
        private Vector3 m_LookDirection;
        /// <summary>
        /// Frame in which the ability last stopped; CanStartAbility compares it with the current
        /// frame count.
        /// </summary>
        private int m_StopFrame;

        /// <summary>
        /// Cache the component references.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            m_HandHandler = m_GameObject.GetCachedComponent<HandHandler>();
            m_Handler = m_GameObject.GetCachedComponent<UltimateCharacterLocomotionHandler>();
            m_PlayerInput = m_GameObject.GetCachedComponent<IPlayerInput>();
            if (m_SurfaceIndicator != null) {
                m_SurfaceIndicatorRenderer = m_SurfaceIndicator.GetComponentInChildren<Renderer>();
            }

            // The look source may not be attached yet at Awake, so OnAttachLookSource replaces
            // this reference whenever the event fires; the event stays registered until OnDestroy.
            m_CameraController = m_CharacterLocomotion.LookSource == null ? null : m_CharacterLocomotion.LookSource.GameObject.GetCachedComponent<CameraController>();
            EventHandler.RegisterEvent<ILookSource>(m_GameObject, "OnCharacterAttachLookSource", OnAttachLookSource);
        }

        /// <summary>
        /// The look source has changed.
        /// </summary>
        /// <param name="lookSource">The look source.</param>
        private void OnAttachLookSource(ILookSource lookSource)
        {
            m_CameraController = lookSource == null ? null : lookSource.GameObject.GetCachedComponent<CameraController>();
        }

        /// <summary>
        /// Initailizes the component after all of the objects have been initialized.
        /// </summary>
        public override void Start()
        {
            base.Start();

            // Contains is case-sensitive, so only a device name with lowercase "vive" switches to
            // stick-release movement.
            m_MoveOnZeroInput = VRInputTracker.GetDeviceName().Contains("vive");
        }

         /// <summary>
        /// Attempts to start the abliity.
        /// </summary>
        /// <returns>True if the ability can be started.</returns>
        public override bool CanStartAbility()
        {
            // Blocks a restart in the stop frame and the three frames after it: stopping at frame
            // 100 rejects frames 100 to 103 and allows frame 104.
            if (m_StopFrame + 3 >= Time.frameCount) {
                return false;
            }

            return base.CanStartAbility();
        }
        
        /// <summary>
        /// The ability has started. Cache the direction where the players are looking.
        /// </summary>
        protected override void AbilityStarted()
        {
            // InputIndex values 0 and 1 select the right hand and input names 0 and 1 for the
            // horizontal and vertical axes; any other index selects the left hand with input names
            // 2 and 3.
            var isRightHandInput = InputIndex < 2;
            if (isRightHandInput) {
                m_StartTrajectory = m_HandHandler.RightHand;
            } else {
                m_StartTrajectory = m_HandHandler.LeftHand;
            }

            // Clears the facing from the previous activation so the indicator starts from the
            // current stick state.
            m_LookDirection = m_TargetDirection = Vector3.zero;
            // Update rotates the target direction by this rotation, so the indicator's facing
            // stays relative to the character's rotation at the moment the ability started.
            m_StartRotation = m_Transform.rotation;
            // Restores the snap behaviour so the first frame shows the correct color without a
            // fade.
            m_ValidLocationLerpTime = -1;

            // Without a locomotion handler no input events are pooled or registered, and the look
            // direction keeps its zero value from the reset above.
            if (m_Handler != null) {
                m_HorizontalAxisInput = GenericObjectPool.Get<ActiveInputEvent>();
                m_VerticalAxisInput = GenericObjectPool.Get<ActiveInputEvent>();
                m_HorizontalAxisInput.Initialize(ActiveInputEvent.Type.Axis, isRightHandInput ? m_InputNames[0] : m_InputNames[2], "OnTrajectoryMoveAbilityHorizontalAxisInput");
                m_VerticalAxisInput.Initialize(ActiveInputEvent.Type.Axis, isRightHandInput ? m_InputNames[1] : m_InputNames[3], "OnTrajectoryMoveAbilityVerticalAxisInput");
                m_Handler.RegisterInputEvent(m_HorizontalAxisInput);
                m_Handler.RegisterInputEvent(m_VerticalAxisInput);
                if (!m_MoveOnZeroInput) {
                    m_PerformMovementInput = GenericObjectPool.Get<ActiveInputEvent>();
                    m_PerformMovementInput.Initialize(ActiveInputEvent.Type.Button, m_PerformMovementButtonName[isRightHandInput ? 0 : 1], "OnTrajectoryMoveAbilityPerformMovementInput");
                    m_Handler.RegisterInputEvent(m_PerformMovementInput);
                }

                // Seeds the facing with the stick's current raw position, horizontal into x and
                // vertical into z, because the axis callbacks only fire on later input.
                m_LookDirection.x = m_PlayerInput.GetAxisRaw(isRightHandInput ? m_InputNames[0] : m_InputNames[2]);
                m_LookDirection.z = m_PlayerInput.GetAxisRaw(isRightHandInput ? m_InputNames[1] : m_InputNames[3]);
            }

            // These listeners are added whether or not a handler exists, and AbilityStopped
            // removes them the same way.
            EventHandler.RegisterEvent<float>(m_GameObject, "OnTrajectoryMoveAbilityHorizontalAxisInput", OnHorizontalAxisInput);
            EventHandler.RegisterEvent<float>(m_GameObject, "OnTrajectoryMoveAbilityVerticalAxisInput", OnVerticalAxisInput);
            EventHandler.RegisterEvent(m_GameObject, "OnTrajectoryMoveAbilityPerformMovementInput", OnPerformMovementInput);

            base.AbilityStarted();
        }

        /// <summary>
        /// Determine the teleport location based on the simulated trajectory.
        /// </summary>
        public override void Update()
        {
            var validLocation = false;
            // Stays the character's up direction unless a cast hits a walkable surface, and is
            // used to orient the surface indicator.
            var surfaceNormal = m_CharacterLocomotion.Up;
            // The offset is rotated by the character's rotation, not the hand's, before being
            // added to the hand position.
            var startTrajectoryPosition = MathUtility.TransformPoint(m_StartTrajectory.position, m_Transform.rotation, m_StartTrajectoryOffset);
            // If solid geometry lies between the character and the trajectory start, all casts are
            // skipped and m_TargetPosition keeps its value from the previous frame while the
            // location counts as invalid.
            if (!Physics.Linecast(m_Transform.position, startTrajectoryPosition, m_CharacterLayerManager.SolidObjectLayers, QueryTriggerInteraction.Ignore)) {
                // Determine if the trajectory hit something.
                var pointDirection = new Ray(startTrajectoryPosition, m_StartTrajectory.rotation * Vector3.forward);
                // A hit at distance zero is ignored so the fallback casts run instead; the cast
                // length comes from the camera controller's look direction distance.
                if (Physics.SphereCast(pointDirection, m_CastRadius, out m_RaycastHit, m_CameraController.LookDirectionDistance, m_CharacterLayerManager.SolidObjectLayers, QueryTriggerInteraction.Ignore) && m_RaycastHit.distance > 0) {
                    m_TargetPosition = m_RaycastHit.point;
                    // A hit steeper than the slope limit still becomes the target but stays
                    // invalid; with a limit of 40, a floor tilted 30 degrees is valid while a wall
                    // at 90 degrees is not.
                    if (Vector3.Angle(m_CharacterLocomotion.Up, m_RaycastHit.normal) <= m_CharacterLocomotion.SlopeLimit) {
                        validLocation = true;
                        surfaceNormal = m_RaycastHit.normal;
                    }
                } else if (Physics.SphereCast(pointDirection.GetPoint(m_CameraController.LookDirectionDistance), m_CastRadius, -m_CharacterLocomotion.Up, out m_RaycastHit, Mathf.Infinity, m_CharacterLayerManager.SolidObjectLayers, QueryTriggerInteraction.Ignore) && m_RaycastHit.distance > 0) {
                    m_TargetPosition = m_RaycastHit.point;
                    if (Vector3.Angle(m_CharacterLocomotion.Up, m_RaycastHit.normal) <= m_CharacterLocomotion.SlopeLimit) {
                        validLocation = true;
                        surfaceNormal = m_RaycastHit.normal;
                    }
                } else {
                    // The trajectory didn't hit anything so use the furthest point along the horizontal direction.
                    var projection = Vector3.ProjectOnPlane(m_StartTrajectory.forward, m_CharacterLocomotion.Up);
                    // Places the target the look direction distance ahead of the trajectory start,
                    // along the hand's forward flattened onto the horizontal plane.
                    m_TargetPosition = MathUtility.TransformPoint(startTrajectoryPosition, Quaternion.LookRotation(projection), new Vector3(0, 0, m_CameraController.LookDirectionDistance));
                }

                // Raises the target along the character's up axis by the collider spacing.
                m_TargetPosition = m_TargetPosition + m_CharacterLocomotion.Up * m_CharacterLocomotion.ColliderSpacing; 
            } 
            // The trajectory is drawn every frame, even when the line cast above was blocked, and
            // its object is activated on first use.
            m_TrajectoryObject.SimulateTrajectory(m_GameObject, startTrajectoryPosition, m_TargetPosition);
            if (!m_TrajectoryObject.gameObject.activeSelf) {
                m_TrajectoryObject.gameObject.SetActive(true);
            }

            // Change the color of the trajectory line when a valid location has been found.
            if (validLocation != m_ValidLocation) {
                // A change of validity restarts the fade from 0 toward the new color.
                m_ValidLocation = validLocation;
                m_ValidLocationLerpTime = 0;
            }
            var lineRenderMaterial = m_TrajectoryObject.LineRenderer.material;
            var materialColor = lineRenderMaterial.color;
            // The lerp starts from the material's current color each frame, so the line moves
            // toward the target color a fraction at a time until the factor reaches 1.
            materialColor = Color.Lerp(materialColor, validLocation ? m_ValidLocationColor : m_InvalidLocationColor, m_ValidLocationLerpTime == -1 ? 1 : m_ValidLocationLerpTime);
            if (m_ValidLocationLerpTime != -1 && m_ValidLocationLerpTime < 1) {
                m_ValidLocationLerpTime += Time.deltaTime / m_ColorChangeDuration;
            }
            lineRenderMaterial.color = materialColor;

            // The player is moving in the specified direction.
            m_TargetDirection = m_AllowRotationalChanges ? m_LookDirection : Vector3.forward;
            // The facing is the target direction rotated by the start rotation and flattened onto
            // the surface plane, then used as forward with the surface normal as up; with
            // rotational changes off it is the start rotation's forward.
            if (m_SurfaceIndicator != null) {
                var direction = Vector3.ProjectOnPlane(MathUtility.TransformDirection(m_TargetDirection, m_StartRotation), surfaceNormal);
                m_SurfaceIndicator.SetPositionAndRotation(m_TargetPosition + m_SurfaceIndicator.TransformDirection(m_SurfaceIndicatorOffset), Quaternion.LookRotation(direction, surfaceNormal));
                if (!m_SurfaceIndicator.gameObject.activeSelf) {
                    m_SurfaceIndicator.gameObject.SetActive(true);
                }

                if (m_AdjustSurfaceIndicatorColor) {
                    // Gives the indicator the same blended color as the trajectory line.
                    m_SurfaceIndicatorRenderer.material.color = materialColor;
                }
            }
        }

        /// <summary>
        /// Called when the horizontal axis has input.
        /// </summary>
        /// <param name="axisValue">The axis value.</param>
        protected virtual void OnHorizontalAxisInput(float axisValue)
        {
            // Replaces only the x component and keeps the facing unless the combined stick vector
            // is beyond the minimum magnitude. With a facing of (0.95, 0, 0.1) and a new x of 0.3,
            // the magnitude is about 0.32, so the facing stays as it was; on stick-release devices
            // that value is also below 0.35 and the move is performed.
            var newAxis = m_LookDirection;
            newAxis.x = axisValue;
            if (newAxis.magnitude <= m_MinAxisMagnitude) {
                if (m_MoveOnZeroInput && newAxis.magnitude <= m_PerformMovementMagnitude) {
                    PerformMove();
                }
                return;
            }

            m_LookDirection = newAxis;
        }

        /// <summary>
        /// Called when the vertical axis has input.
        /// </summary>
        /// <param name="axisValue">The axis value.</param>
        protected virtual void OnVerticalAxisInput(float axisValue)
        {
            // Same rule as the horizontal callback, applied to the z component: a weak stick keeps
            // the last strong facing, and on stick-release devices a near-centered stick performs
            // the move.
            var newAxis = m_LookDirection;
            newAxis.z = axisValue;
            if (newAxis.magnitude <= m_MinAxisMagnitude) {
                if (m_MoveOnZeroInput && newAxis.magnitude <= m_PerformMovementMagnitude) {
                    PerformMove();
                }
                return;
            }

            m_LookDirection = newAxis;
        }

        /// <summary>
        /// The movement input was performed.
        /// </summary>
        private void OnPerformMovementInput()
        {
            // This listener only receives events when m_MoveOnZeroInput is false, because only
            // then is the perform-movement button event registered.
            PerformMove();
        }

        /// <summary>
        /// The ability has stopped.
        /// </summary>
        /// <param name="force">Was the ability force stopped?</param>
        protected override void AbilityStopped(bool force)
        {
            base.AbilityStopped(force);

            // Read by CanStartAbility to hold off restarts for the next few frames.
            m_StopFrame = Time.frameCount;
            m_TrajectoryObject.gameObject.SetActive(false);
            if (m_SurfaceIndicator != null) {
                m_SurfaceIndicator.gameObject.SetActive(false);
            }

            // Mirrors the registration in AbilityStarted, returning each pooled input event after
            // unregistering it; the button event is only handled when it was registered.
            if (m_Handler != null) {
                m_Handler.UnregisterInputEvent(m_HorizontalAxisInput);
                m_Handler.UnregisterInputEvent(m_VerticalAxisInput);
                GenericObjectPool.Return(m_HorizontalAxisInput);
                GenericObjectPool.Return(m_VerticalAxisInput);
                if (!m_MoveOnZeroInput) {
                    m_Handler.UnregisterInputEvent(m_PerformMovementInput);
                    GenericObjectPool.Return(m_PerformMovementInput);
                }
            }

            // Removes the per-activation listeners so stick and button events are ignored while
            // the ability is inactive.
            EventHandler.UnregisterEvent<float>(m_GameObject, "OnTrajectoryMoveAbilityHorizontalAxisInput", OnHorizontalAxisInput);
            EventHandler.UnregisterEvent<float>(m_GameObject, "OnTrajectoryMoveAbilityVerticalAxisInput", OnVerticalAxisInput);
            EventHandler.UnregisterEvent(m_GameObject, "OnTrajectoryMoveAbilityPerformMovementInput", OnPerformMovementInput);
        }

        /// <summary>
        /// Performs the movement.
        /// </summary>
        protected abstract void PerformMove();

        /// <summary>
        /// Called when the object has been destroyed.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();

            // The look source listener is registered in Awake for the ability's whole lifetime, so
            // it is only removed here.
            EventHandler.UnregisterEvent<ILookSource>(m_GameObject, "OnCharacterAttachLookSource", OnAttachLookSource);
        }
    }
}
