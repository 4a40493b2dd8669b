// Stand-in for LabFusion (a multiplayer mod of the game, not here, nor its game server): module and handler
// registration, byte serialisation, and a TCP link on 127.0.0.1 between two hosts (see FusionLink).
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    /// <summary>
    /// This stub can serialise only bytes, floats and bools; LabFusion's serializer also handles
    /// many other types.
    /// </summary>
    public interface INetSerializer
    {
        void SerializeValue(ref byte value);
        void SerializeValue(ref float value);
        void SerializeValue(ref bool value);
    }

    public sealed class NetWriter : INetSerializer
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        public NetWriter() { writer = new BinaryWriter(stream); }
        public void SerializeValue(ref byte value) => writer.Write(value);
        public void SerializeValue(ref float value) => writer.Write(value);
        public void SerializeValue(ref bool value) => writer.Write(value);
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public sealed class NetReader : INetSerializer
    {
        private readonly BinaryReader reader;
        public NetReader(byte[] bytes) { reader = new BinaryReader(new MemoryStream(bytes)); }
        public void SerializeValue(ref byte value) => value = reader.ReadByte();
        public void SerializeValue(ref float value) => value = reader.ReadSingle();
        public void SerializeValue(ref bool value) => value = reader.ReadBoolean();
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer => FusionLink.Active;
    }

    public class MessageRoute
    {
        public MessageRoute(bool reliable) { Reliable = reliable; }
        public bool Reliable { get; }
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new MessageRoute(true);
        public static readonly MessageRoute UnreliableToOtherClients = new MessageRoute(false);
    }

    public class ReceivedMessage
    {
        private readonly byte[] bytes;
        public ReceivedMessage(byte? sender, byte[] bytes) { Sender = sender; this.bytes = bytes; }
        public byte? Sender { get; }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            T data = new T();
            data.Serialize(new NetReader(bytes));
            return data;
        }
    }

    public static class MessageRelay
    {
        // Serialises the message with its own Serialize and sends it to the other host for THandler.
        public static void RelayModule<THandler, TMessage>(TMessage message, MessageRoute route)
            where THandler : ModuleMessageHandler where TMessage : INetSerializable
        {
            NetWriter writer = new NetWriter();
            message.Serialize(writer);
            // The route is ignored: every message goes over the single TCP link, so even an
            // unreliable route arrives whole and in order. In LabFusion an unreliable route can
            // lose messages.
            FusionLink.SendModuleMessage(typeof(THandler).FullName, writer.ToArray());
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }
        public abstract ConsoleColor Color { get; }
        protected virtual void OnModuleRegistered() { }
        internal void Registered() => OnModuleRegistered();
    }

    public static class ModuleManager
    {
        public static void RegisterModule<T>() where T : Module, new()
        {
            T module = new T();
            module.Registered();
            MelonLoader.MelonLogger.Msg("LabFusion: registered module " + module.Name + " " + module.Version);
        }
    }

    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);
        internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        private static readonly Dictionary<string, ModuleMessageHandler> Handlers = new Dictionary<string, ModuleMessageHandler>();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers[typeof(T).FullName] = new T();

        // Hands a received message to the handler registered under that name.
        public static bool Dispatch(string handler, ReceivedMessage message)
        {
            if (!Handlers.TryGetValue(handler, out ModuleMessageHandler found)) return false;
            found.Handle(message);
            return true;
        }
    }
}

namespace LabFusion.Player
{
    public class PlayerID
    {
        public PlayerID(byte smallId, bool isMe) { SmallID = smallId; IsMe = isMe; }
        public byte SmallID { get; }
        public bool IsMe { get; }
    }

    public static class PlayerIDManager
    {
        public static PlayerID LocalID => FusionLink.Active ? new PlayerID(FusionLink.LocalId, true) : null;
        public static byte LocalSmallID => FusionLink.LocalId;
        public static int PlayerCount => !FusionLink.Active ? 0 : FusionLink.PeerLinked ? 2 : 1;
    }
}

namespace LabFusion.Entities
{
    public class NetworkEntity
    {
        public bool IsOwner { get; set; }
    }

    public static class NetworkEntityManager
    {
        /// <summary>
        /// Ownership is granted at once and no message is sent; LabFusion sends an ownership
        /// request over the network instead.
        /// </summary>
        public static void TakeOwnership(NetworkEntity entity) { entity.IsOwner = true; }
    }

    public class NetworkPlayer
    {
        public NetworkPlayer(PlayerID id, RigManager rig) { PlayerID = id; RigManager = rig; }
        public PlayerID PlayerID { get; }
        public RigManager RigManager { get; }
    }

    public static class NetworkPlayerManager
    {
        public static bool TryGetPlayer(RigManager rig, out NetworkPlayer player)
        {
            // Only the remote peer can be found here, never the local player's own rig; LabFusion
            // also keeps a NetworkPlayer for the local player.
            player = FusionLink.Peer;
            return player != null && rig != null && player.RigManager == rig;
        }

        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player)
        {
            player = FusionLink.Peer;
            if (player != null && player.PlayerID.SmallID == smallId) return true;
            player = null;
            return false;
        }
    }
}

namespace LabFusion.Marrow.Extenders
{
    // No networked props here: nothing is ever found in these caches.
    public class EntityCache<TKey>
    {
        private readonly Dictionary<TKey, NetworkEntity> entries = new Dictionary<TKey, NetworkEntity>();
        public bool TryGet(TKey key, out NetworkEntity entity) => entries.TryGetValue(key, out entity);
    }

    public static class MarrowBodyExtender
    {
        public static readonly EntityCache<MarrowBody> Cache = new EntityCache<MarrowBody>();
    }

    public static class IMarrowEntityExtender
    {
        public static readonly EntityCache<MarrowEntity> Cache = new EntityCache<MarrowEntity>();
    }
}

namespace LabFusion.Voice
{
    // The voice chat of the real mod; nothing of it is called here.
    internal static class VoiceInfo { }
}
