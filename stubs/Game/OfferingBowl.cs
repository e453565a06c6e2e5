// Stand-in for the host game's OfferingBowl (global namespace): an altar that takes an offering to summon a boss.
using UnityEngine;

public class OfferingBowl : MonoBehaviour
{
    public string m_name = "Offer";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
}
