// Replacement of the character controller the add-on plugs into: the character's motor, its input handler, abilities and
// movement types. The controller is its maker's own product and cannot be had here; this is written from the add-on's calls alone.
using System;
using System.Collections.Generic;
using System.Reflection;
using Opsive.Shared.Input;
using Opsive.UltimateCharacterController.Character.Abilities;
using Opsive.UltimateCharacterController.Character.MovementTypes;
using UnityEngine;
using EventHandler = Opsive.Shared.Events.EventHandler;

namespace Opsive.UltimateCharacterController.Character
{
    /// <summary>
    /// An object that the character looks with, such as the camera.
    /// </summary>
    public interface ILookSource
    {
        GameObject GameObject { get; }
        Transform Transform { get; }
    }

    /// <summary>
    /// The layers of the character.
    /// </summary>
    public class CharacterLayerManager : MonoBehaviour
    {
        [SerializeField] protected LayerMask m_SolidObjectLayers = ~(1 << Game.LayerManager.IgnoreRaycast | 1 << Game.LayerManager.TransparentFX | 1 << Game.LayerManager.UI |
                                                                     1 << Game.LayerManager.SubCharacter | 1 << Game.LayerManager.Character);

        /// <summary>The layers that the character treats as solid.</summary>
        public LayerMask SolidObjectLayers { get { return m_SolidObjectLayers; } set { m_SolidObjectLayers = value; } }
    }

    /// <summary>
    /// Sets the parameters of an Animator that is not on the character itself, such as a hand's.
    /// </summary>
    public class ChildAnimatorMonitor : MonoBehaviour
    {
        private Animator m_Animator;

        private void Awake()
        {
            m_Animator = GetComponent<Animator>();
        }

        /// <summary>
        /// Sets the finger pose index and the grip strength on the Animator.
        /// </summary>
        public void SetFingerPose(int poseIndex, float gripStrength)
        {
            m_Animator.SetInteger("FingerPose", poseIndex);
            m_Animator.SetFloat("GripStrength", gripStrength);
        }
    }

    /// <summary>
    /// The character's motor. Each frame it runs its abilities' hooks, rotates the character and moves it.
    /// </summary>
    public class UltimateCharacterLocomotion : MonoBehaviour
    {
        private Ability[] m_Abilities = new Ability[0];
        private MovementType m_MovementType;
        private ILookSource m_LookSource;
        private Transform m_Transform;
        private bool m_Awoken;
        private bool m_Started;
        private Vector2 m_LookVector;
        private Quaternion m_DesiredRotation;
        private bool m_DesiredRotationSet;
        private readonly List<(Vector3 Force, int Frames)> m_Forces = new List<(Vector3, int)>();

        /// <summary>The movement input: x to the right, y forward.</summary>
        public Vector2 InputVector { get; set; }
        /// <summary>The euler angles that the character rotates by this frame.</summary>
        public Vector3 DeltaRotation { get; set; }
        /// <summary>The distance that the character moves this frame.</summary>
        public Vector3 DesiredMovement { get; set; }
        /// <summary>The steepest slope in degrees that the character can stand on.</summary>
        public float SlopeLimit { get; set; } = 40;
        /// <summary>The gap kept between the character and the surfaces it stands on.</summary>
        public float ColliderSpacing { get; set; } = 0.01f;
        public bool UseRootMotionPosition { get; set; }
        public float MotorRotationSpeed { get; set; } = 10;
        public Vector3 Up => transform.up;
        public MovementType ActiveMovementType => m_MovementType;

        /// <summary>
        /// The rotation that the character takes this frame: set before the rotation update, the delta rotation is applied
        /// to it; set after, the character takes it once moved.
        /// </summary>
        public Quaternion DesiredRotation
        {
            get { return m_DesiredRotationSet ? m_DesiredRotation : transform.rotation; }
            set { m_DesiredRotation = value; m_DesiredRotationSet = true; }
        }

        /// <summary>
        /// The abilities, in the order they are updated. Each one set is bound to the character and woken with it.
        /// </summary>
        public Ability[] Abilities
        {
            get { return m_Abilities; }
            set {
                m_Abilities = value ?? new Ability[0];
                foreach (var ability in m_Abilities) {
                    ability.Bind(this);
                }
                if (m_Awoken) {
                    Array.ForEach(m_Abilities, ability => ability.Awake());
                }
                if (m_Started) {
                    Array.ForEach(m_Abilities, ability => ability.Start());
                }
            }
        }

