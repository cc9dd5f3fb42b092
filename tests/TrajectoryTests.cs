/*
 * Checks the Teleport and Dash abilities, which aim a trajectory from a controller and move the
 * character to where it lands. Aim builds a session for a given device, with the head and both
 * controllers posed and the right controller's rotation set by the test. It then switches
 * DirectionalRotate off and the tested ability on. The tests then start the ability and step
 * frames so the arc is drawn, and commit with Right Thumb Near Touch or the thumbstick. Afterwards
 * they check the line renderer, the surface indicator, the character's pose and the ability state.
 */
using Opsive.Shared.StateSystem;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities;
using UnityEngine;
using Xunit;

namespace Opsive.UltimateCharacterController.AddOns.VR.Tests
{
    /// <summary>
    /// Teleport and dash along a trajectory.
    /// </summary>
    public class TrajectoryTests
    {
        // The right controller pointing 30 degrees down at the floor ahead hits it at (0.2, 0, 2.03).
        private static readonly Vector3 s_FloorTarget = new Vector3(0.2f, 0.01f, 0.3f + 1.7320508f);

        private static Example.Session Aim(string ability, string device, string rightPose)
        {
            // DirectionalRotate is turned off because it also reacts to the right horizontal axis
            // and would turn the character on its own. The five steps let every node become
            // tracked first.
            return Play.Session("two", $"device {device}", "pose head 0 1.7 0", "pose left -0.2 1.2 0.3", $"pose right 0.2 1.2 0.3 {rightPose}",
                                "step 5", "off DirectionalRotate", $"on {ability}");
        }

        /// <summary>
        /// The character starts at the origin, so staying at zero means no move.
        /// </summary>
        private static Vector3 Position(Example.Session session) => session.Scene.Character.transform.position;

        [Fact]
        public void TeleportShowsTheArcToTheFloorAndMovesThere()
        {
            // A pitch of 30 points the right controller down at the floor ahead.
            var session = Aim("Teleport", "Simulated Headset", "30 0 0");
            var teleport = session.Scene.Locomotion.GetAbility<Teleport>();
            // Fifteen frames give the trajectory time to be drawn before it is checked.
            Play.Commands(session, "start Teleport", "step 15");

            var line = session.Scene.Trajectory.LineRenderer;
            Assert.True(session.Scene.Trajectory.gameObject.activeSelf);
            // The arc starts at the right controller's posed position.
            Play.Near(new Vector3(0.2f, 1.2f, 0.3f), line.GetPosition(0));
            Play.Near(s_FloorTarget, line.GetPosition(line.positionCount - 1));
            // Green marks a valid target.
            Assert.Equal(Color.green, line.material.color);
            // The surface indicator sits 0.1 above the hit point.
            Play.Near(s_FloorTarget + new Vector3(0, 0.1f, 0), session.Scene.SurfaceIndicator.position);

            // The thumbstick to the right turns the character that way.
            Play.Commands(session, "axis Right Horizontal Movement 1", "step 1", "axis Right Horizontal Movement 0", "press Right Thumb Near Touch", "step 1");
            Play.Near(s_FloorTarget, Position(session));
            Play.Near(90, session.Scene.Character.transform.eulerAngles.y);
            // The teleport ends with an immediate transform change, and the ability and the
            // trajectory are switched off.
            Assert.Equal("OnCharacterImmediateTransformChange(False)", session.Scene.Events[^1]);
            Assert.False(teleport.IsActive);
            Assert.False(session.Scene.Trajectory.gameObject.activeSelf);
        }

        [Fact]
        public void TeleportWithoutRotationalChangesKeepsFacingAhead()
        {
            var session = Aim("Teleport", "Simulated Headset", "30 0 0");
            // AllowRotationalChanges is set before the start, so the right stick later in the
            // commands cannot turn the character.
            session.Scene.Locomotion.GetAbility<Teleport>().AllowRotationalChanges = false;
            Play.Commands(session, "start Teleport", "axis Right Horizontal Movement 1", "step 15", "press Right Thumb Near Touch", "step 1");

            Play.Near(s_FloorTarget, Position(session));
            Play.Near(0, session.Scene.Character.transform.eulerAngles.y);
        }

        [Theory]
        [InlineData("20 -90 0")]
        [InlineData("-30 180 0")]
        public void TeleportToASteepSlopeOrNothingIsInvalidAndDoesNotMove(string rightPose)
        {
            // Each pose leaves the arc without a valid place to land.
            var session = Aim("Teleport", "Simulated Headset", rightPose);
            var teleport = session.Scene.Locomotion.GetAbility<Teleport>();
            Play.Commands(session, "start Teleport", "step 15");
            // Red marks an invalid target, and pressing to commit must not move the character.
            Assert.Equal(Color.red, session.Scene.Trajectory.LineRenderer.material.color);

            Play.Commands(session, "press Right Thumb Near Touch", "step 1");
            Assert.False(teleport.IsActive);
            Play.Near(Vector3.zero, Position(session));
        }

