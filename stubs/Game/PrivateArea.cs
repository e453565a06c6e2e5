// Stand-in for the host game's PrivateArea: a ward's protected circle (plain data).
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public bool m_enabledByDefault;
    public Character.Faction m_ownerFaction;
}
