/*
 * Checks beam clashes end to end through the example host with its test opponent, and also
 * directly by stepping ClashManager.Update at 60 frames a second over hand-built beams. Setup
 * resets the manager and the static clash settings these tests share. It also moves the clock 100
 * s on so that waits left by an earlier test have run out. Beam builds a firing one-segment beam
 * along z at height 1, local only for id 0. Clash runs a fresh pair for two frames and returns the
 * first beam's contact point, or null when there is none.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace AtomicBreathMod.Tests
{
    public class ClashTests
    {
        [Fact]
        public void FiringIntoTheTestOpponentClashesExplodesAtTheContactPointAndModOffRemovesTheBlast()
        {
            string output = HostRun.Run(HostRun.NewFolder(),
                "wait 1; menu Atomic Breath/Beam Clash/Clash Min Seconds 1; menu Atomic Breath/Beam Clash/Clash Max Seconds 1; "
                + "menu Atomic Breath/Beam Clash/Clash Explosion Chance 1; menu Atomic Breath/Beam Clash/Spawn Test Opponent Beam; "
                + "wait 0.1; dump AtomicBreathEffect; key F3; wait 2.5; dump AtomicClash; wait 1.5; dump AtomicNuke; "
                + "menu Atomic Breath/Mod Enabled false; wait 0.1; status");

            Assert.Contains("BeamCore at (0.00, 1.70, 14.00)\n    LineRenderer enabled True first (0.00, 1.70, 14.00) last (0.00, 1.70, 2.00)", output);
            // The contact lies midway between the muzzles. The mouth at z 0.5, height 1.6 and the
            // opponent at z 14, height 1.7 give (0.5 + 14) / 2 = 7.25 and (1.6 + 1.7) / 2 = 1.65,
            // and the explosion appears at the same point.
            Assert.Contains("AtomicClash at (0.00, 1.65, 7.25)", output);
            Assert.Contains("AudioSource clip AtomicClash playing True", output);
            Assert.Contains("Beam end (interrupted)", output);
            Assert.Contains("AtomicNuke at (0.00, 1.65, 7.25)", output);
            // The last roots line comes after the mod is turned off, so none of the clash's
            // objects outlive that.
            string roots = output.Split('\n').Last(l => l.StartsWith("roots:"));
            Assert.DoesNotContain("AtomicNuke", roots);
            Assert.DoesNotContain("AtomicFallout", roots);
            Assert.DoesNotContain("AtomicClash", roots);
        }

        [Fact]
        public void ASecondTestOpponentEndsTheFirstAndTheLastEndsAfterItsFortySeconds()
        {
            const string Spawn = "menu Atomic Breath/Beam Clash/Spawn Test Opponent Beam; ";
            // Spawning a second opponent leaves one beam and aura 1 s later, and 40 s after that
            // both are gone.
            string[] parts = HostRun.Parts(HostRun.Run(HostRun.NewFolder(), Spawn + "wait 1; " + Spawn + "wait 1; status; wait 40; status"));

            Assert.Contains("roots: Floor 1, PlayerRig 1, AtomicBreathEffect 1, AtomicAura 1\n", parts[1]);
            Assert.Contains("roots: Floor 1, PlayerRig 1\n", parts[2]);
        }

        [Fact]
        public void OnlyTwoFiringBeamsHeadOnOnOneLineWithinReachClash()
        {
            Setup(0f);
            // The midpoint rule again: muzzles at z 0 and 14 meet at z 7.
            Assert.Equal(new Vector3(0f, 1f, 7f), Clash(Beam(0, 0f, 0f, 20f), Beam(1, 0f, 14f, -6f)));
            BeamActor across = Beam(1, 0f, 3f, -7f);
            across.Ends[0].x = -20f;
            Assert.Null(Clash(Beam(0, 0f, 0f, 20f), across));                  // 63 degrees off head-on
            Assert.Null(Clash(Beam(0, 0f, 0f, 20f), Beam(1, 5f, 14f, -6f)));    // 5 m off the line
            Assert.Null(Clash(Beam(0, 0f, 0f, 20f), Beam(1, 0f, -14f, -34f)));  // back to back
            Assert.Null(Clash(Beam(0, 0f, 0f, 20f), Beam(1, 0f, 50f, 45f)));    // out of reach
            BeamActor bite = Beam(1, 0f, 14f, -6f);
            bite.Style = BeamStyle.Bite;
            // A bite, a beam still charging, or clashes turned off do not clash here, even head
            // on.
            Assert.Null(Clash(Beam(0, 0f, 0f, 20f), bite));
            BeamActor charging = Beam(1, 0f, 14f, -6f);
            charging.Phase = BeamActor.PhaseCharging;
            Assert.Null(Clash(Beam(0, 0f, 0f, 20f), charging));
            BreathSettings.ClashEnabled.Value = false;
            Assert.Null(Clash(Beam(0, 0f, 0f, 20f), Beam(1, 0f, 14f, -6f)));
        }

        [Fact]
        public void DecideExplodesBothOrPushesTheContactToTheLosersMuzzle()
        {
            Setup(1f);
            List<BeamActor> both = new List<BeamActor> { Beam(0, 0f, 0f, 20f), Beam(1, 0f, 14f, -6f) };
            int announced = 0;
            System.Action<byte, byte, byte, Vector3> count = (low, high, winner, point) => announced++;
            ClashManager.ResultDecided += count;
            // With both limits at 1 s and explosion chance 1, the pair explodes within 1.05 s and
            // the result is announced once.
            Run(both, 1.05f);
            Assert.All(both, beam => Assert.False(beam.IsFiring));
            Assert.Equal(1, announced);

            // A viewer of two other players waits for their result, then falls back to an explosion.
            List<BeamActor> others = new List<BeamActor> { Beam(1, 0f, 0f, 20f), Beam(2, 0f, 14f, -6f) };
            // Neither id is local. At 5.9 s the pair still clashes unsuppressed, and by 6.1 s both
            // beams have stopped.
            Run(others, 5.9f);
            Assert.True(others[0].Clashing && others[0].SuppressedUntil == 0f);
            Run(others, 0.2f);
            Assert.All(others, beam => Assert.False(beam.IsFiring));

            Setup(0f);
            int interrupted = 0;
            System.Action cut = () => interrupted++;
            ClashManager.LocalBeamInterrupted += cut;
            BeamActor local = Beam(0, 0f, 0f, 20f);
            BeamActor dummy = Beam(250, 0f, 14f, -6f);
            dummy.IsDummy = true;
            List<BeamActor> pair = new List<BeamActor> { local, dummy };
            // With chance 0 against a dummy there is no explosion. At 1.05 s both beams still
            // fire, and 1.2 s later one has lost, its muzzle within 0.5 m of the winner's contact
            // point.
            Run(pair, 1.05f);
            Assert.True(local.IsFiring && dummy.IsFiring && local.Clashing);
            Run(pair, 1.2f);
            ClashManager.ResultDecided -= count;
            ClashManager.LocalBeamInterrupted -= cut;
            BeamActor loser = pair.Single(beam => !beam.IsFiring);
            Assert.True(Vector3.Distance(loser.Starts[0], pair.Single(beam => beam.IsFiring).ClashPoint) < 0.5f);
            // The interrupted event fires only when the local beam lost. Neither the fallback pair
            // nor this pair adds to the one announcement.
            Assert.Equal(loser == local ? 1 : 0, interrupted);
            Assert.Equal(1, announced);
        }

        [Fact]
        public void TheSamePairWaitsFourSecondsAfterAResultAndLessAfterLostContact()
        {
            Setup(1f);
            List<BeamActor> pair = new List<BeamActor> { Beam(0, 0f, 0f, 20f), Beam(1, 0f, 14f, -6f) };
            // The result comes at about 1 s. At 4.55 s both beams fire without contact, and by
            // 5.15 s, about four seconds after the result, they clash again.
            Run(pair, 1.05f);
            Run(pair, 3.5f);
            Assert.True(pair[0].IsFiring && pair[1].IsFiring);
            Assert.False(pair[0].Clashing);
            Run(pair, 0.6f);
            Assert.True(pair[0].Clashing);

            // Moving the second beam 7 m sideways breaks contact. Back on the line, the pair has
            // not clashed after 1 s but has after 1.3 s, a shorter wait than after a result.
            pair[1].Starts[0].x = pair[1].Ends[0].x = 7f;
            Run(pair, 0.7f);
            Assert.False(pair[0].Clashing);
            pair[1].Starts[0].x = pair[1].Ends[0].x = 0f;
            Run(pair, 1f);
            Assert.False(pair[0].Clashing);
            Run(pair, 0.3f);
            Assert.True(pair[0].Clashing);
        }

        private static void Setup(float explosionChance)
        {
            if (BreathSettings.ClashEnabled == null)
            {
                BreathSettings.Initialize();
                BreathSettings.InitializeExtra();
            }
            ClashManager.Reset();
            BreathSettings.ClashEnabled.Value = true;
            BreathSettings.ClashMinSeconds.Value = 1f;
            BreathSettings.ClashMaxSeconds.Value = 1f;
            BreathSettings.ClashExplosionChance.Value = explosionChance;
            Time.time += 100f;
        }

        private static BeamActor Beam(byte id, float x, float fromZ, float toZ)
        {
            BeamActor beam = new BeamActor { Id = id, IsLocal = id == 0, Count = 1, Phase = BeamActor.PhaseFiring };
            beam.Starts[0] = new Vector3(x, 1f, fromZ);
            beam.Ends[0] = new Vector3(x, 1f, toZ);
            return beam;
        }

        private static Vector3? Clash(BeamActor first, BeamActor second)
        {
            ClashManager.Reset();
            List<BeamActor> pair = new List<BeamActor> { first, second };
            Run(pair, 0.02f);
            return first.Clashing ? first.ClashPoint : null;
        }

        private static void Run(List<BeamActor> actors, float seconds)
        {
            // Fixed 1/60 s steps, with the clock advanced before each update. The float sum makes
            // 1.05 s about 63 frames and 0.02 s two.
            for (float done = 0f; done < seconds; done += 1f / 60f)
            {
                Time.time += 1f / 60f;
                ClashManager.Update(actors, 1f / 60f);
            }
        }
    }
}