        /// <summary>
        /// The object that the character looks with. Attaching one executes OnCharacterAttachLookSource.
        /// </summary>
        public ILookSource LookSource
        {
            get { return m_LookSource; }
            set {
                m_LookSource = value;
                m_MovementType?.Bind(this);
                EventHandler.ExecuteEvent(gameObject, "OnCharacterAttachLookSource", value);
            }
        }

        private void Awake()
        {
            m_Transform = transform;
            if (GetComponent<Rigidbody>() == null) {
                gameObject.AddComponent<Rigidbody>();
            }
            m_Awoken = true;
            Array.ForEach(m_Abilities, ability => ability.Awake());
        }

        private void Start()
        {
            m_Started = true;
            Array.ForEach(m_Abilities, ability => ability.Start());
        }

        /// <summary>
        /// Sets the movement type, a new object of the given MovementType class.
        /// </summary>
        public void SetMovementType(Type movementType)
        {
            m_MovementType = (MovementType)Activator.CreateInstance(movementType);
            m_MovementType.Bind(this);
        }

        public T GetAbility<T>() where T : Ability
        {
            foreach (var ability in m_Abilities) {
                if (ability is T match) {
                    return match;
                }
            }
            return null;
        }

        public T[] GetAbilities<T>() where T : Ability
        {
            var found = new List<T>();
            foreach (var ability in m_Abilities) {
                if (ability is T match) {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Starts the ability if it is enabled, not active and can start, first stopping each active ability it says should stop.
        /// </summary>
        internal bool TryStartAbility(Ability ability, int inputIndex)
        {
            if (ability.IsActive || !ability.Enabled || !ability.CanStartAbility()) {
                return false;
            }
            foreach (var activeAbility in m_Abilities) {
                if (activeAbility.IsActive && ability.ShouldStopActiveAbility(activeAbility)) {
                    TryStopAbility(activeAbility, true);
                }
            }
            ability.Activate(inputIndex);
            return true;
        }

        internal bool TryStopAbility(Ability ability, bool force)
        {
            if (!ability.IsActive || !ability.CanStopAbility(force)) {
                return false;
            }
            ability.Deactivate(force);
            return true;
        }

        /// <summary>
        /// Sets the input from the handler, passed through the movement type.
        /// </summary>
        internal void SetInput(Vector2 inputVector, Vector2 lookVector)
        {
            InputVector = m_MovementType != null ? m_MovementType.GetInputVector(inputVector) : inputVector;
            m_LookVector = lookVector;
        }

        /// <summary>
        /// Adds a force that moves the character, spread evenly over the frames.
        /// </summary>
        /// <param name="scaleByMass">Should the force be divided by the mass? The replacement's character has a mass of 1.</param>
        public void AddForce(Vector3 force, int frames, bool scaleByMass)
        {
            m_Forces.Add((force / Math.Max(frames, 1), Math.Max(frames, 1)));
        }

        /// <summary>
        /// Drops the pending forces and this frame's rotation and movement.
        /// </summary>
        public void ResetRotationPosition()
        {
            m_Forces.Clear();
            DeltaRotation = Vector3.zero;
            DesiredMovement = Vector3.zero;
            m_DesiredRotationSet = false;
        }

        /// <summary>
        /// Places the character at once and executes OnCharacterImmediateTransformChange.
        /// </summary>
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool snapAnimator, bool stopAllAbilities)
        {
            if (stopAllAbilities) {
                Array.ForEach(m_Abilities, ability => TryStopAbility(ability, true));
            }
            ResetRotationPosition();
            transform.SetPositionAndRotation(position, rotation);
            EventHandler.ExecuteEvent(gameObject, "OnCharacterImmediateTransformChange", snapAnimator);
        }

        /// <summary>
        /// Tries the automatic starts and stops, runs the abilities' updates, rotates and moves the character, then runs the
        /// abilities' late updates. The motor runs after the scripts' Update so that this frame's input and tracking count.
        /// </summary>
        private void LateUpdate()
        {
            foreach (var ability in m_Abilities) {
                if (!ability.IsActive && ability.StartType == AbilityStartType.Automatic) {
                    TryStartAbility(ability, -1);
                } else if (ability.IsActive && ability.StopType == AbilityStopType.Automatic) {
                    TryStopAbility(ability, false);
                }
            }
            DeltaRotation = Vector3.zero;
            foreach (var ability in m_Abilities) {
                if (ability.IsActive) {
                    ability.Update();
                } else if (ability.Enabled) {
                    ability.InactiveUpdate();
                }
            }

            // Rotation: what the abilities' Update set, plus the movement type's yaw.
            DeltaRotation += new Vector3(0, m_MovementType != null ? m_MovementType.GetDeltaYawRotation(InputVector.x, InputVector.y, m_LookVector.x, m_LookVector.y) : 0, 0);
            ForEachActive(ability => ability.UpdateRotation());
            var rotation = DesiredRotation;
            m_DesiredRotationSet = false;
            m_Transform.rotation = rotation * Quaternion.Euler(DeltaRotation);

            // Position.
            var movement = m_Transform.rotation * new Vector3(InputVector.x, 0, InputVector.y) * Time.deltaTime;
            for (int i = m_Forces.Count - 1; i >= 0; --i) {
                movement += m_Forces[i].Force * Time.deltaTime;
                m_Forces[i] = (m_Forces[i].Force, m_Forces[i].Frames - 1);
                if (m_Forces[i].Frames == 0) {
                    m_Forces.RemoveAt(i);
                }
            }
            DesiredMovement = movement;
            ForEachActive(ability => ability.UpdatePosition());
            ForEachActive(ability => ability.ApplyPosition());
            m_Transform.position += DesiredMovement;
            if (m_DesiredRotationSet) {
                m_Transform.rotation = m_DesiredRotation;
                m_DesiredRotationSet = false;
            }
            ForEachActive(ability => ability.LateUpdate());
        }

        private void ForEachActive(Action<Ability> action)
        {
            foreach (var ability in m_Abilities) {
                if (ability.IsActive) {
                    action(ability);
                }
            }
        }

        /// <summary>
        /// The character is destroyed: its abilities stop and are destroyed with it.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var ability in m_Abilities) {
                TryStopAbility(ability, true);
                ability.OnDestroy();
            }
        }
    }

