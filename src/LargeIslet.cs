using UnityEngine;

namespace IslandsOfValheim;

/*
 * A large islet populates itself when the first player comes within range: a guardian and its
 * guards on the plateau, the islet's other life on the plateau, slope, shore, water or in the air,
 * and a treasure chest next to the keeper.
 *
 * The fishing ground is put down once, on the water at the islet's centre.
 *
 * While a player is near, each kind of life is counted around the centre and, after a cool-down,
 * topped up again until its cap is reached.
 *
 * Creature levels rise with how far out the islet stands within its tier's distance band.
 */

/// <summary>
/// One large islet, populated from its kind's data.
/// </summary>
internal class LargeIslet : MonoBehaviour
{
    private const float ActiveRange = 110f;
    /// <summary>
    /// Counting reach around the centre.
    /// </summary>
    private const float CountRange = 90f;
    private const float RespawnSeconds = 240f;
    private const string FirstKey = "IoV_LargeFirst";
    private const string FishingKey = "IoV_LargeFishing";
    private ZNetView nview;
    private IsletBuilder.LargeKind kind;
    private bool land;

    private void Awake()
    {
        nview = GetComponent<ZNetView>();
        if (nview == null || nview.GetZDO() == null)
        {
            return;
        }
        var prefab = Utils.GetPrefabName(gameObject);
        kind = IsletBuilder.LargeKindOf(prefab);
        if (kind == null)
        {
            return;
        }

        // The land keeper uses its own offset to find the centre, so the flag must be known before
        // Centre is read.
        land = prefab == kind.LandKeeperName;
        // The random first delay of 3 to 6 seconds keeps islets that load together from ticking in
        // the same frame; after that, every 5 seconds.
        InvokeRepeating(nameof(Tick), Random.Range(3f, 6f), 5f);
    }

    /// <summary>
    /// The keeper offset is turned with the islet and taken off the keeper's position, then raised
    /// by the kind's height.
    /// </summary>
    private Vector3 Centre => transform.position
                              - transform.rotation * (land ? kind.LandKeeperOffset : kind.KeeperOffset)
                              + Vector3.up * kind.Height;

    /// <summary>How far out this islet is, in the band it was made for: 0 near, 2 far out.</summary>
    private int Band
    {
        get
        {
            // Example: near 1000, reach 2000 and r 1500 give f 0.5, so band 1. A tier with no
            // width (reach not above near) is always band 0.
            var near = kind.Tier.MinDistance * WorldSize.Scale;
            var reach = kind.Tier.MaxDistance * WorldSize.Scale;
            var r = new Vector2(transform.position.x, transform.position.z).magnitude;
            var f = reach > near ? Mathf.Clamp01((r - near) / (reach - near)) : 0f;
            return f < 1f / 3f ? 0 : f < 2f / 3f ? 1 : 2;
        }
    }

    /// <summary>The level of one creature there, by band and by whether it is the guardian.</summary>
    private static int Level(int band, bool guardian)
    {
        // One roll serves all thresholds. A band 2 creature gets level 3 at 25%, level 2 at 40%
        // and level 1 at 35%.
        var roll = Random.value;
        if (guardian)
        {
            switch (band)
            {
                case 1: return roll < 0.35f ? 3 : 2;
                case 0: return 2;
                default: return 3;
            }
        }

        if (band == 0)
        {
            return 1;
        }

        if (band == 1)
        {
            return roll < 0.4f ? 2 : 1;
        }

        return roll < 0.25f ? 3 : roll < 0.65f ? 2 : 1;
    }

