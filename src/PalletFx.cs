using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace FlatPlayer;

/// <summary>
/// Plays visual effects that live in the FlatPlayerGoku pallet mod.
///
/// Everything is found by barcode at runtime, so a pallet that is missing only
/// costs the effect, never the mod.
/// </summary>
public static class PalletFx
{
    public const string Pallet = "guardpost.FlatPlayerGoku";
    /// <summary>
    /// Spaces are stripped, e.g. "Ki Blast Blue" -&gt;
    /// "guardpost.FlatPlayerGoku.Spawnable.KiBlastBlue".
    /// </summary>
    private static string Barcode(string title) => Pallet + ".Spawnable." + title.Replace(" ", "");

    /// <summary>
    /// null means not checked yet.
    /// </summary>
    private static bool? _have;
    private static int _pending;
    /// <summary>True once the pallet is indexed. The answer is cached as soon as the
    /// warehouse is ready.</summary>
    public static bool Available
    {
        get
        {
            if (_have.HasValue) return _have.Value;
            var wh = AssetWarehouse.Instance;
            // This is not cached, so the check is retried on each call until the warehouse is
            // initialized.
            if (wh == null || !wh.initialized) return false;
            // One known crate stands in for the whole pallet.
            try { _have = wh.HasCrate(new Barcode(Barcode("Ki Blast Blue"))); }
            catch (System.Exception e) { Log.Once("pallet check", e); _have = false; }
            Log.Msg(_have == true
                ? "[FlatPlayer] FlatPlayer Goku pallet found: effects are shared in Fusion"
                : "[FlatPlayer] FlatPlayer Goku pallet not installed: local effects only");
            return _have == true;
        }
    }

    /// <summary>
    /// Null values are cached too, so a missing title is logged and looked up only once.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Spawnable?> _spawnables = new();

    private static Spawnable? Get(string title)
    {
        if (_spawnables.TryGetValue(title, out var s)) return s;
        var code = Barcode(title);
        if (!AssetWarehouse.Instance.HasCrate(new Barcode(code)))
        {
            Log.Msg($"[FlatPlayer] pallet has no '{title}' ({code})");
            return _spawnables[title] = null;
        }
        // Each title is registered with AssetSpawner once, then the cached Spawnable is reused.
        s = new Spawnable { crateRef = new SpawnableCrateReference(code), policyData = null };
        AssetSpawner.Register(s);
        _spawnables[title] = s;
        return s;
    }

    /// <summary>Spawn and return a handle the caller can Despawn() later, 0 if it failed.</summary>
    public static int SpawnHandle(string title, Vector3 pos, Quaternion rot, float life)
    {
        // Handles start at 1, so 0 can mean failure. A handle is used up even when the spawn
        // fails.
        var handle = _nextHandle++;
        // Spawn reads _pending to pass the handle to Fusion. It is reset to 0 so later plain Spawn
        // calls carry no handle.
        _pending = handle;
        bool ok = Spawn(title, pos, rot, life);
        _pending = 0;
        return ok ? handle : 0;
    }

    public static void Despawn(int handle)
    {
        if (handle == 0) return;
        // Only presence in _stopAt matters (see Stopped); the 0f value is never read here.
        _stopAt[handle] = 0f;
    }

    /// <summary>The handle a Spawn call is currently registering under.</summary>
    public static int PendingHandle => _pending;

    /// <summary>True if this effect has been told to stop.</summary>
    public static bool Stopped(int handle) => handle != 0 && _stopAt.ContainsKey(handle);

    public static void Forget(int handle) { _stopAt.Remove(handle); }

    private static readonly System.Collections.Generic.List<(float Until, GameObject? Obj, int Handle)> _local = new();
    private static int _nextHandle = 1;
    private static readonly System.Collections.Generic.Dictionary<int, float> _stopAt = new();

    public static bool Spawn(string title, Vector3 pos, Quaternion rot, float life)
    {
        if (!Available) return false;
        Spawnable? s;
        try { s = Get(title); }
        catch (System.Exception e) { Log.Once("pallet spawn " + title, e); return false; }
        if (s == null) return false;
        try
        {
            // Everyone in the Fusion lobby sees the same effect, not just the caster.
            if (FusionLink.InLobby && FusionLink.Spawn(s, pos, rot, life, _pending)) return true;

            // SpawnAsync's overloads need every argument spelled out. The spawned effect is kept
            // until its life ends or it is told to stop.
            int handle = _pending;
            AssetSpawner.SpawnAsync(s, pos, rot, new Il2CppSystem.Nullable<Vector3>(),
                null, false, new Il2CppSystem.Nullable<int>(),
                (System.Action<GameObject>)(go => _local.Add((Time.unscaledTime + life, go, handle))), null, null);
            return true;
        }
        catch (System.Exception e) { Log.Once("pallet spawn", e); return false; }
    }

    /// <summary>Ticks the Fusion side, then removes local effects whose time is up
    /// or that were told to stop.</summary>
    public static void Update()
    {
        FusionLink.Update();
        // The loop walks backwards so RemoveAt does not skip the next entry.
        for (int i = _local.Count - 1; i >= 0; i--)
        {
            var (until, go, handle) = _local[i];
            // Unscaled time keeps slow motion or a zero timeScale from stretching an effect's
            // life.
            if (Time.unscaledTime < until && !Stopped(handle)) continue;
            _local.RemoveAt(i);
            // The stop mark is cleared with the entry so _stopAt does not keep dead handles.
            Forget(handle);
            try
            {
                // The entry is already removed, so an object Unity has destroyed is simply
                // dropped.
                if (go == null) continue;
                // A pooled object goes back to its pool. Destroy is only for objects that have no
                // Poolee.
                var poolee = go.GetComponent<Poolee>();
                if (poolee != null) poolee.Despawn();
                else UnityEngine.Object.Destroy(go);
                if (Prefs.Debug.Value)
                    Log.Msg($"[FlatPlayer] pallet despawned {go.name} (poolee {poolee != null})");
            }
            catch (System.Exception e) { Log.Once("pallet despawn", e); }
        }
    }

    public static void OnScene()
    {
        // This forgets entries without despawning them.
        _local.Clear();
        FusionLink.OnScene();
    }
}

/// <summary>
/// Spawning effects into a Fusion lobby. Everything goes through FusionSpawner, and
/// only when LabFusion is loaded.
/// </summary>
public static class FusionLink
{
    private static bool? _loaded;
    /// <summary>
    /// Cached on first use, so LabFusion counts only if it was loaded by then.
    /// </summary>
    private static bool Loaded => _loaded ??= System.Array.Exists(
        System.AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "LabFusion");

    /// <summary>True in a lobby, where spawning locally creates a thing only we can see.</summary>
    public static bool InLobby
    {
        get
        {
            if (!Loaded) return false;
            try { return FusionSpawner.InLobby(); }
            catch (System.Exception e) { Log.Once("fusion lobby", e); _loaded = false; return false; }
        }
    }

    public static bool Spawn(Spawnable s, Vector3 pos, Quaternion rot, float life, int handle)
    {
        try { return FusionSpawner.Spawn(s, pos, rot, life, handle); }
        catch (System.Exception e) { Log.Once("fusion spawn", e); return false; }
    }

    public static void Update() { if (Loaded) try { FusionSpawner.Update(); } catch (System.Exception e) { Log.Once("fusion update", e); } }
    public static void OnScene() { if (Loaded) try { FusionSpawner.OnScene(); } catch { } }
}
