/*
 * Plays the host engine's part for a VRScene from a script of commands. Run picks the hand
 * tracking from the first non-blank line, builds the Session, then passes every other stripped
 * line to Execute. Execute splits a line into words and trailing numbers, then drives one of four
 * things: SimulatedHeadset and the scene's simulated input, locomotion abilities found by type
 * name, EventHandler events, or trigger messages to a hand. Step and Show write all output except
 * read errors, and Step prints only the events recorded since the previous step.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Opsive.Shared.Events;
using Opsive.Shared.StateSystem;
using Opsive.UltimateCharacterController.AddOns.VR.Character;
using Opsive.UltimateCharacterController.AddOns.VR.Items.Actions;
using Opsive.UltimateCharacterController.Character.Abilities;
using UnityEngine;
using UnityEngine.XR;

namespace Opsive.UltimateCharacterController.AddOns.VR.Example
{
    /// <summary>
    /// Plays Unity's part for a VR session: feeds the simulated headset and controllers, plays the physics engine's trigger
    /// messages, steps frames and prints what the scene does. One command a line; `#` starts a comment.
    /// </summary>
    public class Session
    {
        private readonly TextWriter m_Output;
        /// <summary>
        /// Index into Scene.Events of the first event not yet printed; Step moves it to the end
        /// after each print.
        /// </summary>
        private int m_PrintedEventCount;

        public VRScene Scene { get; }

        public Session(TextWriter output, string hands = "two")
        {
            m_Output = output;
            Scene = new VRScene(hands);
        }

        /// <summary>
        /// Runs a session file. A first line `hands one` or `hands none` chooses the hand tracking (two hands otherwise).
        /// </summary>
        public static void Run(IList<string> lines, TextWriter output)
        {
            // Index of the first line that is not blank or comment-only, or -1 when there is none.
            var first = Enumerable.Range(0, lines.Count).FirstOrDefault(i => Strip(lines[i]).Length > 0, -1);
            var hands = first >= 0 ? Strip(lines[first]) : string.Empty;
            // For example, "hands one" becomes "one". Any other first line gives null, which
            // leaves two hands and lets that line run as an ordinary command.
            hands = hands == "hands one" || hands == "hands none" || hands == "hands two" ? hands.Substring(6) : null;
            var session = new Session(output, hands ?? "two");
            for (int i = 0; i < lines.Count; ++i) {
                var line = Strip(lines[i]);
                // The first line is skipped only when it was the hands line. Error messages count
                // lines from 1.
                if (line.Length > 0 && !(i == first && hands != null) && !session.Execute(line)) {
                    output.WriteLine("line {0}: cannot read '{1}'", i + 1, line);
                }
            }
        }

        /// <summary>
        /// Drops everything from the first '#' and trims, so "step 3 # wait" becomes "step 3".
        /// </summary>
        private static string Strip(string line) => line.Split('#')[0].Trim();

        /// <summary>
        /// Executes one command. Returns false when the line cannot be read.
        /// </summary>
        public bool Execute(string line)
        {
            var words = line.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // "show" is the only one-word command. A blank line leaves words empty, FirstOrDefault
            // gives null, and the line is rejected.
            if (words.Length < 2 && words.FirstOrDefault() != "show") {
                return false;
            }
            var rest = string.Join(" ", words.Skip(1));
            // Only words from the third on are parsed; words that fail to parse become NaN so each
            // command can reject them. For example, "pose left 0 1.5 0.2" gives [0, 1.5, 0.2].
            var numbers = words.Skip(2).Select(word => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : float.NaN).ToArray();
            switch (words[0]) {
                case "pose":
                    // Three numbers set the position only, with identity rotation. Six numbers add
                    // Euler angles in degrees.
                    if (!TryNode(words[1], out var poseNode) || (numbers.Length != 3 && numbers.Length != 6) || numbers.Any(float.IsNaN)) {
                        return false;
                    }
                    SimulatedHeadset.SetPose(poseNode, new Vector3(numbers[0], numbers[1], numbers[2]), numbers.Length == 6 ? Quaternion.Euler(numbers[3], numbers[4], numbers[5]) : Quaternion.identity);
                    return true;
                case "velocity":
                    if (!TryNode(words[1], out var velocityNode) || numbers.Length != 3 || numbers.Any(float.IsNaN)) {
                        return false;
                    }
                    SimulatedHeadset.SetVelocity(velocityNode, new Vector3(numbers[0], numbers[1], numbers[2]));
                    return true;
                case "untrack":
                    if (!TryNode(words[1], out var untrackNode) || words.Length != 2) {
                        return false;
                    }
                    SimulatedHeadset.Untrack(untrackNode);
                    return true;
                case "device":
                    SimulatedHeadset.DeviceName = rest;
                    return true;
                case "connected":
                    if (!bool.TryParse(rest, out var connected)) {
                        return false;
                    }
                    Scene.Input.ControllerConnected = connected;
                    return true;
                case "press":
                case "release":
                    Scene.Input.SetButton(rest, words[0] == "press");
                    return true;
                case "axis":
                    // The value is the last word and the axis name is every word between the
                    // command and the value. For example, "axis Move X 0.5" sets "Move X" to 0.5.
                    // Requiring at least three words keeps numbers non-empty.
                    if (words.Length < 3 || float.IsNaN(numbers[numbers.Length - 1])) {
                        return false;
                    }
                    Scene.Input.SetAxis(string.Join(" ", words.Skip(1).Take(words.Length - 2)), numbers[numbers.Length - 1]);
                    return true;
                case "on":
                case "off":
                case "start":
                case "stop":
                    // Applies the action to every ability whose runtime type name equals the rest
                    // of the line. The line is unreadable when no ability matches. "on" and "off"
                    // set Enabled; "start" and "stop" call the ability directly.
                    return ForEachAbility(rest, ability => {
                        if (words[0] == "start") {
                            ability.StartAbility();
                        } else if (words[0] == "stop") {
                            ability.StopAbility();
                        } else {
                            ability.Enabled = words[0] == "on";
                        }
                    });
                case "event":
                    return ExecuteEvent(words[1], numbers);
                case "enter":
                case "exit":
                    // Rejected when the scene has no hand handler, the side is not right or left,
                    // or no collider has the given name. The name may contain spaces.
                    if (Scene.HandHandler == null || words.Length < 3 || (words[1] != "right" && words[1] != "left") ||
                        !Scene.Colliders.TryGetValue(string.Join(" ", words.Skip(2)), out var collider)) {
                        return false;
                    }
                    var hand = words[1] == "right" ? Scene.HandHandler.RightHand : Scene.HandHandler.LeftHand;
                    // Sends OnTriggerEnter or OnTriggerExit to the hand's GameObject with the
                    // collider, as the physics engine's trigger messages would.
                    hand.gameObject.SendMessage(words[0] == "enter" ? "OnTriggerEnter" : "OnTriggerExit", collider);
                    return true;
                case "step":
                    // The frame count must be a whole number of at least 1.
                    if (!int.TryParse(rest, out var frames) || frames < 1) {
                        return false;
                    }
                    Step(frames);
                    return true;
                case "show":
                    Show();
                    return true;
            }
            return false;
        }

        private static bool TryNode(string name, out XRNode node)
        {
            // Unknown names map to RightHand, but the false return makes every caller reject the
            // line.
            node = name == "head" ? XRNode.Head : (name == "left" ? XRNode.LeftHand : XRNode.RightHand);
            return name == "head" || name == "left" || name == "right";
        }

        private bool ForEachAbility(string className, System.Action<Ability> action)
        {
            // Collected into an array before any action runs, so the matched set and the return
            // value are fixed first.
            var abilities = Scene.Locomotion.Abilities.Where(ability => ability.GetType().Name == className).ToArray();
            foreach (var ability in abilities) {
                action(ability);
            }
            return abilities.Length > 0;
        }

        /// <summary>
        /// Executes an event that the rest of the game would.
        /// </summary>
        private bool ExecuteEvent(string eventName, float[] numbers)
        {
            // OnTryRecenterTracking is executed globally, the others on the character.
            // OnStartUIFade needs exactly one number. OnDeath passes the character's position, a
            // zero vector and null. Any other name makes the line unreadable.
            switch (eventName) {
                case "OnTryRecenterTracking":
                    EventHandler.ExecuteEvent(eventName);
                    return true;
                case "OnStartUIFade":
                    if (numbers.Length != 1 || float.IsNaN(numbers[0])) {
                        return false;
                    }
                    EventHandler.ExecuteEvent(Scene.Character, eventName, numbers[0]);
                    return true;
                case "OnDeath":
                    EventHandler.ExecuteEvent<Vector3, Vector3, GameObject>(Scene.Character, eventName, Scene.Character.transform.position, Vector3.zero, null);
                    return true;
                case "OnRespawn":
                    EventHandler.ExecuteEvent(Scene.Character, eventName);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the frames, then prints the frame, the character's pose, the active abilities and the events executed since the last step.
        /// </summary>
        private void Step(int frames)
        {
            FrameLoop.Step(frames);
            var character = Scene.Character.transform;
            // Lazy query: it is evaluated in string.Join below, after the frames have run.
            var active = Scene.Locomotion.Abilities.Where(ability => ability.IsActive).Select(ability => ability.GetType().Name);
            // Formatted with the invariant culture; yaw is printed with one decimal.
            m_Output.WriteLine(string.Format(CultureInfo.InvariantCulture, "frame {0}: position {1} yaw {2:F1} active [{3}] events [{4}]",
                Time.frameCount, character.position, character.eulerAngles.y, string.Join(", ", active), string.Join("; ", Scene.Events.Skip(m_PrintedEventCount))));
            // Marks every event printed so far, so the next step lists only newer ones.
            m_PrintedEventCount = Scene.Events.Count;
        }

        /// <summary>
        /// Prints the state of the VR camera, hands, first person objects, canvas, finger poses, slots, throwable item,
        /// trajectory and the character's states.
        /// </summary>
        private void Show()
        {
            var camera = Scene.VRCamera.transform;
            Print("camera: position {0} rotation {1}", camera.position, camera.eulerAngles);
            if (Scene.HandHandler != null) {
                // Two hand slots, read through GetHandTransform and GetVelocity with the same slot
                // index.
                for (int slot = 0; slot < 2; ++slot) {
                    var hand = Scene.HandHandler.GetHandTransform(slot);
                    Print("{0}: {1} position {2} rotation {3} velocity {4}", hand.name, hand.gameObject.activeSelf ? "shown" : "hidden",
                        hand.position, hand.eulerAngles, Scene.HandHandler.GetVelocity(slot));
                    var animator = hand.GetComponent<Animator>();
                    // Reads the hand Animator's FingerPose integer and GripStrength float
                    // parameters.
                    Print("{0} fingers: pose {1} grip {2:F2}", hand.name, animator.GetInteger("FingerPose"), animator.GetFloat("GripStrength"));
                }
            }
            Print("first person objects: rotation {0}", Scene.FirstPersonObjects.transform.localRotation.eulerAngles);
            Print("canvas: position {0} rotation {1} alpha {2:F2}", Scene.Canvas.transform.position, Scene.Canvas.transform.eulerAngles, Scene.FadeImage.color.a);
            for (int slot = 0; slot < Scene.Inventory.SlotCount; ++slot) {
                var item = Scene.Inventory.GetActiveCharacterItem(slot);
                // An equipped item is shown with the name of its nearest Hand ancestor.
                Print("slot {0}: {1}", slot, item != null ? item.name + " under " + item.GetComponentInParent<Hand>().name : "empty");
                if (item != null) {
                    Print("throwable velocity: {0}", item.GetComponent<VRThrowableItem>().GetVelocity());
                }
            }
            var line = Scene.Trajectory.LineRenderer;
            // The line's first and last points are printed only when it has any, because
            // GetPosition needs a valid index.
            Print("trajectory: {0} {1} points{2} colour {3}; indicator {4} at {5}", Scene.Trajectory.gameObject.activeSelf ? "shown" : "hidden", line.positionCount,
                line.positionCount > 0 ? " from " + line.GetPosition(0) + " to " + line.GetPosition(line.positionCount - 1) : string.Empty, line.material.color,
                Scene.SurfaceIndicator.gameObject.activeSelf ? "shown" : "hidden", Scene.SurfaceIndicator.position);
            // Lists the state names that StateManager records as active on the character.
            Print("states: [{0}]", string.Join(", ", StateManager.GetActiveStates(Scene.Character)));
        }

        private void Print(string format, params object[] arguments)
        {
            // The invariant culture keeps decimal points and vector output the same on every
            // machine.
            m_Output.WriteLine(string.Format(CultureInfo.InvariantCulture, format, arguments));
        }
    }
}
