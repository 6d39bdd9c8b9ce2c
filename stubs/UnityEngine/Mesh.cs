// Stand-in for the engine's meshes and renderers (UnityEngine): a Mesh keeps its arrays, sub-meshes
// and bounds; MeshFilter holds a mesh; a Renderer keeps its materials and settings and answers its
// world bounds. Nothing is drawn. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Color[] cols = new Color[0];
        readonly Vector4[][] uvs = new Vector4[8][];
        readonly List<int[]> subs = new List<int[]> { new int[0] };
        readonly List<MeshTopology> tops = new List<MeshTopology> { MeshTopology.Triangles };

        public Bounds bounds { get; set; }
        // Stand-in only: MarkDynamic was called.
        public bool Dynamic { get; private set; }

        public int vertexCount => verts.Length;
        /// <summary>
        /// Setting the vertices here never checks the sub-meshes' indices, so a shorter array
        /// leaves indices that point past its end; the engine reports an error when the triangles
        /// refer to more vertices than the new array has.
        /// </summary>
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])(value ?? new Color[0]).Clone(); }

        public Vector2[] uv
        {
            get
            {
                Vector4[] c = uvs[0] ?? new Vector4[0];
                var o = new Vector2[c.Length];
                for (int i = 0; i < c.Length; i++) o[i] = new Vector2(c[i].x, c[i].y);
                return o;
            }
            set => SetUVs(0, value);
        }

        // All the triangle sub-meshes' indices, one after another; setting makes one sub-mesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < subs.Count; i++) if (tops[i] == MeshTopology.Triangles) all.AddRange(subs[i]);
                return all.ToArray();
            }
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount");
                while (subs.Count > value) { subs.RemoveAt(subs.Count - 1); tops.RemoveAt(tops.Count - 1); }
                while (subs.Count < value) { subs.Add(new int[0]); tops.Add(MeshTopology.Triangles); }
            }
        }

        public void MarkDynamic() => Dynamic = true;

        public void Clear(bool keepVertexLayout = true)
        {
            verts = new Vector3[0]; cols = new Color[0];
            Array.Clear(uvs, 0, uvs.Length);
            subs.Clear(); tops.Clear(); subMeshCount = 1;
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();

        public void SetUVs(int channel, List<Vector2> uvList) => SetUVs(channel, uvList.ToArray());
        /// <summary>
        /// A channel outside 0 to 7 throws IndexOutOfRangeException from the uvs array here, where
        /// the engine logs an error and leaves the mesh unchanged.
        /// </summary>
        public void SetUVs(int channel, Vector2[] uvArray)
        {
            var c = new Vector4[uvArray.Length];
            for (int i = 0; i < c.Length; i++) c[i] = new Vector4(uvArray[i].x, uvArray[i].y, 0f, 0f);
            uvs[channel] = c;
        }
        public void SetUVs(int channel, Vector3[] uvArray)
        {
            var c = new Vector4[uvArray.Length];
            for (int i = 0; i < c.Length; i++) c[i] = new Vector4(uvArray[i].x, uvArray[i].y, uvArray[i].z, 0f);
            uvs[channel] = c;
        }
        public void GetUVs(int channel, List<Vector3> into)
        {
            into.Clear();
            foreach (Vector4 v in uvs[channel] ?? new Vector4[0]) into.Add(new Vector3(v.x, v.y, v.z));
        }

        public void SetTriangles(int[] tris, int submesh) => SetIndices(tris, 0, tris.Length, MeshTopology.Triangles, submesh, true);
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);

        public void SetIndices(int[] indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh,
            bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("SetIndices: sub-mesh " + submesh + " of " + subs.Count);
            var part = new int[indicesLength];
            for (int i = 0; i < indicesLength; i++)
            {
                part[i] = indices[indicesStart + i] + baseVertex;
                if (part[i] < 0 || part[i] >= verts.Length)
                    throw new ArgumentException("SetIndices: index " + part[i] + " is out of the " + verts.Length + " vertices");
            }
            subs[submesh] = part; tops[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetIndices(int submesh) => (int[])subs[submesh].Clone();
        public MeshTopology GetTopology(int submesh) => tops[submesh];

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds(); b.SetMinMax(lo, hi); bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }

        // The world box around what it draws: its mesh's box carried through the transform, or a
        // point at the transform where it has no mesh.
        public Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                Transform t = transform;
                if (f == null || f.sharedMesh == null) return new Bounds(t.position, Vector3.zero);
                Bounds m = f.sharedMesh.bounds;
                var w = new Bounds(t.TransformPoint(m.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    w.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? m.max.x : m.min.x,
                        (i & 2) != 0 ? m.max.y : m.min.y, (i & 4) != 0 ? m.max.z : m.min.z)));
                return w;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }
}
