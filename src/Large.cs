using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;

// Fades the light on the same object out over a few seconds.
internal class FadingLight : MonoBehaviour
{
    private const float Seconds = 4f;
    private Light light;
    private float start;
    private float from;

    private void Awake()
    {
        light = GetComponent<Light>();
        start = Time.time;
        // A missing light leaves Update doing nothing.
        from = light != null ? light.intensity : 0f;
    }

    private void Update()
    {
        if (light == null) return;
        // t runs from 0 to 1 over four seconds and stays there.
        float t = Mathf.Clamp01((Time.time - start) / Seconds);
        // The falloff is quadratic: halfway through, the light is at a quarter of its start
        // intensity, and it reaches zero at four seconds.
        light.intensity = from * (1f - t) * (1f - t);
    }
}

// Ground for a large islet: the height of every point near it is sampled once from the islet's
// terrain function, and while a heightmap applies its modifiers the points over the islet are
// raised to that ground, so the islet stands on the same terrain the rest of the game walks on.
internal class BakedGround : MonoBehaviour
{
    [SerializeField] internal float[] heights;
    [SerializeField] internal int size;
    [SerializeField] internal float step = 1f;
    [SerializeField] internal float half;
    [SerializeField] internal float land;
    [SerializeField] internal int biome;
    internal static readonly List<BakedGround> Loaded = new();
    private static readonly List<Heightmap> near = new();
    private static readonly FieldInfo paintMask = AccessTools.Field(typeof(Heightmap), "m_paintMask");
    private static readonly FieldInfo renderMesh = AccessTools.Field(typeof(Heightmap), "m_renderMesh");

    internal static void Bake(GameObject on, float reach, float landRadius, Heightmap.Biome biome,
        Func<float, float, float> height)
    {
        BakedGround b = on.AddComponent<BakedGround>();
        b.biome = (int)biome;
        b.step = 1f;
        b.half = Mathf.Ceil(reach);
        // One sample per metre from -half to +half inclusive; a reach of 10.2 gives half 11 and a
        // 23 by 23 grid.
        b.size = Mathf.RoundToInt(b.half * 2f / b.step) + 1;
        b.land = landRadius;
        b.heights = new float[b.size * b.size];
        for (int z = 0; z < b.size; z++)
            for (int x = 0; x < b.size; x++)
                b.heights[z * b.size + x] =
                    height(-b.half + x * b.step, -b.half + z * b.step);
    }

    private void OnEnable()
    {
        // Without baked heights the islet has nothing to raise, so it is kept out of Loaded and
        // Covers.
        if (heights == null || heights.Length == 0) return;
        Loaded.Add(this);
        Poke();
    }

    private void OnDisable()
    {
        // Poking only when this islet was really listed avoids rebuilding heightmaps for one that
        // never registered, as happens with an empty height array.
        if (Loaded.Remove(this)) Poke();
    }

    // The heightmaps near the islet are rebuilt so they take its ground in, or drop it again.
    private void Poke()
    {
        near.Clear();
        // The square of sampled ground has corners at half·√2 from its centre, so 1.42·half covers
        // it under any rotation; 4 more catches heightmaps whose edge vertices sit just past it.
        Heightmap.FindHeightmap(transform.position, half * 1.42f + 4f, near);
        foreach (Heightmap h in near)
            if (h != null) h.Poke(false);
    }

    internal static bool Covers(Vector3 p)
    {
        foreach (BakedGround b in Loaded)
            if (b != null && Utils.DistanceXZ(b.transform.position, p) < b.land) return true;
        return false;
    }

