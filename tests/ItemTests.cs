/*
 * Checks, at play time with two tracked hands, the finger pose and grip that the controller
 * buttons give the right hand's animator, the FlickReload gesture, and the Hold ability's pickup,
 * drop, use and stop rules. s_Tracked poses the head and both controllers and steps one frame.
 * FingerPose reads the animator's integer. Flick turns the right controller frame by frame and
 * reports whether the reload was active at any point. Sessions start in mode two unless a test
 * needs none, and commands such as press, release, axis, pose, enter and step drive them.
 */
using System.Linq;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities;
using Opsive.UltimateCharacterController.AddOns.VR.Character.Abilities.Items;
using Opsive.UltimateCharacterController.Character.Abilities;
using Opsive.UltimateCharacterController.Character.Abilities.Items;
using UnityEngine;
using Xunit;

namespace Opsive.UltimateCharacterController.AddOns.VR.Tests
{
    /// <summary>
    /// Finger poses, flick reload and holding items.
    /// </summary>
    public class ItemTests
    {
        /// <summary>
        /// The right controller's position and its third angle of 1 are the same as in every Flick
        /// pose, so a flick changes only its pitch or yaw.
        /// </summary>
        private static readonly string[] s_Tracked = { "pose head 0 1.7 0", "pose right 0.2 1.2 0.3 0 0 1", "pose left -0.2 1.2 0.3", "step 1" };

        /// <summary>
        /// Reads the animator's integer "FingerPose" on the right hand after the commands have
        /// stepped.
        /// </summary>
        private static int FingerPose(Example.Session session) => session.Scene.HandHandler.RightHand.GetComponent<Animator>().GetInteger("FingerPose");

        [Fact]
        public void TheControllerButtonsGiveTheHandsFingerPoseAndGrip()
        {
            var session = Play.Session("two", s_Tracked);
            Assert.Equal(11, FingerPose(session));

            Play.Commands(session, "press Right Index Trigger", "step 1");
            Assert.Equal(12, FingerPose(session));
            Play.Commands(session, "release Right Index Trigger", "press Right Thumb Near Touch", "step 1");
            Assert.Equal(0, FingerPose(session));
            // The index near touch is released again before the hand trigger is pressed, so 201
            // comes from the hand trigger with the thumb near touch still held. The hand trigger
            // axis of 0.7 is copied into GripStrength.
            Play.Commands(session, "press Right Index Near Touch", "step 1", "release Right Index Near Touch", "press Right Hand Trigger", "axis Right Hand Trigger 0.7", "step 1");
            Assert.Equal(201, FingerPose(session));
            Play.Near(0.7f, session.Scene.HandHandler.RightHand.GetComponent<Animator>().GetFloat("GripStrength"));

            // A hidden hand stops its finger indicator.
            Play.Commands(session, "untrack right", "step 2");
            Assert.False(session.Scene.Locomotion.GetAbilities<FingerIndicator>()[0].IsActive);
        }

        [Fact]
        public void TheButtonsHeldAtTheStartSetTheFirstPose()
        {
            var session = Play.Session("two", "press Right Index Trigger", "press Right Thumb Near Touch", "press Right Hand Trigger");
            Play.Commands(session, s_Tracked);
            // Buttons pressed before the hands are first tracked still count: the index trigger,
            // the thumb near touch and the hand trigger together give 202 on the first tracked
            // frame.
            Assert.Equal(202, FingerPose(session));
        }

        [Fact]
        public void OnAViveOnlyTheHandTriggerIsRead()
        {
            // With the headset named HTC Vive the index trigger is not read: no buttons give 0
            // instead of 11, and the index and hand triggers together give 200.
            var session = Play.Session("two", "device HTC Vive");
            Play.Commands(session, s_Tracked);
            Assert.Equal(0, FingerPose(session));

            Play.Commands(session, "press Right Index Trigger", "press Right Hand Trigger", "step 1");
            Assert.Equal(200, FingerPose(session));
        }

