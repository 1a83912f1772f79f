using System.Collections.Generic;
using UnityEngine;

namespace FlatPlayer;

/// <summary>Bodies of a level's noose or rope: anchored, yet meant to be pulled.</summary>
public static class Noose
{
    // Keyed by the body's native pointer; the answer holds for the scene.
    private static readonly Dictionary<nint, bool> _part = new();

    public static bool IsPart(GameObject go)
    {
        if (go == null) return false;
        if (_part.TryGetValue(go.Pointer, out var known)) return known;
        bool part = false;
        // The body's own name or any parent's tells.
        for (var t = go.transform; t != null && !part; t = t.parent)
        {
            string n = t.name.ToLowerInvariant();
            part = n.Contains("noose") || n.Contains("rope");
        }
        return _part[go.Pointer] = part;
    }

    /// <summary>A new scene has new bodies, so the answers are dropped.</summary>
    public static void OnScene() => _part.Clear();
}
