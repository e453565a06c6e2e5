/*
 * Creatures are spread in a ring around a centre point, starting from a random angle. A warning
 * effect plays at each spot, and after 2.2 seconds each creature is spawned on its spot facing a
 * target point, given its level and alerted. The first loop computes the spots once and the second
 * reuses them, so the warning and the spawn share a ground point. Ground settles each spot on the
 * highest surface a downward ray finds, falling back to the terrain height.
 */
using System.Collections;
using UnityEngine;

namespace IslandsOfValheim
{
    // Creatures rise in a ring around a spot: first a warning where each will stand,
    // then, a moment later, they come, facing the given point, at their levels and alert.
    internal static class Ambush
    {
        internal static IEnumerator Rise(Vector3 around, Vector3 face, string[] creatures, int[] levels, string warn, string come, float distance)
        {
            Vector3[] spots = new Vector3[creatures.Length];
            float start = Random.Range(0f, 360f);
            for (int i = 0; i < creatures.Length; i++)
            {
                // Angles are spaced evenly: with four creatures and a start of 30, they land at
                // 30, 120, 210 and 300 degrees.
                float angle = (start + i * 360f / creatures.Length) * Mathf.Deg2Rad;
                // Each later creature stands 0.15 of the distance closer in, so with a distance of
                // 10 the first three stand at 10, 8.5 and 7.
                spots[i] = Ground(around + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance * (1f - 0.15f * i));
                // An empty warning name plays no effect but still leaves the spot computed.
                if (warn.Length > 0)
                {
                    BossKit.Effect(warn, spots[i]);
                }
            }
            yield return new WaitForSeconds(2.2f);

            for (int i = 0; i < creatures.Length; i++)
            {
                // A name with no prefab, or no scene yet, skips that creature, though its warning
                // has already played.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(creatures[i]) : null;
                if (prefab == null)
                {
                    continue;
                }
                if (come.Length > 0)
                {
                    BossKit.Effect(come, spots[i]);
                }
                Vector3 look = face - spots[i];
                // Flattening the height keeps the creature upright; when the target sits almost on
                // the spot, it faces world forward instead.
                look.y = 0f;
                GameObject spawned = Object.Instantiate(prefab, spots[i] + Vector3.up * 0.2f, Quaternion.LookRotation(look.sqrMagnitude > 0.01f ? look : Vector3.forward));
                Character character = spawned.GetComponent<Character>();
                // When levels is shorter than creatures, the extra ones keep their prefab's own
                // level.
                if (character != null && i < levels.Length)
                {
                    character.SetLevel(levels[i]);
                }
                BaseAI ai = spawned.GetComponent<BaseAI>();
                if (ai != null)
                {
                    ai.Alert();
                }
            }
            Plugin.Debug("T2: an ambush of " + creatures.Length);
        }

        // The highest ground below a point (not far above it); else the terrain's height.
        private static Vector3 Ground(Vector3 p)
        {
            // The ray starts 20 above the point and runs 60 down, so it covers from 20 above to 40
            // below.
            RaycastHit[] hits = Physics.RaycastAll(p + Vector3.up * 20f, Vector3.down, 60f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece"), QueryTriggerInteraction.Ignore);
            bool found = false;
            Vector3 best = p;
            foreach (RaycastHit hit in hits)
            {
                // Hits 2.5 or more above the point, such as roofs or overhangs, are ignored so
                // creatures don't end up on top of them.
                if (hit.point.y >= p.y + 2.5f)
                {
                    continue;
                }
                if (!found || hit.point.y > best.y)
                {
                    best = hit.point;
                    found = true;
                }
            }
            if (found)
            {
                return best;
            }
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float height))
            {
                return new Vector3(p.x, height, p.z);
            }
            return p;
        }
    }
}