    // Bilinear read of the sampled height; NaN outside what was sampled.
    private float Sample(float x, float z)
    {
        float fx = (x + half) / step, fz = (z + half) / step;
        // NaN tells Apply to leave a point untouched, so only the sampled square is changed.
        if (fx < 0 || fz < 0 || fx > size - 1 || fz > size - 1) return float.NaN;
        // Clamping to size - 2 keeps the right and upper neighbours inside the grid when a point
        // lies exactly on the far edge; tx or tz then becomes 1.
        int ix = Mathf.Min((int)fx, size - 2), iz = Mathf.Min((int)fz, size - 2);
        float tx = fx - ix, tz = fz - iz;
        float a = heights[iz * size + ix], b = heights[iz * size + ix + 1];
        float c = heights[(iz + 1) * size + ix], d = heights[(iz + 1) * size + ix + 1];
        return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), tz);
    }

    // Raise the points of this heightmap that lie over the islet to the islet's own ground;
    // points already higher are left as they are.
    internal void Apply(Heightmap map)
    {
        Vector3 c = map.transform.position;
        int width = map.m_width; float scale = map.m_scale;
        float extent = width * scale * 0.5f;
        Vector3 at = transform.position;
        // Same rotation-proof reach as in Poke: a square of half-width 10 rotated 45° reaches
        // about 14.2 on each axis.
        float reach = half * 1.42f;
        if (Mathf.Abs(at.x - c.x) > extent + reach || Mathf.Abs(at.z - c.z) > extent + reach) return;
        Quaternion undo = Quaternion.Inverse(transform.rotation);
        float up = at.y;
        int lifted = 0;
        for (int z = 0; z <= width; z++)
        {
            float wz = c.z + (z - width / 2) * scale;
            for (int x = 0; x <= width; x++)
            {
                float wx = c.x + (x - width / 2) * scale;
                // Rotating the offset back by the islet's inverse rotation puts it in the islet's
                // own frame, where the grid was sampled, so the ground turns with the islet.
                Vector3 p = undo * new Vector3(wx - at.x, 0f, wz - at.z);
                float h = Sample(p.x, p.z);
                if (float.IsNaN(h)) continue;
                float want = up + h;
                // Only raising keeps the result the same however many islets overlap and whatever
                // order they are applied in, and never digs into terrain already higher.
                if (want <= map.GetHeight(x, z)) continue;
                map.SetHeight(x, z, want);
                lifted++;
            }
        }
        if (lifted > 0)
            Plugin.Debug("Large islet ground: raised " + lifted + " points of the heightmap at " +
                         c.ToString("F0"));
    }

    /// <summary>
    /// Only islets of these biomes have their paint mask cleared after the modifiers.
    /// </summary>
    private static bool MaskedLand(Heightmap.Biome biome) => biome switch
    {
        Heightmap.Biome.AshLands or Heightmap.Biome.Mistlands => true,
        _ => biome == Heightmap.Biome.DeepNorth,
    };

    // Before the modifiers, the islets raise the ground; after them, the paint mask over islets of
    // masked lands has its alpha cleared.
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.ApplyModifiers))]
    private static class GroundPatch
    {
        /// <summary>
        /// Runs before the game's own modifiers, so those still apply on top of the raised ground.
        /// </summary>
        private static void Prefix(Heightmap __instance)
        {
            if (Loaded.Count == 0) return;
            foreach (BakedGround b in Loaded)
                if (b != null) b.Apply(__instance);
        }

        private static void Postfix(Heightmap __instance)
        {
            if (Loaded.Count == 0 || paintMask == null) return;
            if (paintMask.GetValue(__instance) is not Texture2D mask) return;
            Vector3 c = __instance.transform.position;
            float scale = __instance.m_scale;
            float extent = __instance.m_width * scale * 0.5f;
            bool touched = false;
            Color[] pixels = null;
            foreach (BakedGround b in Loaded)
            {
                if (b == null || !MaskedLand((Heightmap.Biome)b.biome)) continue;
                Vector3 at = b.transform.position;
                if (Mathf.Abs(at.x - c.x) > extent + b.land || Mathf.Abs(at.z - c.z) > extent + b.land)
                    continue;
                // The pixels are read at most once per heightmap and written back once, however
                // many islets touch it.
                pixels ??= mask.GetPixels();
                int w = mask.width, h = mask.height;
                for (int z = 0; z < h; z++)
                    for (int x = 0; x < w; x++)
                    {
                        // Mask pixels are spread evenly from one edge of the heightmap to the
                        // other; Max(1, w - 1) avoids a division by zero on a one-pixel mask.
                        float px = c.x - extent + x * (extent * 2f) / Mathf.Max(1, w - 1);
                        float pz = c.z - extent + z * (extent * 2f) / Mathf.Max(1, h - 1);
                        if (Utils.DistanceXZ(at, new Vector3(px, 0f, pz)) > b.land) continue;
                        int i = z * w + x;
                        // Pixels already clear are skipped so that an untouched mask is not
                        // uploaded again.
                        if (pixels[i].a == 0f) continue;
                        pixels[i].a = 0f;
                        touched = true;
                    }
            }
            if (!touched) return;
            mask.SetPixels(pixels); mask.Apply(false);
        }
    }

    // Once the render mesh is rebuilt, its vertex colours over each islet are blended towards the
    // islet's biome colour, fully inside and fading out over the last stretch to its edge.
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildRenderMesh))]
    private static class ColourPatch
    {
        private static void Postfix(Heightmap __instance)
        {
            if (Loaded.Count == 0 || renderMesh == null) return;
            Vector3 c0 = __instance.transform.position;
            float extent = __instance.m_width * __instance.m_scale * 0.5f;
            bool any = false;
            foreach (BakedGround b in Loaded)
                if (b != null && b.biome != 0 &&
                    Mathf.Abs(b.transform.position.x - c0.x) < extent + b.land &&
                    Mathf.Abs(b.transform.position.z - c0.z) < extent + b.land)
                    any = true;
            if (!any) return;
            if (renderMesh.GetValue(__instance) is not Mesh mesh) return;
            Vector3[] vert = mesh.vertices;
            Color32[] colour = mesh.colors32;
            // Without one colour per vertex the blend would index past the array, so the mesh is
            // left alone.
            if (colour == null || colour.Length != vert.Length) return;
            bool done = false;
            for (int i = 0; i < vert.Length; i++)
            {
                Vector3 w = __instance.transform.TransformPoint(vert[i]);
                foreach (BakedGround b in Loaded)
                {
                    if (b == null || b.biome == 0) continue;
                    float dist = Utils.DistanceXZ(b.transform.position, w);
                    if (dist > b.land) continue;
                    // Colour is full more than 12 units inside the land radius and fades to none
                    // at the edge; at 6 units inside the blend is 0.5.
                    float blend = Mathf.Clamp01((b.land - dist) / 12f);
                    colour[i] = Color32.Lerp(colour[i], Heightmap.GetBiomeColor((Heightmap.Biome)b.biome),
                        blend);
                    done = true;
                    // Each vertex takes the colour of the first islet that covers it, so
                    // overlapping islets do not blend twice.
                    break;
                }
            }
            if (done) mesh.colors32 = colour;
        }
    }

    // A plant over an islet gets the ocean flag added to the biomes it may grow in, so its health
    // check accepts the spot.
    [HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
    private static class PlantPatch
    {
        private static void Prefix(Plant __instance)
        {
            // A plant that already allows ocean, or stands off every islet, is left unchanged.
            if ((__instance.m_biome & Heightmap.Biome.Ocean) != 0 ||
                !BakedGround.Covers(__instance.transform.position)) return;
            // The flag stays on the plant afterwards, so the check above makes later calls return
            // early.
            __instance.m_biome |= Heightmap.Biome.Ocean;
        }
    }
}

