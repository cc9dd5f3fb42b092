using System.IO;
using Opsive.UltimateCharacterController.AddOns.VR.Example;
using Xunit;

namespace Opsive.UltimateCharacterController.AddOns.VR.Tests
{
    /// <summary>
    /// The start: a session file read by the example.
    /// </summary>
    public class SessionTests
    {
        [Fact]
        public void ASessionFileChoosesTheHandsAndReportsTheLinesItCannotRead()
        {
            var output = new StringWriter();
            Session.Run(new[] { "# one hand", "hands one", "pose right 0 1 0 # the controller", "enter right Wall", "axis Vertical", "step 2" }, output);

            var lines = output.ToString().Split('\n');
            Assert.Equal("line 4: cannot read 'enter right Wall'", lines[0].TrimEnd());
            Assert.Equal("line 5: cannot read 'axis Vertical'", lines[1].TrimEnd());
            Assert.StartsWith("frame 2: position (0.00, 0.00, 0.00) yaw 0.0 active [] events [OnTrackedNodeStatusChange(RightHand, 2, True)]", lines[2]);
        }
    }
}
