using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace FlatPlayer
{
    /// <summary>Where the sights of a weapon sit, measured on its own geometry.</summary>
    public struct GunGeometry
    {
        public float Length;       // muzzle to stock, metres
        public float SightHeight;  // sight height above the barrel line

        /// <summary>
        /// Keyed by the instance ID, which is never reused, so each gun object is measured once
        /// and a new gun at a freed address is measured afresh. Entries are never removed.
        /// </summary>
        static readonly Dictionary<int, GunGeometry> _cache = new Dictionary<int, GunGeometry>();

        public static GunGeometry Of(Gun gun)
        {
            // A null gun gives zero length and zero sight height and is not cached.
            if (gun == null) return default;
            GunGeometry g;
            if (_cache.TryGetValue(gun.GetInstanceID(), out g)) return g;
            g = Measure(gun);
            // A gun without a fire point measures as default, and that zero result is cached too.
            _cache[gun.GetInstanceID()] = g;
            Log.Msg($"[FlatPlayer] {gun.name}: length {g.Length:0.00} m, sights {g.SightHeight * 100f:0.0} cm above the bore");

            // Verbose only: the trigger grip and every grip of the weapon in the muzzle's frame.
            if (Prefs.Debug.Value && gun.firePointTransform != null)
            {
                var fp = gun.firePointTransform;
                if (gun.triggerGrip != null)
                    Log.Msg($"[FlatPlayer]   trigger grip in muzzle frame {fp.InverseTransformPoint(gun.triggerGrip.transform.position)}");
                var root = gun.GetComponentInParent<MarrowEntity>();
                foreach (var gp in (root != null ? root.gameObject : gun.gameObject).GetComponentsInChildren<Grip>(true))
                    if (gp != null) Log.Msg($"[FlatPlayer]   grip '{gp.name}' {gp.GetIl2CppType().Name} at {fp.InverseTransformPoint(gp.transform.position)} disabled {gp.IsInteractionDisabled}");
            }
            return g;
        }

        /// <summary>
        /// The top of the front sight post, from the triangles that cross the vertical plane
        /// through the bore between the muzzle and 40% of the length back. The spans are sorted
        /// by their lowest point; the first one that reaches the bore line starts the post, and
        /// spans that begin right at its top are added to it.
        /// </summary>
        static float FrontPost(Transform root, Transform fp, float length)
        {
            var tris = new List<Vector2>();
            // The band reaches back 40% of the length behind the muzzle, where z is negative.
            float floor = -0.4f * length;

            // Readable meshes only, skipping lower LODs and helper meshes.
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>())
            {
                var mesh = mf?.sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled) continue;
                string nm = mf.name.ToLowerInvariant();
                if (nm.Contains("lod1") || nm.Contains("lod2") || nm.Contains("lod3") || nm.Contains("icon") || nm.Contains("helper") || nm.Contains("hologram")) continue;
                Vector3[] v; int[] tri;
                try { v = mesh.vertices; tri = mesh.triangles; } catch { continue; }
                // Meshes with over 60000 vertices are skipped.
                if (v == null || tri == null || v.Length == 0 || v.Length > 60000) continue;
                var t = mf.transform;
                var p = new Vector3[v.Length];
                // Vertices go into the muzzle's frame, so the plane is x = 0 and z runs along the
                // bore.
                for (int i = 0; i < v.Length; i++) p[i] = fp.InverseTransformPoint(t.TransformPoint(v[i]));

                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    var a = p[tri[i]]; var b = p[tri[i + 1]]; var c = p[tri[i + 2]];
                    if (a.z < floor || b.z < floor || c.z < floor) continue;
                    if (a.z > 0.05f || b.z > 0.05f || c.z > 0.05f) continue; // nothing ahead of the muzzle
                    float lo = float.MaxValue, hi = float.MinValue;
                    int hits = 0;
                    void Edge(Vector3 e0, Vector3 e1)
                    {
                        if ((e0.x <= 0f && e1.x >= 0f) || (e0.x >= 0f && e1.x <= 0f))
                        {
                            // Here both ends lie on the plane, so the whole edge lies in it and
                            // its higher end is taken.
                            float at = Mathf.Abs(e1.x - e0.x) < 1e-6f ? Mathf.Max(e0.y, e1.y)
                                       : Mathf.Lerp(e0.y, e1.y, (0f - e0.x) / (e1.x - e0.x));
                            lo = Mathf.Min(lo, at); hi = Mathf.Max(hi, at); hits++;
                        }
                    }
                    Edge(a, b); Edge(b, c); Edge(c, a);
                    // A triangle that really crosses the plane cuts it on at least two edges.
                    if (hits >= 2 && hi > -0.02f && lo < 0.15f) tris.Add(new Vector2(lo, hi));
                }
            }
            // NaN means no triangle crossed the plane inside the band. It is also the result when
            // no span reaches the bore.
            if (tris.Count == 0) return float.NaN;

            tris.Sort((s1, s2) => s1.x.CompareTo(s2.x));
            float res = float.NaN;
            foreach (var sp in tris)
            {
                if (float.IsNaN(res))
                {
                    // The post starts at the first span that reaches the bore line and begins less
                    // than 3 cm above it.
                    if (sp.y >= 0f && sp.x < 0.03f) res = sp.y;
                }
                else
                {
                    // Spans are sorted by start, so the first one beginning more than 1.5 mm above
                    // the current top ends the post.
                    if (sp.x > res + 0.0015f) break;
                    res = Mathf.Max(res, sp.y);
                }
            }
            return res;
        }

        static GunGeometry Measure(Gun gun)
        {
            var fp = gun.firePointTransform;
            if (fp == null) return default;

            // Shells, magazines and scopes can attach through anything that moves with the
            // weapon, so geometry is read from the whole entity where there is one.
            var root = gun.GetComponentInParent<MarrowEntity>()?.transform ?? gun.transform;

            // Muzzle at the origin; -z runs back towards the stock, +y is up.
            float farthest = 0f, highest = 0f; bool any = false;
            var pts = new List<Vector3>();
            void AddBounds(Transform xf, Bounds b)
            {
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign of x, y and z. For example, i = 5 gives
                    // the corner (+x, -y, +z).
                    var c = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    pts.Add(fp.InverseTransformPoint(xf.TransformPoint(c)));
                }
            }
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>())
            {
                if (mf == null || mf.sharedMesh == null) continue;
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled) continue;
                string nm = mf.name.ToLowerInvariant();
                if (nm.Contains("icon") || nm.Contains("helper") || nm.Contains("highlight") || nm.Contains("preview") || nm.Contains("hologram")) continue;
                AddBounds(mf.transform, mf.sharedMesh.bounds);

                // Verbose only: where each part sits in the muzzle's frame.
                if (Prefs.Debug.Value)
                {
                    // The last 8 points are the corners of this mesh, just added by AddBounds.
                    int from = pts.Count - 8;
                    float top = float.MinValue, bzMin = float.MaxValue, bzMax = float.MinValue, hsp = 0f;
                    for (int i = from; i < pts.Count; i++) { top = Mathf.Max(top, pts[i].y); bzMin = Mathf.Min(bzMin, pts[i].z); bzMax = Mathf.Max(bzMax, pts[i].z); hsp = Mathf.Max(hsp, Mathf.Abs(pts[i].x)); }
                    Log.Msg($"[FlatPlayer]     mesh '{mf.name}' top {top * 100f:0.0} z {bzMin * 100f:0}..{bzMax * 100f:0} |x| {hsp * 100f:0.0} cm readable {mf.sharedMesh.isReadable}");
                }
            }
            // Skinned meshes are added without the name and enabled checks used above.
            foreach (var sm in root.GetComponentsInChildren<SkinnedMeshRenderer>())
                if (sm != null && sm.sharedMesh != null) AddBounds(sm.transform, sm.sharedMesh.bounds);

            foreach (var p in pts)
            {
                if (p.z > 0.05f) continue;                          // ahead of the muzzle
                if (Mathf.Abs(p.x) > 0.25f || p.y > 0.25f) continue; // far to one side: not part of this gun
                if (!any) { farthest = p.z; highest = p.y; any = true; }
                else { farthest = Mathf.Min(farthest, p.z); highest = Mathf.Max(highest, p.y); }
            }
            if (!any) return default;
            // farthest is the most negative z, so -0.8 gives a length of 0.8 m. Anything past 1.4
            // m is held at 1.4 m, and anything under 0.1 m at 0.1 m.
            float length = Mathf.Clamp(-farthest, 0.1f, 1.4f);

            // Front sight: the tallest point in a narrow band centred on the bore, from the
            // muzzle back to 40% of the length.
            float front = float.MinValue;
            // Uses the same exclusions as the length pass, so both passes work on the same points.
            foreach (var p in pts)
            {
                if (p.z > 0.05f) continue;
                if (Mathf.Abs(p.x) > 0.25f || p.y > 0.25f) continue;
                // For a 0.8 m weapon the band runs back to z = -0.32.
                if (p.z <= -0.4f * length) continue;
                if (Mathf.Abs(p.x) >= 0.03f) continue; // centred on the barrel
                front = Mathf.Max(front, p.y);
            }

            // The top of the sight post, from the triangles themselves; NaN when there is none.
            float post = FrontPost(root, fp, length);
            if (Prefs.Debug.Value)
                Log.Msg($"[FlatPlayer]   {gun.name} raw: post {(float.IsNaN(post) ? -99f : post * 100f):0.0} cm, top {highest * 100f:0.0} cm, front sight {(front == float.MinValue ? -99f : front * 100f):0.0} cm, length {length:0.00}");

            // For example, take length 0.9 m, highest 8 cm and front 3 cm. The 5 cm gap exceeds
            // 3.5 cm, so sight is 5.5 cm. The result is then clamped to between 4 mm and 14 cm.
            float sight;
            if (!float.IsNaN(post) && post > 0.004f && (front == float.MinValue || post < front + 0.005f))
                sight = post - 0.001f;
            else if (front == float.MinValue)
                // No iron sights: an optic or rail on top.
                sight = highest - 0.012f;
            else if (length > 0.45f && highest - front > 0.035f)
                // Long weapon with parts well above the front sight.
                sight = highest - 0.025f;
            else if (length > 0.45f)
                sight = front - 0.003f;
            else
                sight = highest - 0.002f;

            return new GunGeometry { Length = length, SightHeight = Mathf.Clamp(sight, 0.004f, 0.14f) };
        }
    }
}
