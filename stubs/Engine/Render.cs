// Stand-in for the engine's time, screen, cameras, renderers, meshes, lights, animator and immediate
// GUI. Nothing is drawn: GUI calls are recorded so the game stand-in can show what a frame drew.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; set; }
        public static float deltaTime => unscaledDeltaTime * timeScale;
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float unscaledTime { get; set; }
        public static float time { get; set; }
        public static double timeAsDouble => time;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        /// <summary>Advances the clocks by one frame; the game loop calls it.</summary>
        public static void Step(float dt) { frameCount++; unscaledDeltaTime = dt; unscaledTime += dt; time += dt * timeScale; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        public static Vector2 mouseScrollDelta { get; set; }
    }

    public static class AudioListener { public static bool pause { get; set; } }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.Exponential;
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color fogColor { get; set; }
    }

    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public int cullingMask { get; set; } = ~0;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public Rect rect { get; set; } = new(0, 0, 1, 1);
        public static Camera[] allCameras => FindObjectsOfType<Camera>();
        /// <summary>
        /// These reset methods do nothing in this stub, since it keeps no matrices.
        /// </summary>
        public void ResetWorldToCameraMatrix() { }
        public void ResetProjectionMatrix() { }
        public void ResetCullingMatrix() { }

        float Focal => Screen.height * 0.5f / MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        /// <summary>
        /// Unlike the engine, this ignores the camera's rect and target texture and always projects
        /// onto the full Screen size.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            if (MathF.Abs(l.z) < 1e-6f) l.z = 1e-6f;
            return new Vector3(Screen.width * 0.5f + l.x / l.z * Focal, Screen.height * 0.5f + l.y / l.z * Focal, l.z);
        }
        public Ray ScreenPointToRay(Vector3 s)
        {
            // The ray starts at the camera position, not on the near clip plane as in the engine.
            var d = new Vector3(s.x - Screen.width * 0.5f, s.y - Screen.height * 0.5f, Focal);
            return new Ray(transform.position, transform.rotation * d);
        }
        public Vector3 forward => transform.forward;
    }

    public class Texture : Object { }
    public class RenderTexture : Texture { }
    public class Texture2D : Texture
    {
        public int width, height;
        public Texture2D(int w, int h) { width = w; height = h; }
        /// <summary>
        /// SetPixel and Apply store nothing, so a texture's pixels cannot be read back.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }

    public class Shader : Object
    {
        static readonly string[] Known = { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Unlit" };
        /// <summary>
        /// Only these two shader names are found; any other name gives null.
        /// </summary>
        public static Shader Find(string n) => Known.Contains(n) ? new Shader { name = n } : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> _colors = new();
        public Shader shader { get; }
        public Material(Shader s) { shader = s; name = s?.name ?? "Default-Material"; if (s != null) { _colors["_BaseColor"] = Color.white; _colors["_EmissionColor"] = new Color(0, 0, 0); } }
        /// <summary>
        /// Only the shader is copied, not the colours set on the source, unlike the engine's copy
        /// constructor.
        /// </summary>
        public Material(Material m) : this(m?.shader) { }
        /// <summary>
        /// This color is kept apart from the values that SetColor stores, so setting one does not
        /// change the other.
        /// </summary>
        public Color color { get; set; } = Color.white;
        public bool HasProperty(string n) => _colors.ContainsKey(n);
        public void SetColor(string n, Color c) => _colors[n] = c;
        /// <summary>
        /// Keywords are ignored in this stub.
        /// </summary>
        public void EnableKeyword(string k) { }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public bool isReadable { get; set; } = true;
        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0) return default;
                var b = new Bounds(vertices[0], Vector3.zero);
                foreach (var v in vertices) b.Encapsulate(v);
                return b;
            }
        }
        /// <summary>A box of the given size centred on the origin (8 corners, 12 triangles).</summary>
        public static Mesh Box(Vector3 size)
        {
            var e = size * 0.5f;
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = Vector3.Scale(e, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            return new Mesh { vertices = v, triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Unlike the engine, which gives each renderer its own copy here, this returns the shared
        /// material itself and creates one without a shader when none is set.
        /// </summary>
        public Material material { get => sharedMaterial ??= new Material((Shader)null); set => sharedMaterial = value; }
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        /// <summary>
        /// The bounds are a box at the transform's position sized by its lossy scale, not the
        /// mesh's extent.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, lossy);
        Vector3 lossy => transform.lossyScale;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] _bones = Array.Empty<Transform>();
        /// <summary>Like the engine, reading gives a copy; only an assignment changes the bones.</summary>
        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = (Transform[])value.Clone(); }
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class ParticleSystem : Component
    {
        public int particleCount { get; set; }
        public bool isPlaying { get; set; }
    }
    public class ParticleSystemRenderer : Renderer { public float maxParticleSize { get; set; } = 0.5f; }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public LightShadows shadows { get; set; }
    }

    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10 }
    public struct SkeletonBone { public string name; public Vector3 position; public Quaternion rotation; public Vector3 scale; }
    public struct HumanDescription { public SkeletonBone[] skeleton; }
    public class Avatar : Object { public HumanDescription humanDescription { get; set; } }
    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public readonly Dictionary<HumanBodyBones, Transform> Bones = new();
        public Transform GetBoneTransform(HumanBodyBones b) => Bones.TryGetValue(b, out var t) ? t : null;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public class GUIStyle
    {
        internal GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
    }
    public class GUISkin { public GUIStyle label { get; } = new(); }

    public static class GUI
    {
        /// <summary>What OnGUI drew since the last Clear: kind, rect, colour and text.</summary>
        public static readonly List<(string kind, Rect rect, Color color, string text)> Drawn = new();
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new();
        /// <summary>
        /// The texture is ignored here; only the rect and the current GUI colour are recorded.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t) => Drawn.Add(("box", r, color, null));
        public static void Label(Rect r, string s, GUIStyle style) => Drawn.Add(("label", r, color, s));
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public struct ScriptableRenderContext { }
    public static class RenderPipelineManager
    {
        public static event Il2CppSystem.Action<ScriptableRenderContext, Camera> beginCameraRendering;
        /// <summary>The game stand-in calls this for each enabled camera before it would render.</summary>
        public static void BeginCamera(Camera c) => beginCameraRendering?.Invoke(default, c);
    }
}

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13 }

    /// <summary>A clip as loaded; it remembers the file it came from.</summary>
    public class AudioClip : Object { public string File; }

    /// <summary>Plays nothing here, but keeps what it would play.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// No sound is played; isPlaying only records that a clip was set.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Networking
{
    /// <summary>A file request: it completes on a later frame, with the file's clip or an error.</summary>
    public class UnityWebRequest : System.IDisposable
    {
        internal string Path;
        int _sent = -1;
        public enum Result { InProgress, Success, ConnectionError }
        /// <summary>
        /// A request counts as done on the first frame after it was sent, and its result depends
        /// only on whether the local file exists.
        /// </summary>
        public bool isDone => _sent >= 0 && Time.frameCount > _sent;
        public Result result => !isDone ? Result.InProgress : System.IO.File.Exists(Path) ? Result.Success : Result.ConnectionError;
        public UnityWebRequest SendWebRequest() { _sent = Time.frameCount; return this; }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType type) => new() { Path = new System.Uri(uri).LocalPath };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest r) => r.result == UnityWebRequest.Result.Success ? new AudioClip { File = r.Path, name = System.IO.Path.GetFileName(r.Path) } : null;
    }
}