    /// <summary>
    /// Populate the islet on the first visit, put the fishing ground down once, and keep the
    /// islet's life topped up while somebody is near.
    /// </summary>
    private void Tick()
    {
        // Only the owner of the view spawns, so two clients never populate the same islet.
        if (kind == null || !nview.IsValid() || !nview.IsOwner() || ZNetScene.instance == null)
        {
            return;
        }

        if (!Player.IsPlayerInRange(transform.position, ActiveRange))
        {
            return;
        }

        var zdo = nview.GetZDO();
        if (!zdo.GetBool(FirstKey))
        {
            // The flag is set before First runs, so a failure in it is never repeated on later
            // ticks.
            zdo.Set(FirstKey, true);
            First();
        }

        if (!zdo.GetBool(FishingKey))
        {
            // The flag is set even when the boat prefab is missing, so a missing prefab is never
            // tried again.
            zdo.Set(FishingKey, true);
            var boat = ZNetScene.instance.GetPrefab(IsletFishing.LargeName(kind.Tier));
            if (boat != null)
            {
                var at = Centre;
                Instantiate(boat, new Vector3(at.x, ZoneSystem.instance.m_waterLevel, at.z), Quaternion.identity);
                Plugin.Debug($"Large {kind.Tier.Name} islet at {transform.position:F0}: its fishing ground put down");
            }
        }

        // Keep the islet's life topped up.
        foreach (var life in kind.Life)
        {
            Keep(life, zdo);
        }
    }

    /// <summary>
    /// The first arrival: the guardian and guards out, the chest set down, and the rest of the life spawned.
    /// </summary>
    private void First()
    {
        var band = Band;

        string captain = null;
        // The first candidate present in the scene wins, in list order. With none present there is
        // no guardian, but the guards still come.
        foreach (var candidate in kind.Guardian)
        {
            if (captain == null && ZNetScene.instance.GetPrefab(candidate) != null)
            {
                captain = candidate;
            }
        }
        if (captain != null && Point(IsletBuilder.Where.Plateau, out var at))
        {
            Spawn(captain, at, Level(band, guardian: true));
        }

        var guards = kind.Tier.Guards;
        // Peaceful kinds get no guards; tiers in band 3 and up get 2, others 4. The guards cycle
        // through the tier's list.
        var n = kind.Peaceful ? 0 : kind.Tier.Band >= 3 ? 2 : 4;
        for (var i = 0; i < n; i++)
        {
            if (Point(IsletBuilder.Where.Plateau, out at))
            {
                Spawn(guards[i % guards.Length], at, Level(band, false));
            }
        }

        // The chest for this band, next to the keeper.
        var chest = ZNetScene.instance.GetPrefab(kind.ChestName(band));
        // The chest spot is in the keeper's own frame. Ground lifts by 0.3 and 0.35 is taken off,
        // so the chest sits 0.05 into the surface.
        var chestSpot = transform.position + transform.rotation * new Vector3(1.8f, 0.2f, 1.2f);
        var on = Ground(chestSpot);
        if (chest != null)
        {
            Instantiate(chest, on - Vector3.up * 0.35f, transform.rotation);
        }
        Plugin.Debug($"Large {kind.Tier.Name} islet at {transform.position:F0}: band {band}, guardian {captain} "
                     + $"and guards out, chest {chest != null}");

        // All the rest of the life, each up to its cap, in its own kind of place.
        foreach (var life in kind.Life)
        {
            // A failed point just drops that one creature, so fewer than Cap may come out; Keep
            // tops them up later.
            for (var i = 0; i < life.Cap; i++)
            {
                if (Point(life.Where, out at))
                {
                    Spawn(life.Prefab, at, Level(band, false));
                }
            }
        }
    }

