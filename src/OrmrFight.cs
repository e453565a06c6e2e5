using System.Collections;
using UnityEngine;

namespace IslandsOfValheim
{
    // Ormr's fight, in stages (BossFight). He goes into the mist and comes out behind whoever
    // is near. At the first stage his crew comes with him. At the last he feeds on what he deals.
    internal class OrmrFight : BossFight
    {
        private const string HiddenKey = "IoV_OrmrHidden";
        private const float VanishEvery = 16f;
        private const float VanishEveryFed = 12f;
        private const float VanishReach = 15f;
        private const float VanishFor = 1.2f;
        private const float Behind = 2.5f;          // behind the target
        private const float DrainShare = 0.35f;     // at the feeding stage
        private const float DrainMax = 60f;
        private const int ShadeStage = 1;           // his crew comes
        private const int FedStage = 2;
        private const int Shades = 2;               // the crew he calls up
        private const int ShadeLevel = 2;

        /// <summary>
        /// Two entries in falling order, one for each stage after the first, so stages run 0 to 2
        /// and match ShadeStage 1 and FedStage 2.
        /// </summary>
        private static readonly float[] stages = { 2f / 3f, 1f / 3f };

        protected override string StageKey { get { return "IoV_OrmrStage"; } }
        protected override float[] Thresholds { get { return stages; } }
        private Renderer[] looks;
        private bool vanishing;
        private float nextVanish;
        private bool shown = true;

        protected override string LineFor(int stage)
        {
            if (stage == 1) return "$iov_ormr_stage_1";
            if (stage == 2) return "$iov_ormr_stage_2";
            return null;
        }

        protected override void Awake()
        {
            base.Awake();
            looks = GetComponentsInChildren<Renderer>(true);
            // The first vanish comes at least 10 s in, sooner than the 16 s he waits between later
            // ones.
            nextVanish = Time.time + 10f;       // into the open first, so people see what comes for them
        }

        protected override string LastLight { get { return "IoV_OrmrLastLight"; } }

        // When he falls, the wraith's death plays where his glow was, and it goes quiet where he fell.
        internal override void Fallen()
        {
            base.Fallen();
            // Without a glow, the effects play a metre above where he stands.
            Vector3 p = glow != null ? glow.transform.position : transform.position + Vector3.up;
            BossKit.Effect("vfx_wraith_death", p);
            BossKit.Effect("sfx_wraith_death", p);
            // Started on the plugin, not on him, so the coroutine keeps running if his object is
            // destroyed after the fall.
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(OrmrBossFight.Silence(transform.position));
        }

        // At the last stage he heals by part of what he deals.
        internal override void Dealing(Character target, HitData hit)
        {
            // Hitting himself never heals him.
            if (Stage < FedStage || target == null || target == body) return;
            float dealt = hit.GetTotalDamage();
            if (dealt <= 0f) return;
            // For example, 100 dealt heals 35, while 200 dealt would heal 70 but is held to 60.
            body.Heal(Mathf.Min(dealt * DrainShare, DrainMax), true);
        }

        protected override void Everywhere(int stage)
        {
            // Called on every pass, so the glow follows the stage on every client.
            Shine(stage >= FedStage, 1.3f, 3.5f);       // the feeding: it glows
            bool hidden = nview.GetZDO().GetBool(HiddenKey, false);
            // The ZDO flag is read on every client. Renderers are switched only when it differs
            // from what was last applied.
            if (hidden == !shown) return;
            shown = !hidden;

            foreach (Renderer r in looks)
                if (r != null) r.enabled = shown;
            if (glow != null) glow.enabled = shown;
        }

        protected override void Begin(int stage)
        {
            if (stage == ShadeStage) StartCoroutine(CallShades());
            if (stage == FedStage)
            {
                BossKit.Effect("fx_summon_spirit_spawn", transform.position);
                Plugin.Debug("Ormr: the curse feeds him");
            }
        }

