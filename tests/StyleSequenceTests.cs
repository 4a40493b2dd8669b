/*
 * Drives the host through the two styles' multi-stage breaths and judges the results from its text
 * output. Statuses splits the output at each status, so s[1] is the first status. After returns
 * the line below a dumped object's label, and small regex helpers parse colours, widths, rates,
 * positions and health from it. The Shin and Goo prefixes fix every stage's seconds, so each wait
 * in a script lands inside a chosen stage.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AtomicBreathMod.Tests
{
    // The styles with their own sequences: Shin Godzilla (gas, fire, ground fire, tail) and Man In The Suit (goo).
    public class StyleSequenceTests
    {
        /// <summary>
        /// Charge 0.5 s and mouth gas and fire of 0.5 s each put the gas at 0.5–1 s and the fire at
        /// 1–1.5 s after F3; ignition comes 2 s after the gas starts.
        /// </summary>
        const string Shin = "menu Atomic Breath/Beam Style ShinGodzilla; menu Atomic Breath/Charge Up/Charge Seconds 0.5; "
            + "menu Atomic Breath/Shin Godzilla/Mouth Gas Seconds 0.5; menu Atomic Breath/Shin Godzilla/Mouth Fire Seconds 0.5; "
            + "menu Atomic Breath/Shin Godzilla/Gas And Fire Radius 10; menu Atomic Breath/Shin Godzilla/Gas Spread Seconds 1; "
            + "menu Atomic Breath/Shin Godzilla/Ignite Delay Seconds 2; menu Atomic Breath/Shin Godzilla/Fire Duration Seconds 5; ";
        const string Goo = "menu Atomic Breath/Beam Style ManInTheSuit; menu Atomic Breath/Charge Up/Charge Seconds 0.5; "
            + "menu Atomic Breath/Beam/Beam Seconds 1; menu Atomic Breath/Beam/Beam Extend Seconds 0; ";

        // Firing runs 0.5-3 s after F3: gas to 1, fire to 1.5, then the final beam; ignition at 2.5, tail once idle at 5.
        [Fact]
        public void ShinGodzillaBreathesGasFireAndBeamThenBurnsTheGroundAndFiresItsTail()
        {
            // Statuses fall at 0.8 s (gas), 1.4 (fire), 2.1 (final beam), 2.3, 2.7 (just after
            // ignition), 5.5 (tail) and 17 s; these are s[1] to s[7].
            string[] s = Statuses(HostRun.Run(HostRun.NewFolder(), Shin
                + "menu Atomic Breath/Beam/Beam Seconds 1.5; menu Atomic Breath/Shin Godzilla/Fire Damage Per Second (% for players) 20; "
                + "menu Atomic Breath/Shin Godzilla/Tail Beam Delay After Ignition 1; menu Atomic Breath/Shin Godzilla/Tail Beam Seconds 1; "
                + "npc Target 0 0 20; npc Inside 5 0 6; npc Outside 20 0 6; key F3; "
                + "wait 0.8; status; dump AtomicBreathEffect; wait 0.6; status; dump AtomicBreathEffect; wait 0.7; status; dump AtomicBreathEffect; "
                + "wait 0.2; status; wait 0.4; status; wait 2.8; status; dump AtomicBreathEffect; wait 11.5; status"));

            float[] gas = Color(After(s[1], "BeamHalo at")), fire = Color(After(s[2], "BeamHalo at")), final = Color(After(s[3], "BeamHalo at"));
            Assert.True(gas[2] > gas[0] && gas[0] > gas[1] && gas[2] < 0.7f && Width(After(s[1], "BeamHalo at")) > 0.5f, "pale violet, wide gas");
            Assert.Contains("ParticleSystem playing True", After(s[1], "  Smoke at"));
            // The target 20 m ahead stays at full health while only gas flows, and is hurt once
            // the fire starts.
            Assert.Equal(100f, Health(s[1], "Target"));
            Assert.Contains("ShinSequence 1", s[1]);
            Assert.True(fire[0] > 0.9f && fire[2] < 0.3f && Rate(After(s[2], "ShinFlameJet at")) > 0f, "gold fire with a flame jet");
            Assert.True(Health(s[2], "Target") < 100f);
            Assert.True(final[2] > 0.9f && final[1] < 0.35f && Width(After(s[3], "BeamHalo at")) < 0.4f, "narrow violet-white beam");

            Assert.DoesNotContain("sound AtomicIgnition", s[4]);
            Assert.Contains("sound AtomicIgnition", s[5]);
            Assert.Contains("sound AtomicFire", s[5]);
            Assert.Contains("sound AtomicBeam_ShinGodzilla", s[6]);
            float[] first = Vec(After(s[6], "BeamCore at"), "first"), last = Vec(After(s[6], "BeamCore at"), "last");
            Assert.True(first[2] < 0f && last[2] < first[2] - 10f && last[1] > first[1] + 5f, "tail goes backwards and up");
            Assert.True(Health(s[6], "Inside") <= 70f);
            Assert.Contains("Inside took 10", s[6]);
            Assert.Equal(100f, Health(s[7], "Outside"));
            Assert.DoesNotContain("ShinSequence", s[7]);
        }

        // Gas 1 + fire 0.5 + Beam Seconds 1: a Shin beam fires 0.5-3 s after F3 and hurts only after the gas, even
        // what is right at the mouth; another style gets no extra time (3.6-4.6 s).
        [Fact]
        public void ShinBeamAddsGasAndFireTimeAndHurtsOnlyAfterTheGas()
        {
            // With 1 s of gas, the stages run gas 0.5–1.5 s, fire 1.5–2 s and beam 2–3 s. The
            // statuses at 1.38 and 1.68 straddle the end of the gas, and those at 2.88 and 3.13
            // straddle the end of the beam. With cooldown 0, the Default F3 at 3.13 beams from
            // about 3.63 to 4.63, checked at 4.50 and 4.75.
            string[] s = Statuses(HostRun.Run(HostRun.NewFolder(), Shin
                + "menu Atomic Breath/Beam/Beam Seconds 1; menu Atomic Breath/Shin Godzilla/Mouth Gas Seconds 1; menu Atomic Breath/Beam/Cooldown Seconds 0; "
                + "npc Near 0 0 2; key F3; wait 1.38; status; wait 0.3; status; wait 1.2; status; dump AtomicBreathEffect; wait 0.25; status; dump AtomicBreathEffect; "
                + "menu Atomic Breath/Beam Style Default; key F3; wait 1.37; status; dump AtomicBreathEffect; wait 0.25; status; dump AtomicBreathEffect"));

            // Near stands 2 m from the mouth, yet keeps full health through the gas.
            Assert.Equal(100f, Health(s[1], "Near"));
            Assert.True(Health(s[2], "Near") < 100f);
            Assert.Contains("enabled True", After(s[3], "BeamCore at"));
            Assert.Contains("enabled False", After(s[4], "BeamCore at"));
            Assert.Contains("enabled True", After(s[5], "BeamCore at"));
            Assert.Contains("enabled False", After(s[6], "BeamCore at"));
        }

        [Fact]
        public void ShinTailWaitsUntilIdleAndLeavesNoNukeAndStaysOffWhenSwitchedOff()
        {
            // Ignition at 2.5 s is mid-beam (0.5-4.5 s): the tail waits for idle after the 2 s cooldown.
            string script = Shin + "menu Atomic Breath/Beam/Beam Seconds 3; menu Atomic Breath/Nuke/Nuke Enabled true; "
                + "menu Atomic Breath/Shin Godzilla/Tail Beam Delay After Ignition 0; menu Atomic Breath/Shin Godzilla/Tail Beam Seconds 1; key F3; "
                + "wait 6.3; status; wait 0.5; status; wait 2; status";
            // The beam ends at 4.5 s and the 2 s cooldown ends at 6.5 s. The statuses at 6.3 and
            // 6.8 bracket that idle point, and by 8.8 the tail has fired.
            string[] on = Statuses(HostRun.Run(HostRun.NewFolder(), script));
            Assert.Single(Regex.Matches(on[0] + on[1], "sound AtomicBeam_ShinGodzilla"));
            Assert.Contains("sound AtomicBeam_ShinGodzilla", on[2]);
            // Two Beam end traces are the main beam and the tail, while the single Nuke spawn
            // shows the tail adds none.
            Assert.Equal(2, Regex.Matches(string.Concat(on), @"\[Trace\] Beam end").Count);
            Assert.Single(Regex.Matches(string.Concat(on), @"\[Trace\] Nuke spawn"));

            string[] off = Statuses(HostRun.Run(HostRun.NewFolder(), "menu Atomic Breath/Shin Godzilla/Tail Beam false; " + script));
            Assert.Single(Regex.Matches(string.Concat(off), @"\[Trace\] Beam end"));
        }

        [Fact]
        public void ManInTheSuitGooPuddlesWhereItLandsBurnsNpcsInItThenFadesAndClearsWithTheScene()
        {
            // The puddle is checked at 0.8 s. In, inside the puddle at z 3.7, and Out, 6 m aside,
            // arrive at 1.8 s and are checked at 2.3 s. By 7.3 s the 5 s puddle is gone from the
            // roots, a new fire brings one back by 8.3 s, and the scene change at 8.3 s clears it.
            string[] s = Statuses(HostRun.Run(HostRun.NewFolder(), Goo
                + "menu Atomic Breath/Man In The Suit/Goo Sticks For Seconds 5; key F3; wait 0.8; status; dump AtomicBreathEffect; dump GooSplat; "
                + "wait 1; npc In 0 0 3.7; npc Out 6 0 3.7; wait 0.5; status; wait 5; status; key F3; wait 1; status; scene Other; wait 0.1; status"));

            string ribbon = After(s[1], "GooRibbon at");
            float[] end = Vec(ribbon, "last"), puddle = Vec(s[1].Substring(s[1].IndexOf("GooSplat at", StringComparison.Ordinal)), "at");
            Assert.Contains("enabled True", ribbon);
            Assert.Contains("enabled False", After(s[1], "BeamCore at"));
            Assert.True(end[1] < 0.05f && end[2] > 3f && end[2] < 4f, "lands on the floor about Goo Reach (3 m) from the mouth");
            Assert.True(Math.Abs(puddle[2] - end[2]) < 0.2f && puddle[1] < 0.05f);
            Assert.Matches(@"GooSplat 1\b", s[1]);
            Assert.True(Health(s[2], "In") < 100f);
            Assert.Equal(100f, Health(s[2], "Out"));
            Assert.DoesNotContain("GooSplat", s[3].Split('\n').First(l => l.StartsWith("roots")));
            Assert.Contains("GooSplat", s[4]);
            Assert.DoesNotContain("GooSplat", s[5]);
        }

        // Where the goo lands (FindGooLanding) and where its puddle may stick (GooPuddles' probe).
        [Fact]
        public void GooLandsOnWhatIsInItsArcButPuddlesOnlyOnStaticSurfacesAndGrowsFromNearbyHits()
        {
            string wall = Goo + "wall W 0 1 2 2 2 0.2; key F3; wait 0.6; dump GooSplat; wait 0.8; status; dump GooSplat";
            string[] w = Statuses(HostRun.Run(HostRun.NewFolder(), wall));
            float[] onWall = Vec(w[0].Substring(w[0].IndexOf("GooSplat at", StringComparison.Ordinal)), "at");
            Assert.True(Math.Abs(onWall[2] - 1.88f) < 0.02f && onWall[1] > 0.5f, "on the wall's face");
            Assert.Matches(@"GooSplat 1\b", w[1]);
            // The second dump comes while the stream is still landing on the wall. The count must
            // stay at one puddle while its steam rate rises by more than 20 %.
            Assert.True(Rate(After(w[1], "GooSteam at")) > Rate(After(w[0], "GooSteam at")) * 1.2f, "hits near the puddle grow it");

            // Each Heights call is a fresh run. A box of mass 5 takes the stream, but the puddle
            // lies on the floor; a box of mass 0, the kinematic case, holds the puddle above 0.5
            // m. Looking nearly straight down sends both the stream and the puddle through the
            // player to the floor.
            Assert.True(Heights("menu Atomic Breath/Damage/Damage Enabled false; prop Box 0 0.25 3.4 5; ")[1] < 0.05f, "not on a moving body");
            Assert.True(Heights("prop Box 0 0.25 3.4 0; ")[1] > 0.5f, "on a kinematic body");
            Assert.True(Heights("look 0 -1 0.05; ").Max() < 0.05f, "through the player to the floor");
        }

        // The stream lands on the NPC, which the probe skips: its puddle lies on the floor beside it, and later touches still join it.
        [Fact]
        public void GooLandingOnAnNpcJoinsOnePuddleThatBurnsAtItsOwnRate()
        {
            string[] s = Statuses(HostRun.Run(HostRun.NewFolder(), Goo
                + "menu Atomic Breath/Man In The Suit/Goo Reach (Meters) 5; menu Atomic Breath/Damage/Damage Per Second 0; menu Atomic Breath/Damage/Push Force 0; "
                + "menu Atomic Breath/Man In The Suit/Goo Burn Damage To NPCs (/s) 100; npc Target 0 0 4.3; key F3; wait 1.5; status; wait 1; status"));

            Assert.Matches(@"GooSplat 1\n", s[1]);
            // Beam damage and push are 0, so only the puddle's 100/s burn hurts the target; across
            // the 1 s between statuses, the target must lose 50 to 100.
            Assert.InRange(Health(s[1], "Target") - Health(s[2], "Target"), 50f, 100f);
        }

        // The heights of the stream's end and of the first puddle.
        static float[] Heights(string setup)
        {
            // Fires with the given setup, then reads at 0.7 s the y of the ribbon's last point and
            // of the first GooSplat in the dump.
            string output = HostRun.Run(HostRun.NewFolder(), Goo + setup + "key F3; wait 0.7; dump AtomicBreathEffect; dump GooSplat");
            return new[] { Vec(After(output, "GooRibbon at"), "last")[1],
                Vec(output.Substring(output.IndexOf("GooSplat at", StringComparison.Ordinal)), "at")[1] };
        }

        // Chunk i > 0 starts with the i-th status and runs to the next one.
        static string[] Statuses(string output) => output.Split("player health ");

        static string After(string text, string label)
        {
            int at = text.IndexOf(label, StringComparison.Ordinal);
            Assert.True(at >= 0, "no " + label);
            return text.Substring(at).Split('\n')[1];
        }

        /// <summary>
        /// A name with no matching npc line gives an empty group, and float.Parse throws on it
        /// instead of returning a value.
        /// </summary>
        static float Health(string status, string name) =>
            Num(Regex.Match(status, "npc " + name + @" health ([-\d.]+)").Groups[1].Value);
        static float Rate(string line) => Num(Regex.Match(line, @"rate ([-\d.]+)").Groups[1].Value);
        static float Width(string line) => Num(Regex.Match(line, @"width ([-\d.]+)").Groups[1].Value);
        static float[] Color(string line) => Floats(Regex.Match(line, @"color RGBA\(([-\d.]+), ([-\d.]+), ([-\d.]+)"));
        static float[] Vec(string line, string word) => Floats(Regex.Match(line, word + @" \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)"));
        static float[] Floats(Match m) => new[] { Num(m.Groups[1].Value), Num(m.Groups[2].Value), Num(m.Groups[3].Value) };
        /// <summary>
        /// The invariant culture parses a decimal point the same way under any machine locale.
        /// </summary>
        static float Num(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
