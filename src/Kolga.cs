using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;

/// <summary>
/// Rán's price, and that is the bit of her I was least sure of.  It has to cost her something, and
/// something that gets up and hurts you is better than taking things away the game can't take back.
/// </summary>
internal static class Kolga
{
    internal const string Prefab = "IoV_Kolga";
    internal const string ColdWave = "IoV_SE_ColdWave";
    internal const string DoneKey = "iovp3kolgadone";
    private const string PoolPrefix = "iovp3pool";

    internal const float Health = 7500f;
    private const float Reach = 1.8f;

    /// <summary>Slowed hard for the few seconds the wave lasts.</summary>
    private static SE_Stats coldEffect;
    /// <summary>The animation of her first short-reaching attack.</summary>
    internal static string BiteMotion;

    private static float nextCome;

    /// <summary>Rán's price on demand, without waiting for the story to get there.</summary>
    internal static bool devNow;

    internal static bool Done => Story.Key(DoneKey);

    internal static void Register()
    {
        // Without the base prefab nothing is made. The cold effect then stays null, and IconCold
        // does nothing.
        if (PrefabManager.Instance.GetPrefab("BonemawSerpent") == null)
        {
            Plugin.Log.LogWarning("No BonemawSerpent: Kólga is left out.");
            return;
        }

        GameObject boss = PrefabManager.Instance.CreateClonedPrefab(Prefab, "BonemawSerpent");
        Character character = boss.GetComponent<Character>();
        if (character != null)
        {
            // Boss so the music and the boss bar apply.
            character.m_name = "$iov_kolga";
            character.m_boss = true;
            character.m_bossEvent = "";
            character.m_health = Health;
            // With a factor of zero, damage does not build up stagger.
            character.m_staggerDamageFactor = 0f;
        }

        // Her attacks: the spits are left out, the rest are made her own.
        Humanoid humanoid = boss.GetComponent<Humanoid>();
        if (humanoid != null && humanoid.m_defaultItems != null)
        {
            List<GameObject> kept = new();
            List<string> left = new();
            foreach (GameObject item in humanoid.m_defaultItems)
            {
                // Null entries are dropped from her attacks.
                if (item == null)
                {
                    continue;
                }

                string n = item.name.ToLowerInvariant();
                // Attacks are sorted by name. Any item whose name holds one of these words is
                // dropped.
                if (n.Contains("breath") || n.Contains("spit") || n.Contains("projectile"))
                {
                    left.Add(item.name);
                    continue;
                }

                kept.Add(item);
            }

            List<GameObject> unscaled = new(kept);
            for (int i = 0; i < kept.Count; i++)
            {
                kept[i] = Further(kept[i]);
            }

            humanoid.m_defaultItems = kept.ToArray();

            // The bite animation: taken from the first attack that reaches no further than ten metres.
            foreach (GameObject item in unscaled)
            {
                ItemDrop drop = item.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData.m_shared : null;
                if (shared != null && shared.m_attack != null && shared.m_aiAttackRange <= 10f &&
                    !string.IsNullOrEmpty(shared.m_attack.m_attackAnimation))
                {
                    BiteMotion = shared.m_attack.m_attackAnimation;
                    break;
                }
            }

            Plugin.Debug("Kólga's attacks: " + string.Join(", ", kept.ConvertAll(i => i.name).ToArray()) +
                         "; left out: " + string.Join(", ", left.ToArray()));
        }

        // She is met where she is, not fled, and she does not give up the chase.
        var baseAI = boss.GetComponent<BaseAI>();
        if (baseAI != null)
        {
            // No spawn or death message, and she sees from further off.
            baseAI.m_spawnMessage = "";
            baseAI.m_deathMessage = "";
            RanNet.Field(baseAI, "m_viewRange", 90f);
        }

        var ai = boss.GetComponent<MonsterAI>();
        if (ai != null)
        {
            RanNet.Field(ai, "m_alertRange", 90f);
            RanNet.Field(ai, "m_fleeIfHurtWhenTargetCantBeReached", false);
            RanNet.Field(ai, "m_fleeIfNotAlerted", false);
            RanNet.Field(ai, "m_fleeIfLowHealth", 0f);
            RanNet.Field(ai, "m_fleeTimeSinceHurt", 0f);
            RanNet.Field(ai, "m_maxChaseDistance", 0f);
        }

        // No drops, and she is not kept with the world.
        CharacterDrop drops = boss.GetComponent<CharacterDrop>();
        if (drops != null)
        {
            drops.m_drops.Clear();
        }

        ZNetView net = boss.GetComponent<ZNetView>();
        if (net != null)
        {
            // Because she is not saved with the world, the pool mark is what remembers where she
            // was.
            net.m_persistent = false;
        }

        // The serpent's scales are repainted: dark water, a pale edge and a cold glow.
        try
        {
            HafgufaLooks.Repaint(boss, new HafgufaLooks.Palette
            {
                who = "Kólga",
                dark = new Color(0.02f, 0.05f, 0.10f),
                mid = new Color(0.20f, 0.38f, 0.55f),
                pale = new Color(0.78f, 0.90f, 0.97f),
                glow = new Color(0.62f, 0.86f, 1f),
                gloss = 0.55f
            });
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Kólga's colours: {e}");
        }

        boss.AddComponent<KolgaFight>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(boss, fixReference: false));