        protected override void Run(int stage)
        {
            // If the flag is left true while no Vanish runs here, he stays unseen everywhere, so
            // it is cleared.
            if (!vanishing && nview.GetZDO().GetBool(HiddenKey, false)) nview.GetZDO().Set(HiddenKey, false);
            if (vanishing || Time.time < nextVanish) return;

            // He looks for a target as far as 30 m but only vanishes toward one within 15 m.
            Character target = Target(30f);
            if (target == null || Vector3.Distance(target.transform.position, transform.position) > VanishReach) return;

            // The timer moves on before the coroutine starts, so Run can't start a second vanish
            // meanwhile.
            nextVanish = Time.time + (stage >= FedStage ? VanishEveryFed : VanishEvery);
            StartCoroutine(Vanish(target));
        }

        // He goes into the mist and comes out of it behind someone.
        private IEnumerator Vanish(Character target)
        {
            vanishing = true;
            OrmrBossFight.Mist(transform.position, false);
            nview.GetZDO().Set(HiddenKey, true);
            yield return new WaitForSeconds(VanishFor);

            if (!Owner || target == null || target.IsDead())
            {
                // The one it chose is gone: stay in place.
                if (nview != null && nview.IsValid() && nview.IsOwner()) nview.GetZDO().Set(HiddenKey, false);
                vanishing = false;       // not stuck in the mist, where he would never come back
                yield break;
            }

            // The spot is 2.5 m back along the target's facing.
            Vector3 behind = target.transform.position - target.transform.forward * Behind;
            Vector3? spot = BossKit.Ground(behind);
            // If there is no ground behind, the target's right side is tried, then the left.
            if (spot == null) spot = BossKit.Ground(target.transform.position + target.transform.right * Behind)
                                  ?? BossKit.Ground(target.transform.position - target.transform.right * Behind);

            // If no ground is found anywhere, he reappears where he vanished.
            if (spot != null)
            {
                Vector3 toThem = target.transform.position - spot.Value; toThem.y = 0f;
                // Set 0.1 m up so he doesn't start inside the ground.
                transform.position = spot.Value + Vector3.up * 0.1f;
                // LookRotation needs a non-zero direction, so he keeps his rotation when he lands
                // on the target.
                if (toThem.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(toThem);

                // Between physics steps a warp leaves the body behind, so it is moved along too.
                Rigidbody body = GetComponent<Rigidbody>();
                if (body != null) { body.position = transform.position; body.linearVelocity = Vector3.zero; }

                OrmrBossFight.Mist(spot.Value, true);
                Plugin.Debug("Ormr comes out of the mist behind " + target.m_name);
            }
            // Reached whether or not a spot was found, so he is never left hidden.
            nview.GetZDO().Set(HiddenKey, false);
            vanishing = false;
        }

        // The first stage: his crew comes with him, a few moments in (IoV_OrmrShade).
        private IEnumerator CallShades()
        {
            Vector3[] spots = new Vector3[Shades];
            int n = 0;
            for (int i = 0; i < Shades; i++)        // a spot around him for each, marked before they come
            {
                // A random bearing, 4 m out from him.
                Vector3 p = transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 4f;
                Vector3? ground = BossKit.Ground(p);
                // Where there is no ground, his own position stands in.
                spots[n++] = (ground ?? transform.position) + Vector3.up * 1.2f;
                BossKit.Effect("fx_summon_spirit_spawn", spots[n - 1]);
            }

            yield return new WaitForSeconds(1.5f);

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("IoV_OrmrShade") : null;
            // If the prefab is missing or his view is gone after the wait, no shades come, though
            // their spawn effects have already played.
            if (prefab == null || nview == null || !nview.IsValid()) yield break;

            for (int i = 0; i < n; i++)
            {
                GameObject got = Object.Instantiate(prefab, spots[i], Quaternion.identity);
                Character shade = got.GetComponent<Character>();
                if (shade != null) shade.SetLevel(ShadeLevel);
                BaseAI ai = got.GetComponent<BaseAI>();
                // Alerted so they fight at once instead of idling.
                if (ai != null) ai.Alert();
            }
            Plugin.Debug("Ormr: " + n + " shades of his crew");
        }
    }
}
