// Stand-in for the host game's AudioMan: the ambient sound sets per biome (plain data; nothing is heard).
using System.Collections.Generic;
using UnityEngine;

public class AudioMan : MonoBehaviour
{
    public class BiomeAmbients
    {
        public string m_name = "";
        public Heightmap.Biome m_biome;
    }

    public static AudioMan instance;

    public List<BiomeAmbients> m_randomAmbients = new List<BiomeAmbients>();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
