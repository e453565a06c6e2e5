// Stand-in for the host game's Feast (global namespace): a shared meal whose parts show how much is left.
using System.Collections.Generic;
using UnityEngine;

public class Feast : MonoBehaviour
{
    // A part of the meal: one object while at least the threshold share is left, the other below it.
    public class FeastPart
    {
        public GameObject m_onAboveEquals;
        public GameObject m_onBelow;
        public float m_threshold;
    }

    public List<FeastPart> m_feastParts = new List<FeastPart>();

    // Shows the parts for the share (0 to 1) of the meal that is left.
    public void UpdateVisual(float share)
    {
        foreach (FeastPart part in m_feastParts)
        {
            bool above = share >= part.m_threshold;
            if (part.m_onAboveEquals != null) part.m_onAboveEquals.SetActive(above);
            if (part.m_onBelow != null) part.m_onBelow.SetActive(!above);
        }
    }
}
