/*
 * Checks the breath attack from two sides: scripted host runs drive the key, the menu and the
 * waits, then read the status and dump text, and a direct test feeds hand-made controller states
 * to BreathInput frame by frame. The scripted tests index the output pieces returned by
 * HostRun.Parts in script order, so adding or removing a status step in a script shifts every
 * later index in its assertions.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace AtomicBreathMod.Tests
{
    public class AttackTests
    {
        /// <summary>
        /// Finds the first line holding "BeamCore at" and returns the line after it, which carries
        /// the core's details; a piece without that line gives an empty string, so a missing core
        /// fails the assertion rather than throwing.
        /// </summary>
        private static string CoreLine(string part) =>
            part.Split('\n').SkipWhile(l => !l.Contains("BeamCore at")).Skip(1).FirstOrDefault() ?? "";

        [Fact]
        public void TriggerChargesFiresEndsAndCoolsDown()
        {
            string output = HostRun.Run(HostRun.NewFolder(),
                "key F3; wait 1.9; status; dump AtomicBreathEffect; wait 0.2; status; dump AtomicBreathEffect; wait 3.8; status; " +
                "wait 0.2; key F3; status; wait 2; key F3; status");
            string[] parts = HostRun.Parts(output);

            Assert.Contains("Charge start: Default", parts[0]);
            Assert.Matches("ParticleSystem playing True", parts[1].Split("Charge at")[1].Split('\n')[1]);
            // By these assertions the core is still off at 1.9 s, and "Beam start" turns up in the
            // same piece, so the beam begins during the following 0.2 s wait.
            Assert.Contains("enabled False", CoreLine(parts[1]));
            Assert.Contains("Beam start", parts[1]);
            Assert.Contains("enabled True", CoreLine(parts[2]));
            Assert.DoesNotContain("Beam end", parts[2]);
            Assert.Contains("Beam end", parts[3]);
            // This F3 comes 0.2 s after "Beam end", so it lands inside the cooldown; the F3 two
            // seconds later, in parts[4], starts a new charge.
            Assert.DoesNotContain("Charge start", parts[3]);   // the key during the cooldown
            Assert.Contains("Charge start", parts[4]);
        }

        [Fact]
        public void EachEmitterStartsWhereItsModeSays()
        {
            // Zero charge and zero cooldown make each F3 fire at once, and a 0.5 s beam has ended
            // before the 0.6 s wait runs out, so the next mode's key is never blocked.
            string script = "menu Atomic Breath/Charge Up/Charge Seconds 0; menu Atomic Breath/Beam/Cooldown Seconds 0; menu Atomic Breath/Beam/Beam Seconds 0.5";
            string[] modes = { "Mouth", "BothHands", "Style KingGhidorah", "Everything", "Belly", "Crotch", "Butt", "Style Mothra" };
            foreach (string mode in modes)
            {
                // Non-style modes first set the style back to Default, otherwise the style chosen
                // for an earlier mode would still apply.
                script += mode.StartsWith("Style") ? "; menu Atomic Breath/Beam " + mode : "; menu Atomic Breath/Beam Style Default; menu Atomic Breath/Fire From " + mode;
                script += "; wait 0.1; key F3; wait 0.2; status; dump AtomicBreathEffect; wait 0.6";
            }
            string[] parts = HostRun.Parts(HostRun.Run(HostRun.NewFolder(), script));

            // The effects are kept between attacks, so their count only shows each new largest set.
            int[] counts = { 1, 2, 3, 4 };
            for (int i = 0; i < counts.Length; i++)
                Assert.Contains("AtomicBreathEffect " + counts[i] + ",", parts[i + 1]);
            string[] starts =
            {
                @"first \(0\.00, 1\.60, 0\.50\) last \(0\.00, 1\.60, 9",   // mouth, straight ahead
                @"first \(-0\.25, 1\.25, 0\.42\)",                           // left hand comes first
                @"first \(-?0\.0\d, 1\.60, 0\.50\)",                        // three heads: the mouth first (zigzag shifts it)
                @"first \(0\.00, 1\.60, 0\.50\)",                            // everything: the mouth first
                @"first \(0\.00, 1\.10, 0\.30\)",                            // belly: in front of and below the chest
                @"first \(0\.00, 0\.75, 0\.18\)",                            // crotch
                @"first \(0\.00, 0\.75, -0\.20\) last \(-?0\.00, 0\.75, -9", // butt fires backwards
                @"first \(-0\.04, 1\.72, 0\.12\)"                            // eyes: the left eye
            };
            for (int i = 0; i < starts.Length; i++)
                Assert.True(Regex.IsMatch(CoreLine(parts[i + 1]), starts[i]), modes[i] + ": " + CoreLine(parts[i + 1]));
        }

        [Fact]
        public void InputRulesFireOnlyOnTheirGesture()
        {
            BreathInput input = new BreathInput();
            GameObject hands = new GameObject("TestHands");
            BaseController left = hands.AddComponent<BaseController>();
            BaseController right = hands.AddComponent<BaseController>();
            Player.LeftController = left;
            Player.RightController = right;
            Time.time = 100f;

            // Every frame clears the buttons it touches and then applies only the given gestures,
            // so a press lasts exactly one frame unless it is set again; the hold time passed is
            // 0.5 s.
            bool Frame(TriggerMode mode, float at, Action<BaseController> rightHand = null, Action<BaseController> leftHand = null)
            {
                Time.time = at;
                left.BDown = left.BHeld = left.StickDown = left.StickHeld = false;
                right.ADown = right.AHeld = right.BDown = right.BHeld = right.StickDown = right.StickHeld = false;
                rightHand?.Invoke(right);
                leftHand?.Invoke(left);
                return input.Triggered(mode, 0.5f);
            }
            Action<BaseController> tapB = c => c.BDown = c.BHeld = true;

            // Double tap: the second tap within 0.35 s fires, a third quick tap does not, a slow pair does not.
            Assert.False(Frame(TriggerMode.DoubleTapBOnly, 100f, tapB));
            Assert.True(Frame(TriggerMode.DoubleTapBOnly, 100.3f, tapB));
            Assert.False(Frame(TriggerMode.DoubleTapBOnly, 100.4f, tapB));
            Assert.False(Frame(TriggerMode.DoubleTapBOnly, 101f, tapB));
            Assert.False(Frame(TriggerMode.DoubleTapBOnly, 101.5f, tapB));

            // Hold: once after the hold time, again only after a release.
            Action<BaseController> holdB = c => c.BHeld = true;
            // Held from 110, it fires at 110.5 after the 0.5 s hold and not again at 111.5; the
            // release at 111.6 restarts the timer, so holding again from 111.7 fires at 112.2.
            Assert.False(Frame(TriggerMode.HoldB, 110f, holdB));
            Assert.True(Frame(TriggerMode.HoldB, 110.5f, holdB));
            Assert.False(Frame(TriggerMode.HoldB, 111.5f, holdB));
            Assert.False(Frame(TriggerMode.HoldB, 111.6f));
            Assert.False(Frame(TriggerMode.HoldB, 111.7f, holdB));
            Assert.True(Frame(TriggerMode.HoldB, 112.2f, holdB));

            // Both hands: one pressed while the other holds; one hand alone does not fire.
            Assert.True(Frame(TriggerMode.BothThumbsticks, 120f, c => c.StickHeld = true, c => c.StickDown = c.StickHeld = true));
            Assert.False(Frame(TriggerMode.BothThumbsticks, 121f, c => c.StickDown = c.StickHeld = true));

            // A and B on the same hand.
            Assert.True(Frame(TriggerMode.AAndBTogether, 130f, c => { c.ADown = c.AHeld = true; c.BHeld = true; }));
            Assert.False(Frame(TriggerMode.AAndBTogether, 131f, c => c.ADown = c.AHeld = true, tapB));

            UnityEngine.Object.DestroyImmediate(hands);
        }
    }
}
