/*
 * Assembles a test scene in one fixed order: the character is configured while inactive, given VR
 * tracking for the chosen hand mode, and then switched on. The camera, the boxes, the pickup item
 * and the trajectory objects are built next, then the abilities, then the canvas. The ability list
 * depends on whether the character ended up with a HandHandler. Event listeners are registered
 * last, and each executed event is stored in Events as a formatted string. Colliders can be looked
 * up by box name.
 */
using System.Collections.Generic;
using System.Linq;
using Opsive.Shared.Events;
using Opsive.Shared.Input;
using Opsive.UltimateCharacterController.AddOns.VR.Character;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities.Items;
using Opsive.UltimateCharacterController.AddOns.VR.Input;
using Opsive.UltimateCharacterController.AddOns.VR.Items.Actions;
using Opsive.UltimateCharacterController.AddOns.VR.UI;
using Opsive.UltimateCharacterController.AddOns.VR.Utility.Builders;
using Opsive.UltimateCharacterController.Camera;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Character.Abilities;
using Opsive.UltimateCharacterController.Character.Abilities.Items;
using Opsive.UltimateCharacterController.FirstPersonController.Character;
using Opsive.UltimateCharacterController.FirstPersonController.Items;
using Opsive.UltimateCharacterController.Inventory;
using Opsive.UltimateCharacterController.Items;
using Opsive.UltimateCharacterController.Objects;
using Opsive.UltimateCharacterController.Objects.CharacterAssist;
using Opsive.UltimateCharacterController.Utility;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;

namespace Opsive.UltimateCharacterController.AddOns.VR.Example
{
    /// <summary>
    /// Builds the scene that Unity would load: a character with VR support added by the VRBuilder, its camera, a canvas,
    /// a floor, a steep slope, a wall to grab and an item pickup. It records the events that the add-on executes.
    /// </summary>
    public class VRScene
    {
        public GameObject Character { get; }
        public UltimateCharacterLocomotion Locomotion { get; }
        public SimulatedPlayerInput Input { get; }
        public InventoryBase Inventory { get; }
        public FirstPersonObjects FirstPersonObjects { get; }
        public HandHandler HandHandler { get; }
        public CameraController CameraController { get; }
        public UnityEngine.Camera VRCamera { get; }
        public GameObject Canvas { get; }
        public Image FadeImage { get; }
        public Dictionary<string, Collider> Colliders { get; } = new Dictionary<string, Collider>();
        public CharacterItem Item { get; }
        public TrajectoryObject Trajectory { get; }
        public Transform SurfaceIndicator { get; }
        /// <summary>The events executed since the list was last cleared, with their arguments.</summary>
        public List<string> Events { get; } = new List<string>();

