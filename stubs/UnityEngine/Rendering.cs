// Stand-in for Unity's rendering types: meshes, renderers, shaders with their property lists,
// materials, textures (PNG and JPEG decoded through StbImageSharp), cameras, lights, sprites and
// SystemInfo. The renderer itself is not rebuilt: Camera.Render draws nothing and ReadPixels reads
// the target's blank pixels.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }

    public static class SystemInfo
    {
        // Settable by the host: a game client has a device, a dedicated server has Null.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private Color[] m_colors = new Color[0];
        private readonly List<int[]> m_submeshes = new List<int[]> { new int[0] };
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public bool isReadable { get; internal set; } = true;
        public Bounds bounds { get; set; }

        /// <summary>
        /// The getter and setter copy the array, as Unity's do, but the setter also takes null and
        /// gives an empty mesh, where Unity logs an error.
        /// </summary>
        public Vector3[] vertices { get { return (Vector3[])m_vertices.Clone(); } set { m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }
        public Color[] colors { get { return (Color[])m_colors.Clone(); } set { m_colors = value != null ? (Color[])value.Clone() : new Color[0]; } }
        public int vertexCount { get { return m_vertices.Length; } }
        public int subMeshCount { get { return m_submeshes.Count; } set { while (m_submeshes.Count < value) m_submeshes.Add(new int[0]); if (m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value); } }
        public void SetVertices(List<Vector3> v) { m_vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { m_normals = n.ToArray(); }
        /// <summary>
        /// Only channel 0 is stored and any other channel is dropped, unlike Unity, which keeps up
        /// to eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_uv = uvs.ToArray(); }
        public void SetTriangles(List<int> tris, int submesh)
        {
            foreach (var i in tris) if (i < 0 || i >= m_vertices.Length) throw new ArgumentException("triangle index out of range");
            // A submesh index past the end grows subMeshCount here, while Unity logs an error and
            // leaves the mesh unchanged unless subMeshCount was raised first.
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            m_submeshes[submesh] = tris.ToArray();
        }
        public uint GetIndexCount(int submesh) { return (uint)m_submeshes[submesh].Length; }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Empty in this stub, so no tangents are ever computed, unlike Unity.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_mesh;
        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; } }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_materials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public Material sharedMaterial { get { return m_materials.Length > 0 ? m_materials[0] : null; } set { m_materials = new[] { value }; } }
        public Material[] sharedMaterials { get { return (Material[])m_materials.Clone(); } set { m_materials = value != null ? (Material[])value.Clone() : new Material[0]; } }
        protected virtual Mesh DrawnMesh() { var f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; }
        // The mesh's box in world space, axis-aligned.
        public Bounds bounds
        {
            get
            {
                var m = DrawnMesh();
                return m == null ? new Bounds(transform.position, Vector3.zero) : Physics.WorldBox(transform, m.bounds.center, m.bounds.size);
            }
        }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_mesh;
        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; } }
        protected override Mesh DrawnMesh() { return m_mesh; }
    }
    public sealed class ParticleSystem : Component { }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }
    public sealed class LODGroup : Component
    {
        [SerializeField] private LOD[] m_lods = new LOD[0];
        public int lodCount { get { return m_lods.Length; } }
        public LOD[] GetLODs() { return (LOD[])m_lods.Clone(); }
    }

    public sealed class Shader : Object
    {
        private readonly List<KeyValuePair<string, ShaderPropertyType>> m_properties = new List<KeyValuePair<string, ShaderPropertyType>>();
        // Stand-in constructor: a shader is its name and its property list.
        public Shader(string name, params KeyValuePair<string, ShaderPropertyType>[] properties)
        {
            this.name = name;
            m_properties.AddRange(properties);
        }
        public int GetPropertyCount() { return m_properties.Count; }
        public string GetPropertyName(int index) { return m_properties[index].Key; }
        public ShaderPropertyType GetPropertyType(int index) { return m_properties[index].Value; }
        internal bool Has(string property) { foreach (var p in m_properties) if (p.Key == property) return true; return false; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly List<string> m_keywords = new List<string>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.m_values) m_values[kv.Key] = kv.Value;
            m_keywords.AddRange(source.m_keywords);
        }
        public bool HasProperty(string property) { return shader != null && shader.Has(property); }
        private T Get<T>(string key, T fallback) { object v; return m_values.TryGetValue(key, out v) && v is T ? (T)v : fallback; }
        public float GetFloat(string property) { return Get(property, 0f); }
        public void SetFloat(string property, float value) { m_values[property] = value; }
        public int GetInt(string property) { return (int)Get(property, 0f); }
        public int GetInteger(string property) { return (int)Get(property, 0f); }
        public void SetInt(string property, int value) { m_values[property] = (float)value; }
        public Color GetColor(string property) { return Get(property, new Color(0f, 0f, 0f, 0f)); }
        public void SetColor(string property, Color value) { m_values[property] = value; }
        public Vector4 GetVector(string property) { return Get(property, new Vector4(0f, 0f, 0f, 0f)); }
        public Texture GetTexture(string property) { return Get<Texture>(property, null); }
        public void SetTexture(string property, Texture value) { m_values[property] = value; }
        public Vector2 GetTextureScale(string property) { return Get(property + "_ST.scale", Vector2.one); }
        public void SetTextureScale(string property, Vector2 value) { m_values[property + "_ST.scale"] = value; }
        public Vector2 GetTextureOffset(string property) { return Get(property + "_ST.offset", Vector2.zero); }
        public void SetTextureOffset(string property, Vector2 value) { m_values[property + "_ST.offset"] = value; }
        public void EnableKeyword(string keyword) { if (!m_keywords.Contains(keyword)) m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_keywords.Contains(keyword); }
        public string[] shaderKeywords { get { return m_keywords.ToArray(); } set { m_keywords.Clear(); if (value != null) m_keywords.AddRange(value); } }
    }

    public class Texture : Object
    {
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] m_pixels;
        public bool isReadable { get; private set; } = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mip-chain arguments are ignored: the stub always keeps one level of
        /// 32-bit pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            m_pixels = new Color32[width * height];
        }
        // Decodes PNG or JPEG bytes into this texture, resizing it; false when they cannot be read.
        public bool LoadImage(byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            width = img.Width; height = img.Height;
            m_pixels = new Color32[width * height];
            // Unity's rows run bottom-up, the image's top-down.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int s = ((height - 1 - y) * width + x) * 4;
                    m_pixels[y * width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }
        public Color32[] GetPixels32() { Readable(); return (Color32[])m_pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be width * height.");
            m_pixels = (Color32[])colors.Clone();
        }
        /// <summary>
        /// Nothing is uploaded and mipmaps are not rebuilt; the only effect is that later pixel
        /// reads and writes throw when makeNoLongerReadable is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        // Reads the active render target's pixels (blank: nothing is rendered) into this texture.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Readable();
            var rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int dx = destX + x, dy = destY + y;
                    // With no active render texture the area reads as transparent black, where
                    // Unity reads the screen.
                    if (dx < width && dy < height) m_pixels[dy * width + dx] = rt != null ? rt.Pixel((int)source.x + x, (int)source.y + y) : new Color32(0, 0, 0, 0);
                }
        }
        private void Readable() { if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable."); }
    }

    public sealed class RenderTexture : Texture
    {
        private readonly Color32[] m_pixels;
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; m_pixels = new Color32[width * height]; }
        internal Color32 Pixel(int x, int y) { return x >= 0 && y >= 0 && x < width && y < height ? m_pixels[y * width + x] : new Color32(0, 0, 0, 0); }
        internal void Clear(Color c) { for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = c; }
        /// <summary>
        /// Format, readWrite and depth have no effect on the pixels, and each call makes a new
        /// texture instead of reusing a pooled one as Unity does.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height, depthBuffer);
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) DestroyImmediate(temp); }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Every argument is ignored and the sprite is empty, unlike Unity, which builds it from
        /// the texture's rectangle.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite();
        }
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public float fieldOfView = 60f;
        public bool allowHDR = true, allowMSAA = true;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f;
        public RenderTexture targetTexture;
        // The camera tagged MainCamera that is enabled and active.
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>()) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        // Draws nothing: a solid-colour clear is the only thing that reaches the target.
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Clear(backgroundColor);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public int cullingMask = -1;
        public float intensity = 1f;
        public Color color = Color.white;
    }
}