        [Fact]
        public void TeleportOnAViveMovesWhenTheThumbstickIsLetGo()
        {
            // On the HTC Vive device, touching the thumbstick does not commit the teleport.
            var session = Aim("Teleport", "HTC Vive", "30 0 0");
            Play.Commands(session, "axis Right Vertical Movement 1", "start Teleport", "step 15", "press Right Thumb Near Touch", "step 1");
            Play.Near(Vector3.zero, Position(session));

            // Letting the vertical axis fall to 0.2 commits it.
            Play.Commands(session, "axis Right Vertical Movement 0.2", "step 1");
            Play.Near(s_FloorTarget, Position(session));
        }

        [Fact]
        public void TeleportCannotStartAgainWithinThreeFramesOfStopping()
        {
            var session = Aim("Teleport", "Simulated Headset", "30 0 0");
            var teleport = session.Scene.Locomotion.GetAbility<Teleport>();
            // Stopping and starting in the same frame fails.
            Play.Commands(session, "start Teleport", "step 1", "stop Teleport", "start Teleport");
            Assert.False(teleport.IsActive);
            // Three more frames are still within the wait.
            Play.Commands(session, "step 3", "start Teleport");
            Assert.False(teleport.IsActive);
            // A fourth frame is past it, so the start succeeds.
            Play.Commands(session, "step 1", "start Teleport");
            Assert.True(teleport.IsActive);
        }

        [Theory]
        [InlineData("Vertical", 0)]
        [InlineData("Horizontal", 90)]
        public void DashMovesTowardTheTargetWithItsStateUntilItArrives(string stick, float yaw)
        {
            var session = Aim("Dash", "Simulated Headset", "30 0 0");
            var dash = session.Scene.Locomotion.GetAbility<Dash>();
            // Fast enough that the third frame would carry the character past the target.
            dash.MoveSpeed = 0.7f;
            // The stick pushed on either axis aims and starts the dash, and the thumb touch is
            // pressed and released over two frames.
            Play.Commands(session, $"axis Right {stick} Movement 1", "step 15", $"axis Right {stick} Movement 0", "press Right Thumb Near Touch", "step 1",
                          "release Right Thumb Near Touch", "step 1");
            // The character turns to the thumbstick's direction.
            Play.Near(yaw, session.Scene.Character.transform.eulerAngles.y);
            Assert.Contains("DashMovement", StateManager.GetActiveStates(session.Scene.Character));
            // Those two frames moved the character by MoveSpeed each, 1.4 in all.
            Play.Near(dash.MoveSpeed * 2, Position(session).magnitude);

            // At most 20 frames are stepped, and on none of them may z pass the target.
            for (int i = 0; i < 20 && dash.IsActive; ++i) {
                Play.Commands(session, "step 1");
                Assert.True(Position(session).z <= s_FloorTarget.z + 1e-3f);
            }
            Assert.False(dash.IsActive);
            Assert.DoesNotContain("DashMovement", StateManager.GetActiveStates(session.Scene.Character));
            // The squared distance left is compared with ArrivedDistance, as the dash does to
            // decide it has arrived.
            Assert.True((s_FloorTarget - Position(session)).sqrMagnitude < dash.ArrivedDistance);
        }

        [Fact]
        public void DashToAnInvalidTargetStopsWithoutMoving()
        {
            var session = Aim("Dash", "Simulated Headset", "20 -90 0");
            var dash = session.Scene.Locomotion.GetAbility<Dash>();
            // Two frames after the press, the invalid target has already stopped the dash.
            Play.Commands(session, "axis Right Vertical Movement 1", "step 15", "press Right Thumb Near Touch", "step 2");

            Assert.False(dash.IsActive);
            Play.Near(Vector3.zero, Position(session));
        }

        [Fact]
        public void DashAimsFromTheLeftHandWithTheLeftThumbstick()
        {
            var session = Aim("Dash", "Simulated Headset", "30 0 0");
            var dash = session.Scene.Locomotion.GetAbility<Dash>();
            // Only the left stick is pushed, so the dash aims from the left hand.
            Play.Commands(session, "axis Left Vertical Movement 1", "step 2");

            // Using the left stick sets InputIndex to 3.
            Assert.Equal(3, dash.InputIndex);
            Play.Near(new Vector3(-0.2f, 1.2f, 0.3f), session.Scene.Trajectory.LineRenderer.GetPosition(0));
        }
    }
}
