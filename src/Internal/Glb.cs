/*
 * Turns a binary glTF file, from an assembly resource or a byte array, into a tree of Unity
 * GameObjects. Load reads the JSON chunk, builds every material once, then walks the node graph
 * from each node that no other node lists as a child. BuildNode recurses through children and asks
 * BuildMesh for meshes, which reads vertex and index data from the binary chunk through ReadFloats
 * and ReadIndices. The JSON root, the whole byte array and the start of the binary data are passed
 * down every call, and a per-load cache keyed by mesh index lets nodes share one Mesh. Positions,
 * normals and rotations are mirrored on Z and triangles are re-wound to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace VelvoTo.Internal
{
    /// <summary>Minimal GLB (binary glTF 2.0) loader.  Handles a node per object,
    /// triangle meshes with position/normal/uv, and PBR materials mapped to
    /// "Lit" materials.</summary>
    internal static class Glb
    {
        public static GameObject LoadEmbedded(Assembly asm, string resource, Transform parent = null)
        {
            // An exact resource name is used as given. Otherwise the first manifest name that ends
            // with the requested one, ignoring case, is taken, so a bare file name can find a
            // resource stored under a prefix.
            var names = asm.GetManifestResourceNames();
            if (Array.IndexOf(names, resource) < 0)
            {
                foreach (var n in names)
                    if (n.EndsWith(resource, StringComparison.OrdinalIgnoreCase)) { resource = n; break; }
            }
            using (var s = asm.GetManifestResourceStream(resource))
            {
                // A name matched by neither rule reaches here as a null stream and is reported
                // with the resolved name.
                if (s == null) throw new FileNotFoundException("Embedded model missing: " + resource);
                // The stream is copied into memory because Load needs the whole file as one array,
                // read by absolute byte offsets.
                using var m = new MemoryStream();
                s.CopyTo(m);
                // The resource name without its last extension becomes the root object's name.
                return Load(m.ToArray(), Path.GetFileNameWithoutExtension(resource), parent);
            }
        }

        public static GameObject Load(byte[] glb, string name, Transform parent)
        {
            // The length check makes sure the 12-byte header and the JSON chunk header can be
            // read, and the first four bytes must equal the GLB magic value.
            if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67) throw new InvalidDataException("Not a GLB file");
            // Bytes 12 to 15 hold the JSON chunk's length. Its data starts at byte 20, after the
            // chunk's length and type words.
            int jsonLen = (int)BitConverter.ToUInt32(glb, 12);
            string json = Encoding.UTF8.GetString(glb, 20, jsonLen);
            // The binary chunk is taken to follow the JSON directly, so its data begins after a
            // further 8-byte header. For example, a 1000-byte JSON chunk puts binary data at byte
            // 1028, and every buffer offset below is added to this.
            int chunkStart = 20 + jsonLen + 8;             // skip BIN chunk header

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var materials = BuildMaterials(root);
            // The cache lives for the whole load, so several nodes using the same mesh index share
            // a single Mesh and material array.
            var meshCache = new Dictionary<int, (Mesh, Material[])>();

            var rootObject = new GameObject(name);
            // Passing false keeps the root's local values at identity instead of compensating for
            // the parent's world transform.
            rootObject.transform.SetParent(parent, false);

            var nodes = root.GetProperty("nodes");
            // Only nodes that no other node lists as a child are built directly under the root.
            // The rest are reached through BuildNode's recursion, so each appears under its
            // parent.
            var isChild = new HashSet<int>();
            for (int i = 0; i < nodes.GetArrayLength(); i++)
                if (nodes[i].TryGetProperty("children", out var c))
                    foreach (var e in c.EnumerateArray()) isChild.Add(e.GetInt32());

            for (int i = 0; i < nodes.GetArrayLength(); i++)
                if (!isChild.Contains(i))
                    BuildNode(root, nodes, i, rootObject.transform, glb, chunkStart, materials, meshCache);

            return rootObject;
        }

        /// <summary>Wire the glTF node graph into Unity.  glTF is right-handed
        /// (+Z toward the viewer); Unity is left-handed, so the Z axis is
        /// mirrored here in one place instead of being special-cased per node
        /// or per mesh.</summary>
        static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent,
                              byte[] glb, int bin, Material[] materials, Dictionary<int, (Mesh, Material[])> meshCache)
        {
            var n = nodes[index];
            // Unnamed nodes are named by their index, for example node3.
            var go = new GameObject(n.TryGetProperty("name", out var nm) ? nm.GetString() : "node" + index);
            var t = go.transform;
            t.SetParent(parent, false);

            if (n.TryGetProperty("translation", out var tr))
                t.localPosition = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), -tr[2].GetSingle());
            if (n.TryGetProperty("rotation", out var rot))
                t.localRotation = new Quaternion(-rot[0].GetSingle(), -rot[1].GetSingle(), rot[2].GetSingle(), rot[3].GetSingle());
            if (n.TryGetProperty("scale", out var sc))
                t.localScale = new Vector3(sc[0].GetSingle(), sc[1].GetSingle(), sc[2].GetSingle());

            if (n.TryGetProperty("mesh", out var meshIdx))
            {
                int mi = meshIdx.GetInt32();
                if (!meshCache.TryGetValue(mi, out var built))
                {
                    built = BuildMesh(root, mi, glb, bin, materials);
                    meshCache[mi] = built;
                }
                go.AddComponent<MeshFilter>().sharedMesh = built.Item1;
                var r = go.AddComponent<MeshRenderer>();
                // The renderer's material property takes an Il2Cpp array, so the cached managed
                // array is copied into a new one per renderer. The Material objects themselves
                // stay shared.
                var mats = new Il2CppReferenceArray<Material>(built.Item2.Length);
                for (int i = 0; i < built.Item2.Length; i++) mats[i] = built.Item2[i];
                r.sharedMaterials = mats;
            }

            // Children are built recursively with this node's transform as their parent, sharing
            // the same root, binary data, materials and cache.
            if (n.TryGetProperty("children", out var kids))
                foreach (var k in kids.EnumerateArray())
                    BuildNode(root, nodes, k.GetInt32(), t, glb, bin, materials, meshCache);
        }

        static (Mesh, Material[]) BuildMesh(JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials)
        {
            var meshDef = root.GetProperty("meshes")[meshIndex];
            var prims = meshDef.GetProperty("primitives");
            // All primitives share one vertex, normal and UV list and become separate submeshes,
            // each with one triangle list and one material, in primitive order.
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int[]>();
            var primMats = new List<Material>();

            foreach (var prim in prims.EnumerateArray())
            {
                var attrs = prim.GetProperty("attributes");
                // vBase is where this primitive's vertices start in the shared lists, and its
                // local indices are shifted by it below.
                int vBase = verts.Count;
                // POSITION is required, and its element count sizes every other attribute loop for
                // this primitive.
                var p = ReadFloats(root, attrs.GetProperty("POSITION").GetInt32(), glb, bin, out int count);
                for (int i = 0; i < count; i++)
                    verts.Add(new Vector3(p[i * 3], p[i * 3 + 1], -p[i * 3 + 2]));
                // Missing normals or UVs are filled with up vectors or zeros, so all three lists
                // keep the same length as the vertex list.
                if (attrs.TryGetProperty("NORMAL", out var na))
                {
                    var nv = ReadFloats(root, na.GetInt32(), glb, bin, out _);
                    for (int i = 0; i < count; i++)
                        norms.Add(new Vector3(nv[i * 3], nv[i * 3 + 1], -nv[i * 3 + 2]));
                }
                else for (int i = 0; i < count; i++) norms.Add(Vector3.up);
                if (attrs.TryGetProperty("TEXCOORD_0", out var ta))
                {
                    var tv = ReadFloats(root, ta.GetInt32(), glb, bin, out _);
                    // V is flipped between glTF's and Unity's texture origin, so a v of 0.25
                    // becomes 0.75.
                    for (int i = 0; i < count; i++) uvs.Add(new Vector2(tv[i * 2], 1f - tv[i * 2 + 1]));
                }
                else for (int i = 0; i < count; i++) uvs.Add(Vector2.zero);

                int[] idx;
                if (prim.TryGetProperty("indices", out var ia))
                    idx = ReadIndices(root, ia.GetInt32(), glb, bin);
                else
                {
                    // Without an index accessor, vertices are used in order, three per triangle.
                    idx = new int[count];
                    for (int i = 0; i < count; i++) idx[i] = i;
                }
                // Mirroring Z flips every triangle's winding, so each
                // face has to be re-emitted with its vertices swapped to keep
                // its front side pointing outward under Unity's rule.
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    // The indices are shifted into the shared vertex list and the last two are
                    // swapped. For example, with vBase 4, local indices 0, 1, 2 become 4, 6, 5.
                    int a = idx[i] + vBase, b = idx[i + 1] + vBase, c = idx[i + 2] + vBase;
                    idx[i] = a; idx[i + 1] = c; idx[i + 2] = b;
                }
                tris.Add(idx);

                // A missing or out-of-range material index falls back to a gray Lit material.
                int matIdx = prim.TryGetProperty("material", out var pm) ? pm.GetInt32() : -1;
                primMats.Add(matIdx >= 0 && matIdx < materials.Length
                    ? materials[matIdx]
                    : Mats.Lit("gltf_default", Color.gray, 0f, 0.3f));
            }

            var mesh = new Mesh { name = "HTF_" + meshIndex };
            // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices
            // cannot address more than 65535 vertices.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = new Il2CppStructArray<Vector3>(verts.ToArray());
            mesh.normals = new Il2CppStructArray<Vector3>(norms.ToArray());
            mesh.uv = new Il2CppStructArray<Vector2>(uvs.ToArray());
            // subMeshCount is set before SetTriangles fills each submesh by its index.
            mesh.subMeshCount = tris.Count;
            for (int i = 0; i < tris.Count; i++) mesh.SetTriangles(new Il2CppStructArray<int>(tris[i]), i);
            // Bounds are recomputed from the final vertices, while normals are kept as read.
            mesh.RecalculateBounds();
            // This flag keeps the mesh from being freed by Unity's unused-asset cleanup while no
            // scene object references it.
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return (mesh, primMats.ToArray());
        }

        static Material[] BuildMaterials(JsonElement root)
        {
            // Materials are built once per file, in array order, so primitives can index them
            // directly. A file without materials gives an empty array, and every primitive then
            // falls back to gray.
            if (!root.TryGetProperty("materials", out var mats)) return Array.Empty<Material>();
            var list = new Material[mats.GetArrayLength()];
            for (int i = 0; i < list.Length; i++)
            {
                var m = mats[i];
                string name = m.TryGetProperty("name", out var nm) ? nm.GetString() : "mat" + i;
                Color color = Color.white;
                // White, fully metallic and fully rough are the defaults when a factor is absent.
                float metal = 1f, rough = 1f;
                if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
                {
                    if (pbr.TryGetProperty("baseColorFactor", out var bc))
                        color = new Color(bc[0].GetSingle(), bc[1].GetSingle(), bc[2].GetSingle(), bc[3].GetSingle());
                    if (pbr.TryGetProperty("metallicFactor", out var met)) metal = met.GetSingle();
                    if (pbr.TryGetProperty("roughnessFactor", out var rou)) rough = rou.GetSingle();
                }
                Color? emit = null;
                if (m.TryGetProperty("emissiveFactor", out var ef))
                {
                    float strength = 1f;
                    if (m.TryGetProperty("extensions", out var ext) &&
                        ext.TryGetProperty("KHR_materials_emissive_strength", out var es) &&
                        es.TryGetProperty("emissiveStrength", out var sv)) strength = sv.GetSingle();
                    // Emission is the emissive factor times the strength, capped at 8, then
                    // halved. For example, factor (1, 0.5, 0) with strength 4 gives (2, 1, 0).
                    var e = new Color(ef[0].GetSingle(), ef[1].GetSingle(), ef[2].GetSingle()) * MathF.Min(strength, 8f) * 0.5f;
                    // Near-black emission leaves emit null, so the material is created without
                    // emission.
                    if (e.maxColorComponent > 1e-3f) emit = e;
                }
                // Roughness is passed as 1 minus roughness, so 0.3 becomes 0.7. The first argument
                // joins the name with every factor, so two materials get the same string only when
                // all their values match.
                list[i] = Mats.Lit($"glb_{name}_{color}_{metal}_{rough}_{emit}", color, metal, 1f - rough, emit);
            }
            return list;
        }

        // ---------- accessors ----------

        static float[] ReadFloats(JsonElement root, int accessor, byte[] glb, int bin, out int count)
        {
            // Reads count elements of one to four 4-byte floats each into a flat array, and
            // returns count through the out parameter for the caller's loops.
            var acc = root.GetProperty("accessors")[accessor];
            count = acc.GetProperty("count").GetInt32();
            int comps = Components(acc.GetProperty("type").GetString()!);
            var bv = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            // The absolute start is the binary chunk start plus the buffer view's and the
            // accessor's own offsets, each 0 when absent.
            int offset = bin + (bv.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0)
                             + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            // Without byteStride, elements are packed: a VEC3 steps 12 bytes, so element 2,
            // component 1 is read at offset + 28.
            int stride = bv.TryGetProperty("byteStride", out var sv) ? sv.GetInt32() : comps * 4;
            var result = new float[count * comps];
            for (int i = 0; i < count; i++)
                for (int c = 0; c < comps; c++)
                    result[i * comps + c] = BitConverter.ToSingle(glb, offset + i * stride + c * 4);
            return result;
        }

        static int[] ReadIndices(JsonElement root, int accessor, byte[] glb, int bin)
        {
            // Indices are widened to int whatever their stored size: one byte each for component
            // type 5121, two for 5123 and four for any other value.
            var acc = root.GetProperty("accessors")[accessor];
            int count = acc.GetProperty("count").GetInt32();
            int ct = acc.GetProperty("componentType").GetInt32();
            var bv = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            int offset = bin + (bv.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0)
                             + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            var result = new int[count];
            for (int i = 0; i < count; i++)
                result[i] = ct switch
                {
                    5121 => glb[offset + i],
                    5123 => BitConverter.ToUInt16(glb, offset + i * 2),
                    _ => (int)BitConverter.ToUInt32(glb, offset + i * 4),
                };
            return result;
        }

        /// <summary>
        /// An unknown type string counts as one component.
        /// </summary>
        static int Components(string type) => type switch
        {
            "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1
        };
    }
}
