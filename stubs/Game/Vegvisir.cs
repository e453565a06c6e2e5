// Stand-in for the host game's Vegvisir (global namespace): a stone that shows a location on the map.
using UnityEngine;

public class Vegvisir : MonoBehaviour
{
    public string m_name = "$piece_vegvisir";
    public string m_locationName = "";
    public string m_pinName = "Pin";
    public Minimap.PinType m_pinType = Minimap.PinType.Boss;
}
