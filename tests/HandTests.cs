/*
 * Checks the hand handler and the hands at play time. It covers where each hand is placed from its
 * controller and the handler's offsets, hiding while untracked, and velocity averaging. It also
 * covers how trigger entry and exit decide whether Hold or GrabAndMove starts, the error when
 * neither exists, and the throwable item's velocity. Each test starts a two-hand session, most
 * with the Play.Tracked poses, drives it with commands such as pose, velocity, enter, exit, press
 * and step, and then reads the hands' transforms and the abilities' state.
 */
using Opsive.UltimateCharacterController.AddOns.VR.Character;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities.Items;
using Opsive.UltimateCharacterController.AddOns.VR.Items.Actions;
using Opsive.UltimateCharacterController.Character.Abilities;
using UnityEngine;
using Xunit;

namespace Opsive.UltimateCharacterController.AddOns.VR.Tests
{
    /// <summary>
    /// The two tracked hands, their triggers and the throwable item's velocity.
    /// </summary>
    public class HandTests
    {
        [Fact]
        public void EachHandFollowsItsControllerPlusTheOffsets()
        {
            var session = Play.Session("two", Play.Tracked);
            var handHandler = session.Scene.HandHandler;
            handHandler.PositionOffset = new Vector3(0, 0, 0.1f);
            handHandler.RotationOffset = new Vector3(0, 10, 0);
            // Right controller at (0.3, 1.1, 0.2) yawed 30: the z offset of 0.1 lands the hand at
            // z 0.3 with x still 0.3, so the position offset is added without turning it by the 30
            // degree yaw. The rotation offset of 10 gives a yaw of 40. The left hand ends at
            // (-0.2, 1.2, 0.4) under the same offsets.
            Play.Commands(session, "pose right 0.3 1.1 0.2 0 30 0", "step 1");

            Play.Near(new Vector3(0.3f, 1.1f, 0.3f), handHandler.RightHand.position);
            Play.Near(40, handHandler.RightHand.eulerAngles.y);
            Play.Near(new Vector3(-0.2f, 1.2f, 0.4f), handHandler.LeftHand.position);
        }

        [Fact]
        public void AnUntrackedHandIsHiddenUntilTrackedAgain()
        {
            var session = Play.Session("two", Play.Tracked);
            var leftHand = session.Scene.HandHandler.LeftHand.gameObject;

            // Untracking hides the hand's game object on the next frame, and a new pose shows it
            // again.
            Play.Commands(session, "untrack left", "step 1");
            Assert.False(leftHand.activeSelf);
            Play.Commands(session, "pose left -0.2 1.2 0.3", "step 1");
            Assert.True(leftHand.activeSelf);
        }

        [Fact]
        public void TheHandVelocityIsAveragedOverTheHistory()
        {
            var session = Play.Session("two", "pose right 0.2 1.2 0.3", "velocity right 0 0 1", "step 10");
            var handHandler = session.Scene.HandHandler;

            Play.Near(new Vector3(0, 0, 1), handHandler.GetVelocity(handHandler.RightHandSlot));
            // Ten samples at 1 then ten at 3 average to 2, so all twenty frames are still in the
            // history.
            Play.Commands(session, "velocity right 0 0 3", "step 10");
            Play.Near(new Vector3(0, 0, 2), handHandler.GetVelocity(handHandler.RightHandSlot));
        }

        [Fact]
        public void AnEquippedItemsPivotSpringsOffsetItsHand()
        {
            var session = Play.Session("two", Play.Tracked);
            // With the item held, the hand lands at (0.2, 1.15, 0.4) pitched 10 degrees instead of
            // at the controller's pose.
            Play.Commands(session, "enter right Pickup", "press Right Hand Trigger", "step 1");

            var rightHand = session.Scene.HandHandler.RightHand;
            Play.Near(new Vector3(0.2f, 1.15f, 0.4f), rightHand.position);
            Play.Near(10, rightHand.eulerAngles.x);
        }

