/*
 * Checks the mod's multiplayer messages in two ways. First, a raw socket stands in as a second
 * player against this process acting as host. Second, two example hosts run, one hosting and one
 * joining, and the joiner's health and push are read. The socket speaks in frames of a length
 * followed by bytes: the first byte tells a pose (0) from a module message (1), and the second
 * names the player. Pump drives FusionLink until a condition holds.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LabFusion.Player;
using LabFusion.Utilities;
using UnityEngine;
using Xunit;

namespace AtomicBreathMod.Tests
{
    public class FusionTests
    {
        /// <summary>
        /// Binding to port 0 lets the system choose a free port, which is read back and released
        /// for the host to use.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // This process hosts; the test is player 1: it says where it stands, then sends each module
        // message it gets back as its own, so the mod's own sends come back through its handlers.
        [Fact]
        public void EachMessageComesBackThroughItsHandlerIntoItsQueue()
        {
            if (BreathSettings.NukePushForce == null) BreathSettings.Initialize();
            if (BreathSettings.NukePlayerDamagePercent == null) BreathSettings.InitializeExtra();
            BreathSettings.NukePushForce.Value = 60f;
            BreathSettings.NukePlayerDamagePercent.Value = 30f;
            // Empties every incoming queue, one item per pass, so packets from earlier tests
            // cannot satisfy the asserts.
            while (FusionBridge.IncomingBeams.TryDequeue(out _) || FusionBridge.IncomingNukes.TryDequeue(out _)
                || FusionBridge.IncomingShins.TryDequeue(out _) || FusionBridge.IncomingClashes.TryDequeue(out _)
                || FusionBridge.IncomingBites.TryDequeue(out _)) { }

            int port = FreePort();
            FusionLink.Start(true, port);
            FusionImpl.Register();
            TcpClient peer = null;
            // Retries every 50 ms until the host's listener accepts.
            while (peer == null)
            {
                try { peer = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 }; }
                catch (SocketException) { Thread.Sleep(50); }
            }
            BinaryWriter output = new BinaryWriter(peer.GetStream());
            BinaryReader input = new BinaryReader(peer.GetStream());
            // 38 is the frame length: the type byte, the player byte and nine 4-byte floats, 1 + 1
            // + 36.
            output.Write(38);
            output.Write((byte)0);
            output.Write((byte)1);
            foreach (float f in new[] { 0f, -500f, 0f, 0f, 0f, 1f, 0f, -500.4f, 0f }) output.Write(f);
            // Waits until the host lists this socket as a second player.
            Pump(() => PlayerIDManager.PlayerCount == 2);

            Color core = new Color(1f, 0.5f, 0.25f), glow = new Color(0.2f, 0.4f, 0.6f);
            BeamActor actor = new BeamActor
            {
                Phase = 2, Style = BeamStyle.Mothra, Count = 2, Core = core, Glow = glow, BeamLength = 80f, AuraLevel = 0.5f,
                OverrideNetworkDamage = true, PlayerDamage = 12f, PlayerPush = 3f, Chest = new Vector3(1f, 2f, 3f)
            };
            actor.Starts[1] = new Vector3(4f, 5f, 6f);
            actor.Ends[1] = new Vector3(7f, 8f, 9f);
            actor.WidthScales[1] = 0.7f;
            // Five module messages, one of each kind. The queues are checked only after all five
            // have come back.
            FusionImpl.SendBeam(actor, true);
            FusionImpl.SendNuke(new Vector3(0f, 1f, 30f), 70f, 90f, core, glow, true);
            FusionImpl.SendShin(new Vector3(0f, 0f, 6f), 1000f, 1f, 2f, 5f);
            FusionImpl.SendClash(0, 1, 255, new Vector3(0f, 1.6f, 10f));
            FusionImpl.SendBite(new BitePacket { Victim = 1, Stage = 1, Target = new Vector3(0f, 1.6f, 1f), Direction = Vector3.up, Damage = 17.5f, Push = 22f, HoldDamagePerSecond = 10f }, true);

            for (int echoed = 0; echoed < 5;)
            {
                byte[] frame = input.ReadBytes(input.ReadInt32());
                if (frame[0] != 1) continue;   // only module messages, not poses
                // Rewriting the player byte makes the host take the echo as sent by player 1.
                frame[1] = 1;
                output.Write(frame.Length);
                output.Write(frame);
                echoed++;
            }
            // The bite was echoed last, so its arrival means the other four are already queued.
            Pump(() => FusionBridge.IncomingBites.Count > 0);
            peer.Dispose();

            Assert.True(FusionBridge.IncomingBeams.TryDequeue(out BeamPacket beam));
            Assert.Equal((1, 2, (byte)BeamStyle.Mothra, 2, core, glow, 80f, 0.5f, 12f, 3f), (beam.Sender, beam.Phase, beam.Style, beam.Count, beam.Core, beam.Glow, beam.BeamLength, beam.AuraLevel, beam.PlayerDamage, beam.PlayerPush));
            Assert.Equal((new Vector3(1f, 2f, 3f), new Vector3(4f, 5f, 6f), new Vector3(7f, 8f, 9f), 0.7f), (beam.Chest, beam.Starts[1], beam.Ends[1], beam.Widths[1]));
            Assert.True(FusionBridge.IncomingNukes.TryDequeue(out NukePacket nuke));
            // Push and player damage come from the two settings set at the start, not from
            // SendNuke's arguments.
            Assert.Equal((1, new Vector3(0f, 1f, 30f), 70f, 90f, 60f, 30f, core, glow, true), (nuke.Sender, nuke.Position, nuke.Radius, nuke.Height, nuke.Push, nuke.PlayerDamage, nuke.Core, nuke.Glow, nuke.UseBreathColor));
            Assert.True(FusionBridge.IncomingShins.TryDequeue(out ShinPacket shin));
            Assert.Equal((new Vector3(0f, 0f, 6f), 500f, 1f, 2f, 5f), (shin.Origin, shin.Radius, shin.SpreadSeconds, shin.IgniteSeconds, shin.FireSeconds));
            Assert.True(FusionBridge.IncomingClashes.TryDequeue(out ClashPacket clash));
            Assert.Equal((0, 1, 255, new Vector3(0f, 1.6f, 10f)), (clash.Low, clash.High, clash.Winner, clash.Point));
            Assert.True(FusionBridge.IncomingBites.TryDequeue(out BitePacket bite));
            Assert.Equal((1, 1, 1, new Vector3(0f, 1.6f, 1f), Vector3.up, 17.5f, 22f, 10f), (bite.Sender, bite.Victim, bite.Stage, bite.Target, bite.Direction, bite.Damage, bite.Push, bite.HoldDamagePerSecond));
        }

        private static void Pump(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Pumps every 10 ms for at most 5 s. The final assert fails the test if the condition
            // never came true.
            while (!done() && clock.ElapsedMilliseconds < 5000)
            {
                FusionLink.Pump();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        // A fires twice at B, 20 m ahead; B turns "Hurt Me From Other Players Beams" off between the two.
        [Fact]
        public async Task ARemoteBeamHurtsAndPushesTheLocalPlayerUnlessTurnedOff()
        {
            string port = FreePort().ToString();
            // A hosts and fires twice, after 6.5 s and again 4.5 s later. It runs as a task so
            // that B, started next, can join 20 m ahead while A is still running.
            Task<string> a = Task.Run(() => HostRun.Run(HostRun.NewFolder(),
                "menu Atomic Breath/Damage/My Beam Dmg To Players %/s 20; menu Atomic Breath/Damage/My Beam Push On Players 2; "
                + "menu Atomic Breath/Charge Up/Charge Seconds 0.5; menu Atomic Breath/Beam/Beam Seconds 1.5; "
                + "menu Atomic Breath/Beam/Cooldown Seconds 0.5; wait 6.5; key F3; wait 4.5; key F3; wait 3",
                "--fusion host " + port));
            string b = HostRun.Run(HostRun.NewFolder(),
                "look 0 0 -1; wait 9.5; status; move 0 0 20; menu Atomic Breath/Damage/Hurt Me From Other Players Beams false; wait 5; status",
                "--fusion join " + port + " --at 0 0 20");

            Assert.Contains("Registered with LabFusion", await a);
            Assert.Equal(2, Regex.Matches(b, "sound AtomicBeam_Default .* spatial 1").Count);
            MatchCollection status = Regex.Matches(b, @"player health ([\d.-]+)/100 .* chest velocity \(0\.00, 0\.00, ([\d.-]+)\)");
            float F(int i, int group) => float.Parse(status[i].Groups[group].Value, CultureInfo.InvariantCulture);
            float hurt = F(0, 1), pushed = F(0, 2);
            // A 1.5 s beam at 20 % per second would take 30 of 100 and leave 70. The range allows
            // for fewer or extra ticks, and the push points along z, away from A.
            Assert.InRange(hurt, 65f, 85f);
            Assert.InRange(pushed, 1.5f, 3.1f);
            // With the setting off, the second beam leaves health as it was and the chest at rest.
            Assert.Equal((hurt, 0f), (F(1, 1), F(1, 2)));
        }
    }
}
