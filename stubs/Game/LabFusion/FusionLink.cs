// Stand-in for LabFusion's networking (its game server is not here): two hosts linked over TCP on
// 127.0.0.1. The hosting side is id 0, the joining side id 1; each side sends its player's pose every frame
// and keeps a stand-in rig of the other player where that pose says.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(LabFusion.Utilities.FusionMod), "LabFusion", "1.0.0", "stand-in")]

namespace LabFusion.Utilities
{
    // The melon the host registers when started with --fusion; each frame it applies what arrived.
    public class FusionMod : MelonMod
    {
        public override void OnUpdate() => FusionLink.Pump();
    }

    public static class FusionLink
    {
        private const byte PoseKind = 0;
        private const byte ModuleKind = 1;

        private static readonly ConcurrentQueue<byte[]> Inbox = new ConcurrentQueue<byte[]>();
        private static readonly object WriteLock = new object();
        private static BinaryWriter output;
        private static GameObject peerRoot;

        public static bool Active { get; private set; }
        public static bool PeerLinked => output != null && Peer != null;
        public static byte LocalId { get; private set; }
        public static NetworkPlayer Peer { get; private set; }

        // Hosting listens on the port; joining connects to it. The link completes in the background.
        public static void Start(bool host, int port)
        {
            Active = true;
            LocalId = host ? (byte)0 : (byte)1;
            Thread thread = new Thread(() => Run(host, port)) { IsBackground = true };
            thread.Start();
        }

        private static void Run(bool host, int port)
        {
            TcpClient client = null;
            try
            {
                if (host)
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    client = listener.AcceptTcpClient();
                    listener.Stop();
                }
                else
                {
                    while (client == null)
                    {
                        try { client = new TcpClient("127.0.0.1", port); }
                        catch (SocketException) { Thread.Sleep(200); }
                    }
                }
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                lock (WriteLock) output = new BinaryWriter(stream);
                BinaryReader input = new BinaryReader(stream);
                while (true)
                {
                    int length = input.ReadInt32();
                    Inbox.Enqueue(input.ReadBytes(length));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                lock (WriteLock) output = null;
                MelonLogger.Msg("LabFusion: link closed");
            }
        }

        private static void Send(byte[] frame)
        {
            lock (WriteLock)
            {
                if (output == null) return;
                try
                {
                    output.Write(frame.Length);
                    output.Write(frame);
                    output.Flush();
                }
                catch (IOException) { output = null; }
            }
        }

        public static void SendModuleMessage(string handler, byte[] payload)
        {
            MemoryStream frame = new MemoryStream();
            BinaryWriter w = new BinaryWriter(frame);
            w.Write(ModuleKind);
            w.Write(LocalId);
            w.Write(handler);
            w.Write(payload.Length);
            w.Write(payload);
            Send(frame.ToArray());
        }

        // Each frame: apply what arrived, then send where this player's head and chest are.
        public static void Pump()
        {
            while (Inbox.TryDequeue(out byte[] frame))
            {
                BinaryReader r = new BinaryReader(new MemoryStream(frame));
                byte kind = r.ReadByte();
                byte sender = r.ReadByte();
                if (kind == ModuleKind)
                {
                    string handler = r.ReadString();
                    byte[] payload = r.ReadBytes(r.ReadInt32());
                    ModuleMessageManager.Dispatch(handler, new ReceivedMessage(sender, payload));
                }
                else if (kind == PoseKind)
                {
                    Vector3 head = ReadVector(r);
                    Vector3 forward = ReadVector(r);
                    Vector3 chest = ReadVector(r);
                    PlacePeer(sender, head, forward, chest);
                }
            }

            Transform localHead = BoneLib.Player.Head;
            if (localHead == null || output == null) return;
            MemoryStream pose = new MemoryStream();
            BinaryWriter w = new BinaryWriter(pose);
            w.Write(PoseKind);
            w.Write(LocalId);
            WriteVector(w, localHead.position);
            WriteVector(w, localHead.forward);
            WriteVector(w, BoneLib.Player.Chest != null ? BoneLib.Player.Chest.position : localHead.position);
            Send(pose.ToArray());
        }

        // The other player's stand-in rig: a RigManager with health, a body collider and a kinematic body.
        private static void PlacePeer(byte id, Vector3 head, Vector3 forward, Vector3 chest)
        {
            // LabFusion keeps a separate player with its own rig for each connected player, but
            // this stub builds one peerRoot and one Peer from the first pose that arrives, so
            // later poses from any sender id move that same rig, and Peer keeps the first id.
            if (peerRoot == null)
            {
                peerRoot = new GameObject("FusionPeer" + id);
                RigManager rig = peerRoot.AddComponent<RigManager>();
                rig.health = peerRoot.AddComponent<Player_Health>();
                GameObject body = new GameObject("PeerBody");
                body.transform.SetParent(peerRoot.transform, false);
                body.transform.localPosition = new Vector3(0f, 0.9f, 0f);
                body.AddComponent<BoxCollider>().size = new Vector3(0.5f, 1.8f, 0.5f);
                body.AddComponent<Rigidbody>().isKinematic = true;
                Peer = new NetworkPlayer(new PlayerID(id, false), rig);
                MelonLogger.Msg("LabFusion: player " + id + " joined");
            }
            peerRoot.transform.position = new Vector3(chest.x, head.y - 1.7f, chest.z);
            Vector3 flat = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (flat.sqrMagnitude > 1e-4f) peerRoot.transform.rotation = Quaternion.LookRotation(flat);
        }

        private static void WriteVector(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        private static Vector3 ReadVector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}
