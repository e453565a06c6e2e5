// Stand-in for the host game's Pathfinding: the kinds of walking agent (no navigation is computed).
using UnityEngine;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        None,
        Humanoid,
        TrollSize,
        HugeSize,
        HorseSize,
        HumanoidNoSwim,
        HumanoidAvoidWater,
        Fish,
        HumanoidBig,
        BigFish,
    }
}
