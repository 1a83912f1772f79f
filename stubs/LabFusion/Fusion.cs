// Stand-in for the LabFusion multiplayer mod: whether a lobby is up, and networked spawns that go
// through the game's AssetSpawner with local entity ids. There is no network here.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; set; }
    }
}

namespace LabFusion.Entities
{
    public class NetworkEntity
    {
        public ushort ID { get; }
        public GameObject Object { get; }
        public NetworkEntity(ushort id, GameObject go) { ID = id; Object = go; }
    }
}

namespace LabFusion.RPC
{
    using LabFusion.Entities;

    public static class NetworkAssetSpawner
    {
        static ushort _nextId = 1;
        public static readonly Dictionary<ushort, NetworkEntity> Entities = new();

        public class SpawnRequestInfo
        {
            public Il2CppSLZ.Marrow.Data.Spawnable Spawnable;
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

        /// <summary>
        /// This stub ignores SpawnEffect here and DespawnEffect in Despawn. LabFusion plays the
        /// spawn or despawn effect when these are set.
        /// </summary>
        public static void Spawn(SpawnRequestInfo info)
        {
            AssetSpawner.Register(info.Spawnable);
            AssetSpawner.SpawnAsync(info.Spawnable, info.Position, info.Rotation, default, null, false, default, go =>
            {
                var e = new NetworkEntity(_nextId++, go);
                Entities[e.ID] = e;
                info.SpawnCallback?.Invoke(new SpawnCallbackInfo { Spawned = go, Entity = e });
            }, null, null);
        }

        public static void Despawn(DespawnRequestInfo info)
        {
            if (!Entities.Remove(info.EntityID, out var e)) return;
            Console.Out.WriteLine($"[LabFusion] despawned entity {info.EntityID} ({e.Object?.name})");
            if (e.Object != null) UnityEngine.Object.Destroy(e.Object);
        }
    }
}