    /// <summary>
    /// Keep a creature of this islet's life around: count what is near, and after the cool-down
    /// put a fresh one in.
    /// </summary>
    private void Keep(IsletBuilder.Life life, ZDO zdo)
    {
        var count = 0;
        foreach (var character in Character.GetAllCharacters())
        {
            // Any living creature of that prefab within CountRange counts, whoever spawned it.
            if (character != null && !character.IsDead() && Utils.GetPrefabName(character.gameObject) == life.Prefab
                && Vector3.Distance(character.transform.position, Centre) < CountRange)
            {
                count++;
            }
        }
        // One time stamp per prefab, kept on the islet's ZDO.
        var key = "IoV_LargeLast_" + life.Prefab;
        var now = ZNet.instance.GetTime().Ticks;
        if (count >= life.Cap)
        {
            // It is there: the cool-down starts again from now
            zdo.Set(key, now);
            return;
        }

        var last = zdo.GetLong(key);
        // A stamp of 0 means never stamped: the first missing creature comes back at once, and
        // then at most one every 240 seconds.
        if (last != 0 && now - last < System.TimeSpan.FromSeconds(RespawnSeconds).Ticks)
        {
            return;
        }

        // With no point found the stamp is left alone, so the next tick, 5 seconds on, tries
        // again.
        if (!Point(life.Where, out var at))
        {
            return;
        }
        zdo.Set(key, now);
        Spawn(life.Prefab, at, Level(Band, false));
        Plugin.Debug($"Large {kind.Tier.Name} islet: a {life.Prefab} comes back ({count + 1}/{life.Cap})");
    }

    private static void Spawn(string prefabName, Vector3 at, int level)
    {
        var prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            return;
        }

        var spawned = Instantiate(prefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        var character = spawned.GetComponent<Character>();
        // Level 1 is the prefab's own level and is left as it is.
        if (character != null && level > 1)
        {
            character.SetLevel(level);
        }
    }

    /// <summary>A random point of the given kind around the centre, outside any player base. False if none turned up.</summary>
    private bool Point(IsletBuilder.Where where, out Vector3 p)
    {
        var water = ZoneSystem.instance.m_waterLevel;
        var centre = Centre;
        for (var attempt = 0; attempt < 12; attempt++)
        {
            var r = where switch
            {
                // Slope from plateau + 2 to shore − 4; shore a 5 wide ring inside the shore; water
                // 4 to 12 past it; plateau and air from 4 to 85% of the plateau.
                IsletBuilder.Where.Slope => Random.Range(kind.Plateau + 2f, kind.Shore - 4f),
                IsletBuilder.Where.Shore => Random.Range(kind.Shore - 5f, kind.Shore),
                IsletBuilder.Where.Water => Random.Range(kind.Shore + 4f, kind.Shore + 12f),
                _ => Random.Range(4f, kind.Plateau * 0.85f),
            };
            var angle = Random.Range(0f, 6.2831855f);
            p = centre + new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);

            if (where == IsletBuilder.Where.Water)
            {
                // swimming just below the surface, off the shore
                p.y = water - 0.5f;
            }
            else
            {
                p = Ground(p);
                // Ground within 0.3 of the water, and Ground's fall-back point below the water,
                // are both refused.
                if (p.y < water + 0.3f)
                {
                    continue;
                }

                if (where == IsletBuilder.Where.Air)
                {
                    p.y += 8f;
                }
            }

            // Water points are checked against player bases too.
            if (EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase, 0f) != null)
            {
                continue;
            }

            return true;
        }

        // p is zero on failure; callers must go by the result.
        p = Vector3.zero;
        return false;
    }

    private static Vector3 Ground(Vector3 q)
    {
        var mask = LayerMask.GetMask("static_solid", "terrain");
        var hits = Physics.RaycastAll(new Vector3(q.x, ZoneSystem.instance.m_waterLevel + 60f, q.z),
            Vector3.down, 90f, mask, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            // The islet's own ground or the terrain; anything else is passed through.
            if (hit.collider != null
                && (hit.collider.name == "IoV_Ground" || hit.collider.GetComponentInParent<Heightmap>() != null))
            {
                return hit.point + Vector3.up * 0.3f;
            }
        }

        // No islet ground or terrain hit: a point 5 below the water, which Point refuses for every
        // land kind.
        return new Vector3(q.x, ZoneSystem.instance.m_waterLevel - 5f, q.z);
    }
}
