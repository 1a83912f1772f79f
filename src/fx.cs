/*
 * Creates glowing effect shapes: primitives with their collider removed, shadows off, kept across
 * scene loads and each given its own material tinted in the base and emission slots. Stretch lays
 * a cylinder along a segment and Light adds a point light. Burst combines a ball and a light with
 * BurstFade, which grows and dims the burst for 0.35 s and then hands it to Kill, which destroys
 * the shape together with its material.
 */
using MelonLoader;
using UnityEngine;

namespace FlatPlayer
{
    public static class Fx
    {
        // Own materials, built on the first of these shaders that the game has.
        static readonly string[] Shaders = { "Universal Render Pipeline/Unlit", "Unlit/Color", "Sprites/Default", "Universal Render Pipeline/Simple Lit", "Universal Render Pipeline/Lit" };
        static Material _mat;
        static Shader _shader;

        static Material Mat(Color c)
        {
            // The shader is cached once found; while none of the names resolves, the search
            // repeats on every call.
            if (_shader == null)
                foreach (var n in Shaders)
                {
                    _shader = Shader.Find(n);
                    if (_shader != null) { Log.Msg("[FlatPlayer] effects shader: " + n); break; }
                }
            // Prefer a real shader; only borrow a primitive's material as a last resort.
            Material m = _shader != null
                ? new Material(_shader)
                : new Material(GameObject.CreatePrimitive(PrimitiveType.Quad).GetComponent<Renderer>().sharedMaterial);
            m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            // Emission is set to twice the colour, so the shape glows brighter than its base tint.
            if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * 2f); }
            return m;
        }

        static GameObject Shape(PrimitiveType t, Color c)
        {
            var go = GameObject.CreatePrimitive(t);
            var col = go.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            var r = go.GetComponent<Renderer>();
            r.material = Mat(c);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Object.DontDestroyOnLoad(go);
            return go;
        }

        /// <summary>
        /// Glow multiplies every channel of the colour, alpha included, before the material is
        /// made.
        /// </summary>
        public static GameObject Ball(Color c, float glow) { return Shape(PrimitiveType.Sphere, c * glow); }
        public static GameObject Cylinder(Color c) { return Shape(PrimitiveType.Cylinder, c); }

        /// <summary>Places a primitive (radius 0.5, height 2) so it runs from <paramref name="from"/> along <paramref name="dir"/>.</summary>
        public static void Stretch(GameObject go, Vector3 from, Vector3 dir, float len, float radius)
        {
            // The primitive's pivot is its centre, so it sits half the length along dir; dir must
            // be unit length or the offset scales with it. With len 1 and radius 0.01 the scale is
            // (0.02, 0.5, 0.02), so a height-2 cylinder becomes 1 m long and 2 cm wide.
            go.transform.position = from + dir * (len * 0.5f);
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, dir);
            go.transform.localScale = new Vector3(radius * 2f, len * 0.5f, radius * 2f);
        }

        public static void Light(GameObject go, Color c, float intensity, float range)
        {
            var li = go.GetComponent<Light>() ?? go.AddComponent<Light>();
            li.type = LightType.Point; li.color = c; li.intensity = intensity; li.range = range;
            li.shadows = LightShadows.None;
        }

        public static void Kill(ref GameObject go)
        {
            if (go != null)
            {
                // The material was made for this shape alone, so it goes with it.
                var r = go.GetComponent<Renderer>();
                if (r != null) Object.Destroy(r.sharedMaterial);
                Object.Destroy(go);
            }
            // The caller's reference is cleared, so calling Kill again on the same field does
            // nothing.
            go = null;
        }

        public static void Burst(Vector3 at, Color c, float size)
        {
            var go = Ball(c, 2f);
            go.transform.position = at;
            Light(go, c, 8f, size * 4f);
            go.AddComponent<BurstFade>().size = size;
        }
    }

    /// <summary>Expands and fades a burst, then destroys it.</summary>
    [RegisterTypeInIl2Cpp]
    public class BurstFade : MonoBehaviour
    {
        public float size = 1f;
        float _t;
        public BurstFade(System.IntPtr p) : base(p) { }
        void Update()
        {
            // _t runs from 0 to 1 over 0.35 s of game time; at 0.175 s it is 0.5, giving scale
            // 0.95 × size and light intensity 4, half of the 8 that Burst starts with.
            _t += Time.deltaTime / 0.35f;
            transform.localScale = Vector3.one * size * Mathf.Lerp(0.3f, 1.6f, _t);
            var li = GetComponent<Light>();
            if (li != null) li.intensity = 8f * (1f - _t);
            // Kill takes a ref, so the object goes through a local copy.
            if (_t >= 1f) { var go = gameObject; Fx.Kill(ref go); }
        }
    }
}
