/*
 * Plain data component with no methods: public fields hold integer codes, spoken lines, item names
 * and a route of points for one spot in a scene.
 */
using UnityEngine;

namespace IslandsOfValheim
{
    internal class SoulSpot : MonoBehaviour
    {
        /// <summary>
        /// Codes in different groups share numbers, so Sit, Folk and the value zero are equal.
        /// </summary>
        internal const int Sit = 0, Feast = 1, Stand = 2, Work = 3, Walk = 4;
        internal const int Folk = 0, Elder = 1, Saevar = 2;
        internal const int Mourner = 1, Brother = 2, MournerSeat = 3, BrotherSeat = 4;

        public int kind, who, index;
        public float along;
        public bool talks;
        public string[] lines;
        public float every, speed = 1f, rest = 4f;
        public string holds = "", chest = "";
        public string gave = "", kept = "";
        public int replaces = -1;
        public Vector3[] route;
        public bool loop, onlyGiven;
        public int home;
    }
}
