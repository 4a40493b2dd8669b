/*
 * Runs menu scripts through the example host and checks what the menu prints, saves and changes in
 * play. A menu path with a value sets it, and one without a value prints it. A run in the same
 * folder as an earlier one starts from that run's saved preferences.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace AtomicBreathMod.Tests
{
    public class MenuTests
    {
        [Fact]
        public void ElementsSetSaveAndComeBackAfterARestart()
        {
            string folder = HostRun.NewFolder();
            HostRun.Run(folder, "menu Atomic Breath/Beam/Beam Seconds 1; menu Atomic Breath/Color Purple; menu Atomic Breath/Beam/Smoke Enabled false");
            string output = HostRun.Run(folder, "menu Atomic Breath/Beam/Beam Seconds; menu Atomic Breath/Color; menu Atomic Breath/Beam/Smoke Enabled; " +
                "key F3; wait 2.9; status; wait 0.2; status");

            Assert.Contains("Atomic Breath/Beam/Beam Seconds = 1", output);
            Assert.Contains("Atomic Breath/Color = Purple", output);
            Assert.Contains("Atomic Breath/Beam/Smoke Enabled = False", output);
            string[] parts = HostRun.Parts(output);
            // The loaded 1 s beam is really used: the beam has not ended 2.9 s after the key, and
            // it has 0.2 s later.
            Assert.DoesNotContain("Beam end", parts[0]);
            Assert.Contains("Beam end", parts[1]);
        }

        [Fact]
        public void SoundPickerStepsThroughTheAudioFilesAndWraps()
        {
            string folder = HostRun.NewFolder();
            string audio = Path.Combine(folder, "UserData", "AtomicBreath", "Audio");
            Directory.CreateDirectory(audio);
            File.WriteAllText(Path.Combine(audio, "b.ogg"), "");
            File.WriteAllText(Path.Combine(audio, "a.wav"), "");
            File.WriteAllText(Path.Combine(audio, "notes.txt"), "");
            string output = HostRun.Run(folder, "menu Atomic Breath/Sound/Beam Sound; menu Atomic Breath/Sound/Beam Sound; menu Atomic Breath/Sound/Beam Sound");

            // Files are offered in name order and the .txt file is skipped. After the last file
            // the picker wraps to Built-in, which is then saved.
            Assert.Matches("pressed Beam Sound: a.wav\\s+pressed Beam Sound: b.ogg\\s+pressed Beam Sound: Built-in", output);
            Assert.Contains("BeamSoundName = \"Built-in\"", File.ReadAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg")));
        }

        [Fact]
        public void TurningTheModOffRemovesEverythingAndOnAgainFires()
        {
            string output = HostRun.Run(HostRun.NewFolder(),
                "menu Atomic Breath/Beam Clash/Spawn Test Opponent Beam; key F3; wait 3; status; menu Atomic Breath/Mod Enabled false; wait 0.1; status; " +
                "key F3; wait 3; status; menu Atomic Breath/Mod Enabled true; wait 0.1; key F3; wait 3; status");
            string[] parts = HostRun.Parts(output);

            // The test opponent and the player's beam make two effects. With the mod off both go
            // and F3 starts nothing; on again, only the new beam's effect remains.
            Assert.Contains("AtomicBreathEffect 2", parts[1]);
            Assert.DoesNotContain("AtomicBreathEffect", parts[2]);
            Assert.DoesNotContain("Charge start", parts[2]);
            Assert.Contains("Beam start", parts[3]);
            Assert.Contains("AtomicBreathEffect 1", parts[4]);
        }

        [Fact]
        public void PolyBlankSwitchesOnceASecondAndNotWithoutAKey()
        {
            string output = HostRun.Run(HostRun.NewFolder(),
                "menu Atomic Breath/Switch To Poly Blank Now; key F1; wait 1.1; key F1; menu Atomic Breath/Poly Blank Key (PC) None; wait 1.1; key F1; status");

            // Two switches in all. The menu and F1 together make one, since they come within a
            // second of each other. F1 1.1 s later makes the second, and none follows once the key
            // is None.
            Assert.Equal(2, Regex.Matches(output, "switched to Poly Blank").Count);
            Assert.Contains("avatar c3534c5a-94b2-40a4-912a-24a8506f6c79", output);
        }
    }
}
