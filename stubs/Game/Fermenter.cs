// Stand-in for the host game's Fermenter (global namespace): a barrel whose objects show what it holds.
using UnityEngine;

public class Fermenter : MonoBehaviour
{
    public string m_name = "";
    public float m_fermentationDuration = 2400f;
    public GameObject m_topObject;
    public GameObject m_fermentingObject;
    public GameObject m_readyObject;
}
