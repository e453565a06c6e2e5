using UnityEngine;

namespace IslandsOfValheim
{
    // The Tale of the Captains: once the tale has begun, fish caught in Sigrún's waters may bring up her
    // necklace - at the latest with the third catch - and the finding wakes goblins ashore.
    internal static class SigrunsNecklace
    {
        /// <summary>
        /// Each catch has a 35% chance; the third brings it up in any case.
        /// </summary>
        private const float Chance = 0.35f;
        private const int AtMost = 3;

        /// <summary>
        /// Not saved; a reload starts the count again.
        /// </summary>
        private static int caught;

        // True when the catch counts towards the tale; found tells whether the necklace came up with it.
        internal static bool Caught(Fish fish, Player player, out bool found)
        {
            found = false;
            if (!TaleCaptains.Begun || TaleCaptains.Found("sigrun")) return false;

            caught++;
            Plugin.Debug($"T2: fish {caught} from Sigrún's waters");
            // Example: misses on catches one and two make the third certain.
            if (caught < AtMost && Random.value >= Chance) return true;

            // Reset so the count is fresh; the found flag then stops any more counting.
            caught = 0;
            found = true;
            Story.Set(TaleCaptains.FoundKey("sigrun"));
            IsletFishing.Say(player, "$iov_t2_sigrun_caught");
            Plugin.Debug("T2: Sigrún's necklace caught");

            // The goblins rise on the first land between the player and the middle of the waters.
            Vector3 camp = Ashore(player.transform.position);
            Plugin.Instance.StartCoroutine(Ambush.Rise(camp, player.transform.position,
                new[] { "Goblin", "GoblinArcher", "Goblin", "GoblinShaman" }, new[] { 2, 1, 1, 1 }, "vfx_prespawn", "vfx_spawn", 3.5f));
            return true;
        }

        private static Vector3 Ashore(Vector3 from)
        {
            Vector3 middle;
            // With no marker in reach, the goblins rise where the player is.
            if (!SigrunWatersMarker.Nearest(from, out middle) || ZoneSystem.instance == null) return from;

            float sea = ZoneSystem.instance.m_waterLevel;
            // Walked at the middle's height from the player towards the middle, a metre at a time.
            Vector3 at = new Vector3(from.x, middle.y, from.z);
            Vector3 step = middle - at;
            step.y = 0f;
            float distance = step.magnitude;
            if (distance < 1f) return middle;
            step /= distance;

            for (float i = 0f; i < distance; i++)
            {
                Vector3 point = at + step * i;
                float height;
                if (!Land(point, sea, out height)) continue;

                // Up to five metres further in from the shore, but not past the middle.
                point += step * Mathf.Min(5f, distance - i);
                // If that point is not land, the middle's height is used.
                point.y = Land(point, sea, out height) ? height : middle.y;
                return point;
            }
            return middle;
        }

        private static bool Land(Vector3 p, float sea, out float height)
        {
            height = sea;
            RaycastHit hit;
            // Cast from 40 metres above the sea down 80, against ground and static things only.
            if (!Physics.Raycast(new Vector3(p.x, sea + 40f, p.z), Vector3.down, out hit, 80f,
                LayerMask.GetMask("Default", "static_solid", "terrain"), QueryTriggerInteraction.Ignore)) return false;
            height = hit.point.y;
            // Land only when more than 0.6 metres above the sea.
            return height > sea + 0.6f;
        }
    }
}
