/*
 * Checks the VR builder's editor-time setup of a character, and the first person VR movement type
 * at play time. Each builder test makes a fresh inactive character through Character, calls an Add
 * method, and asserts the components and settings it leaves. Where there is a Remove method, the
 * test calls it and asserts that the matching Has check turns false. Bad calls are checked by
 * capturing the logged output with Play.Output, then asserting on the error text and that nothing
 * was added. The play-time tests start a session by a hand-tracking mode name and drive it with
 * text commands such as axis and step.
 */
using System.Linq;
using Opsive.UltimateCharacterController.AddOns.VR.Character;
using Opsive.UltimateCharacterController.AddOns.VR.Character.MovementTypes;
using Opsive.UltimateCharacterController.AddOns.VR.Input;
using Opsive.UltimateCharacterController.AddOns.VR.Utility.Builders;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Character.Abilities;
using Opsive.UltimateCharacterController.Character.Abilities.Items;
using Opsive.UltimateCharacterController.FirstPersonController.Character;
using Opsive.UltimateCharacterController.FirstPersonController.Character.Identifiers;
using Opsive.UltimateCharacterController.Inventory;
using Opsive.UltimateCharacterController.Items;
using Opsive.UltimateCharacterController.Utility;
using Opsive.UltimateCharacterController.VR;
using UnityEngine;
using Xunit;

namespace Opsive.UltimateCharacterController.AddOns.VR.Tests
{
    /// <summary>
    /// The VR builder and the first person VR movement type.
    /// </summary>
    public class BuilderTests
    {
        /// <summary>
        /// A character as the editor holds it: inactive, with the locomotion and, when asked, first person objects.
        /// </summary>
        private static GameObject Character(bool firstPersonObjects = true)
        {
            // Resets the shared frame loop before anything is built, so each test starts from the
            // same loop state.
            FrameLoop.Reset();
            var character = new GameObject("Character");
            character.SetActive(false);
            character.AddComponent<UltimateCharacterLocomotion>();
            if (firstPersonObjects) {
                // The builder's Add methods look for this component under the character and log an
                // error without it, as the bad-call tests assert by passing false.
                new GameObject("First Person Objects").AddComponent<FirstPersonObjects>().transform.SetParentOrigin(character.transform);
            }
            return character;
        }

        /// <summary>
        /// Plain named game objects to pass as hands; for example, Hands(2) gives "Hand 0" and
        /// "Hand 1".
        /// </summary>
        private static GameObject[] Hands(int count) => Enumerable.Range(0, count).Select(i => new GameObject("Hand " + i)).ToArray();

        /// <summary>
        /// Adding two-hand tracking keeps the very same ability array and takes the ItemSetManager
        /// away. The hand at index 1 gets ID 1 for both its first person object and the item slot
        /// among its children, so a hand's index and its slot stay paired.
        /// </summary>
        [Fact]
        public void TwoHandTrackingIsAddedAndRemoved()
        {
            var character = Character();
            character.AddComponent<ItemSetManager>();
            var abilities = new Ability[] { new Drop() };
            character.GetComponent<UltimateCharacterLocomotion>().Abilities = abilities;
            var hands = Hands(2);
            var controller = new RuntimeAnimatorController();
            // The same array serves as the hands and as the fourth argument, and one animator
            // controller is passed for both hands.
            VRBuilder.AddFirstPersonTwoHandTracking(character, hands, new[] { controller, controller }, hands);

            Assert.True(VRBuilder.HasFirstPersonTwoHandTracking(character));
            Assert.Same(abilities, character.GetComponent<UltimateCharacterLocomotion>().Abilities);
            Assert.Null(character.GetComponent<ItemSetManager>());
            var collider = hands[1].GetComponent<SphereCollider>();
            Assert.True(collider.isTrigger);
            Assert.Equal(0.2f, collider.radius);
            Assert.True(hands[1].GetComponent<Rigidbody>().isKinematic);
            Assert.Equal(1u, hands[1].GetComponent<FirstPersonBaseObject>().ID);
            Assert.Same(controller, hands[1].GetComponent<Animator>().runtimeAnimatorController);
            Assert.NotNull(hands[1].GetComponent<ChildAnimatorMonitor>());
            Assert.Equal(1, hands[1].GetComponentInChildren<CharacterItemSlot>().ID);

            // Removal must take away the HandHandler and every Hand, including any on inactive
            // children, since GetComponentsInChildren is asked to include inactive objects.
            VRBuilder.RemoveFirstPersonTwoHandTracking(character);
            Assert.False(VRBuilder.HasFirstPersonTwoHandTracking(character));
            Assert.Null(character.GetComponent<HandHandler>());
            Assert.Empty(character.transform.GetComponentsInChildren<Hand>(true));
        }

        /// <summary>
        /// Each bad call must log its error and leave no two-hand tracking: a character without
        /// first person objects, one hand instead of two, and a null hand.
        /// </summary>
        [Fact]
        public void TwoHandTrackingRefusesABadCall()
        {
            var output = Play.Output(() => VRBuilder.AddFirstPersonTwoHandTracking(Character(false), Hands(2), null, null));
            Assert.Contains("Error: Unable to add hands - the FirstPersonObjects component doesn't exist.", output);

            var character = Character();
            output = Play.Output(() => VRBuilder.AddFirstPersonTwoHandTracking(character, Hands(1), null, null));
            Assert.Contains("Error: Two hands must be specified.", output);
            Assert.False(VRBuilder.HasFirstPersonTwoHandTracking(character));

            // Hands(1)[0] is a real object at index 0, so only index 1 is null and the error names
            // that index.
            output = Play.Output(() => VRBuilder.AddFirstPersonTwoHandTracking(character, new[] { Hands(1)[0], null }, new RuntimeAnimatorController[2], Hands(2)));
            Assert.Contains("Error: The hand at index 1 is null.", output);
            Assert.False(VRBuilder.HasFirstPersonTwoHandTracking(character));
        }

