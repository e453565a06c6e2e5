// Stand-in for the host game's CraftingStation (global namespace): a workbench and the objects that show its state.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public GameObject m_areaMarker;
    public GameObject m_inUseObject;
    public GameObject m_haveFireObject;
}
