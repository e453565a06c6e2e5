/*
 * Builds what boss fights share and links the game's attack, damage, death and status-row code to
 * any BossFight component through Harmony patches. Tint and Cast recolor a boss's materials, and
 * AddGlow hangs the light named GlowChild that BossFight.Awake later finds with Bone.
 * RegisterLight, RegisterHurt and RegisterBeam add a prefab to Jotunn's PrefabManager once per
 * name, while Effect, LocalEffect and Spawn instantiate prefabs from ZNetScene. The patches look
 * for a BossFight on the attacker or the dying character and call AttackStarted, AttackLanded,
 * HurtScale then Dealing, or Fallen. The status-row patch keeps a cache, keyed by instance id, of
 * each row's first position and font sizing.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using TMPro;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;

namespace IslandsOfValheim;

// Everything a boss fight shares, so each boss says how it goes rather than how to build it.
internal static class BossKit
{
    // Gives a boss's materials a shifted color and, if asked, more gloss.
    internal static void Tint(GameObject go, Recolor.Shift shift, float gloss, string who)
    {
        // Without a graphics device there is nothing to recolor.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return;
        }
        // A failure partway through is logged with the boss's name instead of thrown, and
        // renderers already handled keep their new materials.
        try
        {
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their materials untouched.
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                // The array is edited slot by slot and assigned back at the end, because changing
                // its entries alone does not reach the renderer.
                Material[] mats = renderer.sharedMaterials;
                for (int m = 0; m < mats.Length; m++)
                {
                    Material v = Recolor.Material(mats[m], shift);
                    // A null result leaves that slot's original material in place.
                    if (v == null)
                    {
                        continue;
                    }
                    if (gloss > 0f && v.HasProperty("_Glossiness"))
                    {
                        // Gloss only ever rises: a material already at 0.6 asked for 0.4 stays at
                        // 0.6.
                        v.SetFloat("_Glossiness", Mathf.Max(v.GetFloat("_Glossiness"), gloss));
                    }
                    mats[m] = v;
                }
                renderer.sharedMaterials = mats;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not give " + who + " their look: " + ex.Message);
        }
    }

    // Colors cast toward a tint while keeping the shape of their own brightness.
    internal static Recolor.Shift Cast(Color towards, float amount, float brightness)
    {
        return delegate (Color c)
        {
            // Luminance with weights 0.3, 0.59 and 0.11, so green counts most and blue least.
            float lum = (c.r * 0.3f) + (c.g * 0.59f) + (c.b * 0.11f);
            // Dark colors pull toward half the tint and bright ones past it: lum 0 gives towards ×
            // 0.5, while white (lum 1) gives towards × 1.7.
            Color tinted = towards * (0.5f + (lum * 1.2f));
            Color v = Color.Lerp(c, tinted, amount) * brightness;
            // Multiplying by brightness also scales alpha, so the original alpha is put back to
            // keep transparency as it was.
            v.a = c.a;
            return v;
        };
    }

    // A boss takes two and a half times as much damage as in vanilla before he staggers.
    internal static void Steady(Character body, string who)
    {
        // A factor of zero or less is left alone.
        if (body == null || body.m_staggerDamageFactor <= 0f)
        {
            return;
        }
        // Both figures are taken before the multiply: a factor of 0.3 logs 30% and then 75%.
        Plugin.Debug(who + " staggers after " + Mathf.RoundToInt(body.m_staggerDamageFactor * 100f)
            + "% of their health in vanilla; now " + Mathf.RoundToInt(body.m_staggerDamageFactor * 250f) + "%");
        body.m_staggerDamageFactor *= 2.5f;
    }

    /// <summary>
    /// BossFight.Awake searches for a child with this name to find the boss's light.
    /// </summary>
    internal const string GlowChild = "IoV_BossGlow";

    internal static void AddGlow(GameObject go, Color color, float range, float intensity, string who)
    {
        // The light sits on a chest or spine bone where there is one, else at chest
        // height above the root.
        Transform bone = Bone(go.transform, "Spine2") ?? Bone(go.transform, "Spine1")
            ?? Bone(go.transform, "Spine") ?? BoneLike(go.transform, "chest")
            ?? BoneLike(go.transform, "spine");
        // The holder carries the GlowChild name, so Bone can find it later.
        GameObject holder = new GameObject(GlowChild);
        if (bone != null)
        {
            holder.transform.SetParent(bone, false);
            // Parented without keeping world position, so a zero local position puts the light
            // exactly on the bone.
            holder.transform.localPosition = Vector3.zero;
        }
        else
        {
            CapsuleCollider capsule = go.GetComponent<CapsuleCollider>();
            holder.transform.SetParent(go.transform, false);
            // Without a bone, the light sits at 65% of the capsule's height and 0.25 forward: a 2
            // m capsule gives 1.3 m up, and no capsule gives 1.4 m.
            holder.transform.localPosition = new Vector3(0f, capsule != null ? capsule.height * 0.65f : 1.4f, 0.25f);
        }
        Light light = holder.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = range;
        light.intensity = intensity;
        light.shadows = LightShadows.None;
        Plugin.Debug(who + "'s glow on " + (bone != null ? bone.name : "their root"));
    }

    internal static Transform Bone(Transform root, string name)
    {
        // Depth-first over the root and all children, inactive ones included; the first exact,
        // case-sensitive match wins, and null means none.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == name)
            {
                return t;
            }
        }
        return null;
    }

    private static Transform BoneLike(Transform root, string part)
    {
        Transform found = null;
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            // A case-insensitive substring match that skips objects with a renderer, so a mesh
            // part whose name contains the word is not picked; the last match found wins.
            if (t.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0
                && t.GetComponent<Renderer>() == null)
            {
                found = t;
            }
        }
        return found;
    }

    /// <summary>
    /// The layers Ground's raycast can hit.
    /// </summary>
    private static readonly int groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

    // A bright light for a few seconds, like the flare of a spell or a blow.
    internal static void RegisterLight(string name, Color color, float range, float intensity, float seconds)
    {
        // Each name is built only once; later calls with other settings change nothing.
        if (PrefabManager.Instance.GetPrefab(name) != null)
        {
            return;
        }
        GameObject go = PrefabManager.Instance.CreateEmptyPrefab(name);
        // The empty prefab's mesh, filter and collider are removed, leaving a bare holder for the
        // light.
        UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshFilter>());
        UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = range;
        light.intensity = intensity;
        light.shadows = LightShadows.None;
        go.AddComponent<FadingLight>();
        // Triggered on Awake, so every instance removes itself after the given seconds.
        TimedDestruction td = go.AddComponent<TimedDestruction>();
        td.m_timeout = seconds;
        td.m_triggerOnAwake = true;
        PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
    }

    internal static void Effect(string name, Vector3 at)
    {
        // A missing name or absent ZNetScene spawns nothing, silently; the effect is placed
        // unrotated.
        GameObject effect = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (effect != null)
        {
            UnityEngine.Object.Instantiate(effect, at, Quaternion.identity);
        }
    }

    // A copy of an effect attached to one creature, for as long as that creature lives:
    // it keeps no network record and goes when its host goes.
    internal static GameObject LocalEffect(string name, Transform parent)
    {
        GameObject effect = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (effect == null)
        {
            return null;
        }
        // The flag stops the copy's network view from initializing, and the finally clears it even
        // if Instantiate throws, so later spawns are not affected.
        ZNetView.m_forceDisableInit = true;
        GameObject made;
        try
        {
            made = UnityEngine.Object.Instantiate(effect, parent.position, parent.rotation, parent);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        // Syncing, network views and timeouts are stripped, so the copy follows its parent and
        // lasts exactly as long as the parent does.
        foreach (ZSyncTransform sync in made.GetComponentsInChildren<ZSyncTransform>(true))
        {
            UnityEngine.Object.DestroyImmediate(sync);
        }
        foreach (ZNetView nview in made.GetComponentsInChildren<ZNetView>(true))
        {
            UnityEngine.Object.DestroyImmediate(nview);
        }
        foreach (TimedDestruction timeout in made.GetComponentsInChildren<TimedDestruction>(true))
        {
            UnityEngine.Object.DestroyImmediate(timeout);
        }
        // Null when the prefab is not found, so callers must check.
        return made;
    }

    // A spell placed where it was aimed, its areas hurting under the caster's name.
    internal static void Spawn(string name, Vector3 at, Character owner)
    {
        GameObject template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (template == null)
        {
            return;
        }
        GameObject spell = UnityEngine.Object.Instantiate(template, at, Quaternion.identity);
        foreach (Aoe aoe in spell.GetComponentsInChildren<Aoe>(true))
        {
            // Every Aoe in the spell, inactive ones included, is set up with the caster as owner.
            aoe.Setup(owner, Vector3.zero, -1f, null, null, null);
        }
    }

    // A copy of an existing burst with its own damage, reach and push.
    internal static void RegisterHurt(string name, string baseName, HitData.DamageTypes damage, float radius, float push)
    {
        // Skipped when the name is already taken or the base burst does not exist.
        if (PrefabManager.Instance.GetPrefab(name) != null || PrefabManager.Instance.GetPrefab(baseName) == null)
        {
            return;
        }
        GameObject go = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
        // Only the hurting is kept: the copy shows no particles or light of its own.
        foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            // The root only has its emission turned off; child particle objects are also
            // deactivated, while the root stays active and keeps its Aoe working.
            if (ps.gameObject != go)
            {
                ps.gameObject.SetActive(false);
            }
        }
        foreach (Light light in go.GetComponentsInChildren<Light>(true))
        {
            light.enabled = false;
        }
        foreach (Aoe aoe in go.GetComponentsInChildren<Aoe>(true))
        {
            // A radius or push of zero or less keeps the base burst's value.
            if (radius > 0f)
            {
                Plugin.Debug(name + " from " + baseName + ": its reach was " + aoe.m_radius
                    + " m, now " + radius + " m");
                aoe.m_radius = radius;
            }
            aoe.m_damage = damage;
            // Per-level damage is cleared, so the burst hurts the same at any level.
            aoe.m_damagePerLevel = default(HitData.DamageTypes);
            if (push > 0f)
            {
                aoe.m_attackForce = push;
            }
            aoe.m_hitFriendly = false;
            aoe.m_hitOwner = false;
            // The copy hurts neither friends nor its owner, and uses the damage set here rather
            // than attack settings.
            aoe.m_useAttackSettings = false;
        }
        PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
    }

    internal static Vector3? Ground(Vector3 p)
    {
        RaycastHit hit;
        // The ray starts 8 m above p and reaches 20 m, so it finds ground from 8 m above down to
        // 12 m below.
        if (!Physics.Raycast(p + Vector3.up * 8f, Vector3.down, out hit, 20f, groundMask))
        {
            return null;
        }
        // Ground at or under the water line counts as none.
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        // With water at 30 (the fallback when ZoneSystem is missing), a hit at 30.1 counts as none
        // and a hit at 30.3 is returned.
        return hit.point.y >= water + 0.2f ? (Vector3?)hit.point : null;
    }

    private static BossFight FightOf(Character character)
    {
        return character != null ? character.GetComponent<BossFight>() : null;
    }

    // The name on a status row: smaller for the mod's own effects, and given back its
    // own sizing for any other.
    private static void Size(Component text, bool ours)
    {
        // If reflection found no text sizing properties, rows keep whatever sizing they have.
        if (autoSize == null || fontSize == null || fontSizeMax == null)
        {
            return;
        }
        int id = text.GetInstanceID();
        // A row's own sizing is captured only the first time it is seen, so shrinking it never
        // becomes its remembered size.
        if (!nameSizes.ContainsKey(id))
        {
            // Remember whether the row's own letters were fitted to their box or set to
            // a fixed size, so handing them back gives them exactly what they had.
            bool auto = (bool)autoSize.GetValue(text, null);
            nameSizes[id] = auto ? (float)fontSizeMax.GetValue(text, null)
                : (float)fontSize.GetValue(text, null);
            nameAuto[id] = auto;
            nameFixed[id] = (float)fontSize.GetValue(text, null);
        }
        if (ours)
        {
            autoSize.SetValue(text, false, null);
            // A remembered size of 20 becomes 14.4.
            fontSize.SetValue(text, nameSizes[id] * NameScale, null);
            return;
        }
        // Other effects get back their auto-sizing flag and, when fixed, their fixed size.
        autoSize.SetValue(text, nameAuto[id], null);
        if (!nameAuto[id])
        {
            fontSize.SetValue(text, nameFixed[id], null);
        }
    }
    /// <summary>
    /// How far, in UI units, the mod's effect names are lifted.
    /// </summary>
    private const float NameRaise = 5f;
    private const float NameScale = 0.72f;

    [HarmonyPatch(typeof(Attack), "Start")]
    private static class AttackStartPatch
    {
        private static void Postfix(Humanoid character, bool __result)
        {
            // False means the attack did not start, so the boss is not told.
            if (!__result)
            {
                return;
            }
            BossFight fight = FightOf(character);
            if (fight != null)
            {
                fight.AttackStarted();
            }
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    private static class AttackTriggerPatch
    {
        private static void Postfix(Attack __instance)
        {
            // If the field lookup failed, attacks landing go unreported.
            if (attackCharacter == null)
            {
                return;
            }
            BossFight fight = FightOf(attackCharacter.GetValue(__instance) as Character);
            if (fight != null)
            {
                fight.AttackLanded();
            }
        }
    }

    private static readonly FieldInfo attackCharacter = AccessTools.Field(typeof(Attack), "m_character");
    private static readonly FieldInfo hudRows = AccessTools.Field(typeof(Hud), "m_statusEffects");
    private static readonly Type textType = AccessTools.TypeByName("TMPro.TMP_Text");
    private static readonly PropertyInfo autoSize = textType != null ? AccessTools.Property(textType, "enableAutoSizing") : null;
    private static readonly PropertyInfo fontSize = textType != null ? AccessTools.Property(textType, "fontSize") : null;
    private static readonly PropertyInfo fontSizeMax = textType != null ? AccessTools.Property(textType, "fontSizeMax") : null;
    private static readonly Dictionary<int, float> nameSizes = new Dictionary<int, float>();
    private static readonly Dictionary<int, bool> nameAuto = new Dictionary<int, bool>();
    private static readonly Dictionary<int, float> nameFixed = new Dictionary<int, float>();
    private static readonly Dictionary<int, Vector2> namePlaces = new Dictionary<int, Vector2>();

    [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
    private static class StatusNamePatch
    {
        private static void Postfix(Hud __instance, List<StatusEffect> statusEffects)
        {
            if (hudRows == null || textType == null || statusEffects == null)
            {
                return;
            }
            List<RectTransform> rows = hudRows.GetValue(__instance) as List<RectTransform>;
            if (rows == null)
            {
                return;
            }
            // Rows are paired with effects by index, only as far as the shorter list reaches.
            for (int i = 0; i < rows.Count && i < statusEffects.Count; i++)
            {
                Component text = rows[i] != null ? rows[i].GetComponentInChildren(BossKit.textType) : null;
                RectTransform label = text != null ? text.transform as RectTransform : null;
                if (label == null)
                {
                    continue;
                }
                int id = label.GetInstanceID();
                Vector2 original;
                // The first position seen is kept, so raising a name again never accumulates.
                if (!namePlaces.TryGetValue(id, out original))
                {
                    original = label.anchoredPosition;
                    namePlaces[id] = original;
                }
                // The mod's effects are told apart by the "IoV_SE_" prefix on their name.
                bool ours = statusEffects[i] != null && statusEffects[i].name.StartsWith("IoV_SE_");
                label.anchoredPosition = ours ? original + new Vector2(0f, NameRaise) : original;
                BossKit.Size(text, ours);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class FallPatch
    {
        /// <summary>
        /// Runs before the game's own death handling; an error in Fallen is logged so the death
        /// still goes through.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            BossFight fight = FightOf(__instance);
            if (fight == null)
            {
                return;
            }
            try
            {
                fight.Fallen();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(__instance.name + "'s end: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    private static class DealPatch
    {
        /// <summary>
        /// Patched on the target, keyed by the attacker: the boss first scales the hit, skipped
        /// when the scale is about 1, then Dealing sees the scaled hit.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null)
            {
                return;
            }
            BossFight fight = FightOf(hit.GetAttacker());
            if (fight == null)
            {
                return;
            }
            float scale = fight.HurtScale(hit);
            if (!Mathf.Approximately(scale, 1f))
            {
                hit.m_damage.Modify(scale);
            }
            fight.Dealing(__instance, hit);
        }
    }

    // Kills a creature outright: directly where this machine owns it, else by a hit
    // greater than its health.
    internal static void LetGo(Character c)
    {
        if (c == null || c.IsDead())
        {
            return;
        }
        ZNetView nview = c.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && nview.IsOwner())
        {
            // The owner can set health directly.
            c.SetHealth(0f);
            return;
        }
        HitData fatal = new HitData();
        // One more than current health: a creature at 500 takes a hit of 501.
        fatal.m_damage.m_damage = c.GetHealth() + 1f;
        fatal.m_point = c.transform.position;
        c.Damage(fatal);
    }

    // A beam of light standing where it is placed, for a set number of seconds.
    internal static void RegisterBeam(string name, float seconds, float width, float fade)
    {
        if (PrefabManager.Instance.GetPrefab(name) != null)
        {
            return;
        }
        GameObject go = PrefabManager.Instance.CreateEmptyPrefab(name);
        UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshFilter>());
        UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
        BeamHere beam = go.AddComponent<BeamHere>();
        beam.seconds = seconds;
        beam.width = width;
        beam.fade = fade;
        TimedDestruction td = go.AddComponent<TimedDestruction>();
        // The holder is destroyed one second after the beam's set time.
        td.m_timeout = seconds + 1f;
        td.m_triggerOnAwake = true;
        PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
    }
}