// Odin's blessing, given once and remembered as a seen tutorial on the player.
internal static class OdinBlessing
{
    internal const string Key = "iovodinblessed";
    private const float Learning = 1.1f;
    private const float Loss = 0.75f;
    private const float HearthRest = 1.5f;
    private const float Price = 0.8f;
    private const float Speaks = 9f;

    internal static void Give(Player player, ValhallaSpeaker odin)
    {
        // The tutorial flag is saved with the player, so the blessing persists across sessions and
        // Has stays true.
        player.SetSeenTutorial(Key);
        odin.Say("$iov_odin_bless", Speaks);
        // The coroutine runs on Odin's object, so it stops if he is destroyed before the speech
        // ends.
        odin.StartCoroutine(Blessed(player, Speaks));
    }

    internal static bool Has(Player player) =>
        player != null && player.HaveSeenTutorial(Key);

    private const string Page = "$iov_blessing_page";
    private static readonly FieldInfo knownTexts = AccessTools.Field(typeof(Player), "m_knownTexts");
    // When a blessed player was first seen without the blessing's page, or -1.
    private static float missingSince = -1f;

    /// <summary>
    /// Run with the other gifts' checks, four times a second. Give leaves the words and the page
    /// to a coroutine on Odin, which stops if he goes before his speech ends; a blessed player
    /// still without the page a while after that speech would have ended is told now, as the
    /// other gifts are told, and the page is written to their notes.
    /// </summary>
    internal static void Remind(Player player)
    {
        var notes = knownTexts != null ? knownTexts.GetValue(player) as Dictionary<string, string> : null;
        // Without the field there is no telling whether the page is there, so nothing is repeated.
        if (!Has(player) || notes == null || notes.ContainsKey(Page))
        {
            missingSince = -1f;
            return;
        }
        // The first pass only starts the clock, so Odin's own words, Speaks seconds after Give,
        // come first. Like the other gifts' words, these are held back while a duel runs.
        if (missingSince < 0f) { missingSince = Time.time; return; }
        if (Time.time - missingSince < Speaks + 1f || ValhallaDuel.Active) return;
        missingSince = -1f;
        player.Message(MessageHud.MessageType.Center, "$iov_blessing_given");
        player.AddKnownText(Page, "$iov_blessing_page_text");
        Plugin.Debug("Odin's blessing: the player reminded of it");
    }

