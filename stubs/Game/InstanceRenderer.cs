// Stand-in for the host game's InstanceRenderer: draws many copies of one mesh; here it keeps the list of copies.
using System.Collections.Generic;
using UnityEngine;

public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Material m_material;
    public float m_lodMinDistance = 5f;
    public float m_lodMaxDistance = 20f;

    public List<Matrix4x4> m_instances = new List<Matrix4x4>();

    public void AddInstance(Vector3 pos, Quaternion rot, float scale) =>
        m_instances.Add(Matrix4x4.TRS(pos, rot, new Vector3(scale, scale, scale)));
}
