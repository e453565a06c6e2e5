// Stand-in for the host game's Chair (global namespace): a seat; a character sits at its attach point with its animation.
using UnityEngine;

public class Chair : MonoBehaviour
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
}
