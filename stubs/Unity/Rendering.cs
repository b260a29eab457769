// Stand-in for UnityEngine's meshes, renderers, materials, textures, cameras and lights: they hold their data
// (mesh bounds computed from vertices, material properties read back, world bounds of renderers); nothing is drawn.
// Enabled cameras "render" after each frame: that only raises RenderPipelineManager's begin/end camera events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] _v = new Vector3[0];
        private List<int[]> _sub = new List<int[]> { new int[0] };
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => _v.Length;
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set { _v = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int subMeshCount { get => _sub.Count; set { while (_sub.Count < value) _sub.Add(new int[0]); if (value >= 0 && value < _sub.Count) _sub.RemoveRange(value, _sub.Count - value); } }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// Normals are dropped in this stub, while Unity stores them on the mesh.
        /// </summary>
        public void SetNormals(List<Vector3> n) { }
        /// <summary>
        /// UVs are dropped here whatever the channel, while Unity keeps them per channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { }
        /// <summary>
        /// Unlike Unity, this stub does not check that the indices lie within vertexCount, and it
        /// does not recalculate bounds after setting the triangles.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) => _sub[submesh] = (int[])t.Clone();
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (Vector3 p in _v) b.Encapsulate(p);
            bounds = b;
        }
        /// <summary>
        /// Does nothing here. Unity uploads the mesh to the GPU and, with markNoLongerReadable
        /// true, frees the CPU copy, while this mesh stays readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
        /// <summary>
        /// Unity's primitives are full triangle meshes. Here Cube, Quad and Plane get only their
        /// distinct corner points (8, 4 and 4) and no triangles, and the other types get bounds
        /// with no vertices.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            Vector3 s = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            if (type == PrimitiveType.Cube || type == PrimitiveType.Quad || type == PrimitiveType.Plane)
            {
                var v = new List<Vector3>();
                for (int i = 0; i < 8; i++) v.Add(Vector3.Scale(s * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                m.vertices = v.Distinct().ToArray();
            }
            else m.bounds = new Bounds(Vector3.zero, s);
            return m;
        }
    }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component, ICloneState
    {
        private Material[] _mats = new Material[0];
        private HashSet<Material> _own = new HashSet<Material>();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { if (_mats.Length == 0) _mats = new Material[1]; _mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = (Material[])(value ?? new Material[0]).Clone(); }
        // Reading material(s) gives this renderer its own copies, named "<name> (Instance)", as the engine does.
        public Material material { get { if (_mats.Length == 0) return null; _mats[0] = Own(_mats[0]); return _mats[0]; } set => sharedMaterial = value; }
        public Material[] materials { get { for (int i = 0; i < _mats.Length; i++) _mats[i] = Own(_mats[i]); return (Material[])_mats.Clone(); } set => sharedMaterials = value; }
        private Material Own(Material m)
        {
            if (m == null || _own.Contains(m)) return m;
            var c = new Material(m) { name = m.name + " (Instance)" };
            _own.Add(c);
            return c;
        }
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal static Bounds ToWorld(Bounds b, Transform t)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            var w = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++) w.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return w;
        }
        void ICloneState.AfterClone() { _mats = (Material[])_mats.Clone(); _own = new HashSet<Material>(); AfterCloneExtra(); }
        internal virtual void AfterCloneExtra() { }
    }
    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds() { Mesh m = GetComponent<MeshFilter>()?.sharedMesh; return m == null ? base.WorldBounds() : ToWorld(m.bounds, transform); }
    }
    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds WorldBounds() => sharedMesh == null ? base.WorldBounds() : ToWorld(sharedMesh.bounds, rootBone != null ? rootBone : transform);
    }
    public class LineRenderer : Renderer
    {
        private Vector3[] _p = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public int positionCount { get => _p.Length; set => Array.Resize(ref _p, Math.Max(0, value)); }
        public void SetPosition(int i, Vector3 p) => _p[i] = p;
        internal override Bounds WorldBounds()
        {
            if (_p.Length == 0) return base.WorldBounds();
            var b = new Bounds(W(_p[0]), Vector3.zero);
            foreach (Vector3 p in _p) b.Encapsulate(W(p));
            return b;
        }
        private Vector3 W(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
        internal override void AfterCloneExtra() => _p = (Vector3[])_p.Clone();
    }

    public class Shader : Object
    {
        internal string MainColor, MainTex;
        internal HashSet<string> Props;
        /// <summary>
        /// Any name gives a Shader here, a new object on each call, while Unity returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            bool lit = name == "HDRP/Lit", unlit = name == "HDRP/Unlit";
            var s = new Shader { name = name, MainColor = lit ? "_BaseColor" : unlit ? "_UnlitColor" : "_Color", MainTex = lit ? "_BaseColorMap" : unlit ? "_UnlitColorMap" : "_MainTex" };
            s.Props = new HashSet<string> { s.MainColor, s.MainTex };
            if (lit) s.Props.UnionWith(new[] { "_Metallic", "_Smoothness", "_EmissiveColor", "_NormalMap", "_SurfaceType", "_BlendMode", "_CullMode", "_DoubleSidedEnable", "_ZWrite" });
            if (unlit) s.Props.UnionWith(new[] { "_EmissiveColor", "_SurfaceType", "_BlendMode", "_CullMode", "_DoubleSidedEnable", "_ZWrite" });
            return s;
        }
    }

    // Properties set on a material are kept and read back; HasProperty is true for a property the shader
    // declares (HDRP/Lit, HDRP/Unlit: their main colour, maps and surface options) or one that was set.
    public class Material : Object, ICloneState
    {
        private Dictionary<string, object> _p = new Dictionary<string, object>();
        private HashSet<string> _kw = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            _p = new Dictionary<string, object>(source._p); _kw = new HashSet<string>(source._kw);
        }
        void ICloneState.AfterClone() { _p = new Dictionary<string, object>(_p); _kw = new HashSet<string>(_kw); }
        private string MC => shader?.MainColor ?? "_Color";
        private string MT => shader?.MainTex ?? "_MainTex";
        public Color color { get => GetColor(MC); set => SetColor(MC, value); }
        public Texture mainTexture { get => GetTexture(MT); set => SetTexture(MT, value); }
        public bool HasProperty(string n) => _p.ContainsKey(n) || (shader?.Props?.Contains(n) ?? false);
        public void SetColor(string n, Color c) => _p[n] = c;
        public void SetFloat(string n, float f) => _p[n] = f;
        public void SetInt(string n, int i) => _p[n] = (float)i;
        public void SetTexture(string n, Texture t) => _p[n] = t;
        public Color GetColor(string n) => _p.TryGetValue(n, out object o) && o is Color c ? c : HasProperty(n) ? Color.white : default;
        public float GetFloat(string n) => _p.TryGetValue(n, out object o) && o is float f ? f : 0f;
        public Texture GetTexture(string n) => _p.TryGetValue(n, out object o) ? o as Texture : null;
        public void EnableKeyword(string k) => _kw.Add(k);
        public void DisableKeyword(string k) => _kw.Remove(k);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }
    public class Texture2D : Texture, ICloneState
    {
        internal Color[] _px;
        private static Texture2D _white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored in this stub.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }
        internal void Resize(int w, int h) { base.width = w; base.height = h; _px = new Color[w * h]; }
        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }
        public static Texture2D whiteTexture { get { if (_white == null) { _white = new Texture2D(4, 4) { name = "UnityWhite" }; _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); } return _white; } }
        public void SetPixels(Color[] c) { if (c.Length != _px.Length) throw new ArgumentException("Array size must match the texture size"); _px = (Color[])c.Clone(); }
        /// <summary>
        /// Does nothing here. Unity uploads the pixels and, with makeNoLongerReadable true, stops
        /// them being read back.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        void ICloneState.AfterClone() => _px = (Color[])_px.Clone();
    }
    // LoadImage reads the size from a PNG or JPEG header and resizes the texture (pixels are not decoded).
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            int w = -1, h = -1;
            if (data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
            { w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19]; h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23]; }
            else if (data[0] == 0xFF && data[1] == 0xD8)
                for (int i = 2; i + 8 < data.Length && data[i] == 0xFF;)
                {
                    byte mk = data[i + 1];
                    if (mk >= 0xC0 && mk <= 0xCF && mk != 0xC4 && mk != 0xC8 && mk != 0xCC) { h = data[i + 5] << 8 | data[i + 6]; w = data[i + 7] << 8 | data[i + 8]; break; }
                    i += 2 + (data[i + 2] << 8 | data[i + 3]);
                }
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
    }
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        /// <summary>
        /// Does nothing here, unlike Unity, which frees the texture's GPU memory.
        /// </summary>
        public void Release() { }
    }
    public class Sprite : Object { }

    public class Camera : Behaviour
    {
        static Camera() { FrameLoop.AfterFrame += () => { foreach (Camera c in FindObjectsOfType<Camera>()) if (c.enabled) c.Render(); }; }
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        // Renders nothing: raises the pipeline's begin/end camera events with this camera.
        public void Render()
        {
            RenderPipelineManager.Raise(this, true); RenderPipelineManager.Raise(this, false);
        }
    }

    /// <summary>
    /// Unity numbers these Spot 0, Directional 1 and Point 2. Here Directional is absent and Point
    /// is 1, so casts from integers give different values.
    /// </summary>
    public enum LightType { Spot, Point }
    public enum LightShadows { None, Hard }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Unity's enum has TwoSided at 2 and ShadowsOnly at 3. Here ShadowsOnly is 2.
    /// </summary>
    public enum ShadowCastingMode { Off, On, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public struct ScriptableRenderContext { }
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;
        /// <summary>
        /// Handlers get an empty default context here rather than the engine's live one.
        /// </summary>
        internal static void Raise(Camera c, bool begin) => (begin ? beginCameraRendering : endCameraRendering)?.Invoke(default, c);
    }
}
