// Stand-in for the host game's ItemStand (global namespace): a stand that holds an item at its attach point.
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public string m_name = "";
    public Transform m_attachOther;
}
