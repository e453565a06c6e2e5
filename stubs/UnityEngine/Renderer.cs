// Stand-in for Unity's renderers (UnityEngine): Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer hold what is set on them; bounds come from the mesh.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public bool forceRenderingOff;
        public Material[] sharedMaterials = new Material[0];

        // What SetPropertyBlock last gave (null when none).
        public MaterialPropertyBlock propertyBlock;

        public Bounds? givenLocalBounds;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set
            {
                if (sharedMaterials.Length == 0) sharedMaterials = new Material[1];
                sharedMaterials[0] = value;
            }
        }

        // As in Unity, reading material(s) gives this renderer its own copies of the shared ones.
        public Material material
        {
            get
            {
                Material m = sharedMaterial;
                if (m == null || m.owner == this) return m;
                sharedMaterial = Own(m);
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < sharedMaterials.Length; i++)
                    if (sharedMaterials[i] != null && sharedMaterials[i].owner != this)
                        sharedMaterials[i] = Own(sharedMaterials[i]);
                return (Material[])sharedMaterials.Clone();
            }
            set => sharedMaterials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material Own(Material shared)
        {
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            copy.owner = this;
            return copy;
        }

        // The mesh this renderer draws (its MeshFilter's), or null.
        public virtual Mesh DrawnMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        // The drawn mesh's bounds, or a unit box when there is no mesh.
        public Bounds localBounds
        {
            get
            {
                if (givenLocalBounds.HasValue) return givenLocalBounds.Value;
                Mesh mesh = DrawnMesh();
                return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            }
            set => givenLocalBounds = value;
        }

        // localBounds through the transform, as a world-space axis-aligned box.
        public virtual Bounds bounds => Shapes.WorldBounds(transform, localBounds);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                propertyBlock = null;
                return;
            }
            propertyBlock = new MaterialPropertyBlock();
            // Only the colors entries are copied into the kept block, while Unity's renderer keeps
            // every property that was set on the block.
            foreach (var pair in properties.colors) propertyBlock.colors[pair.Key] = pair.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (propertyBlock == null) return;
            foreach (var pair in propertyBlock.colors) dest.colors[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;

        public override Mesh DrawnMesh() => sharedMesh;
    }

    /// <summary>
    /// Bounds come from the base class (a MeshFilter's mesh, or a unit box without one) and not
    /// from positions and widths, which Unity's line bounds enclose.
    /// </summary>
    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        public bool loop;
        public float startWidth = 1f;
        public float endWidth = 1f;
        public Color startColor = Color.white;
        public Color endColor = Color.white;

        public Vector3[] positions = new Vector3[0];

        public int positionCount
        {
            get => positions.Length;
            set => System.Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }
}
