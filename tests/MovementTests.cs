/*
 * Drives an example session through text commands to check the abilities that turn and move the
 * character. Each test builds its own session with two hands and the Play.Tracked poses, switches
 * an ability on, then poses nodes and steps frames. Afterwards it reads the character's transform.
 * Ability settings are changed through GetAbility before the "on" command runs, so the ability
 * starts with them. Position and Yaw read the character transform, and Bob raises and lowers a
 * node one frame at a time to simulate stepping in place.
 */
using System;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities;
using Opsive.UltimateCharacterController.Game;
using UnityEngine;
using Xunit;

namespace Opsive.UltimateCharacterController.AddOns.VR.Tests
{
    /// <summary>
    /// The abilities that turn and move the character.
    /// </summary>
    public class MovementTests
    {
        /// <summary>
        /// World position of the character; the tests expect it to stay at the origin whenever no
        /// movement should happen.
        /// </summary>
        private static Vector3 Position(Example.Session session) => session.Scene.Character.transform.position;
        /// <summary>
        /// Yaw comes from eulerAngles, so it always lies in 0 to 360 and a turn to the left by 45
        /// reads as 315.
        /// </summary>
        private static float Yaw(Example.Session session) => session.Scene.Character.transform.eulerAngles.y;

        /// <summary>
        /// Moves the node up and down by the height, one frame each way.
        /// </summary>
        private static void Bob(Example.Session session, string node, float height, int frames)
        {
            // Even frames lift the node to base plus height and odd frames return it to base, so
            // ten frames give five rises and five falls, each of one height.
            for (int i = 0; i < frames; ++i) {
                // These base heights match the head and controller heights posed by Play.Tracked,
                // so the first bob moves the node only by the height.
                var y = node == "head" ? 1.7f : 1.2f;
                // The invariant format keeps a period as the decimal separator whatever the
                // culture, so the command reads the same numbers.
                Play.Commands(session, FormattableString.Invariant($"pose {node} 0 {(i % 2 == 0 ? y + height : y)} 0"), "step 1");
            }
        }

        [Fact]
        public void FreeMovementTurnsTheCharacterToTheCamerasRotation()
        {
            var session = Play.Session("two", Play.Tracked);
            // The six numbers are the position and then the Euler angles, so the head turns 90
            // degrees about the vertical axis.
            Play.Commands(session, "on FreeMovement", "pose head 0 1.7 0 0 90 0", "step 2");

            Play.Near(90, Yaw(session));
            // A zero angle means the character's full rotation equals the VR camera's, not just
            // its yaw.
            Play.Near(0, Quaternion.Angle(session.Scene.VRCamera.transform.rotation, session.Scene.Character.transform.rotation));
        }

        [Fact]
        public void RotateWithHeadFollowsTheHeadsYawAndHolds()
        {
            var session = Play.Session("two", Play.Tracked);
            // The head is pitched 10 degrees as well as yawed 45, but only the yaw reaches the
            // character, as the next checks show.
            Play.Commands(session, "on RotateWithHead", "pose head 0 1.7 0 10 45 0", "step 2");
            Play.Near(45, Yaw(session));
            Play.Near(0, session.Scene.Character.transform.eulerAngles.x);

            // Five frames with no new pose must not undo the turn.
            Play.Commands(session, "step 5");
            Play.Near(45, Yaw(session));
        }

        [Fact]
        public void MoveInPlaceMovesForwardWhileTheHeadBobs()
        {
            var session = Play.Session("two", Play.Tracked);
            Play.Commands(session, "on MoveInPlace", "step 1");
            // No position check runs between enabling and bobbing, so only the ten bobs are
            // counted.
            Bob(session, "head", 0.02f, 10);

            // Each bob of 0.02 times the speed multiplier is clamped to the maximum input of 2.
            Play.Near(new Vector3(0, 0, 10 * 2 / 60f), Position(session));
            // When the bobbing stops, the character must not keep drifting.
            Play.Commands(session, "step 5");
            Play.Near(new Vector3(0, 0, 10 * 2 / 60f), Position(session));
        }

        [Fact]
        public void MoveInPlaceCountsTheChosenHands()
        {
            var session = Play.Session("two", Play.Tracked);
            var moveInPlace = session.Scene.Locomotion.GetAbility<MoveInPlace>();
            moveInPlace.MoveWithHead = false;
            moveInPlace.HandMovement = MoveInPlace.HandMovementOptions.RightHand;
            Play.Commands(session, "on MoveInPlace", "step 1");

            // With MoveWithHead off, a bobbing head gives no movement at all.
            Bob(session, "head", 0.02f, 4);
            Play.Near(Vector3.zero, Position(session));
            Bob(session, "right", 0.004f, 4);
            // Four bobs of the right hand give four frames at 1 each, where the head's larger bobs
            // were clamped to 2.
            Play.Near(new Vector3(0, 0, 4 * 1 / 60f), Position(session));
        }

        [Fact]
        public void MoveInPlaceWithNoNodeLogsItsErrorAndStops()
        {
            var session = Play.Session("two", Play.Tracked);
            var moveInPlace = session.Scene.Locomotion.GetAbility<MoveInPlace>();
            // With only the head turned off and the hand option left as it is, the ability finds
            // no node to follow.
            moveInPlace.MoveWithHead = false;

            var output = Play.Output(() => Play.Commands(session, "on MoveInPlace", "step 1"));
            Assert.Contains("Error: At least one node must be tracked in order to move in place.", output);
            // After logging, the ability stops itself instead of staying active with nothing to
            // track.
            Assert.False(moveInPlace.IsActive);
        }