    /// <summary>
    /// Reads the player's input each frame: executes the registered input events on the character, and starts and stops the
    /// abilities by their start and stop types and input names.
    /// </summary>
    public class UltimateCharacterLocomotionHandler : MonoBehaviour
    {
        private UltimateCharacterLocomotion m_CharacterLocomotion;
        private IPlayerInput m_PlayerInput;
        private readonly List<ActiveInputEvent> m_InputEvents = new List<ActiveInputEvent>();
        private readonly Dictionary<string, bool> m_PreviousButtons = new Dictionary<string, bool>();
        private readonly Dictionary<string, bool> m_CurrentButtons = new Dictionary<string, bool>();

        private void Awake()
        {
            m_CharacterLocomotion = GetComponent<UltimateCharacterLocomotion>();
            m_PlayerInput = GetComponent<IPlayerInput>();
        }

        /// <summary>
        /// Executes the event when its input is given. A button's state when it is registered does not count as a change.
        /// </summary>
        public void RegisterInputEvent(ActiveInputEvent inputEvent)
        {
            m_InputEvents.Add(inputEvent);
            if (inputEvent.InputType != ActiveInputEvent.Type.Axis && !m_PreviousButtons.ContainsKey(inputEvent.InputName)) {
                m_PreviousButtons[inputEvent.InputName] = m_PlayerInput.GetButton(inputEvent.InputName);
            }
        }

        public void UnregisterInputEvent(ActiveInputEvent inputEvent) => m_InputEvents.Remove(inputEvent);

