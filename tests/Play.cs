using System.IO;
using Opsive.UltimateCharacterController.AddOns.VR.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Opsive.UltimateCharacterController.AddOns.VR.Tests
{
    /// <summary>
    /// Runs session commands through the example, as its start does.
    /// </summary>
    public static class Play
    {
        /// <summary>The head and both controllers tracked at rest, then a frame.</summary>
        public static readonly string[] Tracked = { "pose head 0 1.7 0", "pose right 0.2 1.2 0.3", "pose left -0.2 1.2 0.3", "step 1" };

        /// <summary>
        /// A new scene with the hands given, then the commands, each of which must be readable.
        /// </summary>
        public static Session Session(string hands, params string[] commands)
        {
            // The session's own replies go nowhere; only what the scene writes to the console can
            // be read, through Output.
            var session = new Session(TextWriter.Null, hands);
            Commands(session, commands);
            return session;
        }

        public static void Commands(Session session, params string[] commands)
        {
            foreach (var command in commands) {
                // The command is the failure message, so a rejected command names itself in the
                // failed test.
                Assert.True(session.Execute(command), command);
            }
        }

        /// <summary>
        /// What the scene writes to the standard output while the action runs (the engine's log among it).
        /// </summary>
        public static string Output(System.Action action)
        {
            // Console.Out is process-wide, which is one reason parallel tests are disabled; the
            // finally restores it even when the action throws.
            var previous = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try {
                action();
            } finally {
                System.Console.SetOut(previous);
            }
            return writer.ToString();
        }

        /// <summary>
        /// Compares the length of the difference, so the tolerance bounds the whole vector, not
        /// each axis.
        /// </summary>
        public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        {
            Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, was {actual}");
        }

        /// <summary>
        /// No wrap-around: 359.9 against 0 fails, so expected angles must be given as eulerAngles
        /// reports them, between 0 and 360.
        /// </summary>
        public static void Near(float expected, float actual, float tolerance = 1e-3f)
        {
            Assert.True(Mathf.Abs(expected - actual) <= tolerance, $"expected {expected}, was {actual}");
        }
    }
}
