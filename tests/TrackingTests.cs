/*
 * Checks the headset tracking that VRInputTracker reports through static queries, the events the
 * scene records, and the pose applied to the VR camera and the one-hand tracker. Each test creates
 * a session, poses or untracks nodes with commands, steps frames, and then queries VRInputTracker
 * for the node by XRNode. SimulatedHeadset.SwitchOff also acts statically, before any pose is
 * given.
 */
using Opsive.UltimateCharacterController.AddOns.VR.Input;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace Opsive.UltimateCharacterController.AddOns.VR.Tests
{
    /// <summary>
    /// The headset's tracking, the head's pose on the VR camera and the one-hand tracker.
    /// </summary>
    public class TrackingTests
    {
        [Fact]
        public void NodesGainingAndLosingTrackingExecuteTheStatusChange()
        {
            // The first tracked frame of the head raises a status change with index 0 and True.
            var session = Play.Session("two", "pose head 0 1.7 0", "step 1");
            Assert.Contains("OnTrackedNodeStatusChange(Head, 0, True)", session.Scene.Events);

            Play.Commands(session, "untrack head", "step 1");
            Assert.Equal("OnTrackedNodeStatusChange(Head, 0, False)", session.Scene.Events[^1]);
            var position = Vector3.zero;
            // An untracked node makes the query return false.
            Assert.False(VRInputTracker.GetLocalPosition(XRNode.Head, ref position));
        }

        [Fact]
        public void NodesAreFoundByTheirTypeWhenAControllerIsSwitchedOff()
        {
            var session = Play.Session("two");
            // The left controller is switched off before any node is posed, so only the right hand
            // can become tracked.
            SimulatedHeadset.SwitchOff(XRNode.LeftHand);
            Play.Commands(session, "pose head 0 1.7 0", "pose right 0.2 1.2 0.3 0 90 0", "velocity right 0 0 1", "step 1");

            Assert.True(VRInputTracker.IsTracked(XRNode.RightHand));
            Assert.False(VRInputTracker.IsTracked(XRNode.LeftHand));
            var position = Vector3.zero;
            var rotation = Quaternion.identity;
            var velocity = Vector3.zero;
            Assert.True(VRInputTracker.GetLocalPosition(XRNode.RightHand, ref position));
            Assert.True(VRInputTracker.GetLocalRotation(XRNode.RightHand, ref rotation));
            Assert.True(VRInputTracker.GetVelocity(XRNode.RightHand, ref velocity));
            Play.Near(new Vector3(0.2f, 1.2f, 0.3f), position);
            Play.Near(90, rotation.eulerAngles.y);
            // Position, yaw and velocity all come back as they were posed, even with the left
            // controller off.
            Play.Near(new Vector3(0, 0, 1), velocity);
        }

        [Fact]
        public void RecenteringMovesTheTrackingOriginAndExecutesOnRecenterTracking()
        {
            // The head is posed 0.4 and 0.2 off centre before the recentre event is raised.
            var session = Play.Session("two", "pose head 0.4 1.7 0.2", "step 1", "event OnTryRecenterTracking", "step 1");

            Assert.Contains("OnRecenterTracking()", session.Scene.Events);
            var position = Vector3.zero;
            VRInputTracker.GetLocalPosition(XRNode.Head, ref position);
            // Recentring removes only the horizontal offset: x and z go to zero while the height
            // of 1.7 stays.
            Play.Near(new Vector3(0, 1.7f, 0), position);
        }

        [Fact]
        public void TheVRCameraTakesTheHeadPoseFromItsFirstPose()
        {
            // The first pose is the reference, so the second pose's horizontal offset of (0.3,
            // 0.2) becomes the camera's local position. The height does not appear there.
            var session = Play.Session("two", "pose head 0 1.7 0", "step 1", "pose head 0.3 1.7 0.2 0 90 0", "step 1");
            var camera = session.Scene.VRCamera.transform;
            Play.Near(new Vector3(0.3f, 0, 0.2f), camera.localPosition);
            Play.Near(90, camera.eulerAngles.y);

            // After recentring, the next pose is the centre.
            Play.Commands(session, "event OnTryRecenterTracking", "pose head 1 1.6 1", "step 1");
            Play.Near(Vector3.zero, camera.localPosition);
            Play.Commands(session, "pose head 1.5 1.6 1", "step 1");
            // Moving from the new centre (1, 1.6, 1) to (1.5, 1.6, 1) gives a local offset of
            // (0.5, 0, 0).
            Play.Near(new Vector3(0.5f, 0, 0), camera.localPosition);
        }

        [Fact]
        public void TheOneHandTrackerTurnsTheFirstPersonObjectsWithinTheLimits()
        {
            // The "one" session tracks only the right controller, which drives the first-person
            // objects.
            var session = Play.Session("one", "pose right 0 1 0", "step 1");

            Play.Commands(session, "pose right 0 1 0 -20 40 0", "step 1");
            var rotation = session.Scene.FirstPersonObjects.transform.localRotation.eulerAngles;
            Play.Near(355, rotation.x);
            // The pitch of -20 comes out as -5 (read as 355) and the yaw of 40 as 15, so both are
            // held within their limits.
            Play.Near(15, rotation.y);

            // A controller that did not move changes nothing.
            session.Scene.FirstPersonObjects.transform.localRotation = Quaternion.identity;
            // Two frames without a new pose leave the reset rotation as identity.
            Play.Commands(session, "step 2");
            Play.Near(0, Quaternion.Angle(Quaternion.identity, session.Scene.FirstPersonObjects.transform.localRotation));
        }
    }
}
