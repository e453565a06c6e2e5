using System.Collections;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// A warrior of Valhöll, made from the player's own body, and made to fight until they yield.
    /// </summary>
    internal class EinherjarFighter : MonoBehaviour
    {
        internal const string PrefabName = "IoV_Einherjar";

        // The duellist's look: the player's model, hair and beard, set by the set piece that spawns it.
        internal int modelWanted = -1;
        internal string hairWanted = "", beardWanted = "";

        // The champion that uses this too.
        internal const string ChampionPrefab = "IoV_EinherjarChampion";

        // The boss that uses this too.
        internal const string HafdisPrefab = "IoV_HafdisDuelist";

        // Companions that use this too.
        internal const string AllyPrefab = "IoV_StarkadrAlly";

        // At half health she sings for Valhöll and calls feathers down.
        private const float EchoEvery = 14f, EchoWarning = 1.6f;
        private const float EchoHold = 0.45f;
        internal float echoPierce = 30f;
        private const float EchoHeight = 8f, EchoSpread = 0.6f;
        private const int EchoFeathers = 4;
        private float nextEcho = -1f;

        // And a champion's fight is his: he strikes once in a while, and there is ground around him that
        // must be cleared when he does.
        internal float slamDamage;
        private float nextSlam = -1f, slamAt = -1f;
        private const float SlamWindUp = 1.4f, SlamReach = 5f;
        private const float SlamLands = 0.6f;
        private float shockAt = -1f; // when the blow lands

        public bool ally;

        // A warrior standing down: no brain, no feet, kneeling until they go.
        internal bool yielded;

        // Held still, facing the player, until told to fight.
        internal bool waiting;

        private float yieldedAt;

        internal bool hafdis, ceremony;
        private bool echoed;
        private Light echoGlow;

        private Character body;
        private MonsterAI ai;
        private bool goingHome;
        private Light slamGlow;
        private Vector3 slamCentre;
        private SlamRing ring;

        // The kneel, and the pose it left the body in.
        private bool kneelPending;
        private float kneelAt, kneltAt = -1f;
        private int kneelState, lastState;

        private static readonly System.Reflection.MethodInfo copyOf =
            typeof(object).GetMethod("MemberwiseClone",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        // The status effect the feathers carry.
        private static readonly int wet = "Wet".GetStableHashCode();

        // A yielded warrior's health bar is left sitting over them in the world — visible even off-screen.
        [HarmonyLib.HarmonyPatch(typeof(EnemyHud), "TestShow")]
        private static class NoBarOnceYielded
        {
            /// <summary>
            /// Harmony binds __0 to the first argument of TestShow. Returning false skips the
            /// original and reports the bar as hidden, so a yielded fighter's bar is never drawn
            /// again.
            /// </summary>
            private static bool Prefix(Character __0, ref bool __result)
            {
                var fighter = __0 != null ? __0.GetComponent<EinherjarFighter>() : null;
                if (fighter == null || !fighter.yielded) return true;
                __result = false;
                return false;
            }
        }

        // A body built from the player's never dies: it yields instead. And the local player, beaten
        // in a running duel, loses the duel rather than their life.
        [HarmonyLib.HarmonyPatch(typeof(Character), "CheckDeath")]
        private static class NoDeathInTheRing
        {
            private static bool Prefix(Character __instance)
            {
                // Only a body at or below zero health that is not already dead is intercepted.
                // Anything else runs the game's own death check unchanged.
                if (__instance.IsDead() || __instance.GetHealth() > 0f) return true;
                var fighter = __instance.GetComponent<EinherjarFighter>();
                if (fighter != null)
                {
                    // Health is set to 1 before yielding so the next death check finds it above
                    // zero. Yield returns at once when already yielded, so repeated checks do no
                    // more than this.
                    __instance.SetHealth(1f); // hold standing until they concede
                    fighter.Yield(true);
                    return false;
                }
                if (__instance == Player.m_localPlayer && ValhallaDuel.Active)
                {
                    // The beaten player is put back on a quarter of max health. With 120 max
                    // health that is 30, and the duel is lost rather than the life.
                    __instance.SetHealth(__instance.GetMaxHealth() * 0.25f); // not dead: back on a quarter
                    ValhallaDuel.Current.Lose("$iov_duel_lost");
                    return false;
                }
                return true;
            }
        }

        // --- registration -------------------------------------------------------

        internal static void Register()
        {
            Make(PrefabName, false, "$iov_einherjar");
            Make(ChampionPrefab, true, "$iov_starkadr");
            Make(HafdisPrefab, true, "$iov_hafdis");
            Make(AllyPrefab, false, "$iov_starkadr");
            var ally = PrefabManager.Instance.GetPrefab(AllyPrefab);
            if (ally != null)
            {
                ally.GetComponent<Humanoid>().m_faction = Character.Faction.Players; // to the monsters it is a player
                var ai = ally.GetComponent<MonsterAI>();
                ai.m_enableHuntPlayer = false; // but it does not hunt *us*
                ai.m_viewAngle = 360f; ai.m_viewRange = 30f; ai.m_alertRange = 30f;
                ai.m_maxChaseDistance = 30f;
                ai.m_avoidWater = false; // to walk freely beside the player
                ai.m_minAttackInterval = 1.2f; // quick
                ally.GetComponent<EinherjarFighter>().ally = true;
            }
        }

        // Copy the player's own prefab — body, animator, colliders, and the visual gear. Then put our brains
        // in it. The player's own scripts are stripped and a Humanoid put in their place, carrying the
        // player's values.
        private static void Make(string name, bool champion, string display)
        {
            var player = PrefabManager.Instance.GetPrefab("Player");
            if (player == null) { Plugin.Log.LogWarning("Duel: no Player prefab"); return; }
            var duelist = PrefabManager.Instance.CreateClonedPrefab(name, player);
            var original = duelist.GetComponent<Player>(); // the player's values, before the swap

            var body = duelist.AddComponent<Humanoid>(); // the player's own class, but off the Player
            // Every writable instance field is copied, walking from Humanoid up through its base
            // classes and stopping before MonoBehaviour, so the new Humanoid starts with the
            // Player component's values. Constants and readonly fields are skipped because they
            // cannot be set.
            for (var t = typeof(Humanoid); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.DeclaredOnly))
                    if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(body, f.GetValue(original));
            // Stripping runs up to six passes, newest component first. A component that another
            // one requires can only be destroyed once the dependent one is gone, so a later pass
            // picks up what an earlier pass left. The loop stops early on the first pass that
            // removes nothing.
            for (int k = 0; k < 6; k++)
            {
                var stripped = false;
                var all = duelist.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = all.Length - 1; i >= 0; i--)
                {
                    var s = all[i];
                    // The Humanoid just added is kept, along with network sync, the visual gear,
                    // footsteps, animation events and light LOD. Every other script, Player
                    // included, is destroyed.
                    if (s == (MonoBehaviour)body || s is ZNetView || s is ZSyncTransform ||
                        s is ZSyncAnimation || s is VisEquipment || s is FootStep || s is CharacterAnimEvent ||
                        s is LightLod) continue; // the network sync and the visual gear stay
                    Object.DestroyImmediate(s); stripped = true;
                }
                if (!stripped) break;
            }
            body.m_name = display;
            // The faction must stay Boss rather than Player for the opponents. The ally prefab is
            // changed back to Players after Make returns.
            body.m_faction = Character.Faction.Boss; // not Player, or the wards pass them as friends
            body.m_boss = champion;
            body.m_health = 200f;
            // Empty arrays mean the body spawns with no default or random gear.
            body.m_defaultItems = new GameObject[0]; body.m_randomWeapon = new GameObject[0];
            body.m_randomArmor = new GameObject[0]; body.m_randomShield = new GameObject[0];

            var ai = duelist.AddComponent<MonsterAI>(); // the brain the player does not have
            ai.m_viewRange = 60f; ai.m_viewAngle = 360f; ai.m_hearRange = 60f;
            ai.m_alertRange = 40f; ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
            ai.m_moveMinAngle = 10f; ai.m_smoothMovement = true; ai.m_jumpInterval = 0f;
            ai.m_randomMoveRange = 3f; ai.m_randomMoveInterval = 5f;
            ai.m_avoidFire = false; ai.m_afraidOfFire = false; ai.m_avoidWater = true;
            ai.m_enableHuntPlayer = true;
            ai.m_attackPlayerObjects = false; ai.m_circulateWhileCharging = false;
            ai.m_minAttackInterval = champion ? 1.2f : 1.8f;
            ai.m_circleTargetInterval = 0f; ai.m_circleTargetDuration = 0f; ai.m_circleTargetDistance = 0f;
            ai.m_maxChaseDistance = 40f;
            ai.m_fleeIfLowHealth = 0f; ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfNotAlerted = false; ai.m_fleeInLava = false;
            // With 9999 s on these two timers and 0 on the low-health threshold, the fighter in
            // practice never flees.
            ai.m_fleeUnreachableSinceAttacking = 9999f; ai.m_fleeUnreachableSinceHurt = 9999f;
            ai.m_fleeTimeSinceHurt = 0f;
            // Empty effect lists rather than nulls, and no messages.
            ai.m_alertedEffects = new EffectList(); ai.m_idleSound = new EffectList();
            ai.m_wakeupEffects = new EffectList(); ai.m_sleepEffects = new EffectList();
            ai.m_consumeItems = new System.Collections.Generic.List<ItemDrop>();
            ai.m_spawnMessage = ai.m_deathMessage = ai.m_alertedMessage = "";

            var nview = duelist.GetComponent<ZNetView>(); // a fight is no part of the save
            // The body is not persistent, so a fighter is never written into the saved world.
            nview.m_persistent = false;
            // Not the player's look: the set piece chooses it (Looks).
            var vis = duelist.GetComponent<VisEquipment>();
            // The player look is switched off so the model and hair come from Looks. Only the
            // HafdisPrefab switches it back on, with a fixed model index rather than a random one.
            if (vis != null) vis.m_isPlayer = false;

            if (vis != null && name == HafdisPrefab)
            {
                vis.m_randomModelIndex = false;
                vis.m_isPlayer = true;
            }

            duelist.AddComponent<EinherjarFighter>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(duelist, false));
            Plugin.Log.LogInfo("Duel: " + name + " made from the player's body");
        }

        // --- set-piece visuals -------------------------------------------------------

        private void Awake() { body = GetComponent<Character>(); ai = GetComponent<MonsterAI>(); }

        private void Start()
        {
            var an = GetComponentInChildren<Animator>();
            if (an != null) an.SetBool("wakeup", false);
            Looks();
            Invoke(nameof(Looks), 0.5f); // and once more, after the first owner sync has settled
        }

        private void Looks()
        {
            var vis = GetComponent<VisEquipment>();
            var nview = GetComponent<ZNetView>();
            // Only the owner of the network view sets the look. A negative modelWanted means no
            // look was asked for, and the body is left as it is.
            if (vis == null || modelWanted < 0 || nview == null || !nview.IsOwner()) return;
            vis.SetModel(modelWanted); // to the others as well, once synced
            // An empty name gives 0, meaning no hair or beard item.
            vis.SetHairItem(hairWanted.Length > 0 ? hairWanted.GetStableHashCode() : 0);
            vis.SetBeardItem(beardWanted.Length > 0 ? beardWanted.GetStableHashCode() : 0);
        }

        private float soonLeast, soonMost;

        internal void QuickerSoon(float least, float most)
        {
            soonLeast = least; soonMost = most;
            if (ai != null) ai.m_minAttackInterval = least;
            // The attack interval drops straight away. The per-weapon change waits 0.8 s,
            // presumably so the inventory has its weapons by then.
            Invoke(nameof(QuickerNow), 0.8f);
        }
        private void QuickerNow() { Quicker(soonLeast, soonMost); }


        // Make the fighter's own attacks come quicker — the weapons' shared data is MemberwiseCloned, so
        // the asset in the database is untouched.
        internal void Quicker(float least = 0.4f, float most = 0.7f)
        {
            if (ai != null) ai.m_minAttackInterval = least;
            var h = body as Humanoid;
            if (h == null || copyOf == null) return;
            foreach (var item in h.GetInventory().GetAllItems())
            {
                if (item == null || !item.IsWeapon()) continue;
                // The shared data is cloned per item before it is changed. Editing m_shared in
                // place would change every item made from that prefab.
                var shared = (ItemDrop.ItemData.SharedData)copyOf.Invoke(item.m_shared, null);
                Plugin.Debug("Duel: " + body.m_name + "'s " + shared.m_name + ": " + shared.m_aiAttackInterval.ToString("F1") + " s between blows, now " + Mathf.Min(shared.m_aiAttackInterval, most).ToString("F1"));
                // Weapons already faster than `most` are not slowed down.
                shared.m_aiAttackInterval = Mathf.Min(shared.m_aiAttackInterval, most);
                item.m_shared = shared; // the clone's, not the asset's — the database blow is untouched
            }
        }

        // Held still, brain off, turning toward the player.
        private void Wait()
        {
            if (ai != null) ai.enabled = false;
            body.SetMoveDir(Vector3.zero);
            var pl = Player.m_localPlayer;
            if (pl == null) return;
            var toward = pl.transform.position - transform.position; toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(toward), Time.deltaTime * 3f);
        }

        // Back to the fight.
        internal void Fight()
        {
            waiting = false;
            if (ai != null) ai.enabled = true;
            // The first feather call can come 4 s after the fight starts at the earliest.
            nextEcho = Time.time + 4f;
            if (hafdis) Quicker();
            // Setting the boss flag here marks even the plain duellist as a boss once the fight
            // begins.
            body.m_boss = true;
            ClearBar();
        }

        // --- the set piece ----------------------------------------------------------

        // Left over the world until the HUD's next look, which is not for a while.
        private void ClearBar()
        {
            var hud = EnemyHud.instance;
            // The HUD's private dictionary of bars is reached by reflection. When the HUD or its
            // field is missing, nothing is done.
            var huds = hud != null ? HarmonyLib.Traverse.Create(hud).Field("m_huds").GetValue() as System.Collections.IDictionary : null;
            if (huds == null || !huds.Contains(body)) return;
            var gui = HarmonyLib.Traverse.Create(huds[body]).Field("m_gui").GetValue<GameObject>();
            if (gui != null) Destroy(gui);
            huds.Remove(body);
        }

        internal void Yield(bool kneel)
        {
            // Yield runs only once. Later calls, including those from every further death check,
            // return at once.
            if (yielded) return;
            yielded = true;
            yieldedAt = Time.time;
            Plugin.Debug("Duel: " + body.m_name + " yields" + (kneel ? ", kneeling" : "") +
                " (mid-blow: " + body.InAttack() + ", winding up a slam: " + (slamAt > 0f || shockAt > 0f) + ")");
            if (slamGlow != null) Destroy(slamGlow.gameObject);
            if (ring != null) Destroy(ring.gameObject);
            // Both timers are reset so Champion's slam branches cannot fire after the yield.
            slamAt = shockAt = -1f;
            if (ai != null)
            {
                // All senses are set to zero and the target and alert state are cleared before the
                // brain is switched off. Slam only turns the brain back on while not yielded.
                ai.m_viewRange = ai.m_hearRange = ai.m_alertRange = 0f; ai.m_enableHuntPlayer = false;
                ai.m_randomMoveRange = 0f;
                HarmonyLib.Traverse.Create(ai).Field("m_targetCreature").SetValue(null);
                HarmonyLib.Traverse.Create(ai).Method("SetAlerted", new System.Type[] { typeof(bool) }).GetValue(false);
                ai.enabled = false;
            }
            if (echoGlow != null) Destroy(echoGlow.gameObject);
            if (hafdis) body.m_boss = false;
            ClearBar();
            // A two-handed weapon (or any of hers) is put away first, and the kneel waits for the swap.
            if (kneel)
            {
                Unset("emote_challenge"); // the challenge pose, if it was still going
                var h = body as Humanoid;
                var w = h != null ? h.GetCurrentWeapon() : null;
                var twoHanded = w != null && (w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    || w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
                var unequipped = false;
                // A shield is never put away, and neither is a weapon no longer in the inventory.
                // For anyone but Hafdís, only a two-handed weapon is put away.
                if (w != null && (hafdis || twoHanded) && w.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
                    && h.GetInventory().ContainsItem(w))
                {
                    h.UnequipItem(w, false);
                    unequipped = true;
                }
                kneelPending = true;
                // The kneel waits EchoHold (0.45 s) for the unequip animation when a weapon was
                // put away.
                kneelAt = Time.time + (unequipped ? EchoHold : 0f); // a hand already empty goes down at once
                if (Chat.instance != null)
                    Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 20f, hafdis ? 7f : 4f, "",
                        hafdis ? "$iov_t5_yield" : ally ? "$iov_oath_fallen" : "$iov_duel_yield", false);
            }
        }

        // --- the echo: the weakened warrior calls feathers down -----------

        private void Hafdis()
        {
            var pl = Player.m_localPlayer;
            var nview = GetComponent<ZNetView>();
            if (pl == null || nview == null || !nview.IsOwner()) return;
            // Below 20% of max health she yields instead of fighting on. With 500 max health that
            // is under 100.
            if (body.GetHealth() < body.GetMaxHealth() * 0.2f) { Yield(true); return; } // near the end — honour, not brutality
            // Feathers come only between 20% and 50% health, at most every EchoEvery (14 s), and
            // within 25 m of the player.
            if (body.GetHealth() > body.GetMaxHealth() * 0.5f || Time.time < nextEcho) return;
            if (Vector3.Distance(pl.transform.position, transform.position) > 25f) return;
            nextEcho = Time.time + EchoEvery;
            // The spoken line is heard on the first call only.
            if (!echoed && Chat.instance != null)
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 30f, 4f, "", "$iov_t5_echo", false);
            echoed = true;
            StartCoroutine(Echo(pl, nview));
        }

        private IEnumerator Echo(Player player, ZNetView nview)
        {
            // A light to make the calling legible.
            var glow = new GameObject("IoV_HafdisEcho");
            glow.transform.SetParent(transform, false); glow.transform.localPosition = new Vector3(0f, 1.5f, -0.5f);
            echoGlow = glow.AddComponent<Light>();
            echoGlow.type = LightType.Point; echoGlow.color = HafdisBoss.Glow; echoGlow.range = 6f; echoGlow.intensity = 3f;
            echoGlow.shadows = LightShadows.None;
            BossKit.Effect("sfx_fallenvalkyrie_attack_spit_charge", transform.position);
            // Her feathers are aimed somewhere — a mark, so they can be dodged by stepping off it.
            var mark = new GameObject("IoV_HafdisEchoMark"); var light = mark.AddComponent<Light>();
            light.type = LightType.Point; light.color = HafdisBoss.Glow; light.range = 3.5f;
            light.intensity = 4f; light.shadows = LightShadows.None;
            var spot = player.transform.position;
            float t = 0f;
            while (t < EchoWarning)
            {
                if (player == null || yielded) break;
                // The mark follows the player until the last EchoHold (0.45 s) of the EchoWarning
                // (1.6 s). It then freezes, leaving a 0.45 s window to step off it.
                if (t < EchoWarning - EchoHold) { var at = player.transform.position; spot = BossKit.Ground(at) ?? at; }
                mark.transform.position = spot + Vector3.up * 0.4f;
                // The mark brightens steadily over the warning, from intensity 2 up to 6 at the
                // end.
                light.intensity = 2f + 4f * t / EchoWarning;
                yield return null; t += Time.deltaTime;
            }
            BossKit.Effect("vfx_prespawn", spot);
            Destroy(mark);
            if (echoGlow != null) Destroy(echoGlow.gameObject);
            var proto = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fallenvalkyrie_feather_projectile") : null;
            // The call is checked again after the wait. A yield, lost ownership or a missing
            // projectile prefab cancels the feathers, but the mark and glow are always removed
            // first.
            if (yielded || nview == null || !nview.IsValid() || !nview.IsOwner() || proto == null) yield break;
            for (int i = 0; i < EchoFeathers; i++)
            {
                // They come down where the mark last stood.
                var off = UnityEngine.Random.insideUnitCircle * EchoSpread;
                // Each feather starts EchoHeight (8 m) above the spot, within EchoSpread (0.6 m)
                // of it. With 0.14 s between them, four feathers take about half a second.
                var pos = spot + new Vector3(off.x, EchoHeight, off.y);
                var dir = new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), -28f, UnityEngine.Random.Range(-0.5f, 0.5f));
                var spawned = UnityEngine.Object.Instantiate(proto, pos, Quaternion.LookRotation(dir));
                var proj = spawned.GetComponent<IProjectile>();
                if (proj != null)
                {
                    var hit = new HitData();
                    hit.m_damage.m_pierce = echoPierce; hit.m_pushForce = 10f;
                    hit.m_statusEffectHash = wet;
                    hit.SetAttacker(body);
                    proj.Setup(body, dir, -1f, hit, null, null);
                }
                yield return new WaitForSeconds(0.14f);
            }
            Plugin.Debug("T5: Hafdís's feathers (" + EchoFeathers + ", " + echoPierce.ToString("F0") + " pierce)");
        }

        private void Champion()
        {
            var pl = Player.m_localPlayer;
            var nview = GetComponent<ZNetView>();
            if (pl == null || nview == null || !nview.IsOwner()) return;
            // The first slam comes no sooner than 9 s after this fighter's first Update.
            if (nextSlam < 0f) nextSlam = Time.time + 9f;

            // The blow lands where he slammed, and at most this far out — so moving off it is the whole answer.
            if (shockAt > 0f)
            {
                body.SetMoveDir(Vector3.zero);
                if (Time.time >= shockAt) Slam(pl);
                return;
            }
            if (slamAt > 0f) // gathering for it: held still, the glow growing
            {
                body.SetMoveDir(Vector3.zero);
                // The glow grows over SlamWindUp (1.4 s), from intensity 0.5 up to 7.
                if (slamGlow != null) slamGlow.intensity = Mathf.Lerp(0.5f, 7f, 1f - (slamAt - Time.time) / SlamWindUp);
                if (Time.time >= slamAt)
                {
                    slamAt = -1f;
                    Trigger("emote_stop"); // let go of the pose
                    var h = body as Humanoid;
                    // The weapon's secondary attack is tried first, then the primary. When neither
                    // starts, the sledge animation trigger plays by itself.
                    var swung = h != null && (h.StartAttack(pl, true) || h.StartAttack(pl, false));
                    if (!swung) Trigger("swing_sledge");
                    shockAt = Time.time + SlamLands;
                }
                return;
            }
            // A slam begins only when it is due and the player is within SlamReach + 2, which is 7
            // m.
            if (Time.time < nextSlam || Vector3.Distance(pl.transform.position, transform.position) > SlamReach + 2f) return;
            slamAt = Time.time + SlamWindUp; // the wind-up

            // The brain is switched off so the AI does not move him during the wind-up. Slam
            // switches it back on.
            if (ai != null) ai.enabled = false;
            // Face the player first, or the wind-up reads as a walk forward.
            var toward = pl.transform.position - transform.position; toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(toward);
            // The centre sits 1.2 m ahead of him. The ring and the damage both use this fixed
            // point, even if he turns afterwards.
            slamCentre = transform.position + transform.forward * 1.2f; // in front of him, not on his feet
            ring = SlamRing.Make(slamCentre, SlamReach, 2f); // the ground says where the blow lands

            Emote("emote_challenge");
            var glow = new GameObject("IoV_SlamGlow");
            glow.transform.SetParent(transform, false);
            glow.transform.localPosition = new Vector3(0f, 1.8f, 0.4f);
            slamGlow = glow.AddComponent<Light>();
            slamGlow.type = LightType.Point; slamGlow.color = new Color(1f, 0.8f, 0.4f);
            slamGlow.range = 7f; slamGlow.intensity = 0.5f; slamGlow.shadows = LightShadows.None;
            if (Chat.instance != null)
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.4f, 30f, 2.5f, "", "$iov_starkadr_slam", false);
            var fx = SledgeEffects(true);
            if (fx != null) fx.Create(transform.position + Vector3.up, transform.rotation, null, 1f);
        }

        private void Slam(Player player)
        {
            slamAt = shockAt = -1f;
            // The next slam comes 13 to 18 s after this one lands.
            nextSlam = Time.time + UnityEngine.Random.Range(13f, 18f);
            if (slamGlow != null) Destroy(slamGlow.gameObject);
            if (ai != null && !yielded) ai.enabled = true;
            var at = slamCentre;
            var fx = SledgeEffects(false);
            if (fx != null) fx.Create(at, Quaternion.identity, null, 1f);
            if (ring != null) ring.Burst();
            ring = null;
            if (GameCamera.instance != null) GameCamera.instance.AddShake(at, 20f, 2.5f, false);
            var d = player.transform.position - at; d.y = 0f;
            // Distance is measured on the ground plane only. A player more than SlamReach (5 m)
            // from the centre takes nothing.
            if (d.magnitude > SlamReach) return; // off it — the whole answer
            var hit = new HitData();
            // When slamDamage is unset the blow does 60 blunt. In practice it is always set, since
            // a slamDamage above zero is what routes Update here.
            hit.m_damage.m_blunt = slamDamage > 0f ? slamDamage : 60f;
            hit.m_point = player.transform.position + Vector3.up;
            // A player standing on the centre is pushed along his facing instead of a zero
            // direction.
            hit.m_dir = d.sqrMagnitude > 0.01f ? d.normalized : transform.forward;
            hit.m_pushForce = 120f; hit.m_staggerMultiplier = 2f;
            hit.SetAttacker(body);
            player.Damage(hit);
        }

        private static EffectList SledgeEffects(bool start)
        {
            // The sledges are tried in order, and the first with usable effects wins. The landing
            // prefers the hit-terrain effect and falls back to the trigger effect.
            foreach (var tier in new[] { "SledgeIron", "SledgeStagbreaker", "SledgeDemolisher" })
            {
                var proto = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(tier) : null;
                var atk = proto != null ? proto.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack : null;
                if (atk == null) continue;
                var trig = start ? atk.m_startEffect
                    : atk.m_hitTerrainEffect != null && atk.m_hitTerrainEffect.HasEffects()
                    ? atk.m_hitTerrainEffect : atk.m_triggerEffect;
                if (trig != null && trig.HasEffects()) return trig;
            }
            return null;
        }

        // A trigger, if the body's animator has one by that name.
        private void Trigger(string name)
        {
            var animator = GetComponentInChildren<Animator>();
            if (animator == null) return;
            foreach (var p in animator.parameters)
                if (p.name == name && p.type == AnimatorControllerParameterType.Trigger) { animator.SetTrigger(name); break; }
        }

        // --- brains ------------------------------------------------------------

        private void Update()
        {
            // Only one of these brains runs per frame, in this order: champion, waiting, Hafdís.
            // So a champion with slamDamage set ignores `waiting`.
            if (!yielded && body != null && slamDamage > 0f) { Champion(); return; }
            if (!yielded && body != null && waiting) { Wait(); return; }
            if (!yielded && body != null && hafdis) { Hafdis(); return; }
            if (!yielded || body == null) return;
            // Kneel only once the attack is over, with a cap for a body that will not finish it.
            body.SetMoveDir(Vector3.zero);
            if (kneelPending && Time.time >= kneelAt)
            {
                // The kneel waits for the current attack to end, but never more than 1.5 s after
                // the yield.
                if (!body.InAttack() || Time.time > yieldedAt + 1.5f)
                {
                    kneelPending = false;
                    var a = GetComponentInChildren<Animator>();
                    // A leftover emote_stop trigger is cleared first, since it would cancel the
                    // kneel.
                    if (a != null) a.ResetTrigger("emote_stop");
                    Emote("emote_kneel");
                    var rb = GetComponent<Rigidbody>();
                    // All rigidbody motion is frozen so the kneeling body cannot be shoved or
                    // slide away.
                    if (rb != null) { rb.velocity = Vector3.zero; rb.constraints = RigidbodyConstraints.FreezeAll; }
                    kneltAt = Time.time;
                }
            }
            KneelWatch();
            if (ceremony) return; // stands until the ceremony is done with them
            // The body stays a while to be witnessed, then rises in a beam of light and is gone.
            float sinkAt = hafdis ? 9f : 3.5f;
            if (!goingHome && Time.time > yieldedAt + sinkAt)
            {
                goingHome = true;
                LightBeam.Over(transform.position, 3f, 1.8f, 0.9f, 2f, true);
            }
            var nv = GetComponent<ZNetView>();
            if (Time.time > yieldedAt + sinkAt + 1f && nv != null && nv.IsOwner())
                ZNetScene.instance.Destroy(gameObject);
        }

        // Where the kneel left the pose — once settled (over a second on), and whenever it changes after.
        private void KneelWatch()
        {
            if (kneltAt < 0f) return;
            var an = GetComponentInChildren<Animator>();
            if (an == null) return;
            var state = an.GetCurrentAnimatorStateInfo(0).fullPathHash;
            // For 1.2 s after the kneel the pose is still settling, so whatever state it reaches
            // becomes the kneel state. Only later changes are logged, and a return to the kneel
            // state is not.
            if (Time.time - kneltAt < 1.2f) { kneelState = lastState = state; return; }
            if (state == lastState) return;
            lastState = state;
            if (state == kneelState) return;
            var mind = GetComponent<MonsterAI>();
            var pl = Player.m_localPlayer;
            Plugin.Debug("Duel: " + body.m_name + ", kneeling, changed pose (state " + state + " from " + kneelState +
                "; walking " + an.GetFloat("forward_speed").ToString("F2") + ", on the ground " + an.GetBool("onGround") + ", in an attack " + body.InAttack() +
                ", mind " + (mind != null && mind.enabled ? "awake" : "still") + ", " + (Time.time - kneltAt).ToString("F1") +
                " s after kneeling; the player " + (pl != null ? Vector3.Distance(pl.transform.position, transform.position).ToString("F1") + " m off, moving " + pl.GetVelocity().magnitude.ToString("F1") : "?") + ")");
        }

        private void Unset(string name)
        {
            var animator = GetComponentInChildren<Animator>();
            if (animator == null) return;
            foreach (var p in animator.parameters)
                if (p.name == name && p.type == AnimatorControllerParameterType.Bool) { animator.SetBool(name, false); break; }
        }

        // An emote, whichever way the body's animator states it: as a trigger or as a bool.
        private void Emote(string name)
        {
            var animator = GetComponentInChildren<Animator>();
            if (animator == null) return;
            foreach (var p in animator.parameters)
            {
                // The first parameter with this name decides it. A trigger is fired, a bool is set
                // to true, and any other type does nothing.
                if (p.name != name) continue;
                if (p.type == AnimatorControllerParameterType.Trigger) animator.SetTrigger(name);
                else if (p.type == AnimatorControllerParameterType.Bool) animator.SetBool(name, true);
                break;
            }
        }
    }
}
