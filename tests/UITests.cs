/*
 * Checks the canvas that follows the VR camera and the UIFade image that darkens the screen. The
 * canvas tests set FollowVRCameraCanvas.LerpSpeed and then turn the head or move the character,
 * and read the canvas transform after one frame. The fade tests raise OnStartUIFade, OnDeath and
 * OnRespawn through session commands, step frames, and read the image's alpha and the last
 * recorded event.
 */
using Opsive.UltimateCharacterController.AddOns.VR.UI;
using Opsive.UltimateCharacterController.VR;
using UnityEngine;
using Xunit;

namespace Opsive.UltimateCharacterController.AddOns.VR.Tests
{
    /// <summary>
    /// The canvas that follows the VR camera and the screen fade.
    /// </summary>
    public class UITests
    {
        [Fact]
        public void TheCanvasLerpsToTheVRCamerasOffsetPose()
        {
            var session = Play.Session("two", "pose head 0 1.7 0", "step 5");
            session.Scene.Canvas.GetComponent<FollowVRCameraCanvas>().LerpSpeed = 0.5f;
            // Together with the snap test, the results fit a canvas kept one unit ahead of the
            // camera. A 90-degree turn moves that point from (0, 0, 1) to (1, 0, 0), and a lerp of
            // 0.5 gives (0.5, 0, 0.5) at a yaw of 45.
            Play.Commands(session, "pose head 0 1.7 0 0 90 0", "step 1");

            var canvas = session.Scene.Canvas.transform;
            Play.Near(new Vector3(0.5f, 0, 0.5f), canvas.position);
            Play.Near(45, canvas.eulerAngles.y);
        }

        [Fact]
        public void TheCanvasSnapsAfterAnImmediateTransformChange()
        {
            var session = Play.Session("two", "pose head 0 1.7 0", "step 5");
            session.Scene.Canvas.GetComponent<FollowVRCameraCanvas>().LerpSpeed = 0.5f;
            session.Scene.Locomotion.SetPositionAndRotation(new Vector3(2, 0, 0), Quaternion.Euler(0, 90, 0), false, false);
            Play.Commands(session, "step 1");

            var canvas = session.Scene.Canvas.transform;
            // Although LerpSpeed is 0.5, the canvas goes straight to one unit ahead of the new
            // position, facing its yaw of 90.
            Play.Near(new Vector3(3, 0, 0), canvas.position);
            Play.Near(90, canvas.eulerAngles.y);
        }

        [Fact]
        public void TheCanvasWithoutAVRCameraLogsItsErrorAndIsDisabled()
        {
            var session = Play.Session("two");
            // Removing the identifier leaves the camera without a VR camera child for a new canvas
            // to find.
            Object.DestroyImmediate(session.Scene.VRCamera.GetComponent<VRCameraIdentifier>());

            FollowVRCameraCanvas canvas = null;
            var output = Play.Output(() => canvas = new GameObject("Canvas").AddComponent<FollowVRCameraCanvas>());
            Assert.Contains("Error: The camera Camera must have a child VR Camera.", output);
            // A canvas that cannot find the camera disables itself after logging.
            Assert.False(canvas.enabled);
        }

        [Fact]
        public void AFadeGoesToBlackAndBackExecutingItsEvents()
        {
            var session = Play.Session("two", "step 1", "event OnStartUIFade 1", "step 15");
            var image = session.Scene.FadeImage;
            // Halfway through going dark, the alpha is near 0.5, checked with a wider tolerance.
            Play.Near(0.5f, image.color.a, 0.05f);

            // A second fade while one runs is ignored.
            Play.Commands(session, "event OnStartUIFade 10", "step 15");
            // The first fade reaches full black and raises OnFadeUI, unaffected by the ten-second
            // request.
            Play.Near(1, image.color.a);
            Assert.Equal("OnFadeUI()", session.Scene.Events[^1]);
            // Thirty-one more frames bring the alpha back to 0 and raise OnFadeUIComplete.
            Play.Commands(session, "step 31");
            Play.Near(0, image.color.a);
            Assert.Equal("OnFadeUIComplete()", session.Scene.Events[^1]);
        }

        [Fact]
        public void DeathFadesToBlackAndStaysUntilRespawn()
        {
            var session = Play.Session("two", "step 1", "event OnDeath", "step 100");
            var image = session.Scene.FadeImage;
            Play.Near(1, image.color.a);
            // The death fade stays black and never raises OnFadeUI.
            Assert.DoesNotContain("OnFadeUI()", session.Scene.Events);

            Play.Commands(session, "event OnRespawn", "step 1");
            // Respawning clears the black in one frame.
            Play.Near(0, image.color.a);

            // With no death fade duration, death does nothing: a later fade still runs.
            image.GetComponent<UIFade>().OnDeathFadeDuration = -1;
            Play.Commands(session, "event OnDeath", "step 1", "event OnStartUIFade 1", "step 15");
            Play.Near(0.5f, image.color.a, 0.05f);
        }
    }
}