        [Fact]
        public void ArmSwingMovesForwardWhileBothControllersSwing()
        {
            var session = Play.Session("two", Play.Tracked);
            // From the Tracked poses the right hand rises 0.1 and moves 0.1 forward while the left
            // falls by as much and moves back, so both controllers swing in one frame.
            Play.Commands(session, "on ArmSwing", "step 1", "pose right 0.2 1.3 0.4", "pose left -0.2 1.1 0.2", "step 1");
            Play.Near(new Vector3(0, 0, 2 / 60f), Position(session));

            // Movements under the minimum distance, or an untracked hand, give no movement.
            Play.Commands(session, "pose right 0.2 1.32 0.4", "pose left -0.2 1.12 0.2", "step 1");
            Play.Near(new Vector3(0, 0, 2 / 60f), Position(session));
            // With the left hand untracked, even a large swing of the right hand adds nothing.
            Play.Commands(session, "untrack left", "pose right 0.2 1.1 0.2", "step 1");
            Play.Near(new Vector3(0, 0, 2 / 60f), Position(session));
        }

        [Fact]
        public void GrabAndMoveKeepsTheHandOnTheGrabbedPointAndPushesOnRelease()
        {
            // The hand's velocity is set before the Tracked poses, so it is already in place when
            // the hand grabs.
            var session = Play.Session("two", "velocity right 0 0 1");
            Play.Commands(session, Play.Tracked);
            Play.Commands(session, "enter right Wall", "press Right Hand Trigger", "step 1",
                          "pose right 0.2 1.2 0.5", "step 2");
            Play.Near(new Vector3(0, 0, -0.2f), Position(session));

            // The hand's velocity of 1 times the force multiplier of 20, spread over 10 frames.
            Play.Commands(session, "release Right Hand Trigger", "step 12");
            Assert.False(session.Scene.Locomotion.GetAbility<GrabAndMove>().IsActive);
            // Twelve frames are enough for the push to finish, so the position holds the whole
            // push of 20 / 60.
            Play.Near(new Vector3(0, 0, -0.2f + 20 / 60f), Position(session));
        }

        [Fact]
        public void GrabAndMoveIgnoresTriggersAndWrongLayers()
        {
            var session = Play.Session("two", Play.Tracked);
            var grabAndMove = session.Scene.Locomotion.GetAbility<GrabAndMove>();
            // Putting the wall on the Character layer makes it a surface that GrabAndMove must not
            // grab.
            session.Scene.Colliders["Wall"].gameObject.layer = LayerManager.Character;
            Play.Commands(session, "enter right Wall", "press Right Hand Trigger", "step 1", "release Right Hand Trigger", "step 1");
            Assert.False(grabAndMove.IsActive);

            // The second case uses the Pickup collider, and it also leaves the ability inactive.
            Play.Commands(session, "enter right Pickup", "press Right Hand Trigger", "step 1");
            Assert.False(grabAndMove.IsActive);
        }

        [Fact]
        public void DirectionalRotateTurnsAfterTheFadeAndStopsWhenItCompletes()
        {
            var session = Play.Session("two", Play.Tracked);
            var rotate = session.Scene.Locomotion.GetAbility<DirectionalRotate>();
            // The stick is held right for two frames and then let go, which is enough to start the
            // turn.
            Play.Commands(session, "axis Right Horizontal Movement 1", "step 2", "axis Right Horizontal Movement 0");
            Assert.Contains("OnStartUIFade(0.5)", session.Scene.Events);
            // The fade has only started, so the character has not turned yet.
            Play.Near(0, Yaw(session));

            Play.Commands(session, "step 17");
            Play.Near(45, Yaw(session));
            // The 45-degree turn happens on OnFadeUI, that is while the screen is dark. It is then
            // followed by an immediate transform change.
            Assert.Equal(new[] { "OnFadeUI()", "OnCharacterImmediateTransformChange(False)" }, session.Scene.Events.GetRange(session.Scene.Events.Count - 2, 2));
            // The ability stays active after the turn until the fade has finished.
            Assert.True(rotate.IsActive);
            Play.Commands(session, "step 16");
            Assert.Equal("OnFadeUIComplete()", session.Scene.Events[^1]);
            Assert.False(rotate.IsActive);
        }

        [Fact]
        public void DirectionalRotateWithoutTheFadeTurnsAtOnceByItsThresholdAndAxes()
        {
            var session = Play.Session("two", Play.Tracked);
            var rotate = session.Scene.Locomotion.GetAbility<DirectionalRotate>();
            // Without waiting for the fade, the turn happens in the frame the stick passes its
            // threshold.
            rotate.WaitForFade = false;

            // A half push of the stick stays under the threshold, so three frames give no turn.
            Play.Commands(session, "axis Right Horizontal Movement -0.5", "step 3");
            Play.Near(0, Yaw(session));
            Play.Commands(session, "axis Right Horizontal Movement -1", "step 1");
            // A full push left turns 45 degrees at once, read as 315.
            Play.Near(315, Yaw(session));
            // The turn is complete in that frame, so the ability is already stopped.
            Assert.False(rotate.IsActive);

            // The vertical axis turns the pitch only with PitchRotation.
            Play.Commands(session, "axis Right Horizontal Movement 0", "axis Right Vertical Movement 1", "step 3");
            Play.Near(0, session.Scene.Character.transform.eulerAngles.x);
            rotate.PitchRotation = true;
            Play.Commands(session, "step 1");
            Play.Near(45, session.Scene.Character.transform.eulerAngles.x);
        }
    }
}
