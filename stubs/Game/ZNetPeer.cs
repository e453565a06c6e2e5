// Stand-in for the host game's ZNetPeer: a connected peer (none connect to this single machine).
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
}
