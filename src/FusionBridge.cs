/*
 * Bridges the breath effects to LabFusion multiplayer when that mod is loaded, and does nothing
 * when it is not. FusionBridge is the public entry point: it checks whether Fusion is present and
 * a server is running, then passes sends to FusionImpl inside try/catch blocks so a Fusion failure
 * only logs a warning. FusionImpl copies game values into flat message objects and relays them to
 * the other clients. On the receiving side, each handler reads its message back in the same field
 * order and enqueues a packet on one of FusionBridge's concurrent queues, where it waits until a
 * consumer dequeues it. Initialize must run first, because every other call reports offline until
 * it has set both flags.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using LabFusion.Player;
using Il2CppSLZ.Marrow.Interaction;

namespace AtomicBreathMod
{
    /// <summary>
    /// All public members fall back to a harmless result (false, 0 or no send) when Fusion is
    /// missing, unregistered or throws, so callers never need their own guards.
    /// </summary>
    public static class FusionBridge
    {
        /// <summary>
        /// Set by Initialize when a loaded melon is named LabFusion; on its own this does not mean
        /// the module registered.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Set only after FusionImpl.Register returns without throwing, so a failed registration
        /// leaves IsInstalled false even when Fusion is loaded.
        /// </summary>
        private static bool registered;
        public static bool IsInstalled { get { return installed && registered; } }
        /// <summary>
        /// Receive queues filled by the message handlers below. ConcurrentQueue lets the handlers
        /// enqueue while a consumer dequeues, with no extra locking.
        /// </summary>
        public static readonly ConcurrentQueue<BeamPacket> IncomingBeams = new ConcurrentQueue<BeamPacket>();
        public static readonly ConcurrentQueue<NukePacket> IncomingNukes = new ConcurrentQueue<NukePacket>();
        public static readonly ConcurrentQueue<ClashPacket> IncomingClashes = new ConcurrentQueue<ClashPacket>();
        public static readonly ConcurrentQueue<ShinPacket> IncomingShins = new ConcurrentQueue<ShinPacket>();
        public static readonly ConcurrentQueue<BitePacket> IncomingBites = new ConcurrentQueue<BitePacket>();
        /// <summary>
        /// True only when Fusion is installed and registered, the FusionSyncEnabled setting is on,
        /// and a server exists. Every send except SendShin checks only this property.
        /// </summary>
        public static bool IsNetworked
        {
            get
            {
                // Checked before touching FusionImpl, so Fusion types are never reached when the
                // mod is absent or sync is switched off.
                if (!IsInstalled || !BreathSettings.FusionSyncEnabled.Value)
                    return false;
                try
                {
                    return FusionImpl.HasServer();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Stricter than IsNetworked: it also needs a local player id and at least one other
        /// player. It does not read the FusionSyncEnabled setting.
        /// </summary>
        public static bool IsLobbyReady
        {
            get
            {
                if (!IsInstalled)
                    return false;
                try
                {
                    return FusionImpl.IsLobbyReady();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns 0 when offline or when the lookup throws, so 0 is also the value a caller sees
        /// in single player.
        /// </summary>
        public static byte LocalId
        {
            get
            {
                if (!IsInstalled)
                    return 0;
                try
                {
                    return FusionImpl.GetLocalId();
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public static void Initialize(MelonLogger.Instance logger)
        {
            // Presence is decided only by the melon's name string; a melon loaded under another
            // name counts as not installed.
            installed = MelonBase.RegisteredMelons.Any(melon => melon.Info.Name == "LabFusion");
            if (!installed)
            {
                logger.Msg("LabFusion not found, running in single player mode.");
                return;
            }

            try
            {
                // Register is the first call that touches Fusion types. If they cannot load, the
                // exception lands in the catch below and registered stays false.
                FusionImpl.Register();
                registered = true;
                logger.Msg("Registered with LabFusion: beams, bites, clashes and nukes sync to other players who also have Atomic Breath.");
            }
            catch (Exception exception)
            {
                logger.Warning("Could not register with LabFusion, multiplayer sync is off: " + exception.Message);
            }
        }

        /// <summary>
        /// The bite is dropped silently when offline. A send failure is logged and swallowed, so
        /// the caller's game logic keeps running.
        /// </summary>
        public static void SendBite(BitePacket packet, bool reliable)
        {
            if (!IsNetworked)
                return;

            try
            {
                FusionImpl.SendBite(packet, reliable);
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Atomic Breath could not send bite: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns false when offline, when the body has no networked entity, or on error.
        /// Otherwise it returns true, either because ownership is already held or because a
        /// takeover was just requested.
        /// </summary>
        public static bool TakeOwnership(Rigidbody body)
        {
            if (!IsNetworked)
                return false;

            try
            {
                return FusionImpl.TakeOwnership(body);
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Atomic Breath could not take ownership: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// id is set to 0 before the network check, so it is defined on every false return. The
        /// local player's own rig also returns false; only remote players yield an id.
        /// </summary>
        public static bool TryGetPlayerId(RigManager rig, out byte id)
        {
            id = 0;
            if (!IsNetworked)
                return false;

            try
            {
                return FusionImpl.TryGetPlayerId(rig, out id);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Answers whether a small id still maps to a connected player. It always answers false
        /// when offline.
        /// </summary>
        public static bool IsPlayerPresent(byte id)
        {
            if (!IsNetworked)
                return false;

            try
            {
                return FusionImpl.IsPlayerPresent(id);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Each call sends one snapshot of the actor. The reliable flag picks the delivery route in
        /// FusionImpl.SendBeam.
        /// </summary>
        public static void SendBeam(BeamActor actor, bool reliable)
        {
            if (!IsNetworked)
                return;
            try
            {
                FusionImpl.SendBeam(actor, reliable);
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Atomic Breath could not send beam: " + exception.Message);
            }
        }
        /// <summary>
        /// The position, size and colours come from the caller. The push and damage values are read
        /// from the local settings at send time.
        /// </summary>
        public static void SendNuke(Vector3 position, float radius, float height, Color core, Color glow, bool useBreathColor)
        {
            if (!IsNetworked)
                return;
            try
            {
                FusionImpl.SendNuke(position, radius, height, core, glow, useBreathColor);
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Atomic Breath could not send nuke: " + exception.Message);
            }
        }
        /// <summary>
        /// Unlike the other sends, this one also needs IsLobbyReady. A Shin event is therefore not
        /// sent while the local player is alone on the server.
        /// </summary>
        public static void SendShin(Vector3 origin, float radius, float spreadSeconds, float igniteSeconds, float fireSeconds)
        {
            if (!IsNetworked || !IsLobbyReady)
                return;

            try
            {
                FusionImpl.SendShin(origin, radius, spreadSeconds, igniteSeconds, fireSeconds);
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Atomic Breath could not send Shin gas: " + exception.Message);
            }
        }
        /// <summary>
        /// Passes the two participant ids, the winner and the contact point unchanged. Always sent
        /// reliably.
        /// </summary>
        public static void SendClash(byte low, byte high, byte winner, Vector3 point)
        {
            if (!IsNetworked)
                return;
            try
            {
                FusionImpl.SendClash(low, high, winner, point);
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Atomic Breath could not send clash: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Holds every direct reference to LabFusion types, so FusionBridge itself compiles and runs
    /// without Fusion present.
    /// </summary>
    internal static class FusionImpl
    {
        /// <summary>
        /// NoInlining keeps each Fusion-dependent body a separate method. Its Fusion types are
        /// resolved only when that method is first compiled on call, which happens behind the
        /// FusionBridge checks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Register()
        {
            ModuleManager.RegisterModule<AtomicBreathModule>();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasServer()
        {
            return NetworkInfo.HasServer;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsLobbyReady()
        {
            // Counting players above 1 means the local player plus at least one peer. A lone host
            // gets false.
            return NetworkInfo.HasServer && PlayerIDManager.LocalID != null && PlayerIDManager.PlayerCount > 1;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte GetLocalId()
        {
            return PlayerIDManager.LocalSmallID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendBeam(BeamActor actor, bool reliable)
        {
            // Colours are sent as RGB only; the receiver rebuilds them with alpha 1. Damage and
            // push come from the actor when OverrideNetworkDamage is set, and from the local
            // settings otherwise.
            BeamMessage message = new BeamMessage
            {
                Phase = (byte)actor.Phase,
                Style = (byte)actor.Style,
                Count = (byte)actor.Count,
                CoreR = actor.Core.r,
                CoreG = actor.Core.g,
                CoreB = actor.Core.b,
                GlowR = actor.Glow.r,
                GlowG = actor.Glow.g,
                GlowB = actor.Glow.b,
                BeamLength = actor.BeamLength,
                AuraLevel = actor.AuraLevel,
                PlayerDamage = actor.OverrideNetworkDamage ? actor.PlayerDamage : BreathSettings.BeamPlayerDamagePerSecond.Value,
                PlayerPush = actor.OverrideNetworkDamage ? actor.PlayerPush : BreathSettings.BeamPlayerPush.Value,
                ChestX = actor.Chest.x,
                ChestY = actor.Chest.y,
                ChestZ = actor.Chest.z
            };
            // Packs each emitter into seven consecutive slots: start xyz, end xyz, width. For
            // example, emitter 2 fills Values[14..20]. All MaxEmitters slots are written whatever
            // Count is, so MaxEmitters times 7 must not exceed the 28-element array.
            for(int emitter = 0; emitter < BeamActor.MaxEmitters; emitter++)
            {
                message.Values[emitter * BeamMessage.ValuesPerEmitter] = actor.Starts[emitter].x;
                message.Values[emitter * BeamMessage.ValuesPerEmitter + 1] = actor.Starts[emitter].y;
                message.Values[emitter * BeamMessage.ValuesPerEmitter + 2] = actor.Starts[emitter].z;
                message.Values[emitter * BeamMessage.ValuesPerEmitter + 3] = actor.Ends[emitter].x;
                message.Values[emitter * BeamMessage.ValuesPerEmitter + 4] = actor.Ends[emitter].y;
                message.Values[emitter * BeamMessage.ValuesPerEmitter + 5] = actor.Ends[emitter].z;
                message.Values[emitter * BeamMessage.ValuesPerEmitter + 6] = actor.WidthScales[emitter];
            }
            // Unreliable delivery suits frequent beam updates where a lost frame is replaced by
            // the next one. Reliable delivery guarantees that a given update arrives.
            MessageRoute route = reliable ? CommonMessageRoutes.ReliableToOtherClients : CommonMessageRoutes.UnreliableToOtherClients;
            MessageRelay.RelayModule<BeamHandler, BeamMessage>(message, route);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendBite(BitePacket packet, bool reliable)
        {
            // Field-by-field copy of the packet. Vectors are split into floats because the message
            // type serializes only primitive fields.
            BiteMessage message = new BiteMessage();
            message.Victim = packet.Victim;
            message.Stage = packet.Stage;
            message.TargetX = packet.Target.x;
            message.TargetY = packet.Target.y;
            message.TargetZ = packet.Target.z;
            message.DirectionX = packet.Direction.x;
            message.DirectionY = packet.Direction.y;
            message.DirectionZ = packet.Direction.z;
            message.Damage = packet.Damage;
            message.Push = packet.Push;
            message.HoldDamagePerSecond = packet.HoldDamagePerSecond;
            MessageRoute route = reliable ? CommonMessageRoutes.ReliableToOtherClients : CommonMessageRoutes.UnreliableToOtherClients;
            MessageRelay.RelayModule<BiteHandler, BiteMessage>(message, route);
        }

        /// <summary>
        /// The lookup tries the MarrowBody on the rigidbody's own object first. If that gives no
        /// entity, it falls back to a MarrowEntity on the object or its parents.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TakeOwnership(Rigidbody body)
        {
            if (body == null)
                return false;
            NetworkEntity entity = null;
            MarrowBody marrowBody = body.GetComponent<MarrowBody>();
            if (marrowBody != null)
                MarrowBodyExtender.Cache.TryGet(marrowBody, out entity);
            if (entity == null)
            {
                MarrowEntity marrowEntity = body.GetComponentInParent<MarrowEntity>();
                if (marrowEntity != null)
                    IMarrowEntityExtender.Cache.TryGet(marrowEntity, out entity);
            }
            if (entity == null)
                return false;
            // The request is skipped when this client already owns the entity, and true is still
            // returned.
            if (entity.IsOwner)
                return true;
            // Returns true right after requesting ownership. The result does not confirm that the
            // takeover has completed.
            NetworkEntityManager.TakeOwnership(entity);
            return true;
        }

        /// <summary>
        /// Each null check short-circuits the condition before the next member is read, so a rig
        /// without a network player, or a player without an id, returns false safely.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetPlayerId(RigManager rig, out byte id)
        {
            id = 0;
            NetworkPlayer player;
            if (rig == null || !NetworkPlayerManager.TryGetPlayer(rig, out player) || player == null || player.PlayerID == null)
                return false;
            // The local player is excluded so callers only receive ids of other players.
            if (player.PlayerID.IsMe)
                return false;
            id = player.PlayerID.SmallID;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsPlayerPresent(byte id)
        {
            NetworkPlayer player;
            return NetworkPlayerManager.TryGetPlayer(id, out player) && player != null;
        }

        /// <summary>
        /// Push and damage are read from the sender's settings, so receivers apply the sender's
        /// values rather than their own.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendNuke(Vector3 position, float radius, float height, Color core, Color glow, bool useBreathColor)
        {
            NukeMessage message = new NukeMessage
            {
                X = position.x,
                Y = position.y,
                Z = position.z,
                Radius = radius,
                Height = height,
                Push = BreathSettings.NukePushForce.Value,
                PlayerDamage = BreathSettings.NukePlayerDamagePercent.Value,
                CoreR = core.r,
                CoreG = core.g,
                CoreB = core.b,
                GlowR = glow.r,
                GlowG = glow.g,
                GlowB = glow.b,
                UseBreathColor = useBreathColor
            };
            // Nukes, Shin and clashes always go on the reliable route because each is a one-off
            // event that must not be lost.
            MessageRelay.RelayModule<NukeHandler, NukeMessage>(message, CommonMessageRoutes.ReliableToOtherClients);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendShin(Vector3 origin, float radius, float spreadSeconds, float igniteSeconds, float fireSeconds)
        {
            ShinMessage message = new ShinMessage
            {
                X = origin.x,
                Y = origin.y,
                Z = origin.z,
                Radius = radius,
                Spread = spreadSeconds,
                Ignite = igniteSeconds,
                Fire = fireSeconds
            };
            MessageRelay.RelayModule<ShinHandler, ShinMessage>(message, CommonMessageRoutes.ReliableToOtherClients);
        }

        /// <summary>
        /// Low, High and Winner are passed through unchanged; this method neither orders nor checks
        /// them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendClash(byte low, byte high, byte winner, Vector3 point)
        {
            ClashMessage message = new ClashMessage
            {
                Low = low,
                High = high,
                Winner = winner,
                X = point.x,
                Y = point.y,
                Z = point.z
            };
            MessageRelay.RelayModule<ClashHandler, ClashMessage>(message, CommonMessageRoutes.ReliableToOtherClients);
        }
    }

    /// <summary>
    /// The Fusion module that registers this mod's messages. Its Name, Author and Version
    /// properties identify it to Fusion.
    /// </summary>
    internal class AtomicBreathModule : Module
    {
        public override string Name { get { return "AtomicBreath"; } }
        public override string Author { get { return "Ultimate Godzilla Avatar Pack"; } }
        public override Version Version { get { return new Version(4, 0, 0); } }
        public override ConsoleColor Color { get { return ConsoleColor.Cyan; } }

        /// <summary>
        /// A message type reaches its handler only if that handler is registered here. A new
        /// message therefore needs a handler line added to this list.
        /// </summary>
        protected override void OnModuleRegistered()
        {
            ModuleMessageManager.RegisterHandler<BeamHandler>();
            ModuleMessageManager.RegisterHandler<NukeHandler>();
            ModuleMessageManager.RegisterHandler<ClashHandler>();
            ModuleMessageManager.RegisterHandler<ShinHandler>();
            ModuleMessageManager.RegisterHandler<BiteHandler>();
        }
    }

    /// <summary>
    /// Wire format for a bite: two ids as bytes followed by nine floats.
    /// </summary>
    internal class BiteMessage : INetSerializable
    {
        public byte Victim;
        public byte Stage;
        public float TargetX;
        public float TargetY;
        public float TargetZ;
        public float DirectionX;
        public float DirectionY;
        public float DirectionZ;
        public float Damage;
        public float Push;
        public float HoldDamagePerSecond;

        /// <summary>
        /// 1 + 1 + 9 * 4 = 38 bytes. This figure must change whenever a field is added or removed
        /// in Serialize.
        /// </summary>
        public int? GetSize()
        {
            return 1 + 1 + 9 * sizeof(float);
        }

        /// <summary>
        /// The same method writes on send and reads on receive through ref. The call order is the
        /// wire layout, and both peers must share it exactly.
        /// </summary>
        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Victim);
            serializer.SerializeValue(ref Stage);
            serializer.SerializeValue(ref TargetX);
            serializer.SerializeValue(ref TargetY);
            serializer.SerializeValue(ref TargetZ);
            serializer.SerializeValue(ref DirectionX);
            serializer.SerializeValue(ref DirectionY);
            serializer.SerializeValue(ref DirectionZ);
            serializer.SerializeValue(ref Damage);
            serializer.SerializeValue(ref Push);
            serializer.SerializeValue(ref HoldDamagePerSecond);
        }
    }

    /// <summary>
    /// The try/catch keeps a malformed bite from throwing out of Fusion's message dispatch; the
    /// message is logged and dropped.
    /// </summary>
    internal class BiteHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                ProcessMessage(received);
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Atomic Breath ignored a bad message: " + exception.Message);
            }
        }

        private static void ProcessMessage(ReceivedMessage received)
        {
            // Messages without a known sender are dropped before reading, because every BitePacket
            // records who sent it.
            if (!received.Sender.HasValue)
                return;
            BiteMessage message = received.ReadData<BiteMessage>();
            FusionBridge.IncomingBites.Enqueue(new BitePacket
            {
                Sender = received.Sender.Value,
                Victim = message.Victim,
                Stage = message.Stage,
                Target = new Vector3(message.TargetX, message.TargetY, message.TargetZ),
                Direction = new Vector3(message.DirectionX, message.DirectionY, message.DirectionZ),
                Damage = message.Damage,
                Push = message.Push,
                HoldDamagePerSecond = message.HoldDamagePerSecond
            });
        }
    }

    /// <summary>
    /// Wire format for a beam snapshot: three bytes, thirteen scalar floats, then the per-emitter
    /// array.
    /// </summary>
    internal class BeamMessage : INetSerializable
    {
        /// <summary>
        /// Seven floats per emitter: start xyz, end xyz and width scale. Both the packing and
        /// unpacking loops index with this stride.
        /// </summary>
        public const int ValuesPerEmitter = 7;

        public byte Phase;
        public byte Style;
        public byte Count;
        public float CoreR;
        public float CoreG;
        public float CoreB;
        public float GlowR;
        public float GlowG;
        public float GlowB;
        public float BeamLength;
        public float AuraLevel;
        public float PlayerDamage;
        public float PlayerPush;
        public float ChestX;
        public float ChestY;
        public float ChestZ;
        /// <summary>
        /// 28 slots means four emitters at seven values each. Serialize writes the whole array
        /// regardless of Count, so every message has a fixed length.
        /// </summary>
        public float[] Values = new float[28];

        public int? GetSize()
        {
            // 3 bytes + 4 * (13 + 28) floats = 167 bytes. The 13 is colours 6, length, aura,
            // damage, push 4, and chest 3.
            return 3 + 4 * (13 + Values.Length);
        }

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Phase);
            serializer.SerializeValue(ref Style);
            serializer.SerializeValue(ref Count);
            serializer.SerializeValue(ref CoreR);
            serializer.SerializeValue(ref CoreG);
            serializer.SerializeValue(ref CoreB);
            serializer.SerializeValue(ref GlowR);
            serializer.SerializeValue(ref GlowG);
            serializer.SerializeValue(ref GlowB);
            serializer.SerializeValue(ref BeamLength);
            serializer.SerializeValue(ref AuraLevel);
            serializer.SerializeValue(ref PlayerDamage);
            serializer.SerializeValue(ref PlayerPush);
            serializer.SerializeValue(ref ChestX);
            serializer.SerializeValue(ref ChestY);
            serializer.SerializeValue(ref ChestZ);
            // The loop count depends on Values.Length, so both peers must build the array with the
            // same 28 elements or the stream falls out of step.
            for(int index = 0; index < Values.Length; index++)
                serializer.SerializeValue(ref Values[index]);
        }
    }

    /// <summary>
    /// Wire format for a nuke: thirteen floats followed by one bool.
    /// </summary>
    internal class NukeMessage : INetSerializable
    {
        public float X;
        public float Y;
        public float Z;
        public float Radius;
        public float Height;
        public float Push;
        public float PlayerDamage;
        public float CoreR;
        public float CoreG;
        public float CoreB;
        public float GlowR;
        public float GlowG;
        public float GlowB;
        public bool UseBreathColor;

        public int? GetSize()
        {
            // 13 * 4 + 1 = 53 bytes, which counts the bool as a single byte.
            return 13 * sizeof(float) + 1;
        }

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref X);
            serializer.SerializeValue(ref Y);
            serializer.SerializeValue(ref Z);
            serializer.SerializeValue(ref Radius);
            serializer.SerializeValue(ref Height);
            serializer.SerializeValue(ref Push);
            serializer.SerializeValue(ref PlayerDamage);
            serializer.SerializeValue(ref CoreR);
            serializer.SerializeValue(ref CoreG);
            serializer.SerializeValue(ref CoreB);
            serializer.SerializeValue(ref GlowR);
            serializer.SerializeValue(ref GlowG);
            serializer.SerializeValue(ref GlowB);
            serializer.SerializeValue(ref UseBreathColor);
        }
    }

    /// <summary>
    /// Wire format for Shin gas: an origin and four timing or size floats, 7 * 4 = 28 bytes.
    /// </summary>
    internal class ShinMessage : INetSerializable
    {
        public float X;
        public float Y;
        public float Z;
        public float Radius;
        public float Spread;
        public float Ignite;
        public float Fire;

        public int? GetSize()
        {
            return 7 * sizeof(float);
        }

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref X);
            serializer.SerializeValue(ref Y);
            serializer.SerializeValue(ref Z);
            serializer.SerializeValue(ref Radius);
            serializer.SerializeValue(ref Spread);
            serializer.SerializeValue(ref Ignite);
            serializer.SerializeValue(ref Fire);
        }
    }

    /// <summary>
    /// Unlike the other handlers, this one does not check or record the sender.
    /// </summary>
    internal class ShinHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                // Incoming values are clamped before queueing. For example, a radius of 2 becomes
                // 5 and a fire time of 1000 becomes 600, so out-of-range values cannot produce a
                // zero-size or near-endless effect.
                ShinMessage message = received.ReadData<ShinMessage>();
                FusionBridge.IncomingShins.Enqueue(new ShinPacket
                {
                    Origin = new Vector3(message.X, message.Y, message.Z),
                    Radius = Mathf.Clamp(message.Radius, 5.0f, 500.0f),
                    SpreadSeconds = Mathf.Clamp(message.Spread, 0.5f, 120.0f),
                    IgniteSeconds = Mathf.Clamp(message.Ignite, 1.0f, 240.0f),
                    FireSeconds = Mathf.Clamp(message.Fire, 1.0f, 600.0f)
                });
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Atomic Breath ignored a bad Shin message: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Wire format for a clash: three id bytes and a point, 3 + 3 * 4 = 15 bytes.
    /// </summary>
    internal class ClashMessage : INetSerializable
    {
        public byte Low;
        public byte High;
        public byte Winner;
        public float X;
        public float Y;
        public float Z;

        public int? GetSize()
        {
            return 3 + 3 * sizeof(float);
        }

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Low);
            serializer.SerializeValue(ref High);
            serializer.SerializeValue(ref Winner);
            serializer.SerializeValue(ref X);
            serializer.SerializeValue(ref Y);
            serializer.SerializeValue(ref Z);
        }
    }

    /// <summary>
    /// Errors while reading or unpacking a beam are logged and the message is discarded.
    /// </summary>
    internal class BeamHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                ProcessMessage(received);
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Atomic Breath ignored a bad message: " + exception.Message);
            }
        }

        private static void ProcessMessage(ReceivedMessage received)
        {
            if (!received.Sender.HasValue)
                return;
            BeamMessage message = received.ReadData<BeamMessage>();
            // Count arrives as a byte and is clamped to 0..MaxEmitters, so a received Count of 200
            // becomes MaxEmitters. Colours get alpha 1 because alpha is never sent.
            BeamPacket packet = new BeamPacket
            {
                Sender = received.Sender.Value,
                Phase = message.Phase,
                Style = message.Style,
                PlayerDamage = message.PlayerDamage,
                PlayerPush = message.PlayerPush,
                Count = Mathf.Clamp(message.Count, 0, BeamActor.MaxEmitters),
                Core = new Color(message.CoreR, message.CoreG, message.CoreB, 1.0f),
                Glow = new Color(message.GlowR, message.GlowG, message.GlowB, 1.0f),
                BeamLength = message.BeamLength,
                AuraLevel = message.AuraLevel,
                Chest = new Vector3(message.ChestX, message.ChestY, message.ChestZ)
            };
            // Mirrors the packing loop in FusionImpl.SendBeam with the same seven-value stride.
            // All MaxEmitters slots are copied, including any beyond Count.
            for(int emitter = 0; emitter < BeamActor.MaxEmitters; emitter++)
            {
                int start = emitter * BeamMessage.ValuesPerEmitter;
                packet.Starts[emitter] = new Vector3(message.Values[start], message.Values[start + 1], message.Values[start + 2]);
                packet.Ends[emitter] = new Vector3(message.Values[start + 3], message.Values[start + 4], message.Values[start + 5]);
                packet.Widths[emitter] = message.Values[start + 6];
            }
            FusionBridge.IncomingBeams.Enqueue(packet);
        }
    }

    /// <summary>
    /// The nuke fields are queued as received, without clamping, along with the sender id.
    /// </summary>
    internal class NukeHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                ProcessMessage(received);
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Atomic Breath ignored a bad message: " + exception.Message);
            }
        }

        private static void ProcessMessage(ReceivedMessage received)
        {
            if (!received.Sender.HasValue)
                return;
            NukeMessage message = received.ReadData<NukeMessage>();
            FusionBridge.IncomingNukes.Enqueue(new NukePacket
            {
                Sender = received.Sender.Value,
                Position = new Vector3(message.X, message.Y, message.Z),
                Radius = message.Radius,
                Height = message.Height,
                Push = message.Push,
                PlayerDamage = message.PlayerDamage,
                Core = new Color(message.CoreR, message.CoreG, message.CoreB, 1.0f),
                Glow = new Color(message.GlowR, message.GlowG, message.GlowB, 1.0f),
                UseBreathColor = message.UseBreathColor
            });
        }
    }

    /// <summary>
    /// No sender check here: the clash carries its own participant ids and is queued even when the
    /// sender is unknown.
    /// </summary>
    internal class ClashHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                ProcessMessage(received);
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Atomic Breath ignored a bad message: " + exception.Message);
            }
        }

        /// <summary>
        /// ClashPacket has no Sender field, so only the message's own ids and point are passed on.
        /// </summary>
        private static void ProcessMessage(ReceivedMessage received)
        {
            ClashMessage message = received.ReadData<ClashMessage>();
            FusionBridge.IncomingClashes.Enqueue(new ClashPacket
            {
                Low = message.Low,
                High = message.High,
                Winner = message.Winner,
                Point = new Vector3(message.X, message.Y, message.Z)
            });
        }
    }
}