        // The cold wave: slowed for three seconds, with the frost effect when there is one.
        SE_Stats wave = SeafarerGear.Effect(ColdWave, "iov_se_coldwave", false);
        wave.m_ttl = 3f;
        // Speed is cut by 85%, so full speed becomes 15% for the three seconds.
        wave.m_speedModifier = -0.85f;
        GameObject frost = PrefabManager.Instance.GetPrefab("vfx_Frost");
        if (frost != null)
        {
            wave.m_startEffects = new EffectList
            {
                m_effectPrefabs = new[]
                {
                    new EffectList.EffectData { m_prefab = frost, m_enabled = true, m_attach = true }
                }
            };
        }

        coldEffect = wave;

        Plugin.Debug("Kólga made from BonemawSerpent");
    }

    /// <summary>
    /// One of Kólga's attacks as an item of her own: the short ones reach further, the long ones
    /// come less often.
    /// </summary>
    private static GameObject Further(GameObject item)
    {
        ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return item;
        }

        // Clones are named by prefix and reused if they already exist, so a second Register does
        // not clone again.
        string name = Prefab + "_" + item.name;
        GameObject made = PrefabManager.Instance.GetPrefab(name);
        if (made != null)
        {
            return made;
        }

        made = PrefabManager.Instance.CreateClonedPrefab(name, item);
        ItemDrop.ItemData.SharedData shared = made.GetComponent<ItemDrop>().m_itemData.m_shared;
        string before = shared.m_aiAttackRange.ToString("F1") + "/" +
                        (shared.m_attack != null ? shared.m_attack.m_attackRange.ToString("F1") : "-");

        // A long attack comes no more than once every 35 seconds and is not put before the bites.
        if (shared.m_aiAttackRange > 10f)
        {
            // Max keeps any interval already longer than 35 seconds.
            shared.m_aiAttackInterval = Mathf.Max(shared.m_aiAttackInterval, 35f);
            shared.m_aiPrioritized = false;
        }
        else
        {
            // Short reach is multiplied by 1.8. A 6 m bite becomes 10.8 m.
            shared.m_aiAttackRange *= Reach;
            shared.m_aiAttackRangeMin *= Reach;
            if (shared.m_attack != null)
            {
                shared.m_attack.m_attackRange *= Reach;
                // Height grows by 1.4 rather than 1.8.
                shared.m_attack.m_attackHeight *= 1.4f;
                shared.m_attack.m_attackRayWidth *= Reach;
            }
        }

        ItemManager.Instance.AddItem(new CustomItem(made, false));

        Plugin.Debug(
            $"Kólga's {item.name}: reach {before}" +
            $" -> {shared.m_aiAttackRange.ToString("F1")}/{(shared.m_attack != null ? shared.m_attack.m_attackRange.ToString("F1") : "-")}");
        return made;
    }

    /// <summary>
    /// The cold effect's icon, taken from the game's Frost once the object database is there.
    /// </summary>
    internal static void IconCold()
    {
        // Once the icon is set, later calls return at once. The object database must exist first.
        if (coldEffect == null || coldEffect.m_icon != null || ObjectDB.instance == null)
        {
            return;
        }

        var frost = ObjectDB.instance.GetStatusEffect("Frost".GetStableHashCode());
        if (frost != null)
        {
            coldEffect.m_icon = frost.m_icon;
        }
    }

    /// <summary>The mark where Kólga's pool is, so she comes back to where she was.</summary>
    internal static bool PoolAt(out Vector3 at)
    {
        at = Vector3.zero;
        if (ZoneSystem.instance == null)
        {
            return false;
        }

        foreach (string key in ZoneSystem.instance.GetGlobalKeys())
        {
            if (!key.StartsWith(PoolPrefix))
            {
                continue;
            }

            string body = key.Substring(PoolPrefix.Length).Trim();
            int z = body.IndexOf('z');
            // The key body reads "x<int>z<int>". "iovp3poolx-120z340" gives x = -120 and z = 340.
            // Since position 0 is 'x', a found 'z' is at index 1 or later, so the first substring
            // length is never negative.
            if (body.StartsWith("x") && z >= 0 &&
                float.TryParse(body.Substring(1, z - 1), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float x) &&
                float.TryParse(body.Substring(z + 1), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float zz))
            {
                // Only x and z are stored, so the height comes from the water level.
                at = new Vector3(x, ZoneSystem.instance.m_waterLevel, zz);
                return true;
            }
        }

        return false;
    }

    internal static void SetPool(Vector3 at)
    {
        // The first mark stays. Later calls do not move it until ClearPool removes it.
        if (PoolAt(out _))
        {
            return;
        }

        // The position is rounded to whole metres, so 12.6, -40.2 is stored as "iovp3poolx13z-40".
        Story.Set($"{PoolPrefix}x{Mathf.RoundToInt(at.x).ToString(CultureInfo.InvariantCulture)}z" +
                  $"{Mathf.RoundToInt(at.z).ToString(CultureInfo.InvariantCulture)}");
    }

    internal static void ClearPool()
    {
        if (ZoneSystem.instance == null)
        {
            return;
        }

        // The keys are copied first so removing them does not change the collection being walked.
        foreach (string key in new List<string>(ZoneSystem.instance.GetGlobalKeys()))
        {
            if (key.StartsWith(PoolPrefix))
            {
                ZoneSystem.instance.RemoveGlobalKey(key);
            }
        }
    }

    /// <summary>
    /// Brings Kólga to a player out on the open sea, once the story allows it and she is not
    /// already near.  <paramref name="ship"/> — where she rises ahead of.
    /// </summary>
    internal static void Watch(Player player, Ship ship, bool openSea)
    {
        // Cheap checks come first. Done and the ninety-second wait stop her even in dev mode.
        if (!openSea || Done || Time.time < nextCome || ZNetScene.instance == null)
        {
            return;
        }

        if (!Story.Key("iovp3hermodtold") && !devNow)
        {
            return;
        }

        // A second Kólga never comes while one is within 400 metres of the player.
        if (KolgaFight.Near(player.transform.position, 400f) != null)
        {
            return;
        }

        // The dev request is spent only once a coming actually starts.
        devNow = false;
        // No more than one coming every ninety seconds.
        nextCome = Time.time + 90f;

        if (Plugin.Instance != null)
        {
            Plugin.Instance.StartCoroutine(Coming(player, ship));
        }
    }

    /// <summary>
    /// The water churns ahead of the boat for a few seconds before she rises.
    /// </summary>
    internal static IEnumerator Coming(Player player, Ship ship)
    {
        if (ZoneSystem.instance == null)
        {
            yield break;
        }

        float water = ZoneSystem.instance.m_waterLevel;
        Transform from = ship != null ? ship.transform : player.transform;
        Vector3 ahead = from.forward;
        ahead.y = 0f;
        // If forward points almost straight up or down, flattening leaves nearly nothing, so world
        // forward is used instead of normalizing a near-zero vector.
        ahead = ahead.sqrMagnitude > 0.01f ? ahead.normalized : Vector3.forward;

        // Sixty metres ahead, with the splashes scattered around it.
        Vector3 at = from.position + ahead * 60f;
        for (int i = 0; i < 5; i++)
        {
            // The splashes fall within a 10 by 10 metre square. Five of them, 0.6 s apart, give
            // about three seconds of warning.
            Vector3 p = at + new Vector3(UnityEngine.Random.Range(-5f, 5f), 0f, UnityEngine.Random.Range(-5f, 5f));
            BossKit.Effect(i % 2 == 0 ? "vfx_WaterImpact_Karve" : "vfx_WaterImpact_VikingShip",
                new Vector3(p.x, water, p.z));
            yield return new WaitForSeconds(0.6f);
        }

        // The player can be gone after the wait.
        if (player != null)
        {
            Come(player, at, ahead);
        }
    }

    private static void Come(Player player, Vector3 at, Vector3 ahead)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Prefab) : null;
        if (prefab == null || ZoneSystem.instance == null)
        {
            return;
        }

        // Ten metres under the water, with splashes where she rises.
        float water = ZoneSystem.instance.m_waterLevel;
        at.y = water - 10f;
        for (int i = 0; i < 3; i++)
        {
            // The offsets along the heading are -5, 0 and +5 metres.
            BossKit.Effect("vfx_WaterImpact_VikingShip", new Vector3(at.x, water, at.z) + ahead * (i * 5 - 5));
        }

        // She faces back along the heading, toward the boat she rose ahead of.
        GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-ahead));
        var character = made.GetComponent<Character>();
        if (character != null)
        {
            character.SetLevel(1);
        }

        var ai = made.GetComponent<BaseAI>();
        if (ai != null)
        {
            ai.Alert();
        }

        var monster = made.GetComponent<MonsterAI>();
        if (monster != null)
        {
            // The player is set as her target so she goes for them at once rather than finding a
            // target herself.
            RanNet.Field(monster, "m_targetCreature", player);
        }

        Plugin.Log.LogInfo($"Rán's price: Kólga comes, at {at:F0}");
    }

    /// <summary>
    /// While Kólga is within 120 metres, a ship's health never drops below a fifth of its maximum.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    private static class KeepAfloatPatch
    {
        private static void Prefix(WearNTear __instance, ref float damage)
        {
            // Only ships and positive damage are touched. Repairs and everything else pass through
            // unchanged.
            if (damage <= 0f || __instance.GetComponent<Ship>() == null ||
                KolgaFight.Near(__instance.transform.position, 120f) == null)
            {
                return;
            }

            ZNetView net = __instance.GetComponent<ZNetView>();
            if (net == null || !net.IsValid())
            {
                return;
            }

            // The synced health in the ZDO is what counts. Maximum health is used when none has
            // been stored yet.
            float health = net.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health);
            // Damage is capped so that a fifth of maximum health always remains. For example, with
            // a maximum of 1000 and 500 left, the floor is 500 - 200 = 300, so a 400 hit becomes
            // 300 and leaves 200. At or below a fifth, the floor is 0 and the hit does nothing.
            float floor = Mathf.Max(0f, health - __instance.m_health * 0.2f);
            if (damage > floor)
            {
                damage = floor;
            }
        }
    }

    /// <summary>
    /// Kólga is not pushed back.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyPushback", typeof(Vector3), typeof(float))]
    private static class NoPushbackPatch
    {
        private static bool Prefix(Character __instance)
        {
            // Returning false skips the pushback only for a character carrying KolgaFight.
            return __instance == null || __instance.GetComponent<KolgaFight>() == null;
        }
    }

    /// <summary>
    /// While she is going, she neither takes nor deals damage.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    private static class GoingPatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            var fight = __instance != null ? __instance.GetComponent<KolgaFight>() : null;
            if (fight != null && fight.Going)
            {
                return false;
            }

            // Hits she deals are blocked as well as hits she takes, so nothing lands on either
            // side while she is going.
            var at = hit?.GetAttacker();
            var attackerFight = at != null ? at.GetComponent<KolgaFight>() : null;
            return attackerFight == null || !attackerFight.Going;
        }
    }

    /// <summary>
    /// A killing blow leaves her at one point, for the scripted draw-back.
    /// </summary>
    [HarmonyPatch(typeof(Character), "CheckDeath")]
    private static class NoDeathPatch
    {
        private static bool Prefix(Character __instance)
        {
            // This acts only on the check where a living character has reached zero or less. All
            // other characters go on to the normal death check.
            if (__instance.IsDead() || __instance.GetHealth() > 0f)
            {
                return true;
            }

            var fight = __instance.GetComponent<KolgaFight>();
            if (fight == null)
            {
                return true;
            }

            // Health goes back above zero before the original is skipped, so the next death check
            // passes her by.
            __instance.SetHealth(1f);
            fight.DrawBack();
            return false;
        }
    }
}
