// Stand-in for the host game's ClutterSystem: the grass and small clutter settings (plain data; nothing is drawn).
using System.Collections.Generic;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public bool m_instanced;
        public GameObject m_prefab;
        public int m_amount = 80;
        public bool m_onUncleared = true;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_fractalScale;
        public float m_fractalOffset;
        public float m_fractalTresholdMin = 0.5f;
        public float m_fractalTresholdMax = 1f;
    }

    public static ClutterSystem instance;

    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_grassPatchSize = 8f;
    public float m_distance = 40f;
    public float m_amountScale = 1f;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
