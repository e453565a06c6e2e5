// Stand-in for the host game's LevelEffects (global namespace): how a creature of a higher level
// looks (tint, scale, extra object).
using System;
using System.Collections.Generic;
using UnityEngine;

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    /// <summary>Level 2 uses the first setup, level 3 the second, and so on.</summary>
    public void SetupLevelVisualization(int level)
    {
        for (int i = 0; i < m_levelSetups.Count; i++)
        {
            GameObject extra = m_levelSetups[i].m_enableObject;
            if (extra != null)
            {
                extra.SetActive(i == level - 2);
            }
        }
    }
}
