// Stand-in for the engine's rendering objects (not the real engine code): textures with real pixels, sprites, materials, shaders, meshes, renderers, cameras, GL.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        ARGB32 = 5,
        RGBA32 = 4,
        RGB24 = 3
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        Default,
        Linear,
        sRGB
    }

    public enum CameraType
    {
        Game = 1,
        SceneView = 2,
        Preview = 4
    }

    /// <summary>A texture: its size and its pixels (row 0 at the bottom).</summary>
    public partial class Texture : Object
    {
        internal int m_width;
        internal int m_height;
        internal Color32[] m_pixels = new Color32[0];

        public virtual int width { get { return m_width; } set { m_width = value; } }
        public virtual int height { get { return m_height; } set { m_height = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;

        internal void Allocate(int w, int h)
        {
            m_width = w;
            m_height = h;
            m_pixels = new Color32[w * h];
        }
    }

    public partial class Texture2D : Texture
    {
        private static Texture2D s_white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mipChain arguments are ignored here: pixels are always kept as
            // Color32 and no mip levels exist. Unity honours both.
            Allocate(width, height);
        }

        /// <summary>A 4x4 white texture, made once.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    s_white.name = "UnityWhite";
                    for (int i = 0; i < s_white.m_pixels.Length; i++)
                    {
                        s_white.m_pixels[i] = new Color32(255, 255, 255, 255);
                    }
                }
                return s_white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_width && y < m_height)
            {
                m_pixels[y * m_width + x] = color;
            }
        }

        public Color GetPixel(int x, int y)
        {
            // This always clamps out-of-range coordinates and ignores wrapMode, unlike Unity,
            // which clamps or repeats them according to wrapMode.
            x = Mathf.Clamp(x, 0, m_width - 1);
            y = Mathf.Clamp(y, 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < m_pixels.Length && i < colors.Length; i++)
            {
                m_pixels[i] = colors[i];
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])m_pixels.Clone();
        }

        /// <summary>Copies a block of the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;
            if (active == null)
            {
                // With no active render texture this returns and copies nothing, unlike Unity,
                // which then reads from the screen.
                return;
            }
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x;
                    int sy = (int)source.y + y;
                    if (sx < active.m_width && sy < active.m_height)
                    {
                        SetPixel(destX + x, destY + y, active.m_pixels[sy * active.m_width + sx]);
                    }
                }
            }
        }

        public void Apply()
        {
            // The two-argument Apply that this calls has an empty body here, so nothing is
            // uploaded and makeNoLongerReadable is ignored; in Unity the pixels go to the GPU, and
            // when makeNoLongerReadable is true the CPU copy is freed.
            Apply(true, false);
        }

        /// <summary>Uploads to the GPU; the pixels are already where drawing reads them.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            Allocate(width, height);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Every call makes a new texture here, and format and readWrite are ignored; Unity
            // reuses pooled temporaries.
            return new RenderTexture(width, height, depthBuffer);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            Object.Destroy(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Copies the source texture's pixels into the destination (same size, or what fits).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // This copies pixels one to one and crops to the smaller size, with no scaling and no
            // change to RenderTexture.active. Unity's Blit stretches the source over the whole
            // destination and leaves dest as the active target.
            for (int y = 0; y < dest.m_height && y < source.m_height; y++)
            {
                for (int x = 0; x < dest.m_width && x < source.m_width; x++)
                {
                    dest.m_pixels[y * dest.m_width + x] = source.m_pixels[y * source.m_width + x];
                }
            }
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // The pivot and pixelsPerUnit are dropped here, unlike Unity, which stores both on the
            // sprite.
            return new Sprite
            {
                texture = texture,
                rect = rect
            };
        }
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_builtIn = new Dictionary<string, Shader>();

        /// <summary>The shader of that name; built-in shaders exist from the start, so one is made on first request.</summary>
        public static Shader Find(string name)
        {
            // An unknown name gives a new shader here, unlike Unity, which returns null for a
            // shader it cannot find.
            if (!s_builtIn.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader();
                shader.name = name;
                s_builtIn[name] = shader;
            }
            return shader;
        }
    }

    /// <summary>A shader and its property values by name.</summary>
    public partial class Material : Object
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            m_properties["_Color"] = Color.white;
            m_properties["_MainTex"] = null;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public Color color
        {
            get { return m_properties.TryGetValue("_Color", out object v) && v is Color c ? c : Color.clear; }
            set { m_properties["_Color"] = value; }
        }

        /// <summary>
        /// Here the answer depends on the values set or copied into this material, starting with
        /// _Color and _MainTex. Unity answers from the properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) { return m_properties.ContainsKey(name); }
        public void SetInt(string name, int value) { m_properties[name] = value; }
        public int GetInt(string name) { return m_properties.TryGetValue(name, out object v) && v is int i ? i : 0; }
        public void SetFloat(string name, float value) { m_properties[name] = value; }
        public float GetFloat(string name) { return m_properties.TryGetValue(name, out object v) && v is float f ? f : 0f; }
        public void SetTexture(string name, Texture value) { m_properties[name] = value; }
        public Texture GetTexture(string name) { return m_properties.TryGetValue(name, out object v) ? v as Texture : null; }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (KeyValuePair<string, object> property in mat.m_properties)
            {
                m_properties[property.Key] = property.Value;
            }
        }

        /// <summary>Activates the pass for GL drawing; true when the pass exists.</summary>
        public bool SetPass(int pass)
        {
            return shader != null && pass == 0;
        }
    }

    public struct BoneWeight
    {
    }

    /// <summary>Vertex channels and triangle lists per sub-mesh.</summary>
    public partial class Mesh : Object
    {
        private readonly List<int[]> m_subMeshes = new List<int[]> { new int[0] };
        private readonly Dictionary<int, Vector2[]> m_uvs = new Dictionary<int, Vector2[]>();

        /// <summary>
        /// Here the mesh array getters return the stored array itself, so editing it changes the
        /// mesh; Unity returns a copy.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Color[] colors { get; set; } = new Color[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }

        public Vector2[] uv
        {
            get { return m_uvs.TryGetValue(0, out Vector2[] v) ? v : new Vector2[0]; }
            set { m_uvs[0] = value; }
        }

        public Vector2[] uv2
        {
            get { return m_uvs.TryGetValue(1, out Vector2[] v) ? v : new Vector2[0]; }
            set { m_uvs[1] = value; }
        }

        public int subMeshCount
        {
            get { return m_subMeshes.Count; }
            set
            {
                while (m_subMeshes.Count < value)
                {
                    m_subMeshes.Add(new int[0]);
                }
                while (m_subMeshes.Count > value)
                {
                    m_subMeshes.RemoveAt(m_subMeshes.Count - 1);
                }
            }
        }

        public int[] GetTriangles(int submesh) { return (int[])m_subMeshes[submesh].Clone(); }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            // An index past the last sub-mesh grows subMeshCount here, unlike Unity, which reports
            // an error and leaves the mesh alone. Here no index is checked against the vertex
            // count.
            if (submesh >= m_subMeshes.Count)
            {
                subMeshCount = submesh + 1;
            }
            m_subMeshes[submesh] = triangles.ToArray();
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals.ToArray(); }
        public void SetTangents(List<Vector4> inTangents) { tangents = inTangents.ToArray(); }
        public void SetColors(List<Color> inColors) { colors = inColors.ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs) { m_uvs[channel] = uvs.ToArray(); }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Bounds b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }
    }

    public partial class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private bool m_ownMaterials;

        public bool enabled { get; set; } = true;
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; } = UnityEngine.Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Transform probeAnchor { get; set; }

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set { m_materials = new[] { value }; m_ownMaterials = false; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set { m_materials = (Material[])value.Clone(); m_ownMaterials = false; }
        }

        /// <summary>This renderer's own copies of its materials, made on first access.</summary>
        public Material[] materials
        {
            get
            {
                if (!m_ownMaterials)
                {
                    for (int i = 0; i < m_materials.Length; i++)
                    {
                        if (m_materials[i] != null)
                        {
                            Material copy = new Material(m_materials[i]);
                            copy.name = m_materials[i].name + " (Instance)";
                            m_materials[i] = copy;
                        }
                    }
                    m_ownMaterials = true;
                }
                return (Material[])m_materials.Clone();
            }
            set { m_materials = (Material[])value.Clone(); m_ownMaterials = true; }
        }

        public Material material
        {
            get { Material[] own = materials; return own.Length > 0 ? own[0] : null; }
            set { materials = new[] { value }; }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get { return m_positions.Length; }
            set { Array.Resize(ref m_positions, value); }
        }

        public void SetPosition(int index, Vector3 position) { m_positions[index] = position; }
        public Vector3 GetPosition(int index) { return m_positions[index]; }
    }

    public partial class Camera : Behaviour
    {
        /// <summary>The camera whose rendering is under way (set during OnRenderObject).</summary>
        public static Camera current { get; internal set; }

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    // No enabled check is made here; Unity returns only an enabled camera.
                    if (camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public CameraType cameraType { get; set; } = CameraType.Game;
    }

    /// <summary>Immediate-mode drawing; the lines drawn in a frame are kept so a host can read them.</summary>
    public static class GL
    {
        public const int LINES = 1;

        private static int s_mode = -1;
        private static UnityEngine.Color s_color = UnityEngine.Color.white;
        private static readonly List<Vector3> s_pending = new List<Vector3>();

        /// <summary>Line segments drawn since the frame began: start, end and colour.</summary>
        public static readonly List<KeyValuePair<Vector3[], UnityEngine.Color>> Lines = new List<KeyValuePair<Vector3[], UnityEngine.Color>>();

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        /// <summary>
        /// The matrix calls do nothing, so Lines holds vertices exactly as given. Unity transforms
        /// them by the current matrix.
        /// </summary>
        public static void MultMatrix(Matrix4x4 m) { }

        public static void Begin(int mode)
        {
            s_mode = mode;
            s_pending.Clear();
        }

        public static void Color(UnityEngine.Color c)
        {
            s_color = c;
        }

        public static void Vertex(Vector3 v)
        {
            if (s_mode != LINES)
            {
                return;
            }
            s_pending.Add(v);
            if (s_pending.Count == 2)
            {
                Lines.Add(new KeyValuePair<Vector3[], UnityEngine.Color>(s_pending.ToArray(), s_color));
                s_pending.Clear();
            }
        }

        public static void End()
        {
            s_mode = -1;
            s_pending.Clear();
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10
    }

    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }
}
