/*
 * Sets up Grímr's boss prefab and runs his fight. GrimrBoss.Setup scales, tints and lights the
 * prefab, adds GrimrFight, and builds the chill status effect. It also registers the frost nova,
 * whose Aoe parts are made to apply chill and hit once. GrimrFight follows BossFight's stages: it
 * raises a copy of the staff of protection's shield at stages 1 and 3, and at stage 2 rages with a
 * nova, a faster pace and frost on physical hits. During attacks the owner arms a nova when a
 * target is within 5 m and releases it when the attack lands.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>Grímr's frost and his keep.</summary>
    internal static class GrimrBoss
    {
        /// <summary>
        /// Name of the nova prefab registered in Setup and spawned during the fight.
        /// </summary>
        internal const string Nova = "IoV_GrimrNova";
        /// <summary>
        /// Name of the chill effect; its hash is also put on raging hits.
        /// </summary>
        internal const string Chill = "IoV_SE_GrimrChill";
        /// <summary>
        /// Colour shared by his glow, his last light and his Shine.
        /// </summary>
        internal static readonly Color Glow = new Color(0.6f, 0.85f, 1f);
        internal const string LastLight = "IoV_GrimrLastLight";
        internal const float Scale = 1.1f;

        /// <summary>
        /// Built by Setup; IconChill later gives it the game's Frost icon.
        /// </summary>
        internal static SE_Stats chill;

        /// <summary>
        /// Cached copy, made on the first successful call to Shield.
        /// </summary>
        private static SE_Shield shield;

        internal static void Setup(GameObject go)
        {
            // Multiplies the prefab's own scale, so 1.1 enlarges it by 10%.
            go.transform.localScale *= Scale;
            Character character = go.GetComponent<Character>();
            BossKit.Steady(character, "Grímr");
            BossKit.Tint(go, BossKit.Cast(new Color(0.55f, 0.72f, 0.9f), 0.4f, 1.05f), 0.35f, "Grímr");
            BossKit.AddGlow(go, Glow, 4f, 1.4f, "Grímr");
            go.AddComponent<GrimrFight>();
            BossKit.RegisterLight(LastLight, Glow, 6f, 3f, 6f);

            chill = SeafarerGear.Effect(Chill, "iov_se_grimrchill", false);
            // The chill lasts 5 s and cuts speed by 35%; when vfx_Frost exists, it is attached at
            // the start.
            chill.m_ttl = 5f;
            chill.m_speedModifier = -0.35f;
            GameObject frost = Jotunn.Managers.PrefabManager.Instance.GetPrefab("vfx_Frost");
            if (frost != null)
            {
                EffectList.EffectData beginning = new EffectList.EffectData();
                beginning.m_prefab = frost;
                beginning.m_enabled = true;
                beginning.m_attach = true;
                chill.m_startEffects = new EffectList();
                chill.m_startEffects.m_effectPrefabs = new[] { beginning };
            }
            // Built from FenringIceNova_aoe, dealing 45 frost and 20 blunt.
            BossKit.RegisterHurt(Nova, "FenringIceNova_aoe", new HitData.DamageTypes { m_frost = 45f, m_blunt = 20f }, 0f, 30f);
            GameObject novaPrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(Nova);
            if (novaPrefab != null)
                foreach (Aoe aoe in novaPrefab.GetComponentsInChildren<Aoe>(true))
                {
                    // Each Aoe in the nova, inactive children included, applies chill.
                    aoe.m_statusEffect = Chill;
                    OneShot(aoe);
                }
        }

        /// <summary>
        /// Makes the nova hit once within its radius instead of through its trigger
        /// collider, which is switched off.
        /// </summary>
        private static void OneShot(Aoe aoe)
        {
            SphereCollider bounds = aoe.GetComponent<SphereCollider>();
            Plugin.Debug("Grímr's nova was: triggers " + aoe.m_useTriggers + ", radius " + aoe.m_radius +
                ", collider " + (bounds != null ? bounds.radius.ToString() : "none") +
                ", delay " + aoe.m_activationDelay + ", interval " + aoe.m_hitInterval + ", ttl " + aoe.m_ttl);
            // A trigger-based Aoe widens to its collider's world radius: a radius of 3 with a
            // collider of 2.5 at scale 2 becomes 5.
            if (aoe.m_useTriggers && bounds != null)
                aoe.m_radius = Mathf.Max(aoe.m_radius, bounds.radius * aoe.transform.lossyScale.x);
            // A radius of 0.5 m or less falls back to 4 m.
            if (aoe.m_radius <= 0.5f) aoe.m_radius = 4f;
            aoe.m_useTriggers = false;
            aoe.m_triggerEnterOnly = false;
            aoe.m_hitInterval = 0f;
            aoe.m_hitAfterTtl = false;
            // The collider is switched off, matching the end of trigger use above.
            if (bounds != null) bounds.enabled = false;
            Plugin.Debug("Grímr's nova now hits once within " + aoe.m_radius + " m");
        }

        internal static void IconChill()
        {
            // Skipped when there is no chill, an icon is already set or ObjectDB isn't ready; each
            // fight's Awake retries it.
            if (chill == null || chill.m_icon != null || ObjectDB.instance == null) return;
            StatusEffect iced = ObjectDB.instance.GetStatusEffect("Frost".GetStableHashCode());
            if (iced != null) chill.m_icon = iced.m_icon;
        }

        internal static SE_Shield Shield()
        {
            // A failed lookup isn't cached, so it is repeated on each call until the shield is
            // found.
            if (shield != null) return shield;
            // The staff of protection's shield.
            GameObject holder = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("staff_shield_aoe") : null;
            // The status effect is taken by name from the staff's Aoe and looked up by its stable
            // hash.
            Aoe shieldAoe = holder != null ? holder.GetComponentInChildren<Aoe>(true) : null;
            SE_Shield original = shieldAoe != null && ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(shieldAoe.m_statusEffect.GetStableHashCode()) as SE_Shield
                : null;
            if (original == null)
            {
                Plugin.Log.LogWarning("Grímr: the staff of protection's shield wasn't found; he fights without it.");
                return null;
            }
            // Instantiating copies the ScriptableObject, so the staff's own effect keeps its
            // values.
            shield = UnityEngine.Object.Instantiate(original);
            shield.name = "IoV_SE_GrimrShield";
            // Lasts 8 s and absorbs 400 damage whatever the item, skill or world level.
            shield.m_ttl = 8f;
            shield.m_ttlPerItemLevel = 0;
            shield.m_absorbDamage = 400f;
            shield.m_absorbDamagePerSkillLevel = 0f;
            shield.m_absorbDamageWorldLevel = 0f;
            // Only the shield's own start effects are kept, not its start burst.
            if (shield.m_startEffects != null && shield.m_startEffects.m_effectPrefabs != null)
            {
                List<EffectList.EffectData> kept = new List<EffectList.EffectData>();
                foreach (EffectList.EffectData effect in shield.m_startEffects.m_effectPrefabs)
                {
                    string name = effect != null && effect.m_prefab != null ? effect.m_prefab.name : "";
                    // An effect is kept when its name contains StaffShield but not start, ignoring
                    // case; unnamed entries are left out.
                    bool dress = name.IndexOf("StaffShield", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                        name.IndexOf("start", System.StringComparison.OrdinalIgnoreCase) < 0;
                    Plugin.Debug("Grímr's shield start effect " + name + (dress ? ": kept" : ": left out"));
                    if (dress) kept.Add(effect);
                }
                // A new list replaces the copy's effects, leaving the original's array as it was.
                shield.m_startEffects = new EffectList { m_effectPrefabs = kept.ToArray() };
            }
            Plugin.Debug("Grímr's shield from " + original.name);
            return shield;
        }
    }

    /// <summary>Grímr's fight: shield, rage, shield again.</summary>
    internal class GrimrFight : BossFight
    {
        private const float NovaEvery = 18f;
        private const float NovaEveryRaging = 10f;
        private const float NovaReach = 5f;
        /// <summary>
        /// Multiplier on all damage of raging physical hits.
        /// </summary>
        private const float RageHarder = 1.2f;
        /// <summary>
        /// Frost added to each raging physical hit.
        /// </summary>
        private const float RageFrost = 20f;
        private const int ShieldStage = 1;
        private const int RageStage = 2;
        private const int ShieldAgainStage = 3;
        /// <summary>
        /// Health fractions handed to BossFight as the stage thresholds.
        /// </summary>
        private static readonly float[] stages = { 0.75f, 0.5f, 0.25f };
        /// <summary>
        /// Set once at stage 2, so the pace change and aura apply only once.
        /// </summary>
        private bool raging;
        /// <summary>
        /// Set in AttackStarted and used up by the next AttackLanded.
        /// </summary>
        private bool novaPending;
        private float nextNova;
        private GameObject aura;

        protected override string StageKey { get { return "IoV_GrimrStage"; } }
        protected override float[] Thresholds { get { return stages; } }

        protected override string LineFor(int stage)
        {
            // Only stages 1 and 2 have a line; other stages return null.
            if (stage == 1) return "$iov_grimr_stage_1";
            if (stage == 2) return "$iov_grimr_stage_3";
            return null;
        }

        protected override void Awake()
        {
            base.Awake();
            // No nova in the first 8 s after the fight component wakes.
            nextNova = Time.time + 8f;
            GrimrBoss.IconChill();
        }

        protected override void Everywhere(int stage)
        {
            // From stage 2 on he shines; the first such call also speeds him to 1.3 and attaches a
            // frost aura.
            bool frozen = stage >= 2;
            Shine(frozen, 1.4f, 4f);
            if (frozen && !raging)
            {
                raging = true;
                Pace(1.3f);
                aura = BossKit.LocalEffect("vfx_Frost", transform);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The aura goes with him.
            if (aura != null) Destroy(aura);
        }

        protected override void Begin(int stage)
        {
            if (stage == 2)
            {
                // Stage 2 opens with a nova on the ground below him, or at his position when none
                // is found, and pushes the next nova 10 s out.
                Vector3? grounded = BossKit.Ground(transform.position);
                Vector3 at = grounded.HasValue ? grounded.GetValueOrDefault() : transform.position;
                BossKit.Effect("vfx_frosttroll_hit", transform.position + UnityEngine.Vector3.up * 1.5f);
                BossKit.Effect("fx_fenring_icenova", at);
                BossKit.Spawn(GrimrBoss.Nova, at, body);
                nextNova = Time.time + 10f;
                Plugin.Debug("Grímr rages");
            }
            else if (stage == 1 || stage == 3)
            {
                SE_Shield dome = GrimrBoss.Shield();
                // When the shield isn't found, stages 1 and 3 pass without one.
                if (dome == null) return;
                body.GetSEMan().AddStatusEffect(dome, true, 0, 0f, 0);
                BossKit.Effect("sfx_dverger_ice_aoe_start", transform.position);
                Plugin.Debug("Grímr raises his shield");
            }
        }

        internal override void AttackStarted()
        {
            // Only the owner arms a nova, and only once the cooldown has passed.
            if (!Owner || Time.time < nextNova) return;
            Character target = Target(30f);
            // The target must be within 5 m, though the search reaches 30 m.
            if (target == null || Vector3.Distance(target.transform.position, transform.position) > 5f) return;
            novaPending = true;
            // The cooldown starts now, 10 s at stage 2 or later and 18 s before, so an attack that
            // never lands still uses it.
            nextNova = Time.time + (Stage >= 2 ? 10f : 18f);
            BossKit.Effect("sfx_dverger_ice_aoe_start", transform.position);
        }

        internal override void AttackLanded()
        {
            if (!novaPending) return;
            // Cleared before the owner check, so the armed nova is never carried into a later
            // attack.
            novaPending = false;
            if (!Owner) return;
            Vector3 at;
            Vector3? found = BossKit.Ground(transform.position);
            at = found.HasValue ? found.GetValueOrDefault() : transform.position;
            BossKit.Effect("fx_fenring_icenova", at);
            BossKit.Spawn(GrimrBoss.Nova, at, body);
            Plugin.Debug("Grímr: frost nova");
        }

        protected override string LastLight { get { return "IoV_GrimrLastLight"; } }

        internal override void Fallen()
        {
            base.Fallen();
            Vector3? ground = BossKit.Ground(transform.position);
            Vector3 at = ground.HasValue ? ground.GetValueOrDefault() : transform.position;
            // The ice he stood wrapped in, thawing off him.
            BossKit.Effect("vfx_ice_destroyed", at);
            BossKit.Effect("vfx_icecube_destroyed", transform.position + UnityEngine.Vector3.up * 1.5f);
            BossKit.Effect("vfx_frosttroll_hit", transform.position + UnityEngine.Vector3.up * 1.5f);
        }

        internal override float HurtScale(HitData hit)
        {
            // Every hit is cut to 0.6 of its damage, whatever it is.
            return 0.6f; // an iron hide
        }

        internal override void Dealing(Character target, HitData hit)
        {
            // From stage 2, a hit with physical damage is multiplied by 1.2, gains 20 frost and
            // carries chill: 50 slash becomes 60 slash plus 20 frost.
            if (Stage < 2 || hit.m_damage.GetTotalPhysicalDamage() <= 0f) return;
            hit.m_damage.Modify(RageHarder);
            hit.m_damage.m_frost += RageFrost;
            hit.m_statusEffectHash = GrimrBoss.Chill.GetStableHashCode();
        }
    }
}
