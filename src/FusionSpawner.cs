/*
 * Spawns networked assets through Fusion and despawns each one after a set lifetime. Spawn sends
 * the request, and its callback later records the new entity's ID with an expiry time and a pallet
 * effect handle. Update is meant to run every frame: it despawns and forgets any record whose time
 * is up or whose effect has stopped. OnScene drops all records.
 */
using LabFusion.RPC;
using UnityEngine;

namespace FlatPlayer;

// Networked copies despawn once their lifetime runs out or their effect stops.
public static class FusionSpawner
{
    static readonly System.Collections.Generic.List<(float at, ushort id, int fx)> _owned = new();

    public static bool InLobby() => LabFusion.Network.NetworkInfo.HasServer;
    public static bool Spawn(Il2CppSLZ.Marrow.Data.Spawnable s, Vector3 pos, Quaternion rot, float life, int handle)
    {
        NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
        {
            Spawnable = s, Position = pos, Rotation = rot, SpawnEffect = false,
            SpawnCallback = (System.Action<NetworkAssetSpawner.SpawnCallbackInfo>)(info =>
            {
                // The expiry counts from when the callback runs. For example, life 5 at time 100
                // gives 105. A spawn that returns no entity is never tracked.
                try { if (info.Entity != null) _owned.Add((Time.unscaledTime + life, info.Entity.ID, handle)); }
                catch (System.Exception ex) { Log.Once("fusion cb", ex); }
            }),
        });
        // Returns before the spawn callback has run.
        return true;
    }
    public static void Update()
    {
        // Walks backwards so RemoveAt doesn't skip the next entry.
        for (int i = _owned.Count - 1; i >= 0; i--)
            if (Time.unscaledTime >= _owned[i].at || PalletFx.Stopped(_owned[i].fx))
            {
                PalletFx.Forget(_owned[i].fx);
                // The ID is copied first because RemoveAt discards the tuple.
                var id = _owned[i].id;
                _owned.RemoveAt(i);
                // The record is already removed, so a failed despawn is logged once and not
                // retried.
                try { NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo { EntityID = id, DespawnEffect = false }); }
                catch (System.Exception ex) { Log.Once("fusion despawn", ex); }
            }
    }
    /// <summary>
    /// Clears the records without despawning anything.
    /// </summary>
    public static void OnScene() => _owned.Clear();
}
