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
        /// <summary>
        /// A new scene with the hands given, then the commands, each of which must be readable.
        /// </summary>
        public static Session Session(string hands, params string[] commands)
        {
            var session = new Session(TextWriter.Null, hands);
            Commands(session, commands);
            return session;
        }

        public static void Commands(Session session, params string[] commands)
        {
            foreach (var command in commands) {
                Assert.True(session.Execute(command), command);
            }
        }

        /// <summary>
        /// What the scene writes to the standard output while the action runs (the engine's log among it).
        /// </summary>
        public static string Output(System.Action action)
        {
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

        public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        {
            Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, was {actual}");
        }

        public static void Near(float expected, float actual, float tolerance = 1e-3f)
        {
            Assert.True(Mathf.Abs(expected - actual) <= tolerance, $"expected {expected}, was {actual}");
        }
    }
}