        /// <summary>
        /// Turns the right controller through the angles, one a frame, and tells whether the reload started.
        /// </summary>
        private static bool Flick(Example.Session session, bool yaw, params int[] angles)
        {
            var reload = session.Scene.Locomotion.GetAbility<FlickReload>();
            var started = false;
            foreach (var angle in angles) {
                Play.Commands(session, yaw ? $"pose right 0.2 1.2 0.3 0 {angle} 1" : $"pose right 0.2 1.2 0.3 {angle} 0 1", "step 1");
                // Each frame's state is ORed in, because the reload may start and finish within
                // the angles.
                started |= reload.IsActive;
            }
            // The hand takes the controller's pose at the end of the frame.
            Play.Commands(session, "step 1");
            // The extra frame's state is folded in too, so a reload that starts only once the hand
            // takes the last pose still counts.
            return started | reload.IsActive;
        }

        [Fact]
        public void AFlickDownAndUpStartsTheReload()
        {
            var session = Play.Session("two", s_Tracked);
            // Pitch 10, 20 and 35, then back through 20 to 0, passes the peak and returns, which
            // starts the reload; one frame later it is over.
            Assert.True(Flick(session, false, 10, 20, 35, 20, 0));
            Play.Commands(session, "step 1");
            Assert.False(session.Scene.Locomotion.GetAbility<FlickReload>().IsActive);
        }

        [Fact]
        public void ASmallEarlyOrSlowFlickDoesNotStartTheReload()
        {
            var session = Play.Session("two", s_Tracked);
            // Down short of the peak angle and back resets, so going on down past it from the first start is no flick.
            Assert.False(Flick(session, false, 20, 10, 35, 20, 0));
            // Straight after the run above and ending at 10 instead of 0, this flick starts
            // nothing.
            Assert.False(Flick(session, false, 10, 20, 35, 20, 10));
            Play.Commands(session, "pose right 0.2 1.2 0.3 0 0 1", "step 10");
            // Down past the peak with no swing back starts nothing either.
            Assert.False(Flick(session, false, 10, 20, 35));
            Play.Commands(session, "step 100");
            // After a hundred frames at rest, a swing from 20 back to 0 never reaches 35, so it
            // too starts nothing.
            Assert.False(Flick(session, false, 20, 0));
        }

        [Theory]
        [InlineData(FlickReload.StartFlickDirection.UpDown, false, -35)]
        [InlineData(FlickReload.StartFlickDirection.RightLeft, true, 35)]
        public void TheOtherFlickDirectionsStartTheReload(FlickReload.StartFlickDirection direction, bool yaw, int peak)
        {
            var session = Play.Session("two", s_Tracked);
            session.Scene.Locomotion.GetAbility<FlickReload>().FlickDirection = direction;
            // C# integer division truncates toward zero, so a peak of 35 gives half-steps of 17
            // and -35 gives -17. The first call swings opposite to the chosen direction and must
            // not start the reload; the second swings the chosen way and must.
            Assert.False(Flick(session, yaw, -peak / 2, -peak, -peak / 2, 0));
            Assert.True(Flick(session, yaw, peak / 2, peak, peak / 2, 0));
        }

        [Theory]
        [InlineData("two", 5)]
        [InlineData("none", 0)]
        public void AFlickReloadWithNoHandForItsSlotLogsItsErrorAndIsDisabled(string hands, int slotID)
        {
            var session = Play.Session(hands);
            // Slot 5 has no hand in a two-hand session, and the none session has no hands, so even
            // slot 0 fails there.
            var reload = new FlickReload { SlotID = slotID };
            // The error is logged as soon as the abilities are assigned, and the reload comes out
            // disabled.
            var output = Play.Output(() => session.Scene.Locomotion.Abilities = new Ability[] { reload });
            Assert.Contains("Error: There is no hand associated with slot " + slotID, output);
            Assert.False(reload.Enabled);
            Play.Commands(session, "step 1");
        }

