// Stand-in for Unity's Mesh and MeshFilter (UnityEngine): vertex data kept in memory, bounds computed from the vertices.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public bool isReadable = true;
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;

        public Vector3[] normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Color[] colors = new Color[0];

        private Vector3[] points = new Vector3[0];
        private List<Vector2>[] uvs = new List<Vector2>[8];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };

        // The MeshFilter whose own copy this is (see MeshFilter.mesh).
        public MeshFilter instanceFor;

        public Vector3[] vertices
        {
            get => (Vector3[])points.Clone();
            set => points = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv
        {
            get => uvs[0] != null ? uvs[0].ToArray() : new Vector2[0];
            set => uvs[0] = value != null ? new List<Vector2>(value) : null;
        }

        public Color32[] colors32
        {
            get
            {
                var result = new Color32[colors.Length];
                for (int i = 0; i < colors.Length; i++) result[i] = colors[i];
                return result;
            }
            set
            {
                colors = new Color[value != null ? value.Length : 0];
                for (int i = 0; i < colors.Length; i++) colors[i] = value[i];
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
                if (value >= 1 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        // All submeshes' triangles in order; setting it makes one submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] part in subMeshes) all.AddRange(part);
                return all.ToArray();
            }
            set
            {
                subMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => points = inVertices.ToArray();

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();

        public void SetColors(List<Color32> inColors)
        {
            colors = new Color[inColors.Count];
            for (int i = 0; i < colors.Length; i++) colors[i] = inColors[i];
        }

        public void SetUVs(int channel, List<Vector2> inUVs) => uvs[channel] = new List<Vector2>(inUVs);

        public void GetUVs(int channel, List<Vector2> outUVs)
        {
            outUVs.Clear();
            if (uvs[channel] != null) outUVs.AddRange(uvs[channel]);
        }

        // As in Unity, setting triangles also recalculates the bounds.
        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            if (submesh >= subMeshes.Count) subMeshCount = submesh + 1;
            subMeshes[submesh] = inTriangles.ToArray();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (points.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(points[0], Vector3.zero);
            for (int i = 1; i < points.Length; i++) b.Encapsulate(points[i]);
            bounds = b;
        }

        // Face normals summed at each vertex, then normalised.
        public void RecalculateNormals()
        {
            var sum = new Vector3[points.Length];
            foreach (int[] part in subMeshes)
                for (int i = 0; i + 2 < part.Length; i += 3)
                {
                    Vector3 a = points[part[i]], b = points[part[i + 1]], c = points[part[i + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    sum[part[i]] += n;
                    sum[part[i + 1]] += n;
                    sum[part[i + 2]] += n;
                }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normals = sum;
        }

        // Tangents are not needed by anything here; one default tangent per vertex is kept.
        public void RecalculateTangents()
        {
            tangents = new Vector4[points.Length];
            for (int i = 0; i < tangents.Length; i++) tangents[i] = new Vector4(1f, 0f, 0f, 1f);
        }

        // A copy with its own arrays, as Unity makes for MeshFilter.mesh.
        public Mesh Copy()
        {
            var copy = new Mesh
            {
                name = name + " Instance",
                isReadable = isReadable,
                indexFormat = indexFormat,
                bounds = bounds,
                normals = (Vector3[])normals.Clone(),
                tangents = (Vector4[])tangents.Clone(),
                colors = (Color[])colors.Clone(),
                points = (Vector3[])points.Clone(),
                subMeshes = subMeshes.ConvertAll(p => (int[])p.Clone()),
            };
            for (int i = 0; i < uvs.Length; i++)
                if (uvs[i] != null) copy.uvs[i] = new List<Vector2>(uvs[i]);
            return copy;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;

        // This filter's own copy of its mesh, made on first use so edits don't reach other users.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && sharedMesh.instanceFor != this)
                {
                    sharedMesh = sharedMesh.Copy();
                    sharedMesh.instanceFor = this;
                }
                return sharedMesh;
            }
            set => sharedMesh = value;
        }
    }
}
