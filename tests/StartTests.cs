/*
 * Runs the host once and checks start-up: the single-player message, no patch or menu-page errors,
 * a full player status, and one first-frame checkpoint for each of the two scenes. It also checks
 * that a menu value set before the scene change reads back after it and is saved. The saved
 * preferences must hold exactly three sections, in this order.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AtomicBreathMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadsBuildsItsPageAndLogsEachSceneCheckpointsOnce()
        {
            string folder = HostRun.NewFolder();
            string output = HostRun.Run(folder, "wait 1; status; menu Atomic Breath/Beam/Beam Width 3; scene Other; wait 0.1; menu Atomic Breath/Beam/Beam Width");

            Assert.Contains("LabFusion not found, running in single player mode.", output);
            Assert.DoesNotContain("Could not patch", output);
            Assert.DoesNotContain("Could not build BoneMenu page", output);
            Assert.Contains("player health 100/100", output);
            Assert.Equal(2, Regex.Matches(output, "First full frame ok").Count);
            Assert.Contains("Atomic Breath/Beam/Beam Width = 3", output);

            string saved = File.ReadAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"));
            Assert.Equal(new[] { "[AtomicBreath]", "[AtomicBreathV3]", "[AtomicBreathBite]" },
                saved.Split('\n').Where(l => l.StartsWith("[")).ToArray());
            Assert.Contains("BeamWidth = 3", saved);
        }
    }
}
