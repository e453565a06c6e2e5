// Stand-in for the host game's Minimap (global namespace): map pins, explored circles and the biome name shown on the map.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
    }

    public class LocationSpriteData
    {
        public string m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;

    public List<PinData> m_pins = new List<PinData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();

    // Explored circles: centre and radius.
    public List<KeyValuePair<Vector3, float>> m_explored = new List<KeyValuePair<Vector3, float>>();

    public Heightmap.Biome m_biome;
    public TMP_Text m_biomeNameLarge;
    public TMP_Text m_biomeNameSmall;

    // The last point the large map was opened on, if any.
    public Vector3? m_shownPoint;

    public void Awake()
    {
        instance = this;
        m_biomeNameLarge = NewText("BiomeNameLarge");
        m_biomeNameSmall = NewText("BiomeNameSmall");
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private TMP_Text NewText(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go.AddComponent<TextMeshProUGUI>();
    }

    public void Start()
    {
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        UpdateBiome(player);
    }

    // Writes the biome under the player on the map when it changes.
    public void UpdateBiome(Player player)
    {
        if (WorldGenerator.instance == null) return;
        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(player.transform.position);
        if (biome == m_biome) return;
        m_biome = biome;
        string name = Localization.instance.Localize("$biome_" + biome.ToString().ToLowerInvariant());
        m_biomeNameLarge.text = name;
        m_biomeNameSmall.text = name;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default(PlatformUserID))
    {
        var pin = new PinData
        {
            m_pos = pos,
            m_type = type,
            m_name = name,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }

    // The pin nearest to the point within the radius (horizontal distance), or null.
    public PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        // mustBeVisible is ignored in this stub; the game's version passes over pins that are
        // hidden on the map when it is true.
        PinData best = null;
        float bestDistance = radius;
        foreach (PinData pin in m_pins)
        {
            float distance = Utils.DistanceXZ(pos, pin.m_pos);
            if (distance < bestDistance)
            {
                best = pin;
                bestDistance = distance;
            }
        }
        return best;
    }

    public bool HaveSimilarPin(Vector3 pos, PinType type, string name, bool save)
    {
        foreach (PinData pin in m_pins)
            if (pin.m_name == name && pin.m_type == type && pin.m_save == save && Utils.DistanceXZ(pos, pin.m_pos) < 1f)
                return true;
        return false;
    }

    // Pins a location unless a like pin is there already; with showMap the map opens on it.
    public bool DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        bool added = false;
        if (!HaveSimilarPin(pos, type, name, true))
        {
            AddPin(pos, type, name, true, false);
            added = true;
        }
        if (showMap) ShowPointOnMap(pos);
        return added;
    }

    public void ShowPointOnMap(Vector3 point)
    {
        // Only the point is stored here, unlike the game, which opens the large map and centres it
        // on the point.
        m_shownPoint = point;
    }

    public void Explore(Vector3 p, float radius)
    {
        // Circles are only listed in this stub; the game marks the covered cells of its fog-of-war
        // texture as explored.
        m_explored.Add(new KeyValuePair<Vector3, float>(p, radius));
    }

}
