/*
 * Checks the breath's audio: which clips start, at what volume, pitch, looping and spatial blend,
 * what the clips hold, and how built-in and chosen clips are cached. The scripted tests run the
 * host with --wav wav, which makes every started clip appear as a WAV in the run folder's wav
 * directory; Samples reads those files back. The direct tests call BreathAudio and CustomAudio in
 * this process, using Wav to make input files and the last entry of AudioSource.Started to see
 * which clip played.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AtomicBreathMod.Tests
{
    public class SoundTests
    {
        [Fact]
        public void AnAttackNukeAndBiteStartWellFormedClipsAtTheSetVolumesAndPitch()
        {
            string folder = HostRun.NewFolder();
            // Sound volume 0.5 and beam volume 0.5 combine into the beam's 0.25, while the Boom
            // keeps the plain 0.5. The bite fire happens in a new scene with a crate at the mouth,
            // and the last F3 fires with sound muted, so nothing may start after the last roots:
            // line.
            string output = HostRun.Run(folder, "wait 1; menu Atomic Breath/Nuke/Nuke Enabled true; menu Atomic Breath/Nuke/Radiation Zone (Deadly!) true; "
                + "menu Atomic Breath/Beam/Beam Seconds 1; menu Atomic Breath/Charge Up/Charge Seconds 1.5; menu Atomic Breath/Sound/Sound Volume 0.5; "
                + "menu Atomic Breath/Sound/Beam Volume 0.5; menu Atomic Breath/Sound/Beam Voice/Beam Pitch 2; wall W 0 1 15 4 4 1; key F3; wait 6; status; "
                + "scene Other; menu Atomic Breath/Beam Style Bite; prop Crate 0 1.5 1.2 5; key F3; wait 8; status; "
                + "menu Atomic Breath/Sound/Sound Enabled (off = muted) off; key F3; wait 2; status", "--wav wav");

            // The charge is pitched to fill 1.5 s with its 3 s ramp; the local beam is 2D.
            Assert.Contains("sound AtomicCharge samples 66150 volume 0.5 pitch 2 loop False spatial 0\n", output);
            // Sample counts are seconds at 22050 Hz: 53361 is the looped beam's 2.42 s from the
            // table below, 66150 the charge's 3 s and 264600 the Boom's 12 s.
            Assert.Contains("sound AtomicBeam_Default samples 53361 volume 0.25 pitch 2 loop True spatial 0\n", output);
            Assert.Contains("sound AtomicBoom samples 264600 volume 0.5 pitch 1 loop False spatial 0.85\n", output);
            Assert.DoesNotContain("\nsound ", output.Substring(output.LastIndexOf("roots:", StringComparison.Ordinal)));
            // A looped clip drops the 0.08 s tail that its head was blended from.
            var seconds = new (string Name, float Seconds)[] { ("AtomicCharge", 3f), ("AtomicBeam_Default", 2.42f), ("AtomicBoom", 12f),
                ("AtomicShockwave", 4f), ("AtomicBlackRain", 3.92f), ("AtomicGeiger", 2.92f), ("BiteChomp", 0.7f), ("BiteGrowl", 2.32f), ("BiteFling", 1.1f) };
            // Each written file must hold exactly the listed seconds at 22050 Hz, rounded, and
            // must peak above 3000 on the 16-bit scale, so a silent clip fails.
            foreach (var (name, length) in seconds)
            {
                short[] data = Samples(Path.Combine(folder, "wav", name + ".wav"));
                Assert.Equal((int)Math.Round(22050 * length), data.Length);
                Assert.True(data.Max(s => Math.Abs((int)s)) > 3000, name + " is silent");
            }
        }

        [Fact]
        public void ALoopedClipRunsFromItsEndStraightIntoItsHead()
        {
            // A tone whose cycles do not fit the second whole: the wrap steps no further than any two neighbours.
            float[] data = Enumerable.Range(0, 22050).Select(i => (float)Math.Sin(2 * Math.PI * i / 100.3)).ToArray();
            BreathAudio.MakeSeamless(ref data);
            // The largest step between neighbouring samples is the bound: after MakeSeamless, the
            // jump from the last sample back to the first must not exceed it.
            float step = Enumerable.Range(1, data.Length - 1).Max(i => Math.Abs(data[i] - data[i - 1]));
            Assert.InRange(Math.Abs(data[0] - data[^1]), 0f, step);
        }

        [Fact]
        public void ChosenFilesPlayWithTheirOwnSamplesAndBadOnesFallBackWithOneWarningEach()
        {
            string folder = HostRun.NewFolder();
            string audio = Path.Combine(folder, "UserData", "AtomicBreath", "Audio");
            Directory.CreateDirectory(audio);
            Wav(Path.Combine(audio, "alpha.wav"), 11025);
            Wav(Path.Combine(audio, "beta.wav"), 4410);
            File.WriteAllText(Path.Combine(audio, "broken.wav"), "not a sound");
            // The preferences preset a charge sound that is not a WAV and a beam sound that does
            // not exist, so the first fire must fall back to the built-in clips.
            File.WriteAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"), "[AtomicBreath]\nBeamSeconds = 1\nChargeSeconds = 0.5\n"
                + "[AtomicBreathV3]\nChargeSoundName = \"broken.wav\"\nBeamSoundName = \"gone.wav\"\n");
            string fire = "key F3; wait 4; status; ";
            string output = HostRun.Run(folder, "wait 1; " + fire
                + "menu Atomic Breath/Sound/Beam Sound; menu Atomic Breath/Sound/Beam Sound; " + fire
                + "menu Atomic Breath/Sound/Per Style Sounds/Default Beam; menu Atomic Breath/Sound/Per Style Sounds/Default Beam; " + fire
                + "menu Atomic Breath/Sound/Per Style Sounds/Default Beam; menu Atomic Breath/Sound/Per Style Sounds/Default Beam; " + fire, "--wav wav");

            // Each chunk after the split starts at one status, so fires[i] holds what the status
            // after fire i reports, counting from zero.
            string[] fires = output.Split("player health").Skip(1).ToArray();
            Assert.Contains("sound AtomicCharge samples 66150", fires[0]);
            Assert.Contains("sound AtomicBeam_Default samples 53361", fires[0]);
            // Two presses of Beam Sound give alpha, two presses of the Default Beam entry then
            // give beta for that style, and two more give alpha back; beta's 4410 samples against
            // alpha's 11025 tell them apart.
            Assert.Contains("sound alpha samples 11025", fires[1]);
            Assert.Contains("sound beta samples 4410", fires[2]);
            Assert.Contains("sound alpha samples 11025", fires[3]);
            // The charge sound stays broken.wav for all four fires, and each fire warns again;
            // gone.wav is chosen only for the first fire, so it warns once.
            Assert.Equal(4, Regex.Matches(output, "could not load broken.wav").Count);
            Assert.Single(Regex.Matches(output, "could not find gone.wav"));
            short[] source = Samples(Path.Combine(audio, "alpha.wav")), played = Samples(Path.Combine(folder, "wav", "alpha.wav"));
            Assert.Equal(source.Length, played.Length);
            Assert.All(source.Zip(played), p => Assert.InRange(p.First - p.Second, -1, 1));
        }

        [Fact]
        public void WithoutAudioImportLibOneWarningAndBuiltInSounds()
        {
            string folder = HostRun.NewFolder();
            string host = Path.Combine(folder, "host");
            Directory.CreateDirectory(host);
            // The host files are copied without any AudioImportLib file, so the separate dotnet
            // process runs without that library. Both fires must then use the built-in beam
            // instead of the chosen alpha.wav, with a single warning.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(typeof(ExampleHost.Host).Assembly.Location)))
                if (!Path.GetFileName(file).StartsWith("AudioImportLib")) File.Copy(file, Path.Combine(host, Path.GetFileName(file)));
            Directory.CreateDirectory(Path.Combine(folder, "UserData", "AtomicBreath", "Audio"));
            Wav(Path.Combine(folder, "UserData", "AtomicBreath", "Audio", "alpha.wav"), 2205);
            File.WriteAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"), "[AtomicBreath]\nBeamSeconds = 1\nChargeSeconds = 0.5\n[AtomicBreathV3]\nBeamSoundName = \"alpha.wav\"\n");
            File.WriteAllText(Path.Combine(folder, "script.txt"), "wait 1\nkey F3\nwait 4\nkey F3\nwait 4\nstatus\nquit\n");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "host/ExampleHost.dll script.txt") { WorkingDirectory = folder, RedirectStandardOutput = true };
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Single(Regex.Matches(output, "AudioImportLib not found, custom sounds are unavailable"));
            Assert.Equal(2, Regex.Matches(output, "sound AtomicBeam_Default samples 53361").Count);
        }

        [Fact]
        public void BuiltInBeamClipIsKeptPerStyleAndRebuiltAfterAClearOrADestroy()
        {
            if (BreathSettings.SoundEnabled == null)
            {
                BreathSettings.Initialize();
                BreathSettings.InitializeExtra();
            }
            BreathSettings.SoundEnabled.Value = true;
            BreathSettings.SoundVolume.Value = 1f;
            // With every choice set to Built-in, the clips are generated rather than loaded.
            // Clearing first means the first Beam call builds a clip, and a second call for the
            // same style must return that very object.
            BreathSettings.BeamSoundName.Value = BreathSettings.StyleBeamSoundNames[0].Value = BreathSettings.StyleBeamSoundNames[(int)BeamStyle.Mothra].Value = "Built-in";
            BreathSettings.BeamGrit.Value = BreathSettings.BeamTone.Value = BreathSettings.BeamRumble.Value = BreathSettings.BeamHiss.Value = 1f;
            BreathAudio.ClearBuiltInClips();
            BreathAudio audio = new BreathAudio(new GameObject("SoundTestBreath"));

            AudioClip first = Beam(audio, BeamStyle.Default);
            Assert.Same(first, Beam(audio, BeamStyle.Default));
            Assert.NotEqual(Data(first), Data(Beam(audio, BeamStyle.Mothra)));

            // After a grit change and a clear, the new clip's samples differ; setting grit back
            // and clearing again rebuilds identical samples, so the same settings always generate
            // the same clip.
            BreathSettings.BeamGrit.Value = 4f;
            BreathAudio.ClearBuiltInClips();
            Assert.NotEqual(Data(first), Data(Beam(audio, BeamStyle.Default)));

            BreathSettings.BeamGrit.Value = 1f;
            BreathAudio.ClearBuiltInClips();
            AudioClip reset = Beam(audio, BeamStyle.Default);
            Assert.Equal(Data(first), Data(reset));

            // Unity's overloaded == makes a destroyed clip compare equal to null, so != null here
            // also proves the returned clip is alive. The cache must notice the destroyed clip and
            // build a new one.
            Object.DestroyImmediate(reset);
            AudioClip rebuilt = Beam(audio, BeamStyle.Default);
            Assert.True(rebuilt != null);
            Assert.NotSame(reset, rebuilt);
        }

        [Fact]
        public void CustomClipIsKeptUntilDestroyedOrClearedAndAFailedLoadIsTriedAgain()
        {
            string folder = HostRun.NewFolder(), old = Directory.GetCurrentDirectory();
            Assert.Equal("AudioImportLib", typeof(AudioImportLib.API).Assembly.GetName().Name);
            // Moving the working directory puts a relative CustomAudio.Folder inside the fresh
            // folder; the finally block restores the directory.
            Directory.SetCurrentDirectory(folder);
            try
            {
                Directory.CreateDirectory(CustomAudio.Folder);
                Wav(Path.Combine(CustomAudio.Folder, "own.wav"), 2205);
                File.WriteAllText(Path.Combine(CustomAudio.Folder, "later.wav"), "not yet");
                CustomAudio.ClearCache();

                AudioClip own = CustomAudio.Load("own.wav");
                Assert.Equal(2205, own.samples);
                Assert.Same(own, CustomAudio.Load("own.wav"));
                Object.DestroyImmediate(own);
                AudioClip reloaded = CustomAudio.Load("own.wav");
                Assert.True(reloaded != null);
                Assert.NotSame(own, reloaded);
                CustomAudio.ClearCache();
                Assert.NotSame(reloaded, CustomAudio.Load("own.wav"));

                // later.wav is not a WAV yet, so the load returns null. Once a valid file replaces
                // it, the next load succeeds, so a failed load is tried again rather than
                // remembered.
                Assert.Null(CustomAudio.Load("later.wav"));
                Wav(Path.Combine(CustomAudio.Folder, "later.wav"), 441);
                Assert.Equal(441, CustomAudio.Load("later.wav").samples);
                Assert.Null(CustomAudio.Load("gone.wav"));
            }
            finally
            {
                Directory.SetCurrentDirectory(old);
            }
        }

        private static AudioClip Beam(BreathAudio audio, BeamStyle style)
        {
            audio.StartBeam(1f, style);
            // The last entry in AudioSource.Started is the source that StartBeam just started.
            return AudioSource.Started[AudioSource.Started.Count - 1].Clip;
        }

        private static float[] Data(AudioClip clip)
        {
            float[] data = new float[clip.samples];
            clip.GetData(data, 0);
            return data;
        }

        // A 16-bit mono PCM WAV at 22050 Hz holding a 440 Hz tone.
        private static void Wav(string path, int count)
        {
            using BinaryWriter w = new BinaryWriter(File.Create(path));
            w.Write("RIFF".ToCharArray());
            w.Write(36 + count * 2);
            w.Write("WAVEfmt ".ToCharArray());
            // Format chunk: 16 bytes, PCM (1), one channel, 22050 Hz, 44100 bytes per second
            // (22050 × 2), 2-byte frames and 16 bits.
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(22050);
            w.Write(44100);
            w.Write((short)2);
            w.Write((short)16);
            w.Write("data".ToCharArray());
            w.Write(count * 2);
            for (int i = 0; i < count; i++) w.Write((short)(16000 * Math.Sin(2 * Math.PI * 440 * i / 22050)));
        }

        // The samples of a WAV written with a 44-byte header.
        private static short[] Samples(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Skips the 44-byte header and reads two bytes per sample; the integer division drops
            // an odd trailing byte.
            return Enumerable.Range(0, (bytes.Length - 44) / 2).Select(i => BitConverter.ToInt16(bytes, 44 + i * 2)).ToArray();
        }
    }
}