        [Fact]
        public void HoldPicksTheItemUpAndDropsItOnRelease()
        {
            var session = Play.Session("two", s_Tracked);
            Play.Commands(session, "enter right Pickup", "press Right Hand Trigger", "step 1");
            Assert.Same(session.Scene.Item, session.Scene.Inventory.GetActiveCharacterItem(0));
            // The held item is parented three levels below the right hand, and the last event
            // recorded is the equip into slot 0.
            Assert.Same(session.Scene.HandHandler.RightHand, session.Scene.Item.transform.parent.parent.parent);
            Assert.Equal("OnAbilityWillEquipItem(Throwable Item, 0)", session.Scene.Events[^1]);

            // Releasing the trigger stops Hold and starts the first Drop, which removes the item
            // from slot 0.
            Play.Commands(session, "release Right Hand Trigger", "step 1");
            Assert.False(session.Scene.Locomotion.GetAbility<Hold>().IsActive);
            Assert.True(session.Scene.Locomotion.GetAbilities<Drop>()[0].IsActive);
            Assert.Null(session.Scene.Inventory.GetActiveCharacterItem(0));
            Assert.Equal("OnInventoryRemoveItem(Throwable Item, 0)", session.Scene.Events[^1]);
        }

        [Theory]
        [InlineData(Hold.StopAction.Use, true)]
        [InlineData(Hold.StopAction.None, false)]
        public void HoldStartsUseOrNothingByItsStopAction(Hold.StopAction stopAction, bool used)
        {
            var session = Play.Session("two", s_Tracked);
            session.Scene.Locomotion.GetAbility<Hold>().OnStopAction = stopAction;
            // Use starts the first Use ability and None starts nothing; in both cases the first
            // Drop stays inactive and the item stays in slot 0.
            Play.Commands(session, "enter right Pickup", "press Right Hand Trigger", "step 1", "release Right Hand Trigger", "step 1");

            Assert.Equal(used, session.Scene.Locomotion.GetAbilities<Use>()[0].IsActive);
            Assert.False(session.Scene.Locomotion.GetAbilities<Drop>()[0].IsActive);
            Assert.Same(session.Scene.Item, session.Scene.Inventory.GetActiveCharacterItem(0));
        }

        [Theory]
        [InlineData(Hold.StopAction.Drop)]
        [InlineData(Hold.StopAction.Use)]
        public void HoldWithNoDropOrUseForItsSlotStopsAndKeepsTheItem(Hold.StopAction stopAction)
        {
            var session = Play.Session("two");
            // Hold is the only ability, so there is no Drop or Use for its stop action to start;
            // Hold must still stop and the item must stay equipped.
            var hold = new Hold { SlotID = 0, InputNames = new[] { "Right Hand Trigger" }, OnStopAction = stopAction };
            session.Scene.Locomotion.Abilities = new Ability[] { hold };
            Play.Commands(session, s_Tracked);
            Play.Commands(session, "enter right Pickup", "press Right Hand Trigger", "step 1", "release Right Hand Trigger", "step 1");

            Assert.False(hold.IsActive);
            Assert.Same(session.Scene.Item, session.Scene.Inventory.GetActiveCharacterItem(0));
        }

        [Fact]
        public void HoldStopsTheUseOfItsSlot()
        {
            var session = Play.Session("two", s_Tracked);
            var hold = session.Scene.Locomotion.GetAbility<Hold>();
            var uses = session.Scene.Locomotion.GetAbilities<Use>();

            // Hold on slot 0 stops only the Use for slot 0; the slot 1 Use and GrabAndMove are
            // left running.
            Assert.True(hold.ShouldStopActiveAbility(uses.Single(use => use.SlotID == 0)));
            Assert.False(hold.ShouldStopActiveAbility(uses.Single(use => use.SlotID == 1)));
            Assert.False(hold.ShouldStopActiveAbility(session.Scene.Locomotion.GetAbility<GrabAndMove>()));
        }

        [Fact]
        public void HoldNeedsAPickupThatIsSwitchedOn()
        {
            var session = Play.Session("two", s_Tracked);
            var hold = session.Scene.Locomotion.GetAbility<Hold>();
            // The pickup's game object is switched off before it enters the trigger, so the press
            // does not start Hold.
            session.Scene.Colliders["Pickup"].gameObject.SetActive(false);
            Play.Commands(session, "enter right Pickup", "press Right Hand Trigger", "step 1");
            Assert.False(hold.IsActive);
        }
    }
}