        private void Update()
        {
            m_CharacterLocomotion.SetInput(new Vector2(m_PlayerInput.GetAxisRaw("Horizontal"), m_PlayerInput.GetAxisRaw("Vertical")),
                                           new Vector2(m_PlayerInput.GetAxisRaw("Mouse X"), m_PlayerInput.GetAxisRaw("Mouse Y")));

            foreach (var inputEvent in m_InputEvents.ToArray()) {
                switch (inputEvent.InputType) {
                    case ActiveInputEvent.Type.Axis:
                        EventHandler.ExecuteEvent(gameObject, inputEvent.EventName, m_PlayerInput.GetAxisRaw(inputEvent.InputName));
                        break;
                    case ActiveInputEvent.Type.Button:
                        if (GetButton(inputEvent.InputName, out _)) {
                            EventHandler.ExecuteEvent(gameObject, inputEvent.EventName);
                        }
                        break;
                    default:
                        var down = inputEvent.InputType == ActiveInputEvent.Type.ButtonDown;
                        if (ButtonChanged(inputEvent.InputName, down)) {
                            EventHandler.ExecuteEvent(gameObject, inputEvent.EventName);
                        }
                        break;
                }
            }

            foreach (var ability in m_CharacterLocomotion.Abilities) {
                var inputNames = ability.InputNames;
                if (!ability.IsActive) {
                    for (int i = 0; ability.Enabled && i < inputNames.Length; ++i) {
                        if (inputNames[i] == null) {
                            continue;
                        }
                        if ((ability.StartType == AbilityStartType.ButtonDown && ButtonChanged(inputNames[i], true)) ||
                            (ability.StartType == AbilityStartType.Axis && Mathf.Abs(m_PlayerInput.GetAxisRaw(inputNames[i])) > 0.1f)) {
                            if (m_CharacterLocomotion.TryStartAbility(ability, i)) {
                                break;
                            }
                        }
                    }
                } else if (ability.StopType == AbilityStopType.ButtonUp && ability.InputIndex >= 0 && ButtonChanged(inputNames[ability.InputIndex], false)) {
                    m_CharacterLocomotion.TryStopAbility(ability, false);
                }
            }

            foreach (var button in m_CurrentButtons) {
                m_PreviousButtons[button.Key] = button.Value;
            }
            m_CurrentButtons.Clear();
        }

        /// <summary>
        /// Reads the button once a frame, and what it was at the previous frame it was read (released when never read).
        /// </summary>
        private bool GetButton(string inputName, out bool wasPressed)
        {
            if (!m_CurrentButtons.TryGetValue(inputName, out var pressed)) {
                m_CurrentButtons[inputName] = pressed = m_PlayerInput.GetButton(inputName);
            }
            m_PreviousButtons.TryGetValue(inputName, out wasPressed);
            return pressed;
        }

        /// <summary>
        /// Has the button been pressed (down) or released (not down) since the previous frame it was read?
        /// </summary>
        private bool ButtonChanged(string inputName, bool down)
        {
            var pressed = GetButton(inputName, out var wasPressed);
            return pressed == down && wasPressed != down;
        }
    }
}

namespace Opsive.UltimateCharacterController.Character.MovementTypes
{
    /// <summary>
    /// Decides how the character turns and takes its input. The locomotion asks its movement type each frame.
    /// </summary>
    public abstract class MovementType
    {
        protected UltimateCharacterLocomotion m_CharacterLocomotion;
        protected ILookSource m_LookSource;
        protected Rigidbody m_Rigidbody;

        public abstract bool FirstPersonPerspective { get; }

        internal void Bind(UltimateCharacterLocomotion characterLocomotion)
        {
            m_CharacterLocomotion = characterLocomotion;
            m_LookSource = characterLocomotion.LookSource;
            m_Rigidbody = characterLocomotion.GetComponent<Rigidbody>();
        }

        /// <summary>
        /// The degrees that the character turns about its up axis this frame.
        /// </summary>
        public abstract float GetDeltaYawRotation(float characterHorizontalMovement, float characterForwardMovement, float cameraHorizontalMovement, float cameraVerticalMovement);

        public virtual Vector2 GetInputVector(Vector2 inputVector) => inputVector;

        public abstract bool UseIndependentLook(bool characterLookDirection);
    }
}

namespace Opsive.UltimateCharacterController.Character.Abilities
{
    public enum AbilityStartType { Automatic, Manual, ButtonDown, Axis, Custom }
    public enum AbilityStopType { Automatic, Manual, ButtonUp }
    public enum AbilityBoolOverride { NoOverride, True, False }

    /// <summary>How the ability starts when it is created (Automatic when not given).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultStartType : Attribute
    {
        public DefaultStartType(AbilityStartType startType) { StartType = startType; }
        public AbilityStartType StartType { get; }
    }

    /// <summary>How the ability stops when it is created (Manual when not given).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultStopType : Attribute
    {
        public DefaultStopType(AbilityStopType stopType) { StopType = stopType; }
        public AbilityStopType StopType { get; }
    }

    /// <summary>An input name of the ability when it is created.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DefaultInputName : Attribute
    {
        public DefaultInputName(string inputName, int index) { InputName = inputName; Index = index; }
        public string InputName { get; }
        public int Index { get; }
    }

    /// <summary>The animator's item state index while the ability is active.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultItemStateIndex : Attribute
    {
        public DefaultItemStateIndex(int value) { }
    }

