using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    // Two once-a-day gifts: a champion who answers when the player is pressed near a foe,
    // and the drowned who rise around a struck ship and mend it.
    internal class ValhallaGifts : MonoBehaviour
    {
        internal const string OathDay = "IoV_OathDay";
        internal const string DebtDay = "IoV_DebtDay";
        internal const string OathEffect = "IoV_SE_Oath";       // own HUD icon: aid called
        internal const string DebtEffect = "IoV_SE_Debt";       // own HUD icon: the drowned judging
        internal const string MendRpc = "IoV_DrownedMend";
        internal const string AskRpc = "IoV_DrownedAsk";
        internal const string YesRpc = "IoV_DrownedYes";
        private const string ClaimKey = "IoV_DebtClaim";
        private const float ClaimHolds = 20f;
        private const float Pressed = 0.25f;     // quarter health
        private const float OathStays = 60f;     // his time at the player's side
        private const float FoeNear = 20f;       // how near a foe must be when he is called
        internal const string OathTold = "iovoathtold";
        internal const string DebtTold = "iovdebttold";

        internal static int oathHash;
        internal static int debtHash;

        private static readonly FieldInfo knownTexts =
            AccessTools.Field(typeof(Player), "m_knownTexts");         // notes the player has read

        private const float Rise = 1.4f;
        private const float Work = 3.2f;             // how long they work on the hull
        private const float Sink = 1.1f;
        private const float MendsAt = 2.6f;          // when the mend lands

        internal static ValhallaGifts Instance;

        private float next;
        private float oathSeen = -1f;
        private float debtSeen = -1f;
        private float askedAt = -10f;
        private bool mending;

        internal static void Register()
        {
            oathHash = Shown(OathEffect, "iov_oath", new[] { "Battleaxe", "SwordIron" });
            debtHash = Shown(DebtEffect, "iov_debt", new[] { "TrophyDraugr", "TrophySerpent" });
        }

        // Both gifts put an icon on the HUD while they run, taken from the first listed item that has one.
        private static int Shown(string name, string token, string[] icons)
        {
            var se = SeafarerGear.Effect(name, token, false);
            foreach (var item in icons)
            {
                var prefab = PrefabManager.Instance.GetPrefab(item);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData.m_shared.m_icons == null || drop.m_itemData.m_shared.m_icons.Length == 0)
                    continue;
                se.m_icon = drop.m_itemData.m_shared.m_icons[0];
                break;
            }
            // The hash is returned even when no listed item had an icon, in which case the effect
            // keeps its own icon.
            return name.GetStableHashCode();
        }

        private void Awake() { Instance = this; }

        private void Update()
        {
            // Checks run four times a second, not every frame.
            if (Time.time < next) return;
            next = Time.time + 0.25f;

            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || EnvMan.instance == null || ZNet.instance == null) return;

            bool oathHeard = Story.Key("iovvalhalladuelwon");
            bool debtHeard = RanNet.Done;               // their debt needs what is on the net
            Told(player, OathTold, oathHeard, "$iov_oath_given", "$iov_oath_page", 9f, ref oathSeen);
            Told(player, DebtTold, debtHeard, "$iov_drowned_given", "$iov_debt_page", 16f, ref debtSeen,
                RanPrice.Gave ? "$iov_debt_page_text_gave" : null);
            OdinBlessing.Remind(player);

            Oath(player);
            Debt(player);
        }

        // Once the gift is earned, tell the player after a wait and write its page to their notes.
        private static void Told(Player player, string key, bool have, string line, string page, float after, ref float seen, string text = null)
        {
            // Once the gift has been told, its page is rewritten each pass and the wait is reset.
            if (have && player.HaveSeenTutorial(key))
            {
                Write(player, page, text ?? (page + "_text"));
                seen = -1f;
                return;
            }
            if (!have) { seen = -1f; return; }

            // The first pass with the gift only starts the clock. The message follows 'after'
            // seconds later, and is held back while a duel runs.
            if (seen < 0f) { seen = Time.time; return; }   // start the wait
            if (Time.time - seen < after || ValhallaDuel.Active) return;
            player.SetSeenTutorial(key);
            player.Message(MessageHud.MessageType.Center, line);
            Write(player, page, text ?? (page + "_text"));    // the full account belongs in the notes
        }

        private static void Write(Player player, string page, string text)
        {
            // Without the field, the page is added through AddKnownText every time.
            var notes = knownTexts != null ? knownTexts.GetValue(player) as Dictionary<string, string> : null;
            if (notes != null && notes.TryGetValue(page, out var had))
            {
                if (had != text) notes[page] = text;   // refresh the words, keep the discovery
            }
            else player.AddKnownText(page, text);
        }

        private static int Today()
        {
            return EnvMan.instance.GetDay();
        }

        internal static bool UsedToday(Player player, string key)
        {
            // The day is stored as text, so a marker from any other day counts as unused.
            return player.m_customData.TryGetValue(key, out var day) && day == Today().ToString();
        }

        internal static void Use(Player player, string key)
        {
            player.m_customData[key] = Today().ToString();
        }

        // An effect that shows its own countdown for as long as the gift runs.
        internal static void Showing(Player player, int hash, float seconds)
        {
            var sem = player != null ? player.GetSEMan() : null;
            // A hash of 0 means the effect was never registered.
            if (sem == null || hash == 0) return;
            var effect = sem.AddStatusEffect(hash, true);
            // The effect lasts exactly as long as the gift, overriding its own length.
            if (effect != null) effect.m_ttl = seconds;
        }

        // Removes the gift's HUD effect quietly.
        internal static void Ended(Player player, int hash)
        {
            var sem = player != null ? player.GetSEMan() : null;
            if (sem != null && hash != 0 && sem.HaveStatusEffect(hash)) sem.RemoveStatusEffect(hash, true);
        }

        /// <summary>
        /// Clears both day markers, making both gifts available again.
        /// </summary>
        internal static void Ready(Player player)
        {
            player.m_customData.Remove(OathDay);
            player.m_customData.Remove(DebtDay);
        }

        // ---- the oath, ONCE a day ----
        private void Oath(Player player)
        {
            if (!Story.Key("iovvalhalladuelwon") || ValhallaDuel.Active || UsedToday(player, OathDay)) return;
            if (player.GetHealth() > player.GetMaxHealth() * Pressed) return;

            var foe = Foe(player, player.transform.position, FoeNear);
            // The day is spent only once a foe is found, just before he is called.
            if (foe == null) return;                // nothing near: no aid, and the day is not spent
            Use(player, OathDay);
            StartCoroutine(Comes(player, foe));
        }

        // The nearest hostile character to a point, within reach
        internal static Character Foe(Player player, Vector3 near, float reach)
        {
            Character best = null;
            // Only a foe strictly nearer than reach counts. On a tie, the first one found is kept.
            float bestD = reach;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == player || c.IsDead() || !BaseAI.IsEnemy(player, c)) continue;
                float d = Vector3.Distance(c.transform.position, near);
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        // ---- THE OATH: Starkaðr comes to the player's side for a while ----
        internal IEnumerator Comes(Player player, Character foe)
        {
            var towards = foe != null ? foe.transform.position - player.transform.position : player.transform.forward;
            towards.y = 0f;
            // A foe standing on the player gives no direction, so world forward is used.
            towards = towards.sqrMagnitude > 0.01f ? towards.normalized : Vector3.forward;
            // The spawn point is 1.8 m toward the foe and 1.4 m to the player's right.
            var p = player.transform.position + towards * 1.8f + Vector3.Cross(Vector3.up, towards) * 1.4f;
            var ground = BossKit.Ground(p + Vector3.up * 2f);
            // The ground is probed from 2 m above. If nothing is found, he comes at the player's
            // feet.
            var at = ground ?? player.transform.position;
            LightBeam.Over(at, 3.4f, 1.8f, 0.9f, 2.2f, true);
            yield return new WaitForSeconds(1f);
            // The player may be gone after the one-second wait.
            if (player == null) yield break;

            var him = Starkadr(at, player, foe);
            if (him == null) yield break;

            var ally = him.gameObject.AddComponent<ChampionAlly>();
            ally.player = player;
            ally.until = Time.time + OathStays;
            Showing(player, oathHash, OathStays);   // aid on the HUD, with how long it has left

            if (Chat.instance != null)
                Chat.instance.SetNpcText(him.gameObject, Vector3.up * 2.4f, 30f, 4f, "", "$iov_oath_arrive", false);
            Plugin.Debug("Oath: Starkaðr at the player's side, " + him.GetMaxHealth().ToString("F0")
                + " health" + (foe != null ? ", against " + foe.m_name : ""));
        }

        // Starkaðr: a great weapon and armour of his tier, a wolf cape, bald with a beard.
        private static Character Starkadr(Vector3 at, Player player, Character foe)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("IoV_StarkadrAlly") : null;
            var model = prefab != null ? prefab.GetComponent<Humanoid>() : null;
            if (model == null || ObjectDB.instance == null)
            {
                Plugin.Log.LogWarning("Oath: no IoV_StarkadrAlly");
                return null;
            }

            var tier = ValhallaDuel.Tier();
            // The armour index is never below 6 and is clamped to the table, so tier 2 takes set
            // 6, and tier 9 with an 8-entry table takes set 7.
            var set = ValhallaDuel.Armour[Mathf.Clamp(Mathf.Max(tier, 6), 0, ValhallaDuel.Armour.Length - 1)];
            var items = new List<GameObject>();
            foreach (var id in new[] { ValhallaDuel.Pick(ValhallaDuel.Great, tier), set[0], set[1], set[2], "CapeWolf" })
            {
                var prefab2 = string.IsNullOrEmpty(id) ? null : ObjectDB.instance.GetItemPrefab(id);
                if (prefab2 != null) items.Add(prefab2);
            }
            model.m_defaultItems = items.ToArray();
            AccessTools.Field(typeof(Humanoid), "m_hairItem").SetValue(model, "Hair8");
            AccessTools.Field(typeof(Humanoid), "m_beardItem").SetValue(model, "Beard10");

            var towards = foe != null ? foe.transform.position : player.transform.position + player.transform.forward * 5f;
            var dir = towards - at;
            dir.y = 0f;
            var go = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * 0.3f,
                Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir : Vector3.forward));
            // The items were set on the shared prefab only so that this clone spawns wearing them,
            // and they are cleared again so the next spawn starts empty.
            model.m_defaultItems = new GameObject[0];

            var ch = go.GetComponent<Character>();
            // Half again the duel's health for this tier, so a tier value of 1000 gives him 1500.
            var hp = ValhallaDuel.Health[Mathf.Clamp(tier, 0, ValhallaDuel.Health.Length - 1)] * 1.5f;   // he IS the aid
            ch.SetMaxHealth(hp);
            ch.SetHealth(hp);

            var e = go.GetComponent<EinherjarFighter>();
            if (e != null) { e.modelWanted = 0; e.hairWanted = "Hair8"; e.beardWanted = "Beard10"; }

            var vis = go.GetComponent<VisEquipment>();
            if (vis != null)
            {
                vis.SetModel(0);
                vis.SetHairColor(new Vector3(0.40f, 0.27f, 0.17f));
                vis.SetSkinColor(Vector3.one * 0.95f);
            }

            // follows the player and goes for the foe
            var monster = go.GetComponent<MonsterAI>();
            if (monster != null) monster.SetFollowTarget(player.gameObject);
            ChampionAlly.Target(ch, foe);

            return ch;
        }

        // ---- THE DEBT: their ship, struck under a quarter, and the drowned rise ----

        // Once a day, twice once the price was given.
        private static int DebtTimes => RanPrice.Gave ? 2 : 1;

        private static int DebtUsed(Player player)
        {
            if (!player.m_customData.TryGetValue(DebtDay, out var day) || string.IsNullOrEmpty(day)) return 0;
            var parts = day.Split('#');
            if (parts[0] != Today().ToString()) return 0;
            // DebtDay is stored as "day" or "day#n". "41#2" on day 41 gives 2 uses, a bare "41"
            // gives 1, and any earlier day gives 0.
            return parts.Length > 1 && int.TryParse(parts[1], out var n) ? n : 1;
        }

        private static bool DebtSpent(Player player) { return DebtUsed(player) >= DebtTimes; }

        private static void DebtUse(Player player)
        {
            int n = DebtUsed(player) + 1;
            // The "#n" suffix is written only from the second use on, so a single use stays a bare
            // day number.
            player.m_customData[DebtDay] = Today().ToString() + (n > 1 ? "#" + n : "");
        }

        private void Debt(Player player)
        {
            if (!RanNet.Done || mending || DebtSpent(player)) return;
            // askedAt starts at -10 so the first ask is not held back. After that, asks come at
            // most every 3 s.
            if (Time.time - askedAt < 3f) return;       // the demand is up

            var ship = Ship.GetLocalShip();
            if (ship == null) return;
            var wear = ship.GetComponent<WearNTear>();
            var nview = ship.GetComponent<ZNetView>();
            if (wear == null || nview == null || !nview.IsValid()) return;

            var health = nview.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health);
            // An unset ZDO health counts as full. With a maximum of 1000, the ask starts at 250 or
            // below, and never on a hull already at 0.
            if (health <= 0f || health > wear.m_health * Pressed) return;   // only when it is struck

            // This is stamped before the RPC so the 0.25 s ticks do not resend the ask while the
            // answer is on its way.
            askedAt = Time.time;
            nview.InvokeRPC(AskRpc);
        }

        // The hull's owner said yes: spend the day and let them rise.
        internal void Granted(Ship ship)
        {
            var player = Player.m_localPlayer;
            // State may have changed between the ask and the yes, so every condition is checked
            // again, including that this is still the player's own ship.
            if (player == null || player.IsDead() || mending || DebtSpent(player) || ship == null || Ship.GetLocalShip() != ship) return;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            // The use is counted before the mend starts, so it is spent even if the ship is lost
            // partway.
            DebtUse(player);
            StartCoroutine(Mend(player, ship, nview));
        }

        // Heals are the owner's: the owner of the hull mends it, and grants one claim at a time.
        [HarmonyPatch(typeof(Ship), "Awake")]
        private static class MendRpcPatch
        {
            private static void Postfix(Ship __instance)
            {
                var nview = __instance.GetComponent<ZNetView>();
                var hull = __instance.GetComponent<WearNTear>();
                if (nview == null || hull == null || nview.GetZDO() == null) return;

                nview.Register(MendRpc, (long sender) =>
                {
                    // Only the owner writes the hull's ZDO health. On any other peer this handler
                    // does nothing.
                    if (!nview.IsValid() || !nview.IsOwner()) return;
                    var current = nview.GetZDO().GetFloat(ZDOVars.s_health, hull.m_health);
                    // The mend never lowers health. With a hull maximum of 1000 and 200 left, it
                    // goes to 500, or to 1000 once the price was given.
                    var mended = Mathf.Max(current, hull.m_health * (RanPrice.Gave ? 1f : 0.5f));
                    nview.GetZDO().Set(ZDOVars.s_health, mended);
                    nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", mended);   // everyone can SEE the debt honoured
                });

                // A claim holds for a while; after that a client that never heard the answer may ask again.
                nview.Register(AskRpc, (long sender) =>
                {
                    if (!nview.IsValid() || !nview.IsOwner() || ZNet.instance == null) return;
                    var now = ZNet.instance.GetTime().Ticks;
                    long heldSince = nview.GetZDO().GetLong(ClaimKey, 0L);
                    // The claim is kept in ZNet ticks on the ZDO, where 0 means never claimed.
                    // While a claim is younger than 20 s (200,000,000 ticks), further asks get no
                    // answer.
                    if (heldSince > 0L && now - heldSince < TimeSpan.FromSeconds(ClaimHolds).Ticks) return;
                    nview.GetZDO().Set(ClaimKey, now);
                    // Only the asking peer hears yes.
                    nview.InvokeRPC(sender, YesRpc);
                });

                nview.Register(YesRpc, (long sender) =>
                {
                    if (ValhallaGifts.Instance != null) ValhallaGifts.Instance.Granted(__instance);
                });
            }
        }

        internal IEnumerator Mend(Player player, Ship ship, ZNetView nview)
        {
            // While true, Debt and Granted start no second mend. It is cleared only once the mend
            // has finished.
            mending = true;
            player.Message(MessageHud.MessageType.Center, "$iov_debt_rise");
            Showing(player, debtHash, Rise + Work + Sink);   // their work on the HUD

            // Four of them, two to a side, seated under the water beside the hull.
            var bounds = ShipBounds(ship);
            float waterY = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : ship.transform.position.y;
            var drowned = new List<SpiritHuman>();
            var footing = new List<Vector3>();
            int brimFolk = 0;
            foreach (float side in new float[] { -1f, 1f })
                foreach (float fraction in new float[] { -0.3f, 0.3f })
                {
                    // Each seat is 0.4 m outside the hull's half-width and 30% of its length from
                    // the centre. A hull 12 m long puts seats 3.6 m fore and aft.
                    var local = new Vector3(side * (bounds.extents.x + 0.4f), 0f,
                        bounds.center.z + fraction * bounds.size.z);
                    var world = ship.transform.TransformPoint(local);
                    world.y = waterY - 1.8f;            // starts under the water
                    LightBeam.Over(new Vector3(world.x, waterY - 0.2f, world.z), Rise + Work + Sink, 0.55f, 0.9f, 1.2f, true);
                    var drownedOne = SpiritHuman.MakeLocal(ValhallaPeople.BrimFolk(brimFolk++), 0, "", 1, null, world, Facing(ship, world), "Hammer", "");
                    // A failed spawn adds neither list entry, so drowned[i] and footing[i] always
                    // belong to the same spirit.
                    if (drownedOne == null) continue;
                    drowned.Add(drownedOne);
                    // Seats are kept in ship space, so they are re-projected each frame and move
                    // with the hull.
                    footing.Add(local);
                    BossKit.Effect("vfx_WaterImpact_Karve", new Vector3(world.x, waterY, world.z));
                }

            bool ended = false;
            long strokes = -1;
            float t = 0f;
            while (t < Rise + Work + Sink)
            {
                // Below, their depth starts 1.8 m under the water and rises to 0.8 m under by the
                // end of Rise. It holds through Work, then drops 1.6 m over Sink to end 2.4 m
                // under.
                if (ship == null) break;   // the ship went first; they have to let her go
                // Rise to the water, work, then SINK BACK UNDER
                float height = waterY - 1.8f
                    + 1f * Mathf.Clamp01(t / Rise)
                    - (t > Rise + Work ? (t - Rise - Work) / Sink * 1.6f : 0f);
                var eye = Utils.GetMainCamera() != null ? Utils.GetMainCamera().transform.position : ship.transform.position;
                for (int i = 0; i < drowned.Count; i++)
                {
                    if (drowned[i] == null) continue;
                    var world = ship.transform.TransformPoint(footing[i]);   // their seat follows the ship
                    world.y = height;
                    drowned[i].transform.SetPositionAndRotation(world, Facing(ship, world));
                    drowned[i].Detail(Vector3.Distance(eye, world));
                }

                // While they work, one hammer stroke every 0.4 s, passed from one to the next.
                if (t > Rise && t < Rise + Work)
                {
                    // The stroke count is the number of 0.4 s steps since work began. A 3.2 s Work
                    // gives strokes 0 to 7.
                    long stroke = (long)((t - Rise) / 0.4f);
                    if (stroke != strokes)
                    {
                        strokes = stroke;
                        // Strokes go round the spirits in turn, so stroke 5 with four of them
                        // falls to index 1. Max(1, ...) keeps an empty list from dividing by zero.
                        int turn = (int)(stroke % Mathf.Max(1, drowned.Count));
                        var who = drowned.Count > 0 ? drowned[turn] : null;
                        if (who != null)
                        {
                            // stroke / 4 counts the full rounds of four strokes.
                            who.Strike((int)(stroke / 4L));
                            BossKit.Effect("sfx_build_hammer_wood", who.transform.position + Vector3.up * 1.2f
                                + who.transform.forward * 0.5f);
                        }
                    }
                }
                // At 2.6 s the mend lands 1.2 s into the work window, which runs from 1.4 to 4.6.
                // The ended flag sends it once only.
                if (!ended && t >= MendsAt && nview != null && nview.IsValid())
                {
                    ended = true;
                    nview.InvokeRPC(MendRpc);   // whoever owns the ship mends it
                    Plugin.Debug("Debt: the drowned mend the ship");
                }
                yield return null;
                // Time advances after the yield, so the first frame is drawn at t = 0.
                t += Time.deltaTime;
            }

            foreach (var sp in drowned)
                if (sp != null) UnityEngine.Object.Destroy(sp.gameObject);
            Ended(player, debtHash);
            mending = false;
        }

        private static Quaternion Facing(Ship ship, Vector3 from)
        {
            var d = ship.transform.position - from;
            d.y = 0f;
            return Quaternion.LookRotation(d.sqrMagnitude > 0.01f ? d : Vector3.forward);
        }

        // The hull's extent in ITS OWN coordinates (so its heading does not enter), with the width kept
        // to at most about a third of the half-length.
        internal static Bounds ShipBounds(Ship ship)
        {
            // This 2 x 1 x 6 box is used only when the ship has no mesh renderers. The first
            // corner found replaces it.
            var bounds = new Bounds(Vector3.zero, new Vector3(2f, 1f, 6f));
            bool found = false;
            var toShip = ship.transform.worldToLocalMatrix;
            foreach (var rend in ship.GetComponentsInChildren<MeshRenderer>())
            {
                var mf = rend.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var mb = mf.sharedMesh.bounds;
                // Mesh space to world to ship space, so the box is aligned to the ship's own axes.
                var toLocal = toShip * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick the sign on each axis, giving the eight
                    // corners.
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    var point = toLocal.MultiplyPoint3x4(corner);
                    if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
                    else bounds.Encapsulate(point);
                }
            }
            // The half-width is capped at 35% of the half-length, but the cap is never below 1. A
            // half-length of 6 caps the half-width at 2.1, and a half-length of 2 caps it at 1.
            bounds.extents = new Vector3(Mathf.Min(bounds.extents.x, Mathf.Max(1f, bounds.extents.z * 0.35f)),
                bounds.extents.y, bounds.extents.z);
            return bounds;
        }
    }
}