        /// <summary>
        /// Builds the scene, with two hands ("two"), one hand tracker ("one") or no hand tracking ("none").
        /// </summary>
        public VRScene(string hands = "two")
        {
            FrameLoop.Reset();
            SimulatedHeadset.Reset();

            // The character is built inactive and switched on once configured, as a scene is loaded.
            Character = new GameObject("Character");
            Character.SetActive(false);
            // The character is still inactive here, so the locomotion's Awake, which adds a
            // Rigidbody if one is missing, waits until SetActive(true).
            Locomotion = Character.AddComponent<UltimateCharacterLocomotion>();
            Character.AddComponent<UltimateCharacterLocomotionHandler>();
            // The locomotion handler looks up its IPlayerInput in Awake, which runs at activation,
            // so the input component must be on the character before then.
            Input = Character.AddComponent<SimulatedPlayerInput>();
            Inventory = Character.AddComponent<InventoryBase>();
            // CreateAbilities reads this count to add one Drop and one Use for each slot, so it
            // must be set before the abilities are built.
            Inventory.SlotCount = 2;
            // Added before the abilities are bound, because Ability.Bind fetches the
            // CharacterLayerManager from the character.
            Character.AddComponent<CharacterLayerManager>();
            var firstPersonObjects = new GameObject("First Person Objects");
            firstPersonObjects.transform.SetParentOrigin(Character.transform);
            FirstPersonObjects = firstPersonObjects.AddComponent<FirstPersonObjects>();
            if (hands == "two") {
                var handObjects = new[] { new GameObject("Right Hand"), new GameObject("Left Hand") };
                var itemSlotParents = handObjects.Select(hand => {
                    var parent = new GameObject(hand.name + " Items");
                    parent.transform.SetParentOrigin(hand.transform);
                    return parent;
                }).ToArray();
                // Each hand gets its own controller, named after that hand.
                var animatorControllers = handObjects.Select(hand => new RuntimeAnimatorController { name = hand.name }).ToArray();
                VRBuilder.AddFirstPersonTwoHandTracking(Character, handObjects, animatorControllers, itemSlotParents);
            } else if (hands == "one") {
                VRBuilder.AddFirstPersonOneHandTracking(Character);
            } else {
                VRBuilder.AddFirstPersonNoHandTracking(Character);
            }
            // Adds a tracker only when the builder did not add one, so the character never has
            // two.
            if (Character.GetComponent<VRInputTracker>() == null) {
                Character.AddComponent<VRInputTracker>();
            }
            Character.SetActive(true);
            // This is null when no HandHandler was added, and CreateAbilities then leaves out
            // every hand-based ability.
            HandHandler = Character.GetComponent<HandHandler>();

            var cameraObject = new GameObject("Camera");
            cameraObject.AddComponent<UnityEngine.Camera>();
            CameraController = cameraObject.AddComponent<CameraController>();
            VRCamera = VRBuilder.CreateVRCamera(CameraController);
            CameraController.Character = Character;

            // The floor is one unit thick and centred at y -0.5, so its top surface lies at y 0.
            AddBox("Floor", new Vector3(0, -0.5f, 0), Quaternion.identity, new Vector3(10, 1, 10));
            // The slope is tilted 60 degrees about z, which is steeper than the locomotion's
            // default SlopeLimit of 40.
            AddBox("Slope", new Vector3(-3, 0.5f, 0), Quaternion.Euler(0, 0, -60), new Vector3(2, 0.2f, 4));
            // The wall is 2 high and centred at y 1, so it spans from the floor at y 0 up to y 2.
            AddBox("Wall", new Vector3(3, 1, 0), Quaternion.identity, new Vector3(0.2f, 2, 2));
            var pickup = AddBox("Pickup", new Vector3(0.3f, 1, 0.5f), Quaternion.identity, new Vector3(0.2f, 0.2f, 0.2f));
            // The pickup box is a trigger rather than a solid collider.
            pickup.isTrigger = true;
            var item = new GameObject("Throwable Item");
            // The item starts inactive and sits under the pickup.
            item.SetActive(false);
            item.transform.SetParentOrigin(pickup.transform);
            Item = item.AddComponent<CharacterItem>();
            var perspectiveItem = item.AddComponent<FirstPersonPerspectiveItem>();
            perspectiveItem.PivotPositionSpring.Value = new Vector3(0, -0.05f, 0.1f);
            perspectiveItem.PivotRotationSpring.Value = new Vector3(10, 0, 0);
            item.AddComponent<VRThrowableItem>();
            // The pickup holds a reference to the item it hands over.
            pickup.gameObject.AddComponent<ItemPickup>().CharacterItem = Item;

            var trajectory = new GameObject("Trajectory");
            trajectory.AddComponent<LineRenderer>();
            Trajectory = trajectory.AddComponent<TrajectoryObject>();
            var surfaceIndicator = new GameObject("Surface Indicator");
            surfaceIndicator.AddComponent<Renderer>();
            SurfaceIndicator = surfaceIndicator.transform;

            // The trajectory and the surface indicator must exist before this line, because
            // Teleport and Dash are created holding them. The character is already active, so the
            // Abilities setter binds each ability and wakes it at once.
            Locomotion.Abilities = CreateAbilities(HandHandler != null);

            // The canvas is switched on once built so that its scripts find the fade image and the VR camera.
            Canvas = new GameObject("Canvas");
            Canvas.SetActive(false);
            Canvas.AddComponent<FollowVRCameraCanvas>();
            var fade = new GameObject("Fade");
            fade.transform.SetParentOrigin(Canvas.transform);
            FadeImage = fade.AddComponent<Image>();
            FadeImage.color = Color.black;
            fade.AddComponent<UIFade>().OnDeathFadeDuration = 1;
            Canvas.SetActive(true);

            RecordEvents();
        }

