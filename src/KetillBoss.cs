/*
 * Gives a boss creature its drowned look, chest glow, optional cape and fight behaviour, and
 * registers the effect prefabs his fight spawns. Setup runs once on his prefab: it scales him,
 * sets his health, recolours his materials, adds the glow light and the KetillFight component, and
 * clones the Tide, Bolt and LastLight prefabs if they are not yet registered. KetillFight then
 * drives the fight in three stages. The stage number lives on his network object, so every client
 * sees it, but only the owner advances it and casts attacks. Harmony patches on Attack and
 * Character feed swing start and land events into KetillFight, add poison to his slashes, and
 * stage his death.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// The boss Ketill: his drowned look, the glow in his chest, his cape, the prefabs his fight
    /// spawns, and the patches for his attacks, his blade and his death.
    /// </summary>
    internal static class KetillBoss
    {
        /// <summary>
        /// Prefab names for the slam area, the lightning strike and the death light. Each is
        /// registered once by its Register method and looked up again by this name when spawned.
        /// </summary>
        internal const string Tide = "IoV_KetillTide";
        internal const string Bolt = "IoV_KetillBolt";
        internal const string LastLight = "IoV_KetillLastLight";
        /// <summary>
        /// Name of the child object that holds his chest light. AddGlow creates it,
        /// KetillFight.Awake finds its Light by this name, and DeathPatch finds it to place the
        /// last light.
        /// </summary>
        internal const string GlowChild = "IoV_KetillGlow";

        /// <summary>
        /// One colour shared by the chest glow and the death light, so the two match.
        /// </summary>
        internal static readonly Color Glow = new Color(0.35f, 1f, 0.72f);

        internal const float Scale = 1.3f;
        internal const float Health = 700f;
        /// <summary>
        /// Compared against Random.value in PoisonBladePatch: a roll below 0.3 poisons, so roughly
        /// three slashing hits in ten.
        /// </summary>
        private const float PoisonChance = 0.3f;

        private const float PoisonAmount = 20f;

        /// <summary>
        /// Layers the ground probe can hit; water is not among them, and Ground rejects low hits
        /// separately.
        /// </summary>
        private static readonly int groundMask = LayerMask.GetMask(
            "Default", "static_solid", "terrain", "piece");

        /// <summary>
        /// Prefab names of the draugr that lie down when he dies; this includes the elite, which he
        /// never raises himself.
        /// </summary>
        private static readonly string[] crewNames = { "Draugr", "Draugr_Ranged", "Draugr_Elite" };

        /// <summary>
        /// Colour shift for his materials: each colour moves 55% toward a sea green that grows
        /// lighter with the source's brightness, then darkens by 15%, keeping alpha.
        /// </summary>
        private static Color Drowned(Color c)
        {
            // Perceived brightness from the usual 0.3/0.59/0.11 weights. For white (1,1,1) this
            // gives 1, so sea is (0.2,0.36,0.3)×1.75 = (0.35,0.63,0.525), and the result is about
            // (0.55,0.68,0.63).
            float luma = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            Color sea = new Color(0.2f, 0.36f, 0.3f) * (0.55f + luma * 1.2f);
            Color kept = Color.Lerp(c, sea, 0.55f) * 0.85f;
            kept.a = c.a;
            return kept;
        }

        // --- look, scale, effects, and the fight objects ---------------------------------------

        internal static void Setup(GameObject go)
        {
            // Multiplies rather than sets, so any scale already on the prefab is kept and grows by
            // 30%.
            go.transform.localScale = go.transform.localScale * Scale;

            Humanoid body = go.GetComponent<Humanoid>();
            if (body != null)
            {
                body.m_health = Health;
                BossKit.Steady(body, "Ketill");
            }

            // Look, glow and cape must come before KetillFight is added, because its Awake looks
            // up the glow child by name.
            Look(go);
            AddGlow(go);
            Cape(go, body);

            go.AddComponent<KetillFight>();
            // The three Register calls each return early when their prefab already exists, so
            // calling Setup again does not register duplicates.
            RegisterTide();
            RegisterBolt();
            RegisterLastLight();
        }

        private static void Look(GameObject go)
        {
            // With no graphics device, as on a headless server, there are no materials worth
            // recolouring, so the step is skipped.
            if (UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }
            try
            {
                Recolor.Shift shift = Drowned;
                // Includes inactive renderers so that hidden parts such as armour variants get the
                // same look.
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle renderers are left alone so effects keep their own colours.
                    if (r is ParticleSystemRenderer)
                    {
                        continue;
                    }

                    // sharedMaterials returns an array; it is edited in place and written back
                    // whole, because changing elements alone does not reach the renderer.
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        // A null result means that material could not be recoloured; its slot
                        // keeps the original.
                        Material m = Recolor.Material(mats[i], shift);
                        if (m == null)
                        {
                            continue;
                        }
                        if (m.HasProperty("_Glossiness"))
                        {
                            // Raises smoothness to at least 0.55 for a wet sheen; glossier
                            // materials keep their own value.
                            m.SetFloat("_Glossiness", Mathf.Max(m.GetFloat("_Glossiness"), 0.55f));
                        }
                        mats[i] = m;
                    }
                    r.sharedMaterials = mats;
                }
            }
            catch (Exception ex)
            {
                // Any failure during recolouring only costs him the look; the rest of Setup still
                // runs.
                Plugin.Log.LogWarning("Could not give Ketill his drowned look: " + ex.Message);
            }
        }

        private static void AddGlow(GameObject go)
        {
            // Prefers the upper spine, falling back down the chain, so the light sits in his chest
            // on most humanoid rigs.
            Transform chest = Bone(go.transform, "Spine2") ?? Bone(go.transform, "Spine1")
                              ?? Bone(go.transform, "Spine");
            GameObject glowObject = new GameObject(GlowChild);
            if (chest != null)
            {
                glowObject.transform.SetParent(chest, false);
                glowObject.transform.localPosition = Vector3.zero;
            }
            else
            {
                glowObject.transform.SetParent(go.transform, false);
                // Without a spine bone, the light goes to roughly chest height on the root: 1.4 m
                // up and 0.25 m forward.
                glowObject.transform.localPosition = new Vector3(0f, 1.4f, 0.25f);
            }

            Light light = glowObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Glow;
            light.range = 3.5f;
            light.intensity = 1.4f;
            // Shadows are off; it is a small point light that moves with him.
            light.shadows = LightShadows.None;
            Plugin.Debug("Ketill's glow on " + (chest != null ? chest.name : "his root"));
        }

        /// <summary>
        /// Depth-first search over the whole hierarchy, inactive objects included, returning the
        /// first transform with exactly this name, or null. Also used to find the glow child by
        /// name.
        /// </summary>
        internal static Transform Bone(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name)
                {
                    return t;
                }
            }
            return null;
        }

        /// The seafarer cape among his default items, but only when its skin has as many bones
        /// as his body model.
        private static void Cape(GameObject go, Humanoid body)
        {
            // The cape prefab is looked up by name; without it, the humanoid, VisEquipment or its
            // body model, he simply goes without.
            GameObject prefab = PrefabManager.Instance.GetPrefab("IoV_SeafarerCape");
            VisEquipment visEquipment = go.GetComponent<VisEquipment>();
            if (prefab == null || body == null || visEquipment == null || visEquipment.m_bodyModel == null)
            {
                Plugin.Debug("Ketill: no cape (nothing to wear it on)");
                return;
            }

            ItemDrop item = prefab.GetComponent<ItemDrop>();
            // Only an item with an attach_skin child has a skinned mesh to check.
            Transform attached = item != null ? prefab.transform.Find("attach_skin") : null;
            SkinnedMeshRenderer skin = attached != null
                ? attached.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            // A skinned cape is bound to its bones by index, so it only fits a body whose bone
            // count matches.
            if (skin == null || skin.bones.Length != visEquipment.m_bodyModel.bones.Length)
            {
                Plugin.Debug("Ketill: no cape (his skeleton isn't a player's: "
                             + (skin != null ? $"{skin.bones.Length} vs {visEquipment.m_bodyModel.bones.Length}" : "no cape skin") + ")");
                return;
            }

            // Appends the cape to his existing default items, treating a null array as empty.
            List<GameObject> worn = new List<GameObject>(body.m_defaultItems ?? new GameObject[0]) { prefab };
            body.m_defaultItems = worn.ToArray();
            Plugin.Debug("Ketill wears a Brim cape");
        }

        /// The Tide: a copy of a ground-slam area with its looks stripped, set to his own reach
        /// and damage.
        private static void RegisterTide()
        {
            // Registered once; later Setup calls find the prefab and stop here.
            if (PrefabManager.Instance.GetPrefab(Tide) != null)
            {
                return;
            }
            // Prefers the troll's ground-slam area and falls back to Bonemass's; if neither exists
            // there is no Tide, and AttackLanded's Spawn then finds nothing.
            string template = PrefabManager.Instance.GetPrefab("troll_groundslam_aoe") != null
                ? "troll_groundslam_aoe" : "bonemass_aoe";
            if (PrefabManager.Instance.GetPrefab(template) == null)
            {
                return;
            }

            GameObject go = PrefabManager.Instance.CreateClonedPrefab(Tide, template);
            NoLooks(go);
            Aoe aoe = go.GetComponentInChildren<Aoe>(true);
            if (aoe != null)
            {
                float reach = 5f;
                // When the area is sized by radius and not by a collider, the visual scale follows
                // the new reach. A template radius of 4 m becomes scale ×1.25 for the 5 m reach.
                if (aoe.m_radius > 0.5f && aoe.m_useCollider == null)
                {
                    go.transform.localScale = go.transform.localScale * (reach / aoe.m_radius);
                }
                Plugin.Debug($"Ketill's tide from {template}: its reach was {aoe.m_radius} m, now {reach} m");
                aoe.m_radius = reach;
                // Replaces all template damage with 32 blunt and clears per-level damage, so his
                // level does not scale the slam.
                aoe.m_damage = new HitData.DamageTypes { m_blunt = 32f };
                // Keeps the template's knockback if it is already stronger than 40.
                aoe.m_attackForce = Mathf.Max(aoe.m_attackForce, 40f);
                aoe.m_damagePerLevel = new HitData.DamageTypes();
                aoe.m_hitFriendly = false;
                aoe.m_hitOwner = false;
                // Stops the area from taking its damage from an attack, so the values set here are
                // the ones used.
                aoe.m_useAttackSettings = false;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        }

        /// Turns off a clone's particles and lights.
        private static void NoLooks(GameObject go)
        {
            // Emission is switched off on every particle system. Child objects are also
            // deactivated, but never the root, since that would disable the whole clone.
            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule emit = p.emission;
                emit.enabled = false;
                if (p.gameObject != go)
                {
                    p.gameObject.SetActive(false);
                }
            }
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }
        }

        /// The Bolt: lightning on where you stood, a beat late.
        private static void RegisterBolt()
        {
            // Skips when already registered, or when the lightning template it clones from is
            // missing.
            if (PrefabManager.Instance.GetPrefab(Bolt) != null
                || PrefabManager.Instance.GetPrefab("lightningAOE") == null)
            {
                return;
            }

            GameObject go = PrefabManager.Instance.CreateClonedPrefab(Bolt, "lightningAOE");
            // Every damage area in the clone gets the same 40 lightning with no per-level growth;
            // friends and owner are spared.
            foreach (Aoe aoe in go.GetComponentsInChildren<Aoe>(true))
            {
                aoe.m_damage = new HitData.DamageTypes { m_lightning = 40f };
                aoe.m_damagePerLevel = new HitData.DamageTypes();
                aoe.m_hitFriendly = false;
                aoe.m_hitOwner = false;
                aoe.m_useAttackSettings = false;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        }

        /// The fading light left where he falls.
        private static void RegisterLastLight()
        {
            if (PrefabManager.Instance.GetPrefab(LastLight) != null)
            {
                return;
            }

            // The empty prefab starts with a mesh, mesh filter and collider; these are removed so
            // only the light remains.
            GameObject go = PrefabManager.Instance.CreateEmptyPrefab(LastLight);
            // DestroyImmediate is used because the prefab is not a live scene object whose
            // deferred destruction would be processed.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshFilter>());
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());

            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Glow;
            light.range = 8f;
            light.intensity = 4f;
            light.shadows = LightShadows.None;
            // FadingLight is added after the Light exists on the same object.
            go.AddComponent<FadingLight>();

            TimedDestruction t = go.AddComponent<TimedDestruction>();
            t.m_timeout = 6f;
            // Triggering on awake starts the 6 s countdown as soon as an instance appears, so each
            // last light removes itself.
            t.m_triggerOnAwake = true;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        }

        /// <summary>
        /// Instantiates a registered scene prefab at a point with no rotation; an unknown name or
        /// missing scene does nothing.
        /// </summary>
        internal static void Effect(string name, Vector3 at)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (p != null)
            {
                UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
            }
        }

        /// <summary>
        /// Like Effect, but it also sets every damage area in the new object to him as owner with
        /// zero velocity, so their damage is his and their friend and owner rules apply relative to
        /// him.
        /// </summary>
        internal static void Spawn(string name, Vector3 at, Character owner)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (p == null)
            {
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
            foreach (Aoe aoe in go.GetComponentsInChildren<Aoe>(true))
            {
                aoe.Setup(owner, Vector3.zero, -1f, null, null, null);
            }
        }

        /// <summary>
        /// Probes downward from 8 m above the point over 20 m, so it finds a surface from 8 m above
        /// to 12 m below. It returns null when nothing is hit or the hit is within 0.2 m above the
        /// water level or lower. The water level defaults to 30 when there is no zone system.
        /// </summary>
        internal static Vector3? Ground(Vector3 p)
        {
            RaycastHit hit;
            if (!Physics.Raycast(p + Vector3.up * 8f, Vector3.down, out hit, 20f, groundMask))
            {
                return null;
            }
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            return hit.point.y < water + 0.2f ? (Vector3?)null : hit.point;
        }

        private static KetillFight FightOf(Humanoid character)
        {
            // Null for a null character or any character without a KetillFight, which limits the
            // attack patches to him.
            return character != null ? character.GetComponent<KetillFight>() : null;
        }

        /// His crew near where he fell lie down with him, one after another.
        private static IEnumerator CrewLiesDown(Vector3 where)
        {
            // The 1.5 s wait lets the death effects play first.
            yield return new WaitForSeconds(1.5f);
            // Walks a copy of the character list, so the loop keeps its own snapshot across the
            // half-second yields.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                // Only living draugr of the listed kinds within 35 m of where he fell are let go.
                if (c == null || c.IsDead()
                    || Array.IndexOf(crewNames, Utils.GetPrefabName(c.gameObject)) < 0
                    || Vector3.Distance(c.transform.position, where) > 35f)
                {
                    continue;
                }
                Effect("vfx_ghost_death", c.transform.position + Vector3.up * 1.2f);
                BossKit.LetGo(c);
                // Half a second between each, so they go down one after another.
                yield return new WaitForSeconds(0.5f);
            }
        }

        // --- his hands (patches) ------------------------------------------------------------

        private static readonly FieldInfo attackCharacter = AccessTools.Field(typeof(Attack), "m_character");

        [HarmonyPatch(typeof(Attack), "Start")]
        private static class SlamStartPatch
        {
            /// <summary>
            /// Postfix on Attack.Start; the character argument is the attacker, and a false result
            /// means no attack began, so nothing is signalled.
            /// </summary>
            private static void Postfix(Humanoid character, bool __result)
            {
                if (!__result)
                {
                    return;
                }
                KetillFight fight = FightOf(character);
                if (fight != null)
                {
                    fight.AttackStarted();
                }
            }
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class SlamTriggerPatch
        {
            private static void Postfix(Attack __instance)
            {
                // The reflected m_character field may be missing; then the landing signal is not
                // sent.
                if (attackCharacter == null)
                {
                    return;
                }
                // OnAttackTrigger has no character parameter, so the attacker is read from the
                // attack's field.
                KetillFight fight = FightOf(attackCharacter.GetValue(__instance) as Humanoid);
                if (fight != null)
                {
                    fight.AttackLanded();
                }
            }
        }

        /// His blade carries a drowning: on a slashing hit, a chance that the target is poisoned.
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class PoisonBladePatch
        {
            private static void Prefix(HitData hit)
            {
                // Only hits that carry slash damage can carry the poison.
                if (hit == null || hit.m_damage.m_slash <= 0f)
                {
                    return;
                }
                Character attacker = hit.GetAttacker();
                // Matches by prefab name, so any instance of his prefab counts; the random roll
                // comes last, after the cheaper checks.
                if (attacker == null || Utils.GetPrefabName(attacker.gameObject) != "IoV_Ketill"
                    || UnityEngine.Random.value >= PoisonChance)
                {
                    return;
                }
                // Added in a prefix so the poison is part of the hit that Damage goes on to
                // process.
                hit.m_damage.m_poison += PoisonAmount;
            }
        }

        /// His death: a last light where his glow was, ghostly effects, his crew lie down,
        /// and a line for whoever stands near.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DeathPatch
        {
            private static void Prefix(Character __instance)
            {
                // A prefix on every character's death, filtered to his prefab name.
                if (__instance == null || Utils.GetPrefabName(__instance.gameObject) != "IoV_Ketill")
                {
                    return;
                }

                // The glow child is found by name anywhere under him, so the last light appears
                // where his chest light was.
                Transform glow = Bone(__instance.transform, GlowChild);
                GameObject lastLight = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(LastLight) : null;
                // Without the glow, the light goes 1 m above his root.
                Vector3 at = glow != null ? glow.position : __instance.transform.position + Vector3.up;
                if (lastLight != null)
                {
                    UnityEngine.Object.Instantiate(lastLight, at, Quaternion.identity);
                }
                Effect("vfx_blob_death", at);
                Effect("vfx_ghost_death", at);
                Effect("vfx_ghost_death", at + Vector3.up * 0.8f);
                Effect("sfx_ghost_death", at);

                if (Plugin.Instance != null)
                {
                    // The coroutine runs on the plugin, which outlives his object.
                    Plugin.Instance.StartCoroutine(CrewLiesDown(__instance.transform.position));
                }
                Player player = Player.m_localPlayer;
                // Only a local player within 60 m of his body gets the centre-screen line.
                if (player != null && Vector3.Distance(player.transform.position,
                        __instance.transform.position) < 60f)
                {
                    player.Message(MessageHud.MessageType.Center,
                        Texts.Get("iov_story_says", new[] { "$iov_ketill", "$iov_ketill_death" }));
                }
                Plugin.Debug("Ketill falls");
            }
        }
    }

    /// <summary>
    /// Runs the fight for one Ketill instance. The stage, 0 to 2, is kept on his network object,
    /// and every client reads it each frame for glow, speech, storm and pace. Only the owner keeps
    /// him wet, advances the stage by health, raises the crew and casts the bolts. The two attack
    /// patches call AttackStarted and AttackLanded, which share the slamming flag to turn one swing
    /// into a Tide slam.
    /// </summary>
    internal class KetillFight : MonoBehaviour
    {
        /// <summary>
        /// The key of the stage number on his network object.
        /// </summary>
        private const string StageKey = "IoV_KetillStage";
        /// <summary>
        /// Health fractions for the stages: at or below two thirds he raises his crew (stage 1),
        /// and at or below one third he is cursed (stage 2).
        /// </summary>
        private const float CrewAt = 0.6666667f;
        private const float CurseAt = 0.33333334f;
        /// <summary>
        /// Seconds between Tide slams, shorter once cursed.
        /// </summary>
        private const float SlamEvery = 22f;
        private const float SlamEveryCursed = 15f;
        private const float SlamReach = 5f;
        /// <summary>
        /// A bolt comes every 8 to 12 s; it lands 1.8 s after the warning and is cast only at a
        /// target within 30 m.
        /// </summary>
        private const float BoltEveryMin = 8f;
        private const float BoltEveryMax = 12f;
        private const float BoltWarning = 1.8f;
        private const float BoltReach = 30f;
        /// <summary>
        /// The slam lands 1.6 × 1.3 = 2.08 m in front of him.
        /// </summary>
        private const float SlamAhead = 1.6f;
        /// <summary>
        /// The storm is forced only while the local player is within 60 m of him.
        /// </summary>
        private const float StormReach = 60f;

        private Character body;
        private ZNetView nview;
        private Light glow;
        private bool introduced;
        /// <summary>
        /// Set once the cursed speed boost is applied, so it is never compounded.
        /// </summary>
        private bool cursedPace;
        /// <summary>
        /// Set by AttackStarted and cleared by AttackLanded; it marks the one swing that becomes a
        /// slam.
        /// </summary>
        private bool slamming;
        /// <summary>
        /// Whether this component is the one forcing the storm; Storm changes the environment only
        /// when the wish changes.
        /// </summary>
        private bool forcedStorm;
        /// <summary>
        /// -1 means no stage has been seen yet, so the first stage this client reads is recorded
        /// without being announced.
        /// </summary>
        private int seenStage = -1;
        private float nextSlam;
        private float nextBolt;
        private float nextWet;
        private float walkSpeed;
        private float runSpeed;

        private void Awake()
        {
            body = GetComponent<Character>();
            nview = GetComponent<ZNetView>();
            Transform g = KetillBoss.Bone(transform, KetillBoss.GlowChild);
            glow = g != null ? g.GetComponent<Light>() : null;
            if (body != null)
            {
                // Base speeds are kept so the cursed boost is always 1.2 × these values.
                walkSpeed = body.m_speed;
                runSpeed = body.m_runSpeed;
            }
            // The first slam is held off for 6 s and the first bolt check for 3 s. nextWet starts
            // at 0, so wetness is applied on the owner's first Run.
            nextSlam = Time.time + 6f;
            nextBolt = Time.time + 3f;
        }

        /// <summary>
        /// Reads the shared stage from his network object, and 0 whenever the view is missing or
        /// invalid.
        /// </summary>
        private int Stage => nview != null && nview.IsValid() ? nview.GetZDO().GetInt(StageKey, 0) : 0;

        private void Update()
        {
            if (body == null || nview == null || !nview.IsValid())
            {
                return;
            }

            int stage = Stage;
            // The glow follows the stage on every client, owner or not.
            Shine(stage);

            if (seenStage < 0)
            {
                seenStage = stage;
            }
            else if (stage != seenStage)
            {
                seenStage = stage;
                // Announces each stage change this client sees, by key, as "$iov_ketill_stage_1"
                // and so on.
                Say("$iov_ketill_stage_" + stage);
            }

            // The intro is spoken once per component when he is alerted or has a target and the
            // local player is within 25 m. It is said only if he is still in stage 0 then, but it
            // is marked as done either way.
            if (!introduced && Engaged() && LocalPlayerWithin(25f))
            {
                introduced = true;
                if (stage == 0)
                {
                    Say("$iov_ketill_intro");
                }
            }

            // Wanted only in stage 2, while he lives and the local player is near; Storm handles
            // the change itself.
            Storm(stage >= 2 && !body.IsDead() && LocalPlayerWithin(StormReach));

            if (stage >= 2 && !cursedPace)
            {
                cursedPace = true;
                body.m_speed = walkSpeed * 1.2f;
                body.m_runSpeed = runSpeed * 1.2f;
            }

            // Everything below changes the fight, so only the owner of his network object runs it.
            if (!nview.IsOwner() || body.IsDead())
            {
                return;
            }
            Run(stage);
        }

        private void OnDestroy()
        {
            Storm(false);
        }

        private void Shine(int stage)
        {
            if (glow == null)
            {
                return;
            }
            bool cursed = stage >= 2;
            // A 0–1 sine pulse: slow in the calm stages, where intensity runs 1.1–1.6, and about
            // three times faster when cursed, where it runs 2.2–3.5 and the range grows to 6 m.
            float pulse = Mathf.Sin(Time.time * (cursed ? 6f : 2f)) * 0.5f + 0.5f;
            glow.intensity = cursed ? 2.2f + pulse * 1.3f : 1.1f + pulse * 0.5f;
            glow.range = cursed ? 6f : 3.5f;
        }

        // --- the fight: keeps him wet, turns the stages, casts the bolts --------------------

        private void Run(int stage)
        {
            // Every 20 s he is made wet again, unless the status effect is already on him.
            if (Time.time >= nextWet)
            {
                nextWet = Time.time + 20f;
                SEMan seman = body.GetSEMan();
                int wet = "Wet".GetStableHashCode();
                if (seman != null && !seman.HaveStatusEffect(wet))
                {
                    seman.AddStatusEffect(wet, true);
                }
            }

            float hp = body.GetHealthPercentage();
            // The stage steps at most once per frame, because stage is read before SetStage. A big
            // hit from 100% to 20% gives stage 1 and the crew on one frame, and stage 2 on the
            // next.
            if (stage == 0 && hp <= CrewAt)
            {
                SetStage(1);
                StartCoroutine(RaiseCrew());
            }
            else if (stage == 1 && hp <= CurseAt)
            {
                SetStage(2);
                // The first cursed bolt comes 2.5 s after the curse, not after a full cycle.
                nextBolt = Time.time + 2.5f;
            }

            if (stage >= 2 && Time.time >= nextBolt)
            {
                // The timer is reset before the range check, so an out-of-range target still costs
                // a full cycle.
                nextBolt = Time.time + UnityEngine.Random.Range(BoltEveryMin, BoltEveryMax);
                Character target = Target();
                if (target != null && Vector3.Distance(target.transform.position, transform.position) < BoltReach)
                {
                    // The bolt aims at where the target stands now; moving during the warning
                    // avoids it.
                    StartCoroutine(Strike(target.transform.position));
                }
            }
        }

        private void SetStage(int stage)
        {
            // Written to the network object so every client's Update picks up the new stage.
            nview.GetZDO().Set(StageKey, stage);
            Plugin.Debug($"Ketill: stage {stage} at {Mathf.RoundToInt(body.GetHealthPercentage() * 100f)}% health");
        }

        private bool Engaged()
        {
            BaseAI ai = body.GetBaseAI();
            // Engaged means his AI is alerted or has a creature target.
            return ai != null && (ai.IsAlerted() || ai.GetTargetCreature() != null);
        }

        private Character Target()
        {
            BaseAI ai = body.GetBaseAI();
            Character t = ai != null ? ai.GetTargetCreature() : null;
            // Prefers the AI's living target; otherwise, if engaged, the closest player within 30
            // m.
            if (t != null && !t.IsDead())
            {
                return t;
            }
            return Engaged() ? Player.GetClosestPlayer(transform.position, BoltReach) : null;
        }

        // --- the slam: the Tide on the ground in front of him ------------------------------

        /// Called from the attack patches in KetillBoss when a swing begins.
        internal void AttackStarted()
        {
            // Only the owner starts a slam, only when the cooldown has passed, and only against a
            // target within 5 m.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || body.IsDead()
                || Time.time < nextSlam)
            {
                return;
            }

            Character target = Target();
            if (target == null || Vector3.Distance(target.transform.position, transform.position) > SlamReach)
            {
                return;
            }
            slamming = true;
            // The cooldown starts when the swing begins, whether or not it lands.
            nextSlam = Time.time + (Stage >= 2 ? SlamEveryCursed : SlamEvery);

            KetillBoss.Effect("sfx_sledge_swing", transform.position);
            // The warning effect marks the spot before the swing lands.
            KetillBoss.Effect("vfx_prespawn", SlamPoint());
        }

        /// Called from the attack patches in KetillBoss when a swing lands.
        internal void AttackLanded()
        {
            // The flag is cleared before the owner check, so a landing never turns a later,
            // unrelated swing into a slam.
            if (!slamming)
            {
                return;
            }
            slamming = false;
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            Vector3 at = SlamPoint();
            KetillBoss.Effect("vfx_sledge_iron_hit", at);
            KetillBoss.Effect("sfx_sledge_iron_hit", at);
            // The Tide is spawned with him as owner, so his own area spares him and his friends.
            KetillBoss.Spawn(KetillBoss.Tide, at, body);
            Plugin.Debug("Ketill: tide slam");
        }

        private Vector3 SlamPoint()
        {
            Vector3 p = transform.position + transform.forward * SlamAhead * 1.3f;
            Vector3? g = KetillBoss.Ground(p);
            // When there is no dry ground ahead, the slam lands where he stands.
            return g ?? transform.position;
        }

        // --- the crew raise: draugr from the ground around him --------------------------------

        /// The draugr he raises, in order.
        private static readonly string[] Crew = { "Draugr", "Draugr", "Draugr_Ranged" };

        /// The level of each raised draugr, by the same order.
        private static readonly int[] CrewLevel = { 1, 2, 1 };

        /// Marks a spot for each of the crew on dry ground around him, then raises them there,
        /// facing him and alerted.
        private IEnumerator RaiseCrew()
        {
            // Spots are picked and marked first; the crew appears only after the warning.
            List<Vector3> raisedAt = new List<Vector3>();
            float start = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < Crew.Length; i++)
            {
                // Three crew spread evenly, 120° apart, from a random start angle.
                float angle = start + i * 360f / Crew.Length;
                // The first radius with ground under it.
                Vector3? at = null;
                // Tries 5 m, then 3.5 m, then 2.5 m out, and stops at the first with dry ground; a
                // direction with none is skipped.
                foreach (float reach in new[] { 5f, 3.5f, 2.5f })
                {
                    Vector3 wish = transform.position
                        + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * reach;
                    at = KetillBoss.Ground(wish);
                    if (at.HasValue)
                    {
                        break;
                    }
                }
                if (at == null)
                {
                    continue;
                }
                raisedAt.Add(at.Value);
                KetillBoss.Effect("vfx_prespawn", at.Value);
            }
            yield return new WaitForSeconds(2.2f);
            // After the 2.2 s wait, the raise is abandoned if he or the scene is gone.
            if (ZNetScene.instance == null || nview == null || !nview.IsValid())
            {
                yield break;
            }

            // Prefab and level are taken by position in raisedAt. If a spot was skipped, the later
            // crew types move down one place and the last type in Crew is not raised.
            for (int i = 0; i < raisedAt.Count; i++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(Crew[i]);
                if (prefab == null)
                {
                    continue;
                }
                KetillBoss.Effect("vfx_DraugrSpawn", raisedAt[i]);
                Vector3 toward = transform.position - raisedAt[i];
                toward.y = 0f;
                // Raised 0.2 m above the ground, facing him on the horizontal; a spot almost under
                // him keeps the default rotation.
                GameObject go = UnityEngine.Object.Instantiate(prefab, raisedAt[i] + Vector3.up * 0.2f,
                    toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward) : Quaternion.identity);
                Character ch = go.GetComponent<Character>();
                if (ch != null)
                {
                    ch.SetLevel(CrewLevel[i]);
                }
                BaseAI ai = go.GetComponent<BaseAI>();
                if (ai != null)
                {
                    ai.Alert();
                }
            }
            Plugin.Debug($"Ketill: {raisedAt.Count} of his crew rise");
        }

        // --- the bolt: lightning where the target stood ------------------------------------

        private IEnumerator Strike(Vector3 where)
        {
            Vector3? ground = KetillBoss.Ground(where);
            // Falls back to the exact position when there is no dry ground under it.
            Vector3 at = ground ?? where;
            KetillBoss.Effect("vfx_prespawn", at);
            KetillBoss.Effect("sfx_StaffLightning_charge", at);
            yield return new WaitForSeconds(BoltWarning);
            // The bolt is called off if he died or his view became invalid during the warning.
            if (nview == null || !nview.IsValid() || body == null || body.IsDead())
            {
                yield break;
            }
            KetillBoss.Spawn(KetillBoss.Bolt, at, body);
        }

        private void Storm(bool want)
        {
            EnvMan env = EnvMan.instance;
            Player player = Player.m_localPlayer;
            // Nothing happens without an environment manager, or when the wish matches the current
            // state.
            if (env == null || want == forcedStorm)
            {
                return;
            }
            // While the local player carries a piece, the storm is not started; forcedStorm stays
            // false, so it is tried again on later frames.
            if (want && player != null && Story.CarriesPiece(player))
            {
                return;
            }
            forcedStorm = want;
            // Ending is recorded, but while the player carries a piece the forced environment is
            // left in place.
            if (!want && player != null && Story.CarriesPiece(player))
            {
                return;
            }
            // An empty name clears the forced environment.
            env.SetForceEnvironment(want ? "ThunderStorm" : "");
            Plugin.Debug("Ketill's storm " + (want ? "comes" : "goes"));
        }

        // --- telling -----------------------------------------------------------------------

        private bool LocalPlayerWithin(float range)
        {
            Player player = Player.m_localPlayer;
            return player != null && Vector3.Distance(player.transform.position, transform.position) < range;
        }

        private void Say(string line)
        {
            // Lines are shown only to a local player within 40 m.
            if (Chat.instance == null || !LocalPlayerWithin(40f))
            {
                return;
            }
            // The speech floats 0.6 m above his height and lasts 7 s.
            Chat.instance.SetNpcText(gameObject, Vector3.up * (body.GetHeight() + 0.6f), 40f, 7f, "", line, false);
        }
    }
}
