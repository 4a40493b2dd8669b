/*
 * Runs Bite-style scripts through the example host and checks each slice of output between status
 * reports. The scripts place props by position and mass, bite with F3, use B as the trigger, move
 * the player and change menu values. The asserts then read damage lines, prop positions,
 * velocities, roots and sounds to find which slice a chomp, hold, shake or fling fell into.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AtomicBreathMod.Tests
{
    // The bite through the example host: the player's head is at (0, 1.7, 0) looking along +z, the
    // mouth 0.5 ahead of it and 0.1 lower, the jaws hold 0.45 further on (z 0.95).
    public class BiteTests
    {
        private const string Bite = "menu Atomic Breath/Beam Style Bite; ";

        // The output split at each status: [0] before the first, [1] from it to the second, ...
        private static string[] Run(string script) =>
            Regex.Split(HostRun.Run(HostRun.NewFolder(), script), "(?=player health)");

        /// <summary>
        /// The newest status line for the named prop in a slice. The trailing space stops a longer
        /// name with the same start from matching, and a slice without such a line throws.
        /// </summary>
        private static string Prop(string part, string name) =>
            part.Split('\n').Last(l => l.StartsWith("prop " + name + " "));

        [Fact]
        public void ChompsHoldsAndShakesAPropAtTheJawsThenFlingsItAlongTheLook()
        {
            string[] parts = Run(Bite + "prop Box 0 1.6 2.5 20; key F3; wait 1; status; wait 1.6; status");

            Assert.Contains("Box took 60", parts[0]);
            Assert.Contains("Box took 10", parts[0]);
            Assert.DoesNotContain("Box took 40", parts[0]);
            // Held at the jaws' z of 0.95. The lookahead rejects a velocity beginning 0.00, 0.00,
            // so the shake is moving the box sideways or up.
            Assert.Matches(@"at \(-?\d\.\d\d, 1\.\d\d, 0\.95\) velocity \((?!0\.00, 0\.00)", Prop(parts[1], "Box"));
            Assert.Contains("roots: Floor 1, PlayerRig 1, Box 1, AtomicBiteJaws 1", parts[1]);
            Assert.Contains("sound BiteChomp", parts[1]);
            Assert.Matches("sound BiteGrowl .* loop True", parts[1]);
            Assert.Contains("Bite: fling", parts[1]);
            Assert.Contains("Box took 40", parts[1]);

            // The fling is about 28 m/s, since 11.49² + 25.53² is near 784, and it is tilted about
            // 24 degrees above the look.
            Assert.EndsWith("velocity (0.00, 11.49, 25.53)", Prop(parts[2], "Box").TrimEnd());
            Assert.Contains("sound BiteFling", parts[2]);
        }

        [Fact]
        public void TheTriggerFlingsAtOnceAndWithoutAutoFlingTheHoldLastsUntilIt()
        {
            // B flings the box at 0.5 s. Then, with auto-fling off, a prop 2.5 m ahead of the
            // player's new spot at z 30 is held for 3.5 s until B is pressed again.
            string[] parts = Run(Bite + "prop Box 0 1.6 2.5 20; key F3; wait 0.5; press B; wait 0.1; press B; status; "
                + "menu Atomic Breath/Bite/Fling Automatically When Hold Ends off; move 0 0 30; prop Drop 0 1.6 32.5 20; "
                + "wait 1; key F3; wait 3.5; status; press B; wait 0.1; press B; status");

            Assert.Contains("Box took 40", parts[0]);
            Assert.EndsWith("velocity (0.00, 11.49, 25.53)", Prop(parts[1], "Box").TrimEnd());

            Assert.Contains("Drop took 60", parts[1]);
            Assert.DoesNotContain("Drop took 40", parts[1]);
            Assert.InRange(Regex.Matches(parts[1], "Drop took 10").Count, 13, 14);
            // Still at the jaws after the long hold, at 30 + 0.95 along z.
            Assert.Matches(@"at \(-?\d\.\d\d, 1\.\d\d, 30\.95\)", Prop(parts[2], "Drop"));
            Assert.Contains("Drop took 40", parts[2]);
            // The same velocity as the first fling, wherever the player stands.
            Assert.EndsWith("velocity (0.00, 11.49, 25.53)", Prop(parts[3], "Drop").TrimEnd());
        }

        [Fact]
        public void APropBeyondBiteRangeGetsASnapAndNoDamage()
        {
            // With a 1.5 m range the box, 2.5 m ahead, is out of reach until the player steps 0.5
            // m closer and bites again.
            string[] parts = Run(Bite + "menu Atomic Breath/Bite/Bite Range (Meters) 1.5; prop Box 0 1.6 2.5 20; key F3; "
                + "wait 1.2; status; move 0 0 0.5; key F3; status");

            Assert.DoesNotContain("took", parts[0]);
            Assert.Contains("sound BiteSnap", parts[1]);
            Assert.Contains("Box took 60", parts[1]);
        }

        [Fact]
        public void APropOutsideTheBiteConeIsMissedUnlessItTouchesTheFace()
        {
            // Side is 28.5 degrees off the look: outside the default 50 degree cone, inside 70.
            string[] parts = Run(Bite + "prop Side 1.2 1.6 2.5 20; key F3; wait 1.2; status; "
                + "move 0 0 30; prop Cheek 0.5 1.6 30.5 20; key F3; wait 0.1; press B; wait 0.1; press B; wait 1.2; "
                + "move 0 0 0; menu Atomic Breath/Bite/Bite Cone (Degrees) 70; key F3; status");

            // Side misses the default cone. Cheek, close beside the face, is chomped anyway, and
            // widening the cone to 70 then catches Side.
            Assert.DoesNotContain("took", parts[0]);
            Assert.Contains("Cheek took 60", parts[1]);
            Assert.Contains("Side took 60", parts[1]);
        }

        [Fact]
        public void APropHeavierThanTheLimitIsOnlyChompedAndOneAtTheLimitIsHeld()
        {
            string[] parts = Run(Bite + "menu Atomic Breath/Bite/Heaviest Thing You Can Hold (kg) 100; prop Heavy 0 1.6 2.5 150; "
                + "key F3; wait 0.6; status; move 0 0 30; prop Limit 0 1.6 32.5 100; wait 1; key F3; wait 0.6; status");

            Assert.Contains("Heavy took 60", parts[0]);
            // Over the limit there are no hold ticks, and the prop stays where it was placed with
            // 100 - 60 = 40 health.
            Assert.DoesNotContain("Heavy took 10", parts[0]);
            Assert.Contains("Heavy health 40 at (0.00, 1.60, 2.50) velocity (0.00, 0.00, 0.00)", parts[1]);
            // A prop at exactly the limit is held.
            Assert.Contains("Limit took 10", parts[1]);
            Assert.Matches(@"at \(-?\d\.\d\d, 1\.\d\d, 30\.95\)", Prop(parts[2], "Limit"));
        }

        [Fact]
        public void AKinematicPropIsMissedAndTheNextBiteWaitsTheCooldown()
        {
            // Mass 0 makes the prop kinematic. With a 2 s cooldown, the F3 2 s after the first
            // bite adds no second miss, and the one 0.5 s later bites and misses.
            string[] parts = Run(Bite + "menu Atomic Breath/Bite/Bite Cooldown Seconds 2; prop Kin 0 1.6 2.5 0; "
                + "key F3; wait 2; key F3; status; wait 0.5; key F3; status");

            Assert.Single(Regex.Matches(parts[0], "Bite: missed"));
            Assert.DoesNotContain("took", parts[0]);
            Assert.Contains("Kin health 100 at (0.00, 1.60, 2.50)", parts[1]);
            Assert.Contains("sound BiteSnap", parts[1]);
            Assert.Contains("Bite: missed", parts[1]);
        }

        [Fact]
        public void WithBiteWhenCloseAnotherStyleBitesAPropInRangeAndBreathesWithNone()
        {
            // Without the Bite prefix, a prop in range is still bitten. Once the player is 30 m
            // from it and 4 s have passed, the same key charges a breath.
            string[] parts = Run("menu Atomic Breath/Bite/Bite When Something Is Close (any style) on; prop Box 0 1.6 2.5 20; "
                + "key F3; wait 0.1; status; move 0 0 30; wait 4; key F3; wait 1; status");

            Assert.Contains("Box took 60", parts[0]);
            Assert.Contains("sound AtomicCharge", parts[2]);
            Assert.DoesNotContain("Bite: missed", parts[1]);
        }

        [Fact]
        public void ShowJawsOffHidesTheJawsAndJawSizeScalesThem()
        {
            // Hidden jaws draw no enabled line. Shown at size 2, the next bite draws four.
            string[] parts = Run(Bite + "menu Atomic Breath/Bite/Show Jaws off; key F3; wait 0.1; status; dump AtomicBiteJaws; "
                + "wait 1.5; menu Atomic Breath/Bite/Show Jaws on; menu Atomic Breath/Bite/Jaw Size 2; key F3; wait 0.1; status; dump AtomicBiteJaws");

            Assert.Contains("sound BiteSnap", parts[1]);
            Assert.DoesNotContain("LineRenderer enabled True", parts[1]);
            Assert.Equal(4, Regex.Matches(parts[2], "LineRenderer enabled True").Count);
            Assert.Contains("LineRenderer enabled True first (-0.97, 1.87, 0.43) last (0.97, 1.87, 0.43) width 0.17", parts[2]);
        }
    }
}
