// Stand-in for the host game's ZSyncTransform: keeps an object's transform and its ZDO in step. The object writes its
// position and rotation to the ZDO each frame; a position or rotation that something else wrote to the ZDO moves the object.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;

    public ZNetView m_nview;
    public Vector3 m_writtenPosition;
    public Quaternion m_writtenRotation;
    public bool m_written;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_written)
        {
            if (m_syncPosition && zdo.GetPosition() != m_writtenPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation && !zdo.GetRotation().Equals(m_writtenRotation)) transform.rotation = zdo.GetRotation();
        }
        if (m_syncPosition) zdo.SetPosition(transform.position);
        if (m_syncRotation) zdo.SetRotation(transform.rotation);
        m_writtenPosition = zdo.GetPosition();
        m_writtenRotation = zdo.GetRotation();
        m_written = true;
    }
}