    // The start effect of the first of these guardian powers that has one marks the giving.
    private static readonly string[] powers =
        { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder" };

    private static IEnumerator Blessed(Player player, float after)
    {
        yield return new WaitForSeconds(after);
        // The player may leave or die during the wait.
        if (player == null) yield break;
        player.Message(MessageHud.MessageType.Center, "$iov_blessing_given");
        player.AddKnownText("$iov_blessing_page", "$iov_blessing_page_text");
        if (ObjectDB.instance != null)
            foreach (string s in powers)
            {
                StatusEffect gp = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(s));
                if (gp == null || gp.m_startEffects == null || !gp.m_startEffects.HasEffects()) continue;
                gp.m_startEffects.Create(player.transform.position, player.transform.rotation,
                    player.transform, 1f);
                // Only one start effect is played, taken from the first power in the list that has
                // any.
                break;
            }
        Plugin.Debug("Odin's blessing given");
    }

    /// <summary>
    /// The hearth rest and trader discount both wait for this story key, not for the blessing
    /// itself.
    /// </summary>
    private static bool Home => Story.Key("iovvalhalladone");

    private static readonly FieldInfo skillsPlayer = AccessTools.Field(typeof(Skills), "m_player");

    /// <summary>
    /// Skills hold their player only in a private field; if that field is missing no one counts as
    /// blessed.
    /// </summary>
    private static bool Blessed(Skills skills) =>
        skillsPlayer != null && Has(skillsPlayer.GetValue(skills) as Player);

    // A blessed player raises skills faster and loses less of them on death.
    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    private static class Learn
    {
        private static void Prefix(Skills __instance, ref float factor)
        {
            // Only positive factors are scaled: a blessed player gains 10% more skill per raise.
            if (factor > 0f && Blessed(__instance)) factor *= Learning;
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills))]
    private static class Keep
    {
        private static void Prefix(Skills __instance, ref float factor)
        {
            // Loss on death is scaled to 75%, so a 5% loss becomes 3.75%.
            if (factor > 0f && Blessed(__instance)) factor *= Loss;
        }
    }

    // Once the story is done, resting at the home islet lasts longer; the timer is reset when the
    // longer rest exceeds what is left.
    private static readonly FieldInfo seTime = AccessTools.Field(typeof(StatusEffect), "m_time");

    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
    private static class Hearth
    {
        private static void Postfix(SE_Rested __instance)
        {
            if (__instance.m_character is not Player player || !Home ||
                seTime == null || !SpiritsIslet.InBrimHome(player.transform.position)) return;
            // Comfort level 1 gives just the base time; with a base of 480, 60 per level and
            // comfort 5, full is (480 + 240) · 1.5 = 1080.
            float full = (__instance.m_baseTTL +
                          (player.GetComfortLevel() - 1) * __instance.m_TTLPerComfortLevel) * HearthRest;
            float left = __instance.m_ttl - (float)seTime.GetValue(__instance);
            // A rest that already has more time left than the longer one is kept, so the timer is
            // never shortened.
            if (full <= left) return;
            __instance.m_ttl = full;
            // Restarting the elapsed time makes the new ttl count from now.
            seTime.SetValue(__instance, 0f);
        }
    }

    // Once the story is done, the mod's trader sells at a lower price.
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    private static class Friend
    {
        /// <summary>
        /// Copies are made once per original item and reused, so the trader's own items keep their
        /// prices and each call rescales from the original price.
        /// </summary>
        private static readonly Dictionary<Trader.TradeItem, Trader.TradeItem> copies = new();

        private static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            if (__result == null || !SeaTrader.IsOurs(__instance) || !Home) return;
            List<Trader.TradeItem> cheaper = new();
            foreach (Trader.TradeItem it in __result)
            {
                if (it == null) continue;
                if (!copies.TryGetValue(it, out Trader.TradeItem copy))
                {
                    copy = new Trader.TradeItem { m_prefab = it.m_prefab, m_stack = it.m_stack,
                        m_requiredGlobalKey = it.m_requiredGlobalKey };
                    copies[it] = copy;
                }
                // Prices are 80% rounded, never below 1; 25 becomes 20 and 1 stays 1.
                copy.m_price = Mathf.Max(1, Mathf.RoundToInt(it.m_price * Price));
                cheaper.Add(copy);
            }
            // The list is replaced, so callers see only the copies, and items with a null entry
            // are dropped.
            __result = cheaper;
        }
    }
}

