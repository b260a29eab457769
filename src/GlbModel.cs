/*
 * Loads a binary glTF file from the plugin folder and turns each node that has a mesh into a Part
 * that carries a Unity mesh, its materials and its placement. Load reads the JSON chunk and the
 * binary chunk, decodes the embedded images into textures, and builds one material per glTF
 * material. It then walks the node tree, combining transforms from the root down, and converts
 * positions and normals to Unity's handedness. Get caches the main truck model after its first
 * attempt, while LoadFile reloads on every call. Spawn turns a Part into a child GameObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ELNEVEX.MilitaryTruck;

/// <summary>
///     Builds Unity meshes + materials directly from the glTF 2.0 binary
///     (<c>GJ_MilitaryTruck_ROK.glb</c>) in pure C# — no Unity editor runtime. Geometry is
///     glTF (right-handed, Y-up, -Z forward): positions/normals are converted to Unity
///     left-handed by negating Z, and triangle winding is flipped to match.
/// </summary>
internal static class GlbModel
{
    /// <summary>
    /// A Part's mesh vertices are stored relative to LocalPosition, so a Part needs no rotation or
    /// scale of its own when it is placed.
    /// </summary>
    internal class Part
    {
        public string Name;
        public Vector3 LocalPosition; // part origin in truck-local units (Unity left-handed)
        public Mesh Mesh;
        public Material[] Materials;
    }

    /// <summary>
    /// Shared cache for Get: _parts holds the result and _tried records that a load was attempted,
    /// whether or not it succeeded.
    /// </summary>
    private static List<Part> _parts;
    private static bool _tried;

    /// <summary>Loads the bundled GLB once and returns one part per glTF node that has a mesh.</summary>
    internal static List<Part> Get()
    {
        // _tried is set before loading, so a missing file or a failed parse is not retried, and
        // every later call returns null.
        if (_tried)
        {
            return _parts;
        }
        _tried = true;
        try
        {
            // The model file is looked up in the same directory as the plugin's own assembly.
            string path = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "GJ_MilitaryTruck_ROK.glb");
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("Model not found: " + path + " (using placeholder boxes).");
                return null;
            }
            _parts = Load(File.ReadAllBytes(path));
            Plugin.Log.LogInfo("Loaded truck model: " + _parts.Count + " parts.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Failed to load truck model: " + ex);
            _parts = null;
        }
        return _parts;
    }

    /// <summary>Loads another .glb from the plugin folder.</summary>
    internal static List<Part> LoadFile(string file)
    {
        try
        {
            string path = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), file);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning(file + " not found");
                return null;
            }
            return Load(File.ReadAllBytes(path));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning(file + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Negating Z mirrors glTF's right-handed space into Unity's left-handed space, for example (1,
    /// 2, 3) becomes (1, 2, -3).
    /// </summary>
    private static Vector3 ToUnity(Vector3 g) => new Vector3(g.x, g.y, -g.z);

    private static List<Part> Load(byte[] glb)
    {
        // ---- container ----
        int jsonLen = BitConverter.ToInt32(glb, 12);
        // The GLB header is 12 bytes and the JSON chunk header is 8 bytes, so the JSON text starts
        // at byte 20 and its length is read at offset 12.
        JObject doc = JObject.Parse(Encoding.UTF8.GetString(glb, 20, jsonLen));
        // The binary chunk's data is taken to start right after the JSON and the binary chunk's
        // own 8-byte header. For example, jsonLen 1000 gives binStart 1028.
        int binStart = 20 + jsonLen + 8;

        JArray views = (JArray)doc["bufferViews"];
        JArray accessors = (JArray)doc["accessors"];

        byte[] ViewBytes(int vi)
        {
            JToken bv = views[vi];
            // A missing byteOffset means the view starts at the beginning of the binary chunk.
            int off = (int)(bv["byteOffset"] ?? 0);
            int len = (int)bv["byteLength"];
            byte[] b = new byte[len];
            Buffer.BlockCopy(glb, binStart + off, b, 0, len);
            return b;
        }

        float[] Floats(int a, int comps) // FLOAT accessor -> (comps per element)
        {
            JToken ac = accessors[a];
            JToken bv = views[(int)ac["bufferView"]];
            int baseOff = binStart + (int)(bv["byteOffset"] ?? 0) + (int)(ac["byteOffset"] ?? 0);
            int count = (int)ac["count"];
            // When no stride is given, elements are tightly packed, which is 12 bytes for a
            // 3-float position and 8 bytes for a 2-float UV.
            int stride = (int?)bv["byteStride"] ?? comps * 4;
            float[] f = new float[count * comps];
            // GLB data is little-endian, so a packed accessor on a little-endian host can be
            // copied in bulk. Interleaved data, such as a 32-byte stride, is read one float at a
            // time instead.
            if (stride == comps * 4 && BitConverter.IsLittleEndian)
            {
                Buffer.BlockCopy(glb, baseOff, f, 0, f.Length * 4);
            }
            else
            {
                for (int i = 0; i < count; i++)
                    for (int k = 0; k < comps; k++)
                        f[i * comps + k] = BitConverter.ToSingle(glb, baseOff + i * stride + k * 4);
            }
            return f;
        }

        int[] Ints(int a) // SCALAR index accessor -> int[]
        {
            JToken ac = accessors[a];
            JToken bv = views[(int)ac["bufferView"]];
            int baseOff = binStart + (int)(bv["byteOffset"] ?? 0) + (int)(ac["byteOffset"] ?? 0);
            int count = (int)ac["count"];
            int comp = (int)ac["componentType"]; // 5125 uint32, 5123 uint16, 5121 uint8
            int[] o = new int[count];
            // Only 32-bit indices take the bulk copy. 16-bit indices are read 2 bytes apart, and
            // any other component type is read as single bytes.
            if (comp == 5125 && BitConverter.IsLittleEndian)
            {
                Buffer.BlockCopy(glb, baseOff, o, 0, count * 4);
            }
            else
            {
                for (int i = 0; i < count; i++)
                    o[i] = comp == 5125 ? (int)BitConverter.ToUInt32(glb, baseOff + i * 4)
                         : comp == 5123 ? BitConverter.ToUInt16(glb, baseOff + i * 2)
                         : glb[baseOff + i];
            }
            return o;
        }

        // ---- textures / materials ----
        JArray images = (JArray)doc["images"] ?? new JArray();
        var texs = new List<Texture2D>();
        foreach (JToken im in images)
        {
            // The 2x2 size is only a starting value, because LoadImage resizes the texture to the
            // decoded image. An image without a bufferView stays a blank placeholder, which keeps
            // list positions aligned with glTF image indices.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = (string)im["name"] ?? "tex", wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
            if (im["bufferView"] != null)
                ImageConversion.LoadImage(tex, ViewBytes((int)im["bufferView"]), true);
            texs.Add(tex);
        }
        JArray texDefs = (JArray)doc["textures"] ?? new JArray();

        JArray materialsJson = (JArray)doc["materials"] ?? new JArray();
        var mats = new List<Material>();
        // HDRP/Lit is used when it can be found, and otherwise the Standard shader is used.
        Shader lit = Shader.Find("HDRP/Lit");
        foreach (JToken jm in materialsJson)
        {
            JToken pbr = jm["pbrMetallicRoughness"];
            Color baseCol = Color.white;
            var bcf = pbr?["baseColorFactor"] as JArray;
            // Only RGB is taken from baseColorFactor, and alpha is fixed at 1.
            if (bcf != null) baseCol = new Color((float)bcf[0], (float)bcf[1], (float)bcf[2], 1f);
            var m = lit != null ? new Material(lit) : new Material(Shader.Find("Standard"));
            m.name = (string)jm["name"];
            m.SetColor("_BaseColor", baseCol);
            m.color = baseCol;
            if (pbr?["baseColorTexture"] != null)
            {
                int ti = (int)pbr["baseColorTexture"]["index"];
                // The material's texture index leads to a texture definition, and its source leads
                // to an image. A source that is missing or out of range leaves the material
                // untextured.
                int si = (int?)texDefs[ti]?["source"] ?? -1;
                if (si >= 0 && si < texs.Count)
                {
                    m.SetTexture("_BaseColorMap", texs[si]);
                    m.mainTexture = texs[si];
                }
            }
            float metallic = (float?)pbr?["metallicFactor"] ?? 0f;
            float roughness = (float?)pbr?["roughnessFactor"] ?? 0.8f;
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            // Smoothness is the inverse of roughness, so the default roughness of 0.8 gives a
            // smoothness of 0.2.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", Mathf.Clamp01(1f - roughness));
            // Only a material named exactly Glass is made transparent, using the configured
            // GlassOpacity value.
            if (m.name == "Glass") HdMat.Transparent(m, Plugin.GlassOpacity.Value);
            else HdMat.Opaque(m, true);
            mats.Add(m);
        }
        // This material is used by primitives that have no material index or an out-of-range one.
        Material fallbackMat = lit != null ? new Material(lit) : new Material(Shader.Find("Standard"));
        HdMat.Opaque(fallbackMat, true);

        // ---- nodes / scene ----
        JArray nodes = (JArray)doc["nodes"];
        JArray meshes = (JArray)doc["meshes"];
        var parts = new List<Part>();

        Matrix4x4 LocalOf(JToken n)
        {
            var mat = n["matrix"] as JArray;
            if (mat != null)
            {
                // glTF stores matrices column-major, so element c*4+r goes to row r and column c.
                Matrix4x4 m = new Matrix4x4();
                for (int c = 0; c < 4; c++)
                    for (int r = 0; r < 4; r++)
                        m[r, c] = (float)mat[c * 4 + r];
                return m;
            }
            Vector3 t = n["translation"] is JArray ta ? new Vector3((float)ta[0], (float)ta[1], (float)ta[2]) : Vector3.zero;
            Quaternion q = n["rotation"] is JArray qa ? new Quaternion((float)qa[0], (float)qa[1], (float)qa[2], (float)qa[3]) : Quaternion.identity;
            Vector3 s = n["scale"] is JArray sa ? new Vector3((float)sa[0], (float)sa[1], (float)sa[2]) : Vector3.one;
            return Matrix4x4.TRS(t, q, s);
        }

        void Walk(int ni, Matrix4x4 parent)
        {
            JToken n = nodes[ni];
            // Multiplying the parent on the left applies the node's own transform first, then each
            // ancestor's, from the node up to the root.
            Matrix4x4 world = parent * LocalOf(n);
            if (n["mesh"] != null)
                parts.Add(BuildPart((string)n["name"] ?? "Node" + ni, meshes[(int)n["mesh"]], world));
            if (n["children"] is JArray ch)
                foreach (JToken c in ch)
                    Walk((int)c, world);
        }

        Part BuildPart(string name, JToken mesh, Matrix4x4 world)
        {
            // Node origin becomes the part placement (localPosition); vertices are kept
            // relative to it so big coordinates stay precise in float.
            Vector3 pivot = world.MultiplyPoint3x4(Vector3.zero);
            // Converting to Unity mirrors the geometry, which reverses the triangle winding. The
            // winding is therefore swapped back, unless the node's transform already mirrors it
            // (negative determinant) and the two mirrors cancel out.
            bool flipWinding = world.determinant > 0;

            var verts = new List<Vector3>();
            var nrms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int[]>();
            var subMats = new List<Material>();

            foreach (JToken prim in (JArray)mesh["primitives"])
            {
                JToken attrs = prim["attributes"];
                float[] p = Floats((int)attrs["POSITION"], 3);
                float[] nrm = attrs["NORMAL"] != null ? Floats((int)attrs["NORMAL"], 3) : null;
                float[] tc = attrs["TEXCOORD_0"] != null ? Floats((int)attrs["TEXCOORD_0"], 2) : null;

                // All primitives share one vertex list, so each primitive's indices are offset by
                // the number of vertices added before it.
                int baseV = verts.Count;
                int nVert = p.Length / 3;
                for (int i = 0; i < nVert; i++)
                {
                    // Vertices are placed in model space and then made relative to the node
                    // origin, so a part far from the origin keeps small, precise coordinates.
                    Vector3 wP = world.MultiplyPoint3x4(new Vector3(p[i * 3], p[i * 3 + 1], p[i * 3 + 2])) - pivot;
                    verts.Add(ToUnity(wP));
                    nrms.Add(nrm != null
                        ? ToUnity(world.MultiplyVector(new Vector3(nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2])).normalized)
                        : Vector3.up);
                    // V is flipped because glTF puts the texture origin at the top-left and Unity
                    // at the bottom-left. For example, v 0.25 becomes 0.75.
                    uvs.Add(tc != null ? new Vector2(tc[i * 2], 1f - tc[i * 2 + 1]) : Vector2.zero);
                }

                int[] idx;
                // A primitive without indices uses its vertices in order, 0 to n-1.
                if (prim["indices"] != null) idx = Ints((int)prim["indices"]);
                else { idx = new int[nVert]; for (int i = 0; i < nVert; i++) idx[i] = i; }

                var t = new int[idx.Length];
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    t[i] = baseV + idx[i];
                    // When flipping, the second and third index of each triangle are swapped, so
                    // (0, 1, 2) becomes (0, 2, 1).
                    t[i + 1] = baseV + (flipWinding ? idx[i + 2] : idx[i + 1]);
                    t[i + 2] = baseV + (flipWinding ? idx[i + 1] : idx[i + 2]);
                }
                tris.Add(t);
                int matIdx = (int?)prim["material"] ?? -1;
                subMats.Add(matIdx >= 0 && matIdx < mats.Count ? mats[matIdx] : fallbackMat);
            }

            var unityMesh = new Mesh
            {
                name = name,
                // >65k vertices need 32-bit indices
                indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            unityMesh.SetVertices(verts);
            unityMesh.SetNormals(nrms);
            unityMesh.SetUVs(0, uvs);
            // There is one submesh per primitive, in the same order as subMats, so material s
            // renders submesh s.
            unityMesh.subMeshCount = tris.Count;
            for (int s = 0; s < tris.Count; s++) unityMesh.SetTriangles(tris[s], s);
            unityMesh.RecalculateBounds();
            // Passing true frees the CPU-side copy after upload, which means the mesh data can no
            // longer be read or edited from script.
            unityMesh.UploadMeshData(true);

            // The pivot is converted with the same Z negation as the vertices, so each part lands
            // where its node was.
            return new Part { Name = name, LocalPosition = ToUnity(pivot), Mesh = unityMesh, Materials = subMats.ToArray() };
        }

        JArray scenes = (JArray)doc["scenes"];
        // Uses the declared default scene, or scene 0. Without scenes, every node that is no
        // node's child is walked as a root.
        JArray roots = scenes?[(int)(doc["scene"] ?? 0)]?["nodes"] as JArray;
        // Each root starts from the identity matrix, so root transforms place the parts in model
        // space.
        if (roots != null) foreach (JToken r in roots) Walk((int)r, Matrix4x4.identity);
        else
        {
            var children = new HashSet<int>();
            // Every index that appears in any children list is collected. Any node not in that set
            // is treated as a root.
            foreach (JToken n in nodes) if (n["children"] is JArray ch) foreach (JToken c in ch) children.Add((int)c);
            for (int i = 0; i < nodes.Count; i++) if (!children.Contains(i)) Walk(i, Matrix4x4.identity);
        }

        return parts;
    }

    /// <summary>Instantiates one mesh part as a child of <paramref name="parent"/>.</summary>
    internal static GameObject Spawn(Part part, Transform parent)
    {
        var go = new GameObject(part.Name);
        // Passing false keeps the position local to the parent rather than preserving world space.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = part.LocalPosition;
        // Spawned objects share the Part's mesh and materials, so a change made to one of them
        // shows on every spawned copy.
        go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = part.Materials;
        mr.shadowCastingMode = ShadowCastingMode.On;
        return go;
    }
}