        /// <summary>
        /// The add-on's abilities. Those that would fight each other are off until turned on.
        /// </summary>
        private Ability[] CreateAbilities(bool hands)
        {
            var abilities = new List<Ability>();
            if (hands) {
                // Slot 0 is the right hand and slot 1 the left. Both the finger indicators and the
                // holds use this pairing.
                abilities.Add(new FingerIndicator { SlotID = 0, Prefix = "Right" });
                abilities.Add(new FingerIndicator { SlotID = 1, Prefix = "Left" });
                abilities.Add(new Hold { SlotID = 0, InputNames = new[] { "Right Hand Trigger" } });
                abilities.Add(new Hold { SlotID = 1, InputNames = new[] { "Left Hand Trigger" } });
                // With SlotCount 2, this adds four abilities in the order Drop 0, Use 0, Drop 1,
                // Use 1. The locomotion updates abilities in array order, and GetAbility<T>
                // returns the first match.
                for (int slot = 0; slot < Inventory.SlotCount; ++slot) {
                    abilities.Add(new Drop { SlotID = slot });
                    abilities.Add(new Use { SlotID = slot });
                }
                abilities.Add(new FlickReload { SlotID = 0 });
                abilities.Add(new GrabAndMove());
                // Teleport and Dash share one trajectory and one indicator. Both start disabled,
                // so TryStartAbility refuses them until Enabled is set.
                abilities.Add(new Teleport { TrajectoryObject = Trajectory, SurfaceIndicator = SurfaceIndicator, Enabled = false });
                abilities.Add(new Dash { TrajectoryObject = Trajectory, SurfaceIndicator = SurfaceIndicator, Enabled = false });
            }
            // DirectionalRotate is left enabled. The movement abilities after it are disabled,
            // which also skips their InactiveUpdate.
            abilities.Add(new DirectionalRotate());
            abilities.Add(new FreeMovement { Enabled = false });
            abilities.Add(new RotateWithHead { Enabled = false });
            abilities.Add(new MoveInPlace { Enabled = false });
            abilities.Add(new ArmSwing { Enabled = false });
            return abilities.ToArray();
        }

        private Collider AddBox(string name, Vector3 position, Quaternion rotation, Vector3 size)
        {
            var box = new GameObject(name);
            box.transform.SetPositionAndRotation(position, rotation);
            var collider = box.AddComponent<BoxCollider>();
            collider.size = size;
            // Storing by name means a second box with the same name replaces the first in the
            // lookup.
            Colliders[name] = collider;
            return collider;
        }

        /// <summary>
        /// Records the events that the add-on and the character execute.
        /// </summary>
        private void RecordEvents()
        {
            // The first two events are registered without a target object. The rest are registered
            // on the character, the object that the locomotion and handler execute their events
            // on.
            EventHandler.RegisterEvent<XRNode, int, bool>("OnTrackedNodeStatusChange", (node, index, tracked) => Record("OnTrackedNodeStatusChange", node, index, tracked));
            EventHandler.RegisterEvent("OnRecenterTracking", () => Record("OnRecenterTracking"));
            // The locomotion executes this event from SetPositionAndRotation, passing its
            // snapAnimator flag.
            EventHandler.RegisterEvent<bool>(Character, "OnCharacterImmediateTransformChange", snap => Record("OnCharacterImmediateTransformChange", snap));
            EventHandler.RegisterEvent<float>(Character, "OnStartUIFade", duration => Record("OnStartUIFade", duration));
            EventHandler.RegisterEvent(Character, "OnFadeUI", () => Record("OnFadeUI"));
            EventHandler.RegisterEvent(Character, "OnFadeUIComplete", () => Record("OnFadeUIComplete"));
            // Items are recorded by name, so entries compare as plain text.
            EventHandler.RegisterEvent<CharacterItem, int>(Character, "OnAbilityWillEquipItem", (item, slot) => Record("OnAbilityWillEquipItem", item.name, slot));
            EventHandler.RegisterEvent<CharacterItem, int>(Character, "OnInventoryRemoveItem", (item, slot) => Record("OnInventoryRemoveItem", item.name, slot));
            EventHandler.RegisterEvent<bool>(Character, "OnInputControllerConnected", connected => Record("OnInputControllerConnected", connected));
        }

        private void Record(string eventName, params object[] arguments)
        {
            // The invariant culture keeps numbers independent of locale. For example,
            // Record("OnStartUIFade", 1f) stores "OnStartUIFade(1)",
            // Record("OnAbilityWillEquipItem", "Throwable Item", 0) stores
            // "OnAbilityWillEquipItem(Throwable Item, 0)", and an event with no arguments stores
            // "OnFadeUI()".
            Events.Add(eventName + "(" + string.Join(", ", arguments.Select(argument => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", argument))) + ")");
        }
    }
}
