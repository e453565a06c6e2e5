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

        /// <summary>
        /// These three are plain fields, so writing into the array read from them changes the mesh;
        /// Unity's getters return copies instead.
        /// </summary>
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
            // A submesh index past the end grows subMeshCount here, whereas Unity rejects it with
            // an error and leaves the mesh unchanged.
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
            // Unity computes tangents from the normals and the first UV channel; here every
            // tangent is the same fixed value.
            tangents = new Vector4[points.Length];
            for (int i = 0; i < tangents.Length; i++) tangents[i] = new Vector4(1f, 0f, 0f, 1f);
        }

        // For MeshCollider: the nearest triangle (either face) that the local-space ray o + s·d meets for s in [0, maxDistance];
        // its corners in a, b, c.
        internal bool RaycastTriangles(Vector3 o, Vector3 d, float maxDistance, out float distance, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            distance = float.PositiveInfinity;
            a = b = c = Vector3.zero;
            Grid();
            if (gridTris.Length == 0) return false;
            // The part of the ray over the grid's x-z extent, then the cells under that part.
            float from = 0f, to = maxDistance;
            if (!Slab(o.x, d.x, gridMinX, gridMinX + gridCellX * GridSide, ref from, ref to)
                || !Slab(o.z, d.z, gridMinZ, gridMinZ + gridCellZ * GridSide, ref from, ref to)) return false;
            Vector3 p = o + d * from, q = o + d * to;
            int x0 = Cell(Mathf.Min(p.x, q.x), gridMinX, gridCellX), x1 = Cell(Mathf.Max(p.x, q.x), gridMinX, gridCellX);
            int z0 = Cell(Mathf.Min(p.z, q.z), gridMinZ, gridCellZ), z1 = Cell(Mathf.Max(p.z, q.z), gridMinZ, gridCellZ);
            gridStamp++;
            for (int cx = x0; cx <= x1; cx++)
                for (int cz = z0; cz <= z1; cz++)
                {
                    List<int> cell = gridCells[cx * GridSide + cz];
                    if (cell == null) continue;
                    foreach (int tri in cell)
                    {
                        if (gridSeen[tri] == gridStamp) continue;
                        gridSeen[tri] = gridStamp;
                        Vector3 p0 = points[gridTris[tri * 3]], p1 = points[gridTris[tri * 3 + 1]], p2 = points[gridTris[tri * 3 + 2]];
                        // Moller-Trumbore.
                        Vector3 e1 = p1 - p0, e2 = p2 - p0;
                        Vector3 h = Vector3.Cross(d, e2);
                        float det = Vector3.Dot(e1, h);
                        // Either sign of det is accepted, so back faces are hit too; Unity's
                        // raycasts miss a mesh collider's back faces unless
                        // Physics.queriesHitBackfaces is set.
                        if (Mathf.Abs(det) < 1e-9f) continue;
                        float f = 1f / det;
                        Vector3 s = o - p0;
                        float u = f * Vector3.Dot(s, h);
                        if (u < 0f || u > 1f) continue;
                        Vector3 r = Vector3.Cross(s, e1);
                        float v = f * Vector3.Dot(d, r);
                        if (v < 0f || u + v > 1f) continue;
                        float t = f * Vector3.Dot(e2, r);
                        if (t < 0f || t > maxDistance || t >= distance) continue;
                        distance = t;
                        a = p0;
                        b = p1;
                        c = p2;
                    }
                }
            return !float.IsPositiveInfinity(distance);
        }

        // The triangles sorted into a grid of cells over the vertices' x-z extent, so that a ray tests only the
        // triangles of the cells it passes over. Made on the first ray and again once the vertices or triangles
        // have been replaced.
        private const int GridSide = 32;
        private Vector3[] gridPoints;
        private List<int[]> gridParts;
        private int[] gridTris = new int[0];
        private List<int>[] gridCells;
        private int[] gridSeen;
        private int gridStamp;
        private float gridMinX, gridMinZ, gridCellX, gridCellZ;

        private void Grid()
        {
            bool same = gridCells != null && ReferenceEquals(gridPoints, points) && gridParts.Count == subMeshes.Count;
            for (int i = 0; same && i < subMeshes.Count; i++) same = ReferenceEquals(gridParts[i], subMeshes[i]);
            if (same) return;
            gridPoints = points;
            gridParts = new List<int[]>(subMeshes);
            var all = new List<int>();
            foreach (int[] part in subMeshes)
                for (int i = 0; i + 2 < part.Length; i += 3) all.AddRange(new[] { part[i], part[i + 1], part[i + 2] });
            gridTris = all.ToArray();
            gridCells = new List<int>[GridSide * GridSide];
            gridSeen = new int[gridTris.Length / 3];
            gridStamp = 0;
            if (points.Length == 0) return;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector3 v in points)
            {
                minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x);
                minZ = Mathf.Min(minZ, v.z); maxZ = Mathf.Max(maxZ, v.z);
            }
            gridMinX = minX - 1e-3f;
            gridMinZ = minZ - 1e-3f;
            gridCellX = (maxX - minX + 2e-3f) / GridSide;
            gridCellZ = (maxZ - minZ + 2e-3f) / GridSide;
            for (int tri = 0; tri < gridTris.Length / 3; tri++)
            {
                Vector3 p0 = points[gridTris[tri * 3]], p1 = points[gridTris[tri * 3 + 1]], p2 = points[gridTris[tri * 3 + 2]];
                int x0 = Cell(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x)), gridMinX, gridCellX), x1 = Cell(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x)), gridMinX, gridCellX);
                int z0 = Cell(Mathf.Min(p0.z, Mathf.Min(p1.z, p2.z)), gridMinZ, gridCellZ), z1 = Cell(Mathf.Max(p0.z, Mathf.Max(p1.z, p2.z)), gridMinZ, gridCellZ);
                for (int cx = x0; cx <= x1; cx++)
                    for (int cz = z0; cz <= z1; cz++)
                        (gridCells[cx * GridSide + cz] ??= new List<int>()).Add(tri);
            }
        }

        private static int Cell(float v, float min, float size) =>
            size > 0f ? Mathf.Clamp((int)((v - min) / size), 0, GridSide - 1) : 0;

        // Narrows [from, to] of o + s·d to where the coordinate lies in [min, max]; false when nothing is left.
        private static bool Slab(float o, float d, float min, float max, ref float from, ref float to)
        {
            if (Mathf.Abs(d) < 1e-9f) return o >= min && o <= max;
            float t1 = (min - o) / d, t2 = (max - o) / d;
            if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
            from = Mathf.Max(from, t1);
            to = Mathf.Min(to, t2);
            return from <= to;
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
                // With no mesh assigned this returns null, whereas Unity creates a new empty mesh
                // and assigns it.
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
