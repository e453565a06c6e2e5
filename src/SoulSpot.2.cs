using UnityEngine;

namespace IslandsOfValheim;

// A villager's place on an island: what kind of thing he does there, who he is, what
// he says and how often, and the route he walks with its pace and rests.
internal class SoulSpot : MonoBehaviour
{
    internal const int Sit = 0;
    internal const int Feast = 1;
    internal const int Stand = 2;
    internal const int Work = 3;
    internal const int Walk = 4;
    internal const int Folk = 0;
    internal const int Elder = 1;
    internal const int Saevar = 2;
    public int kind;
    public int who;
    public int index;
    public float along;
    public bool talks;
    public string[] lines;
    public float every;
    /// <summary>
    /// Points are walked in order; loop returns to the first after the last.
    /// </summary>
    public UnityEngine.Vector3[] route;
    public bool loop;
    public string holds = "";
    public string chest = "";
    public float speed = 1f;
    /// <summary>
    /// Speed scales the walking pace; rest is seconds paused.
    /// </summary>
    public float rest = 4f;
}