internal static class OrmrBossFight
{
    internal const float Scale = 1.05f;
    internal const string Shade = "IoV_OrmrShade";
    internal const string LastLight = "IoV_OrmrLastLight";
    internal static readonly Color Glow = new Color(0.62f, 0.32f, 1f);

    // The shade is a clone of Wraith on the boss's side, which does not despawn by day and drops
    // nothing.
    private static void RegisterShade(Character.Faction side)
    {
        // The clone is made once; a second boss setup, or a game without Wraith, leaves it as it
        // is.
        if (PrefabManager.Instance.GetPrefab(Shade) != null ||
            PrefabManager.Instance.GetPrefab("Wraith") == null) return;
        GameObject shade = PrefabManager.Instance.CreateClonedPrefab(Shade, "Wraith");
        Character ghost = shade.GetComponent<Character>();
        // The shade takes the boss's faction, so it fights on his side rather than against him.
        if (ghost != null) ghost.m_faction = side;
        MonsterAI ai = shade.GetComponent<MonsterAI>();
        System.Reflection.FieldInfo day = AccessTools.Field(typeof(MonsterAI), "m_despawnInDay");
        // A field not found by name leaves the shade despawning by day as Wraith does.
        if (ai != null && day != null) day.SetValue(ai, false);
            CharacterDrop loot = shade.GetComponent<CharacterDrop>();
        if (loot != null) loot.m_drops.Clear();
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(shade, false));
        Plugin.Debug("Ormr's shades are on the " + side + " side");
    }

    // Lets go of the living shades near the given point, one after another.
    internal static System.Collections.IEnumerator Silence(UnityEngine.Vector3 where)
    {
        yield return new WaitForSeconds(0.8f);
        // The character list is copied because letting a shade go may change the live list while
        // it is walked.
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            // Only living shades within 80 units of the point are let go.
            if (c == null || c.IsDead() || Utils.GetPrefabName(c.gameObject) != Shade ||
                Vector3.Distance(c.transform.position, where) > 80f) continue;
            BossKit.LetGo(c);
            // The pause spaces out the shades' departures.
            yield return new WaitForSeconds(0.4f);
        }
    }

    internal static void Setup(GameObject go)
    {
        // The boss is scaled relative to its current size, so a repeated setup would grow it
        // again.
        go.transform.localScale *= Scale;
        Character boss = go.GetComponent<Character>();
            BossKit.Steady(boss, "Ormr");
        BossKit.Tint(go, BossKit.Cast(new Color(0.26f, 0.2f, 0.32f), 0.45f, 0.85f), 0f, "Ormr");
            BossKit.AddGlow(go, Glow, 3.5f, 1.3f, "Ormr");
            go.AddComponent<OrmrFight>();
        // The shade faction comes from this boss, so it is registered only once a Character is
        // present.
        if (boss != null) RegisterShade(boss.m_faction);
        BossKit.RegisterLight(LastLight, Glow, 6f, 3f, 6f);
    }

    internal static void Mist(Vector3 at, bool coming)
    {
        BossKit.Effect("fx_JotunWitch_Dodge", at + Vector3.up);
        BossKit.Effect("sfx_jotunwitch_dodge", at);
        BossKit.Effect(coming ? "vfx_ghost_spawn" : "vfx_prespawn", at);
    }
}
