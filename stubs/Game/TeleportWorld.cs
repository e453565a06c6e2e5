// Stand-in for the host game's TeleportWorld: a portal stone and its look (plain data).
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public EffectFade m_target_found;
    public MeshRenderer m_model;
    public Color m_colorUnconnected = Color.white;
    public Color m_colorTargetfound = Color.white;
}
