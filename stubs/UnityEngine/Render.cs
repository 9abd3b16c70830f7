// Stand-in for the Unity engine's render data: meshes, materials, shaders, textures, renderers, cameras and
// lights hold their values; nothing is drawn. Camera.Render() only fills its target with the background colour.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only three of Unity's primitive types are defined here. Capsule, Plane and Quad are absent,
    /// though the values that are kept match Unity's.
    /// </summary>
    public enum PrimitiveType { Sphere, Cylinder = 2, Cube }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum CameraClearFlags { Skybox = 1, SolidColor }
    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    public enum TextureFormat { RGB24 = 3, RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum TextureWrapMode { Clamp = 1 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogEndDistance { get; set; } = 300f;
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }

        // Setting the vertices sets the bounds too, as the engine does.
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            var b = new Bounds(_vertices.Length > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex's normal is the sum of its triangles' area-weighted normals, made unit length.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();

        // The engine's own meshes: a unit cube and sphere, and a cylinder 2 high and 1 across.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (Primitives.TryGetValue(type, out Mesh m) && m != null) return m;
            float half = type == PrimitiveType.Cylinder ? 1f : 0.5f;
            var v = new List<Vector3>();
            var t = new List<int>();
            // The cube has 8 shared corners, where Unity's has 24 vertices so that each face keeps
            // flat normals. The sphere takes the else branch and gets the same 16-sided ring as
            // the cylinder, 1 high, unlike Unity's round sphere, though its bounds are the same
            // unit box.
            if (type == PrimitiveType.Cube)
            {
                for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                t.AddRange(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
            }
            else
            {
                // A ring of 16 sides, top and bottom.
                for (int i = 0; i < 16; i++)
                {
                    float a = i * Mathf.PI / 8f;
                    v.Add(new Vector3(MathF.Cos(a) * 0.5f, -half, MathF.Sin(a) * 0.5f));
                    v.Add(new Vector3(MathF.Cos(a) * 0.5f, half, MathF.Sin(a) * 0.5f));
                    int j = (i + 1) % 16;
                    t.AddRange(new[] { 2 * i, 2 * i + 1, 2 * j, 2 * j, 2 * i + 1, 2 * j + 1 });
                }
            }
            m = new Mesh { name = type.ToString(), vertices = v.ToArray(), triangles = t.ToArray() };
            m.RecalculateNormals();
            return Primitives[type] = m;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        readonly (string name, ShaderPropertyType type)[] _properties;

        // A loaded shader with its name, render queue and declared properties (the game's asset data).
        public Shader(string name, int renderQueue, params (string, ShaderPropertyType)[] properties)
        {
            this.name = name;
            this.renderQueue = renderQueue;
            _properties = properties;
        }

        /// <summary>
        /// This is always true here, while in Unity it depends on the graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; }
        public int GetPropertyCount() => _properties.Length;
        public string GetPropertyName(int index) => _properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => _properties[index].type;
        internal bool Declares(int id) => _properties.Any(p => PropertyToID(p.name) == id);

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<int, object> _values;
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static Material _default;

        public Material(Shader shader) { this.shader = shader; _values = new Dictionary<int, object>(); }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            shaderKeywords = (string[])source.shaderKeywords.Clone();
            _values = new Dictionary<int, object>(source._values);
        }

        // The engine's default material, on its built-in lit shader.
        internal static Material Default
        {
            get
            {
                if (_default == null)
                    _default = new Material(new Shader("Standard", 2000, ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture))) { name = "Default-Material" };
                return _default;
            }
        }

        public Shader shader { get; set; }
        public string[] shaderKeywords { get; set; } = new string[0];
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }

        /// <summary>
        /// A property that was never set gives the type's default here, so a colour reads as zero
        /// in all four channels and a float as 0. In Unity, a material starts from its shader's
        /// default values.
        /// </summary>
        T Get<T>(int id) => _values.TryGetValue(id, out object v) && v is T t ? t : default;
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => shader != null && shader.Declares(id);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => _values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => Get<Color>(id);
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetColor(int id, Color value) => values[id] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        internal Color[] pixels;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public void Apply(bool updateMipmaps = true) { }

        // Copies a rectangle of the active render texture to (x, y) of this one.
        public void ReadPixels(Rect source, int x, int y)
        {
            RenderTexture from = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++)
                for (int col = 0; col < (int)source.width; col++)
                    pixels[(y + row) * width + x + col] = from.pixels[((int)source.y + row) * from.width + (int)source.x + col];
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public void Release() { }
    }

    public static class ImageConversion
    {
        // A real PNG, rows top first, through StbImageWriteSharp.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var bytes = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    Color c = tex.pixels[(tex.height - 1 - y) * tex.width + x];
                    int i = (y * tex.width + x) * 4;
                    bytes[i] = Byte(c.r); bytes[i + 1] = Byte(c.g); bytes[i + 2] = Byte(c.b); bytes[i + 3] = Byte(c.a);
                }
            using var png = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(bytes, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
            return png.ToArray();
        }

        static byte Byte(float f) => (byte)Mathf.Clamp(MathF.Round(f * 255f), 0f, 255f);
    }

    public class Renderer : Component
    {
        internal MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = sharedMaterials.Length > 0 ? sharedMaterials.Select((m, i) => i == 0 ? value : m).ToArray() : new[] { value };
        }

        internal virtual Mesh mesh => GetComponent<MeshFilter>()?.sharedMesh;

        // The mesh's bounds in world space.
        public Bounds bounds => mesh != null ? mesh.bounds.Through(transform) : new Bounds(transform.position, Vector3.zero);

        public void GetPropertyBlock(MaterialPropertyBlock to) => to.values = new Dictionary<int, object>(block.values);
        public void SetPropertyBlock(MaterialPropertyBlock from) => block.values = new Dictionary<int, object>(from.values);

        internal override Component Clone()
        {
            var r = (Renderer)base.Clone();
            r.sharedMaterials = (Material[])sharedMaterials.Clone();
            r.block = new MaterialPropertyBlock { values = new Dictionary<int, object>(block.values) };
            return r;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh mesh => sharedMesh;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// This picks the first enabled camera on an active object, unlike Unity, which looks only
        /// at cameras tagged MainCamera.
        /// </summary>
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy);

        // Takes the other camera's settings and place.
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        // The renderer's stand-in draws nothing: the target is filled with the background colour.
        public void Render()
        {
            if (targetTexture != null) Array.Fill(targetTexture.pixels, backgroundColor);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum ShaderPropertyType { Color, Vector, Float, Texture = 4 }
}
