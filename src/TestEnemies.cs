/*
 * Spawns test content a few metres from the player's pelvis along a given yaw, dropping each spawn
 * point onto ground found by a downward raycast. SpawnCar places the crate named by the TestCar
 * preference 3.5 m out; Spawn places each crate in Nulls 4 m out on its own heading. Each spawn
 * builds a Spawnable, registers it with AssetSpawner, then spawns it asynchronously; a failure
 * goes to Log.Once.
 */
using UnityEngine;

namespace FlatPlayer;

// Test helpers: spawn a configured vehicle ahead of the player, or a group of Null Bodies
// in front of them, through AssetSpawner.
public static class TestEnemies
{
    public static void SpawnCar(Il2CppSLZ.Marrow.RigManager rig, float yaw)
    {
        var pelvis = rig?.physicsRig?.m_pelvis;
        if (pelvis == null) return;
        var fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        var pos = pelvis.position + fwd * 3.5f;
        // The ray starts 2 m above the point and reaches 6 m down, ignoring triggers; on a miss
        // the car spawns at pelvis height.
        if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out var hit, 6f, ~0, QueryTriggerInteraction.Ignore))
            pos = hit.point + Vector3.up * 0.3f;
        try
        {
            var s = new Il2CppSLZ.Marrow.Data.Spawnable()
            {
                crateRef = new Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference(Prefs.TestCar.Value),
                policyData = null,
            };
            Il2CppSLZ.Marrow.Pool.AssetSpawner.Register(s);
            // Cross(fwd, up) is perpendicular to fwd on the ground plane, so the car sits side-on;
            // at yaw 0 it faces -X.
            Il2CppSLZ.Marrow.Pool.AssetSpawner.SpawnAsync(s, pos,
                Quaternion.LookRotation(Vector3.Cross(fwd, Vector3.up)), new Il2CppSystem.Nullable<Vector3>(), null, false,
                new Il2CppSystem.Nullable<int>(), null, null, null);
            Log.Msg("[FlatPlayer] test: spawned " + Prefs.TestCar.Value);
        }
        catch (System.Exception e) { Log.Once("car spawn", e); }
    }

    private static readonly (string, string)[] Nulls =
    {
        ("Null Body",           "c1534c5a-d82d-4f65-89fd-a4954e756c6c"),
        ("Null Body Agent",     "c1534c5a-0e54-4d5b-bdb8-31754e756c6c"),
        ("Null Body Corrupted", "c1534c5a-2775-4009-9447-22d94e756c6c"),
    };

    public static void Spawn(Il2CppSLZ.Marrow.RigManager rig, float yaw)
    {
        var pelvis = rig?.physicsRig?.m_pelvis;
        if (pelvis == null) return;
        int n = 0;
        for (int i = 0; i < Nulls.Length; i++)
        {
            // With yaw 90 the three headings are 40, 90 and 140.
            float a = yaw + (i - 1) * 50f;                       // spread 50 degrees apart
            var fwd = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
            var pos = pelvis.position + fwd * 4f;
            // Unlike the car, the hit point is used without a lift.
            if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out var hit, 6f, ~0, QueryTriggerInteraction.Ignore))
                pos = hit.point;
            try
            {
                var s = new Il2CppSLZ.Marrow.Data.Spawnable()
                {
                    crateRef = new Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference(Nulls[i].Item2),
                    policyData = null,
                };
                Il2CppSLZ.Marrow.Pool.AssetSpawner.Register(s);
                // Facing -fwd turns each body toward the player.
                Il2CppSLZ.Marrow.Pool.AssetSpawner.SpawnAsync(s, pos,
                    Quaternion.LookRotation(-fwd), new Il2CppSystem.Nullable<Vector3>(), null, false,
                    new Il2CppSystem.Nullable<int>(), null, null, null);
                n++;
            }
            catch (System.Exception e) { Log.Once("null spawn", e); }
        }
        // Counts spawn requests that did not throw, not bodies that have appeared.
        Log.Msg($"[FlatPlayer] test: {n} Null Bodies spawned around you");
    }
}
