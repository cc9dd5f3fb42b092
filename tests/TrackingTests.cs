using Opsive.UltimateCharacterController.AddOns.VR.Input;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace Opsive.UltimateCharacterController.AddOns.VR.Tests
{
    /// <summary>
    /// Jobs 1 and 2: the headset's tracking and the head's pose on the VR camera.
    /// </summary>
    public class TrackingTests
    {
        [Fact]
        public void NodesGainingAndLosingTrackingExecuteTheStatusChange()
        {
            var session = Play.Session("two", "pose head 0 1.7 0", "step 1");
            Assert.Contains("OnTrackedNodeStatusChange(Head, 0, True)", session.Scene.Events);

            Play.Commands(session, "untrack head", "step 1");
            Assert.Equal("OnTrackedNodeStatusChange(Head, 0, False)", session.Scene.Events[^1]);
            var position = Vector3.zero;
            Assert.False(VRInputTracker.GetLocalPosition(XRNode.Head, ref position));
        }
    }
}
