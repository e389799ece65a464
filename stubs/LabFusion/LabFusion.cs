// Stand-in for LabFusion, the multiplayer mod: one lobby inside this process, with real bytes for module messages. Not the mod.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        void SerializeValue(ref byte value);
        void SerializeValue(ref string value);
    }

    /// <summary>Writes values as bytes, or reads them back.</summary>
    internal class NetSerializer : INetSerializer
    {
        private readonly BinaryWriter _writer;
        private readonly BinaryReader _reader;

        public NetSerializer(BinaryWriter writer) => _writer = writer;
        public NetSerializer(BinaryReader reader) => _reader = reader;

        public void SerializeValue(ref byte value)
        {
            if (_reader != null) value = _reader.ReadByte();
            else _writer.Write(value);
        }

        public void SerializeValue(ref string value)
        {
            if (_reader != null) value = _reader.ReadString();
            else _writer.Write(value);
        }
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        /// <summary>In a lobby?</summary>
        public static bool HasServer;
    }

    public class LobbyInfo
    {
        public bool FriendlyFire;
    }

    public static class LobbyInfoManager
    {
        public static LobbyInfo LobbyInfo;
    }

    public enum CommonMessageRoutes { ReliableToOtherClients }

    /// <summary>A module message that arrived: its sender and its data.</summary>
    public class ReceivedMessage
    {
        private readonly BinaryReader _reader;

        internal ReceivedMessage(byte sender, BinaryReader reader)
        {
            Sender = sender;
            _reader = reader;
        }

        public byte? Sender { get; }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetSerializer(_reader));
            return data;
        }
    }

    public static class MessageRelay
    {
        /// <summary>The packets sent to the other clients: sender id, handler name, data.</summary>
        public static readonly List<byte[]> Sent = new List<byte[]>();

        /// <summary>
        /// Nothing is delivered here: the packet is only added to Sent, and a test must pass it to
        /// ModuleMessageManager.Receive itself, unlike LabFusion, which sends it over the network
        /// to the other clients.
        /// </summary>
        public static void RelayModule<THandler, TData>(TData data, CommonMessageRoutes route)
            where THandler : ModuleMessageHandler where TData : INetSerializable
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(PlayerIDManager.LocalSmallID);
            writer.Write(typeof(THandler).FullName);
            data.Serialize(new NetSerializer(writer));
            writer.Flush();
            Sent.Add(stream.ToArray());
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);

        internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        private static readonly Dictionary<string, ModuleMessageHandler> _handlers = new Dictionary<string, ModuleMessageHandler>();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => _handlers[typeof(T).FullName] = new T();

        /// <summary>A packet reaches this client: hand it to the handler it names, if registered.</summary>
        public static void Receive(byte[] packet)
        {
            var reader = new BinaryReader(new MemoryStream(packet));
            byte sender = reader.ReadByte();
            if (_handlers.TryGetValue(reader.ReadString(), out var handler))
                handler.Handle(new ReceivedMessage(sender, reader));
        }
    }
}

namespace LabFusion.SDK.Gamemodes
{
    public static class GamemodeManager
    {
        public static bool IsGamemodeStarted;
    }
}

namespace LabFusion.Player
{
    public class PlayerID
    {
        public byte SmallID;
        public string DisplayName;

        public bool IsMe => SmallID == PlayerIDManager.LocalSmallID;
    }

    public static class PlayerIDManager
    {
        public static byte LocalSmallID;
        public static readonly List<PlayerID> PlayerIDs = new List<PlayerID>();

        public static PlayerID GetPlayerID(byte smallId) => PlayerIDs.FirstOrDefault(p => p.SmallID == smallId);
    }

    public static class MetadataHelper
    {
        public static bool TryGetDisplayName(PlayerID id, out string name)
        {
            name = id.DisplayName;
            return name != null;
        }
    }
}

namespace LabFusion.Entities
{
    /// <summary>Something shared over the network: an id, and the player who owns it (at first its maker).</summary>
    public class NetworkEntity
    {
        private static ushort _lastId;

        public readonly ushort ID = ++_lastId;
        public byte OwnerID = PlayerIDManager.LocalSmallID;

        public bool IsOwner => OwnerID == PlayerIDManager.LocalSmallID;
    }

    public static class NetworkEntityManager
    {
        public static void TakeOwnership(NetworkEntity entity) => entity.OwnerID = PlayerIDManager.LocalSmallID;
    }

    public class RigRefs
    {
        public RigManager RigManager;
    }

    public class NetworkPlayer
    {
        public readonly RigRefs RigRefs = new RigRefs();

        public bool HasRig => RigRefs.RigManager != null;
    }

    public static class NetworkPlayerManager
    {
        public static readonly Dictionary<byte, NetworkPlayer> Players = new Dictionary<byte, NetworkPlayer>();

        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player) => Players.TryGetValue(smallId, out player);
    }
}

namespace LabFusion.Marrow.Extenders
{
    public class EntityCache<T> : Dictionary<T, NetworkEntity>
    {
        public bool TryGet(T key, out NetworkEntity entity) => TryGetValue(key, out entity);
    }

    public static class PuppetMasterExtender
    {
        /// <summary>Which network entity each puppet belongs to.</summary>
        public static readonly EntityCache<PuppetMaster> Cache = new EntityCache<PuppetMaster>();
    }
}

namespace LabFusion.Marrow.Pool
{
    public static class LocalAssetSpawner
    {
        public static Spawnable CreateSpawnable(string barcode) => new Spawnable { barcode = barcode };

        public static void Register(Spawnable spawnable) { } // no assets to load here
    }
}

namespace LabFusion.RPC
{
    public static class NetworkAssetSpawner
    {
        public class SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public Action<SpawnCallbackInfo> SpawnCallback;
        }

        public class SpawnCallbackInfo
        {
            public GameObject Spawned;
            public NetworkEntity Entity;
        }

        public class DespawnRequestInfo
        {
            public ushort EntityID;
            public bool DespawnEffect;
        }

        /// <summary>Every networked spawn, by entity id.</summary>
        public static readonly Dictionary<ushort, GameObject> Spawned = new Dictionary<ushort, GameObject>();

        /// <summary>Make the object with a new entity owned by this client, and call back with both.</summary>
        public static void Spawn(SpawnRequestInfo info)
        {
            var go = new GameObject();
            go.transform.position = info.Position;
            var entity = new NetworkEntity();
            Spawned[entity.ID] = go;
            info.SpawnCallback?.Invoke(new SpawnCallbackInfo { Spawned = go, Entity = entity });
        }

        /// <summary>Remove the entity's object for everyone.</summary>
        public static void Despawn(DespawnRequestInfo info)
        {
            if (Spawned.Remove(info.EntityID, out var go)) UnityEngine.Object.Destroy(go);
        }
    }
}