        [Fact]
        public void ADisconnectedControllerStopsTheHandsFollowing()
        {
            var session = Play.Session("two", Play.Tracked);
            var rightHand = session.Scene.HandHandler.RightHand;

            // While the controller is reported disconnected the handler is disabled, so the new
            // pose is ignored. After reconnecting, the next frame takes the pose that was set
            // while disconnected.
            Play.Commands(session, "connected false", "pose right 0.5 1.2 0.3", "step 1");
            Assert.False(session.Scene.HandHandler.enabled);
            Play.Near(new Vector3(0.2f, 1.2f, 0.3f), rightHand.position);
            Play.Commands(session, "connected true", "step 1");
            Play.Near(new Vector3(0.5f, 1.2f, 0.3f), rightHand.position);
        }

        [Fact]
        public void APickupInTheHandsTriggerIsHeldUntilItLeaves()
        {
            var session = Play.Session("two", Play.Tracked);
            var hold = session.Scene.Locomotion.GetAbility<Hold>();

            // A pickup that entered and then left the trigger before the press is not held; only
            // one still inside the trigger at the press starts Hold.
            Play.Commands(session, "enter right Pickup", "exit right Pickup", "press Right Hand Trigger", "step 1");
            Assert.False(hold.IsActive);
            Play.Commands(session, "release Right Hand Trigger", "step 1", "enter right Pickup", "press Right Hand Trigger", "step 1");
            Assert.True(hold.IsActive);
        }

        [Fact]
        public void AColliderInTheHandsTriggerIsGrabbedWithThatHand()
        {
            var session = Play.Session("two", Play.Tracked);
            var grabAndMove = session.Scene.Locomotion.GetAbility<GrabAndMove>();

            Play.Commands(session, "enter left Wall", "exit left Wall", "press Left Hand Trigger", "step 1");
            Assert.False(grabAndMove.IsActive);
            Play.Commands(session, "release Left Hand Trigger", "step 1", "enter left Wall", "press Left Hand Trigger", "step 1");
            Assert.True(grabAndMove.IsActive);
            // InputIndex 1 matches the left hand, whose trigger the wall entered.
            Assert.Equal(1, grabAndMove.InputIndex);
        }

        [Fact]
        public void AHandWithNeitherHoldNorGrabAndMoveLogsItsErrorAndIsDisabled()
        {
            var session = Play.Session("two", "pose right 0.2 1.2 0.3");
            // With FreeMovement as the only ability, the hand has neither Hold nor GrabAndMove;
            // the error is logged on the next frame and the right hand's Hand component is
            // disabled.
            session.Scene.Locomotion.Abilities = new Ability[] { new FreeMovement() };

            var output = Play.Output(() => Play.Commands(session, "step 1"));
            Assert.Contains("Error: The Hand component requires the Hold ability with slot ID 0 or the GrabAndMove ability", output);
            Assert.False(session.Scene.HandHandler.RightHand.GetComponent<Hand>().enabled);
        }

        [Fact]
        public void TheThrowVelocityMultipliesTheForwardHandVelocitiesAndAveragesThem()
        {
            var session = Play.Session("two", Play.Tracked);
            Play.Commands(session, "enter right Pickup", "press Right Hand Trigger", "step 1");
            // Equipped this frame: no velocity is recorded yet.
            var throwable = session.Scene.Item.GetComponent<VRThrowableItem>();
            Assert.Equal(Vector3.zero, throwable.GetVelocity());
            // The four samples are (0, 0, 15) twice and (1, 0, 0) twice. Their average is (0.5, 0,
            // 7.5), and 3 times that is the asserted value.
            Play.Commands(session, "velocity right 0 0 1", "step 2", "velocity right 1 0 0", "step 2");

            // Two forward velocities of 1 times 15 and two sideways of 1, averaged, times 3.
            Play.Near(new Vector3(1.5f, 0, 22.5f), throwable.GetVelocity());
        }
    }
}