        /// <summary>
        /// One-hand tracking turns off the first person objects and their crosshair rotation and
        /// sets the motor rotation speed to 1000; removing it takes the HandTracker off the first
        /// person objects again.
        /// </summary>
        [Fact]
        public void OneHandTrackingIsAddedWithItsInputTrackerAndRemoved()
        {
            var character = Character();
            VRBuilder.AddFirstPersonOneHandTracking(character);

            Assert.True(VRBuilder.HasFirstPersonOneHandTracking(character));
            Assert.NotNull(character.GetComponent<VRInputTracker>());
            var firstPersonObjects = character.GetComponentInChildren<FirstPersonObjects>();
            Assert.False(firstPersonObjects.RotateWithCrosshairs);
            Assert.False(firstPersonObjects.enabled);
            Assert.Equal(1000, character.GetComponent<UltimateCharacterLocomotion>().MotorRotationSpeed);

            VRBuilder.RemoveFirstPersonOneHandTracking(character);
            Assert.False(VRBuilder.HasFirstPersonOneHandTracking(character));
            Assert.Null(firstPersonObjects.GetComponent<HandTracker>());

            // This is the same missing-objects error text that two-hand tracking logs.
            var output = Play.Output(() => VRBuilder.AddFirstPersonOneHandTracking(Character(false)));
            Assert.Contains("Error: Unable to add hands - the FirstPersonObjects component doesn't exist.", output);
        }

        [Fact]
        public void NoHandTrackingSetsTheFirstPersonVRMovementType()
        {
            var character = Character();
            VRBuilder.AddFirstPersonNoHandTracking(character);
            Assert.IsType<FirstPersonVR>(character.GetComponent<UltimateCharacterLocomotion>().ActiveMovementType);

            // Without first person objects the call logs its error and sets no movement type, so
            // the active one stays null.
            var withoutObjects = Character(false);
            var output = Play.Output(() => VRBuilder.AddFirstPersonNoHandTracking(withoutObjects));
            Assert.Contains("Error: Unable to add - the FirstPersonObjects component doesn't exist.", output);
            Assert.Null(withoutObjects.GetComponent<UltimateCharacterLocomotion>().ActiveMovementType);
        }

        /// <summary>
        /// The camera must sit two levels below the camera controller, with a pivot named "VR
        /// Camera Pivot" in between.
        /// </summary>
        [Fact]
        public void TheVRCameraIsCreatedOnceUnderAPivot()
        {
            var session = Play.Session("two");
            var cameraController = session.Scene.CameraController;
            var camera = session.Scene.VRCamera;

            Assert.Equal("VR Camera Pivot", camera.transform.parent.name);
            Assert.Same(cameraController.transform, camera.transform.parent.parent);
            Assert.Equal(0.01f, camera.nearClipPlane);
            Assert.NotNull(camera.GetComponent<AudioListener>());
            Assert.NotNull(camera.GetComponent<VRCameraIdentifier>());
            Assert.NotNull(camera.GetComponent<HeadTracker>());

            // A second CreateVRCamera call returns the existing camera, and the controller still
            // holds only one camera with a VRCameraIdentifier, so the call can repeat without
            // making a duplicate.
            Assert.Same(camera, VRBuilder.CreateVRCamera(cameraController));
            Assert.Single(cameraController.GetComponentsInChildren<UnityEngine.Camera>(), c => c.GetComponent<VRCameraIdentifier>() != null);
        }

        [Fact]
        public void FirstPersonVRBlocksMovementInputAndYaw()
        {
            // With blocking left on, ten frames of full forward and mouse X input leave the
            // character at the origin with yaw 0.
            var session = Play.Session("none", "axis Vertical 1", "axis Mouse X 1", "step 10");

            Play.Near(Vector3.zero, session.Scene.Character.transform.position);
            Play.Near(0, session.Scene.Character.transform.eulerAngles.y);
        }

        [Fact]
        public void FirstPersonVRWithoutBlockingTurnsTowardTheLookInputRelativeToTheLookSource()
        {
            var session = Play.Session("none");
            ((FirstPersonVR)session.Scene.Locomotion.ActiveMovementType).BlockInput = false;
            // One frame of mouse X at 1 turns the character to a yaw of 90.
            Play.Commands(session, "axis Mouse X 1", "step 1");
            Play.Near(90, session.Scene.Character.transform.eulerAngles.y);

            // The look source turned right: looking forward from it turns the character right.
            session.Scene.CameraController.transform.rotation = Quaternion.Euler(0, 45, 0);
            // Mouse Y alone, read from a look source yawed 45 degrees, turns the character from 90
            // back to 45: the look input's direction is taken relative to the look source.
            Play.Commands(session, "axis Mouse X 0", "axis Mouse Y 1", "step 2");
            Play.Near(45, session.Scene.Character.transform.eulerAngles.y);

            // Sixty frames of forward input carry the character one unit along its 45 degree
            // heading: sin 45 and cos 45 are both about 0.707, so x and z end up equal.
            Play.Commands(session, "axis Mouse Y 0", "axis Vertical 1", "step 60");
            Play.Near(new Vector3(0.707f, 0, 0.707f), session.Scene.Character.transform.position, 0.01f);
        }
    }
}
