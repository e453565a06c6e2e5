// Stand-in for the host game's CookingStation (global namespace): where food cooks, in its slots.
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    public string m_name = "";
    public Transform[] m_slots = new Transform[0];
}
