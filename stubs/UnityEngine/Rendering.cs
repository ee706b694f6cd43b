// Stand-in for Unity's rendering: renderers, meshes, materials, textures, cameras, lights,
// text meshes, particles and animators kept as plain state. Nothing is ever drawn; what the
// scripts read back (bounds, viewport projection, texture pixels) is computed for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On = 1 }
}

namespace UnityEngine.Rendering.Universal
{
    // URP's per-camera settings live on a component of the camera's object, as in Unity.
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot, Point = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter }
    public enum FontStyle { Bold = 1 }

    public class Renderer : Component
    {
        // A Component, not a Behaviour, so it keeps its own switch.
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        // Replaced, never written into, so a cloned renderer doesn't share its array.
        private Material[] materials = new Material[0];

        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set
            {
                if (materials.Length > 0 && materials[0] == value) return;   // nothing changes: nothing allocated
                var next = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1];
                next[0] = value;
                materials = next;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        // The world box around what it draws: a text mesh's text, else its mesh filter's mesh,
        // else a unit box at the transform.
        public Bounds bounds
        {
            get
            {
                Vector3 min = new Vector3(-0.5f, -0.5f, -0.5f), max = new Vector3(0.5f, 0.5f, 0.5f);
                var text = GetComponent<TextMesh>();
                if (text) text.LocalBox(out min, out max);
                else
                {
                    var filter = GetComponent<MeshFilter>();
                    Mesh mesh = filter ? filter.sharedMesh : null;
                    if (mesh)
                    {
                        Bounds local = mesh.bounds;
                        min = local.min;
                        max = local.max;
                    }
                }
                return WorldBox(transform, min, max);
            }
        }

        internal static Bounds WorldBox(Transform t, Vector3 min, Vector3 max)
        {
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = t.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private int[] tris = new int[0];

        // Set by hand or from the vertices (RecalculateBounds, or assigning triangles as Unity does).
        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set { verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        }

        public int[] triangles
        {
            get { return (int[])tris.Clone(); }
            set { tris = value == null ? new int[0] : (int[])value.Clone(); RecalculateBounds(); }
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        // Every name is found: the shader is only its name here.
        public static Shader Find(string name)
        {
            // A shader is made for any non-null name, unlike Unity, whose Shader.Find returns null
            // when no shader of that name exists.
            if (name == null) return null;
            if (!found.TryGetValue(name, out var shader))
            {
                shader = new Shader { name = name };
                found[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        private Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
        }

        // URP's main colour and texture properties.
        public Color color
        {
            get { return GetColor("_BaseColor"); }
            set { SetColor("_BaseColor", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_BaseMap"); }
            set { SetTexture("_BaseMap", value); }
        }

        public void SetColor(string property, Color value) { colors[property] = value; }
        public Color GetColor(string property) => colors.TryGetValue(property, out var c) ? c : Color.white;
        /// <summary>
        /// Only the property name is used and the value is dropped, unlike Unity, where a float set
        /// this way stays on the material and changes how it is drawn.
        /// </summary>
        public void SetFloat(string property, float value) { }
        public void SetTexture(string property, Texture value) { textures[property] = value; }
        public Texture GetTexture(string property) => textures.TryGetValue(property, out var t) ? t : null;
    }

    public abstract class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        // Pixels row by row from the bottom, as Unity's GetPixel counts them.
        internal Color[] pixels;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mipChain arguments are ignored and every texture keeps full Color pixels,
        /// unlike Unity, which stores the pixels in the given format and can hold mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                }
                return white;
            }
        }

        public Color GetPixel(int x, int y)
        {
            // Coordinates are always clamped to the edge, whatever wrapMode says, unlike Unity's
            // GetPixel, which repeats them when wrapMode is Repeat.
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return pixels[y * width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            Array.Copy(colors, pixels, Mathf.Min(colors.Length, pixels.Length));
        }

        public void SetPixels32(Color32[] colors)
        {
            int n = Mathf.Min(colors.Length, pixels.Length);
            for (int i = 0; i < n; i++) pixels[i] = colors[i];
        }

        // Nothing to upload: the pixels are already where GetPixel reads them.
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        // Copies from RenderTexture.active (bottom-left origin); with none active the screen is black.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    Color c = Color.black;
                    if (from != null && sx >= 0 && sy >= 0 && sx < from.width && sy < from.height)
                        c = from.Pixels[sy * from.width + sx];
                    SetPixel(destX + x, destY + y, c);
                }
        }

        // A real 8-bit RGBA PNG, top row first.
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) raw.WriteTo(z);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8;      // bits per channel
            header[9] = 6;      // RGBA
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var word = new byte[4];
            BigEndian(word, 0, (uint)data.Length);
            png.Write(word);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            png.Write(body);
            BigEndian(word, 0, Crc(body));
            png.Write(word);
        }

        private static void BigEndian(byte[] to, int at, uint v)
        {
            to[at] = (byte)(v >> 24); to[at + 1] = (byte)(v >> 16); to[at + 2] = (byte)(v >> 8); to[at + 3] = (byte)v;
        }

        private static uint Crc(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc ^ 0xFFFFFFFF;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        internal Color[] Pixels => pixels ??= new Color[width * height];

        public void Release() { pixels = null; }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }

        // Width over height of what it renders into: its target texture, else the 1280 x 720 screen.
        public float aspect
        {
            get
            {
                if (targetTexture != null) return (float)targetTexture.width / targetTexture.height;
                return (float)Screen.width / Screen.height;
            }
        }

        // Nothing is drawn: a render leaves only the cleared background in its target.
        public void Render()
        {
            if (targetTexture == null || clearFlags != CameraClearFlags.SolidColor) return;
            var pixels = targetTexture.Pixels;
            for (int i = 0; i < pixels.Length; i++) pixels[i] = backgroundColor;
        }

        // Perspective projection from the camera's position and rotation: x and y in 0..1 across
        // the view (y up), z the distance in front of the camera in metres.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(0.5f + 0.5f * v.x / (v.z * tan * aspect), 0.5f + 0.5f * v.y / (v.z * tan), v.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
    }

    public sealed class Font : Object
    {
        private Material fontMaterial;

        public Font() { }

        public Material material
        {
            get { return fontMaterial ??= new Material(Shader.Find("GUI/Text Shader")) { name = name }; }
        }
    }

    // Text drawn in the world through the MeshRenderer it brings along, as in Unity.
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public Color color { get; set; } = Color.white;

        internal override void OnAttached()
        {
            base.OnAttached();
            if (!GetComponent<MeshRenderer>()) gameObject.AddComponent<MeshRenderer>();
        }

        // A plain estimate of the text's box in local space: a line is fontSize * characterSize / 10
        // tall (font size 0 counts as 13) and a character half a line wide; placed by the anchor.
        internal void LocalBox(out Vector3 min, out Vector3 max)
        {
            // This estimate ignores the font's real glyph sizes, unlike Unity, where a text mesh's
            // bounds follow the glyphs the font actually lays out.
            float line = (fontSize > 0 ? fontSize : 13) * characterSize * 0.1f;
            int lines = 1, longest = 0, run = 0;
            foreach (char c in text ?? "")
            {
                if (c == '\n') { lines++; run = 0; continue; }
                longest = Mathf.Max(longest, ++run);
            }
            float w = longest * line * 0.5f, h = line * (1 + (lines - 1) * lineSpacing);
            int column = (int)anchor % 3, row = (int)anchor / 3;
            float left = column == 0 ? 0f : column == 1 ? -w / 2f : -w;
            float top = row == 0 ? 0f : row == 1 ? h / 2f : h;
            min = new Vector3(left, top - h, 0f);
            max = new Vector3(left + w, top, 0f);
        }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
        }
    }

    public sealed class AnimationCurve
    {
        /// <summary>
        /// The keys are dropped and the curve holds nothing, unlike Unity's AnimationCurve, which
        /// keeps its keyframes and evaluates between them.
        /// </summary>
        public AnimationCurve(params Keyframe[] keys) { }
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color color, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public sealed class Gradient
    {
        /// <summary>
        /// The keys are dropped, unlike Unity, where the gradient keeps them and evaluates colours
        /// from them.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Cone = 4 }
    public enum ParticleSystemRenderMode { Stretch = 1 }
    public enum ParticleSystemCollisionType { World = 1 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    // Particles as settings only: nothing is simulated.
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { }
            public MinMaxCurve(float min, float max) { }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { }
            public MinMaxGradient(Color min, Color max) { }
            public MinMaxGradient(Gradient gradient) { }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        internal override void OnAttached()
        {
            base.OnAttached();
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public void Play(bool withChildren = true) { }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { }
        public void Emit(int count) { }

        public MainModule main => default;
        public EmissionModule emission => default;
        public ShapeModule shape => default;
        public ColorOverLifetimeModule colorOverLifetime => default;
        public CollisionModule collision => default;

        // Module settings are taken and dropped: nothing reads them.
        public struct MainModule
        {
            public bool loop { set { } }
            public bool playOnAwake { set { } }
            public MinMaxCurve startLifetime { set { } }
            public MinMaxCurve startSpeed { set { } }
            public MinMaxCurve startSize { set { } }
            public MinMaxCurve gravityModifier { set { } }
            public MinMaxGradient startColor { set { } }
            public int maxParticles { set { } }
        }

        public struct EmissionModule
        {
            public MinMaxCurve rateOverTime { set { } }
        }

        public struct ShapeModule
        {
            public ParticleSystemShapeType shapeType { set { } }
            public float angle { set { } }
            public float radius { set { } }
        }

        public struct ColorOverLifetimeModule
        {
            public bool enabled { set { } }
            public MinMaxGradient color { set { } }
        }

        public struct CollisionModule
        {
            public bool enabled { set { } }
            public ParticleSystemCollisionType type { set { } }
            public MinMaxCurve dampen { set { } }
            public MinMaxCurve bounce { set { } }
            public MinMaxCurve lifetimeLoss { set { } }
            public int collidesWith { set { } }
        }
    }

    // Animation as parameters; no clips are played.
    public sealed class Animator : Behaviour
    {
        private Dictionary<string, float> floats;

        internal override void OnAttached()
        {
            base.OnAttached();
            if (floats != null) floats = new Dictionary<string, float>(floats);
        }

        public void SetFloat(string name, float value) { (floats ??= new Dictionary<string, float>())[name] = value; }
        public float GetFloat(string name) => floats != null && floats.TryGetValue(name, out var v) ? v : 0f;

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
        }
    }
}