    /// <summary>A motor setting that the ability overrides while it is active.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public abstract class AbilityBoolOverrideAttribute : Attribute
    {
        protected AbilityBoolOverrideAttribute(AbilityBoolOverride value) { }
    }

    public class DefaultUseGravity : AbilityBoolOverrideAttribute { public DefaultUseGravity(AbilityBoolOverride value) : base(value) { } }
    public class DefaultUseRootMotionPosition : AbilityBoolOverrideAttribute { public DefaultUseRootMotionPosition(AbilityBoolOverride value) : base(value) { } }
    public class DefaultUseRootMotionRotation : AbilityBoolOverrideAttribute { public DefaultUseRootMotionRotation(AbilityBoolOverride value) : base(value) { } }
    public class DefaultDetectHorizontalCollisions : AbilityBoolOverrideAttribute { public DefaultDetectHorizontalCollisions(AbilityBoolOverride value) : base(value) { } }
    public class DefaultDetectVerticalCollisions : AbilityBoolOverrideAttribute { public DefaultDetectVerticalCollisions(AbilityBoolOverride value) : base(value) { } }

    /// <summary>
    /// Something the character can do. The locomotion calls its hooks each frame; it takes its start type, stop type and
    /// input names from its attributes when created.
    /// </summary>
    public abstract class Ability
    {
        protected UltimateCharacterLocomotion m_CharacterLocomotion;
        protected GameObject m_GameObject;
        protected Transform m_Transform;
        protected CharacterLayerManager m_CharacterLayerManager;
        protected string[] m_InputNames;

        private bool m_Enabled = true;

        public AbilityStartType StartType { get; }
        public AbilityStopType StopType { get; }
        public bool IsActive { get; private set; }
        /// <summary>The index of the input name that started the ability, -1 when it was not started by input.</summary>
        public int InputIndex { get; private set; } = -1;
        public string[] InputNames { get { return m_InputNames; } set { m_InputNames = value ?? new string[0]; } }
        public virtual bool IsConcurrent => false;

        /// <summary>
        /// Can the ability start? Disabling an active ability stops it.
        /// </summary>
        public bool Enabled
        {
            get { return m_Enabled; }
            set {
                m_Enabled = value;
                if (!value && IsActive) {
                    StopAbility(true);
                }
            }
        }

        protected Ability()
        {
            var type = GetType();
            StartType = type.GetCustomAttribute<DefaultStartType>(true)?.StartType ?? AbilityStartType.Automatic;
            StopType = type.GetCustomAttribute<DefaultStopType>(true)?.StopType ?? AbilityStopType.Manual;
            var inputNames = new List<string>();
            foreach (var inputName in type.GetCustomAttributes<DefaultInputName>(true)) {
                while (inputNames.Count <= inputName.Index) {
                    inputNames.Add(null);
                }
                inputNames[inputName.Index] = inputName.InputName;
            }
            m_InputNames = inputNames.ToArray();
        }

        internal void Bind(UltimateCharacterLocomotion characterLocomotion)
        {
            m_CharacterLocomotion = characterLocomotion;
            m_GameObject = characterLocomotion.gameObject;
            m_Transform = characterLocomotion.transform;
            m_CharacterLayerManager = m_GameObject.GetComponent<CharacterLayerManager>();
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public virtual void Awake() { }
        public virtual void Start() { }
        public virtual void Update() { }
        public virtual void InactiveUpdate() { }
        public virtual void UpdateRotation() { }
        public virtual void UpdatePosition() { }
        public virtual void ApplyPosition() { }
        public virtual void LateUpdate() { }
        public virtual void OnDestroy() { }

        public virtual bool CanStartAbility() => m_Enabled;
        public virtual bool CanStopAbility(bool force) => true;

        /// <summary>
        /// Should the active ability be stopped when this one starts?
        /// </summary>
        public virtual bool ShouldStopActiveAbility(Ability activeAbility) => false;

        public bool StartAbility() => m_CharacterLocomotion.TryStartAbility(this, -1);
        public bool StopAbility(bool force = false) => m_CharacterLocomotion.TryStopAbility(this, force);

        internal void Activate(int inputIndex)
        {
            IsActive = true;
            InputIndex = inputIndex;
            AbilityStarted();
        }

        internal void Deactivate(bool force)
        {
            IsActive = false;
            AbilityStopped(force);
            InputIndex = -1;
        }

        protected virtual void AbilityStarted() { }
        protected virtual void AbilityStopped(bool force) { }
    }
}
