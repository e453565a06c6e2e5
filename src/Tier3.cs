/*
 * Builds the story's third stage by cloning stock prefabs: the Serpent becomes the boss Hafgufa, a
 * barrel becomes Rán's breakable knot, and a Wraith becomes the drowned spirits. It also registers
 * beam and light effects and an invisible persistent stand. At runtime, Harmony prefixes tie these
 * together. While any knot is loaded within 250 units of Hafgufa, hits on her are cancelled. Every
 * blow on a knot removes a random share of its health, she ignores pushback, and ships near a
 * graveyard stand keep a fifth of their health. When HafgufaFight sees her fall, it sets the done
 * key that Saevar's lines and the developer status read.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace IslandsOfValheim
{
    /// <summary>
    /// Tier 3: Rán's net. Begins once every Tier 2 captain is freed. Registers Hafgufa (a
    /// larger Serpent boss), Rán's knots (barrel buoys that shield her while any stands
    /// near), the drowned spirits and the graveyard stand, and gives Saevar's lines.
    /// </summary>
    internal static class RanNet
    {
        internal const string Graveyard = "IoV_Story_Graveyard";
        internal const string Stand = "IoV_Story_GraveyardStand";
        internal const string Map = "IoV_StoryMapGraveyard";
        internal const string Hafgufa = "IoV_Hafgufa";
        internal const string Buoy = "IoV_RanBuoy";
        internal const string Drowned = "IoV_DrownedSoul";
        internal const string SoulBeam = "IoV_SoulBeam";
        internal const string EndBeam = "IoV_HafgufaEndBeam";
        internal const string LastLight = "IoV_HafgufaLastLight";
        /// <summary>
        /// Global key set through Story.Set when Hafgufa falls; Done reads it back, so the finished
        /// state is shared world-wide rather than per player.
        /// </summary>
        internal const string DoneKey = "iovt3done";
        /// <summary>
        /// Stored as a seen-tutorial flag on the player, so the page and map are handed out in full
        /// only on that player's first talk.
        /// </summary>
        private const string ToldKey = "iovt3told";
        internal const float Reach = 75f;
        /// <summary>
        /// Radius around a graveyard stand inside which KeepAfloatPatch protects ships.
        /// </summary>
        internal const float Area = 180f;
        /// <summary>
        /// Scale applied to Hafgufa's body and, in LongerBite, to the hit geometry of her melee
        /// attacks.
        /// </summary>
        private const float Size = 2.5f;
        /// <summary>
        /// Multiplies the range at which the AI starts an attack, kept apart from Size so the AI
        /// range and the hit reach grow by different factors.
        /// </summary>
        private const float StartBite = 2f;
        /// <summary>
        /// Tier 3 opens as soon as every Tier 2 captain is freed; no key of its own is needed.
        /// </summary>
        internal static bool Begun => TaleCaptains.AllFreed;
        internal static bool Done => Story.Key(DoneKey);
        internal static readonly Color SoulColour = new Color(0.55f, 0.92f, 1f);

        /// <summary>
        /// Each Register step checks its own source prefab, so a missing Serpent, barrel or Wraith
        /// leaves out only that piece while the rest still registers.
        /// </summary>
        internal static void Register()
        {
            RegisterHafgufa();
            RegisterBuoy();
            RegisterDrowned();
            BossKit.RegisterBeam(SoulBeam, 2.5f, 0.7f, 1.2f);
            BossKit.RegisterBeam(EndBeam, 4f, 3.5f, 1.8f);
            BossKit.RegisterLight(LastLight, SoulColour, 30f, 5f, 8f);
            // The stand is an empty prefab with its mesh, filter and collider destroyed, so it is
            // invisible and cannot be hit. It is made persistent so its network object is saved
            // with the world.
            GameObject stand = PrefabManager.Instance.CreateEmptyPrefab(Stand);
            UnityEngine.Object.DestroyImmediate(stand.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(stand.GetComponent<MeshFilter>());
            UnityEngine.Object.DestroyImmediate(stand.GetComponent<Collider>());
            stand.GetComponent<ZNetView>().m_persistent = true;
            stand.AddComponent<GraveyardStand>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(stand, false));
        }

        // ---------- Hafgufa ----------

        private static void RegisterHafgufa()
        {
            // Without the stock Serpent there is nothing to clone, so Hafgufa is skipped and only
            // a warning is logged.
            if (PrefabManager.Instance.GetPrefab("Serpent") == null)
            {
                Plugin.Log.LogWarning("No Serpent: Hafgufa is left out.");
                return;
            }
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(Hafgufa, "Serpent");
            go.transform.localScale *= Size;
            Character character = go.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = "$iov_hafgufa";
                character.m_boss = true; // boss health bar only; no boss text/event key
                character.m_bossEvent = "";
                character.m_health = 3000f;
                character.m_swimSpeed *= 1.3f;
                character.m_staggerDamageFactor = 0f;
            }
            Humanoid humanoid = go.GetComponent<Humanoid>();
            if (humanoid != null && humanoid.m_defaultItems != null)
            {
                // The Serpent's bite is too short for a body this size; Hafgufa's is longer.
                GameObject[] longer = (GameObject[])humanoid.m_defaultItems.Clone();
                // Each default item is swapped for a Hafgufa-specific copy from LongerBite; null
                // entries and entries without an ItemDrop stay as they are.
                for (int i = 0; i < longer.Length; i++) longer[i] = LongerBite(longer[i]);
                humanoid.m_defaultItems = longer;
            }
            BaseAI baseAI = go.GetComponent<BaseAI>();
            if (baseAI != null)
            {
                baseAI.m_spawnMessage = "";
                baseAI.m_deathMessage = "";
                // Set through reflection by Field, so a field that does not exist on this game
                // build is logged and skipped instead of failing the registration.
                Field(baseAI, "m_viewRange", 90f);
            }
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                Field(ai, "m_alertRange", 90f);
                // The flee options are switched off or zeroed below.
                Field(ai, "m_fleeIfHurtWhenTargetCantBeReached", false);
                Field(ai, "m_fleeIfNotAlerted", false);
                Field(ai, "m_fleeIfLowHealth", 0f);
                Field(ai, "m_fleeTimeSinceHurt", 0f);
                Field(ai, "m_maxChaseDistance", 0f);
            }
            CharacterDrop drop = go.GetComponent<CharacterDrop>();
            // Clearing the drop list leaves Hafgufa with no loot.
            if (drop != null) drop.m_drops.Clear();
            // The cosmetic steps are wrapped in try blocks, so an error only logs a warning and
            // HafgufaFight is still added and the prefab registered.
            try { HafgufaLooks.Colour(go); }
            catch (Exception e) { Plugin.Log.LogWarning("Hafgufa's colours: " + e); }
            Eyes(go);
            try { HafgufaLooks.Dress(go); }
            catch (Exception e) { Plugin.Log.LogWarning("Hafgufa's looks: " + e); }
            go.AddComponent<HafgufaFight>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
            Plugin.Debug("Hafgufa made from Serpent");
        }

        // Item data is shared with the stock Serpent, so the longer copies are registered
        // as their own items.
        private static GameObject LongerBite(GameObject item)
        {
            // Anything that is not an item is returned unchanged, so the default item array keeps
            // its length and order.
            if (item == null || item.GetComponent<ItemDrop>() == null) return item;
            // Attacks whose AI range is over 10 are treated as long-range and handed to
            // SlowerTaunt instead of being lengthened.
            if (item.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiAttackRange > 10f)
            {
                // Long-range attacks are made slow and rare instead.
                return SlowerTaunt(item);
            }
            // The copy's name is derived from the source item. Looking it up first means a second
            // registration reuses the existing copy instead of cloning a duplicate.
            string name = "IoV_Hafgufa_" + item.name;
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                prefab = PrefabManager.Instance.CreateClonedPrefab(name, item);
                ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Ranges before the change, kept only for the debug line below.
                string before = shared.m_aiAttackRange.ToString("F1") + "/" + (shared.m_attack != null ? shared.m_attack.m_attackRange.ToString("F1") : "-");
                // Example: an AI range of 4 becomes 8 through StartBite, while an attack range of
                // 4 becomes 10 through Size. The AI therefore starts the bite well within the
                // distance the hit can reach.
                shared.m_aiAttackRange *= StartBite;
                shared.m_aiAttackRangeMin *= StartBite;
                if (shared.m_attack != null)
                {
                    shared.m_attack.m_attackRange *= Size;
                    shared.m_attack.m_attackHeight *= Size;
                    shared.m_attack.m_attackOffset *= Size;
                    shared.m_attack.m_attackRayWidth *= Size;
                }
                ItemManager.Instance.AddItem(new CustomItem(prefab, false));
                Plugin.Debug("Hafgufa's " + item.name + ": reach " + before + " -> " + shared.m_aiAttackRange.ToString("F1") + "/" + (shared.m_attack != null ? shared.m_attack.m_attackRange.ToString("F1") : "-"));
            }
            return prefab;
        }

        // At most once every 35 seconds, and never picked ahead of the other attacks.
        private static GameObject SlowerTaunt(GameObject item)
        {
            // Uses the same naming as LongerBite; the branch at the top of LongerBite sends any
            // one item down only one of the two paths.
            string name = "IoV_Hafgufa_" + item.name;
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab != null) return prefab;
            prefab = PrefabManager.Instance.CreateClonedPrefab(name, item);
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            float before = shared.m_aiAttackInterval;
            // Max keeps any longer interval: 10 seconds becomes 35, while 60 stays 60.
            shared.m_aiAttackInterval = Mathf.Max(shared.m_aiAttackInterval, 35f);
            shared.m_aiPrioritized = false;
            ItemManager.Instance.AddItem(new CustomItem(prefab, false));
            Plugin.Debug("Hafgufa's " + item.name + ": once every " + before.ToString("F0") + " s -> " + shared.m_aiAttackInterval.ToString("F0") + " s at most");
            return prefab;
        }

        /// <summary>
        /// Sets a possibly non-public field by name through HarmonyLib's AccessTools and logs the
        /// old and new value. The value's type must match the field, which is why the callers pass
        /// float literals and bools.
        /// </summary>
        internal static void Field(object on, string name, object value)
        {
            System.Reflection.FieldInfo f = AccessTools.Field(on.GetType(), name);
            if (f == null) { Plugin.Debug("Hafgufa: no " + name); return; }
            Plugin.Debug("Hafgufa: " + name + " " + f.GetValue(on) + " -> " + value);
            f.SetValue(on, value);
        }

        /// <summary>
        /// Walks every transform, inactive ones included, skipping any that carries a Renderer. It
        /// logs the bone names and takes the first name containing "head", ignoring case.
        /// </summary>
        private static void Eyes(GameObject go)
        {
            Transform head = null;
            List<string> bones = new List<string>();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t.GetComponent<Renderer>() != null) continue;
                bones.Add(t.name);
                if (head == null && t.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0)
                    head = t;
            }
            Plugin.Debug("Hafgufa's bones: " + string.Join(", ", bones.ToArray()));
            GameObject glow = new GameObject("IoV_BossGlow");
            // With no head bone, the light goes on the root at a local offset; that offset is
            // scaled with the already enlarged body.
            glow.transform.SetParent(head != null ? head : go.transform, false);
            glow.transform.localPosition = head != null ? Vector3.zero : new Vector3(0f, 1f, 2f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = SoulColour;
            light.range = 8f;
            light.intensity = 3f;
            light.shadows = LightShadows.None;
            Plugin.Debug("Hafgufa's eyes on " + (head != null ? head.name : "its root"));
        }

        // ---------- Rán's knots ----------

        // A glowing, fixed barrel buoy that can be broken with any tool.
        private static void RegisterBuoy()
        {
            // Prefers the Dvergr barrel and falls back to the plain barrel prefab; if neither
            // exists, the knots are skipped.
            string source = PrefabManager.Instance.GetPrefab("dvergrprops_barrel") != null
                ? "dvergrprops_barrel" : "barrell";
            if (PrefabManager.Instance.GetPrefab(source) == null)
            {
                Plugin.Log.LogWarning("No barrel: Rán's knots are left out.");
                return;
            }
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(Buoy, source);
            go.transform.localScale *= 1.6f;
            // It must stay where it is placed: no drops, no floating, no physics.
            foreach (DropOnDestroyed drop in go.GetComponentsInChildren<DropOnDestroyed>(true))
                UnityEngine.Object.DestroyImmediate(drop);
            foreach (Floating floating in go.GetComponentsInChildren<Floating>(true))
                UnityEngine.Object.DestroyImmediate(floating);
            foreach (ZSyncTransform sync in go.GetComponentsInChildren<ZSyncTransform>(true))
                UnityEngine.Object.DestroyImmediate(sync);
            foreach (Rigidbody body in go.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(body);
            Destructible destructible = go.GetComponent<Destructible>();
            if (destructible != null)
            {
                // With KnotPatch, every blow takes 26 to 36 percent of this 300, that is 78 to
                // 108. A knot therefore breaks in three or four blows.
                destructible.m_health = 300f;
                destructible.m_minToolTier = 0; // no axe needed
                // Nothing is spawned when the knot breaks.
                destructible.m_spawnWhenDestroyed = null;
            }
            ZNetView netView = go.GetComponent<ZNetView>();
            // Persistent so placed knots are saved with the world.
            if (netView != null) netView.m_persistent = true;
            HoverText hover = go.AddComponent<HoverText>();
            hover.m_text = "$iov_ranbuoy";
            BossKit.Tint(go, BossKit.Cast(new Color(0.08f, 0.2f, 0.24f), 0.7f, 0.8f), 0.3f, "Rán's knot");
            GameObject glow = new GameObject("IoV_KnotGlow");
            glow.transform.SetParent(go.transform, false);
            glow.transform.localPosition = Vector3.up * 1.2f;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = SoulColour;
            light.range = 9f;
            light.intensity = 2.6f;
            light.shadows = LightShadows.None;
            // RanKnot adds itself to the static loaded list while enabled, which the shield check
            // scans.
            go.AddComponent<RanKnot>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        }

        // ---------- The drowned ----------

        // Pale Wraiths with no loot that do not despawn by day.
        private static void RegisterDrowned()
        {
            if (PrefabManager.Instance.GetPrefab("Wraith") == null)
            {
                Plugin.Log.LogWarning("No Wraith: the drowned are left out.");
                return;
            }
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(Drowned, "Wraith");
            Character character = go.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = "$iov_drowned";
                character.m_faction = Character.Faction.SeaMonsters;
            }
            CharacterDrop drop = go.GetComponent<CharacterDrop>();
            if (drop != null) drop.m_drops.Clear();
            MonsterAI ai = go.GetComponent<MonsterAI>();
            // Set by reflection, so on a build without this field the drowned simply keep their
            // default behaviour.
            if (ai != null) Field(ai, "m_despawnInDay", false);
            BossKit.Tint(go, BossKit.Cast(new Color(0.7f, 0.92f, 1f), 0.6f, 1.15f), 0f, "the drowned");
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        }

        // ---------- Talking ----------

        internal static string SaevarLine(Player player)
        {
            // Once Hafgufa has fallen, Saevar's lines come from SpiritsIslet instead.
            if (Done) return SpiritsIslet.SaevarLine(player);
            if (!player.HaveSeenTutorial(ToldKey))
            {
                // The flag is set before the page and map are given, so the next talk takes the
                // reminder path below.
                player.SetSeenTutorial(ToldKey);
                Story.Tell(player, "$iov_t3_page", "$iov_t3_page_text");
                Story.Give(player, Map);
                return "$iov_valsaevar_t3";
            }
            // A player who lost their map gets a fresh copy.
            player.AddKnownText("$iov_t3_page", "$iov_t3_page_text");
            if (!Story.Has(player, Map)) Story.Give(player, Map);
            return "$iov_valsaevar_t3remind";
        }

        // ---------- Developer commands ----------

        internal static void Dev(string what, Terminal context)
        {
            // The local player may be null, for example on a dedicated server, so each case that
            // uses it checks first.
            Player player = Player.m_localPlayer;
            switch (what)
            {
                case "done":
                    Story.Set(DoneKey);
                    break;
                case "reset":
                    // Reset undoes every stage marker in turn: the global key, the player's told
                    // flag, and the stands, which are cleared and flagged for a pending reset.
                    if (ZoneSystem.instance != null) ZoneSystem.instance.RemoveGlobalKey(DoneKey);
                    if (player != null) RemoveSeen(player, ToldKey);
                    GraveyardStand.ClearAll();
                    GraveyardStand.resetPending = true;
                    break;
                case "start":
                    // Starting the rise needs a stand that is currently loaded near the player.
                    if (GraveyardStand.Current == null)
                    {
                        context.AddString("Not near the graveyard (iov_goto graveyard).");
                        return;
                    }
                    GraveyardStand.Current.Rise(true);
                    break;
                case "map":
                    if (player != null) Story.Give(player, Map);
                    break;
                case "boat":
                    GameObject ship = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("VikingShip") : null;
                    if (ship != null && player != null)
                    {
                        // Spawns a longship eight units ahead of the player, placed at water level
                        // and facing the player's heading.
                        Vector3 spot = player.transform.position + player.transform.forward * 8f;
                        spot.y = ZoneSystem.instance.m_waterLevel;
                        UnityEngine.Object.Instantiate(ship, spot, Quaternion.LookRotation(player.transform.forward));
                    }
                    break;
                default:
                    context.AddString("iov_t3 start | reset | done | map | boat");
                    return;
            }
            // The status line is printed after every handled case; the default case and a failed
            // start return early without it.
            context.AddString("T3 " + what + ": " + (Done ? "the net is torn" : Begun ? "the net holds (T2 done)" : "not begun (T2 not done)"));
        }

        private static void RemoveSeen(Player player, string key)
        {
            // Removes the key from the player's private set of shown tutorials. If the field is
            // missing or is not a HashSet, nothing happens.
            System.Reflection.FieldInfo f = AccessTools.Field(typeof(Player), "m_shownTutorials");
            HashSet<string> seen = f != null ? f.GetValue(player) as HashSet<string> : null;
            if (seen != null) seen.Remove(key);
        }

        // Near the graveyard a ship's health never drops below a fifth of its maximum.
        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        private static class KeepAfloatPatch
        {
            /// <summary>
            /// Only positive damage to an object carrying a Ship, within Area of a graveyard stand,
            /// is considered. Current health comes from the network object, defaulting to the
            /// prefab's maximum.
            /// </summary>
            private static void Prefix(WearNTear __instance, ref float damage)
            {
                if (damage <= 0f || __instance.GetComponent<Ship>() == null
                    || !GraveyardStand.Near(__instance.transform.position, RanNet.Area)) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                float hp = view.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health);
                // Example: maximum 1000, current 300, floor 200, cap 100. A hit of 150 is cut to
                // 100 and the ship stays at 200. Once health is at or below the floor, the cap is
                // 0 and every hit does nothing.
                float floor = __instance.m_health * 0.2f;
                float cap = Mathf.Max(0f, hp - floor);
                if (damage > cap)
                {
                    damage = cap;
                    Plugin.Debug("T3: the ship kept afloat at " + Mathf.RoundToInt(Mathf.Max(hp - cap, 0f)) + " of " + Mathf.RoundToInt(__instance.m_health));
                }
            }
        }

        // Hafgufa is never pushed back.
        [HarmonyPatch(typeof(Character), "ApplyPushback", new Type[] { typeof(Vector3), typeof(float) })]
        private static class NoPushbackPatch
        {
            private static bool Prefix(Character __instance)
            {
                // Returning false skips the original pushback, and only for characters carrying
                // HafgufaFight.
                return __instance == null || __instance.GetComponent<HafgufaFight>() == null;
            }
        }

        // Every blow at a knot takes a random 26-36% of its health, whatever the tool.
        [HarmonyPatch(typeof(Destructible), "Damage")]
        private static class KnotPatch
        {
            private static void Prefix(Destructible __instance, HitData hit)
            {
                if (__instance == null || hit == null || __instance.GetComponent<RanKnot>() == null) return;
                float cut = UnityEngine.Random.Range(0.26f, 0.36f) * __instance.m_health;
                // Every damage type on the hit is wiped and replaced by one plain value, and the
                // tool tier is raised. Neither the weapon's own damage mix nor its tier changes
                // what a blow does.
                hit.m_damage = default(HitData.DamageTypes);
                hit.m_damage.m_damage = cut;
                hit.m_toolTier = 100;
            }
        }

        /// <summary>
        /// Starts far in the past so the first shield line can play at once; afterwards it limits
        /// the line to one every 6 seconds.
        /// </summary>
        private static float shieldSaidAt = -100f;

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class NetShieldPatch
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || __instance.GetComponent<HafgufaFight>() == null)
                    return true;
                // While any knot stands near her, blows at her come to nothing.
                if (!RanKnot.AnyNear(__instance.transform.position, 250f)) return true;
                Character attacker = hit != null ? hit.GetAttacker() : null;
                // Only the local player's own hits trigger Rán's voice, so other attackers are
                // blocked silently.
                if (attacker == Player.m_localPlayer && Time.time - shieldSaidAt > 6f)
                {
                    shieldSaidAt = Time.time;
                    RanVoice.SayIfQuiet(Player.m_localPlayer, "$iov_ran_shielded", 4f);
                }
                return false; // all damage negated
            }
        }
    }

    /// <summary>Mark for one of Rán's knots; keeps a list of those loaded.</summary>
    internal class RanKnot : MonoBehaviour
    {
        /// <summary>
        /// A static list shared by every knot. OnEnable and OnDisable keep it to knots that are
        /// currently enabled, so unloaded knots no longer shield her.
        /// </summary>
        private static readonly List<RanKnot> loaded = new List<RanKnot>();
        private void OnEnable() { loaded.Add(this); }
        private void OnDisable() { loaded.Remove(this); }

        internal static bool AnyNear(Vector3 point, float range)
        {
            foreach (RanKnot knot in loaded)
                if (knot != null && Utils.DistanceXZ(knot.transform.position, point) < range) return true;
            return false;
        }

        internal static int CountNear(Vector3 point, float range)
        {
            int n = 0;
            foreach (RanKnot knot in loaded)
                if (knot != null && Utils.DistanceXZ(knot.transform.position, point) < range) n++;
            return n;
        }

        internal static List<RanKnot> Near(Vector3 point, float range)
        {
            List<RanKnot> found = new List<RanKnot>();
            foreach (RanKnot knot in loaded)
                if (knot != null && Utils.DistanceXZ(knot.transform.position, point) < range) found.Add(knot);
            return found;
        }
    }

    // ---------- The boss fight: Hafgufa ----------

    /// <summary>
    /// Hafgufa's fight: a second stage at half health makes her shine; when she falls the
    /// story is marked done and the sea around her bursts with light and sound.
    /// </summary>
    internal class HafgufaFight : BossFight
    {
        protected override string StageKey { get { return "IoV_HafgufaStage"; } }
        /// <summary>
        /// A single threshold, so the fight has one extra stage, entered at half health.
        /// </summary>
        private static readonly float[] stages = new float[] { 0.5f };
        protected override float[] Thresholds { get { return stages; } }

        internal int CurrentStage { get { return Stage; } }

        /// <summary>
        /// The shine is on only from stage 1 onward.
        /// </summary>
        protected override void Everywhere(int stage) { Shine(stage >= 1, 3f, 8f); }

        /// <summary>
        /// Returns the same 1.8 for every hit, whatever its source.
        /// </summary>
        internal override float HurtScale(HitData hit) { return 1.8f; }

        internal override void AttackStarted()
        {
            Humanoid humanoid = body as Humanoid;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            Plugin.Debug("T3: Hafgufa attacks with " + (weapon != null && weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : (weapon != null ? weapon.m_shared.m_name : "?")));
        }

        /// <summary>
        /// Matches the LastLight light that RanNet.Register creates.
        /// </summary>
        protected override string LastLight { get { return "IoV_HafgufaLastLight"; } }

        /// <summary>
        /// The base handling runs first, and then the done key is set, so Saevar and the developer
        /// status report the net as torn.
        /// </summary>
        internal override void Fallen()
        {
            base.Fallen();
            Story.Set(RanNet.DoneKey);
            Vector3 spot = transform.position;
            // Effects are placed on the sea surface above her body; without a ZoneSystem, her own
            // height is used instead.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : spot.y;
            Vector3 surface = new Vector3(spot.x, sea, spot.z);
            BossKit.Effect("vfx_serpent_death", surface);
            for (int i = 0; i < 4; i++)
                BossKit.Effect("vfx_WaterImpact_VikingShip", surface + transform.forward * (i * 6f - 6f));
            GameObject beam = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(RanNet.EndBeam) : null;
            if (beam != null) UnityEngine.Object.Instantiate(beam, surface, Quaternion.identity);
            BossKit.Effect("sfx_frozenking_spirit_death", surface);
            BossKit.Effect("sfx_deepnorth_gate_activate", surface);
            Plugin.Debug("T3: Hafgufa falls; the net is torn");
        }
    }
}
