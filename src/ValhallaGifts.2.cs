/*
 * Grants two rescues, each at most once per in-game day, by polling every quarter second from
 * Update. Told announces each gift a few seconds after it is earned. Oath watches the local
 * player's health and calls in an ally through the Comes coroutine. Debt watches the local ship's
 * hull and runs the Mend coroutine, which sends MendRpc partway through. The Ship Awake patch
 * answers that RPC on the hull's owner. The day each gift was last used is kept in the player's
 * m_customData, so Ready clears both and the `mending` flag stops a second Mend from overlapping a
 * running one.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;

// Two gifts, each once a day: once the Valhalla duel is won, being pressed low with a foe near
// brings Starkaðr to fight at your side; and once Rán's net is done, a boat cut down low has the
// drowned rise around it and mend it back to half.
internal class ValhallaGifts : MonoBehaviour
{
    /// <summary>
    /// Keys in player.m_customData whose value is the day number, as a string, on which that gift
    /// was last used.
    /// </summary>
    internal const string OathDay = "IoV_OathDay";
    internal const string DebtDay = "IoV_DebtDay";
    /// <summary>
    /// Status effect names; Register stores their stable hashes in oathHash and debtHash so the
    /// effects can be shown and removed as icons.
    /// </summary>
    internal const string OathEffect = "IoV_SE_Oath";
    internal const string DebtEffect = "IoV_SE_Debt";
    /// <summary>
    /// Registered on every Ship by MendRpcPatch and invoked once by Mend.
    /// </summary>
    internal const string MendRpc = "IoV_DrownedMend";

    /// <summary>
    /// One threshold for both the player's health and the ship's hull: with a maximum of 200, the
    /// oath can only come at 50 or below.
    /// </summary>
    const float Pressed = 0.25f;       // of health
    const float OathStays = 60f;
    const float FoeNear = 20f;         // how close a foe has to be for him to come
    /// <summary>
    /// Tutorial keys that record the gift has already been announced to this player.
    /// </summary>
    internal const string OathTold = "iovoathtold";
    internal const string DebtTold = "iovdebttold";

    /// <summary>
    /// Mend's timeline in seconds: rising 1.4, working 3.2 and sinking 1.1 add up to the 5.7 the
    /// loop runs for, and MendsAt falls inside the working stretch. Comes also reuses Rise as a 1.4
    /// m sideways offset.
    /// </summary>
    const float Rise = 1.4f;
    const float Work = 3.2f;
    const float Sink = 1.1f;
    const float MendsAt = 2.6f;

    /// <summary>
    /// These stay zero until Register runs, and Showing and Ended do nothing with a zero hash.
    /// </summary>
    internal static int oathHash, debtHash;
    internal static ValhallaGifts Instance;

    void Awake() => Instance = this;

    /// <summary>
    /// A value of -1 means no announcement countdown is running; Told stores the time the gift was
    /// first seen here.
    /// </summary>
    float oathSeen = -1f, debtSeen = -1f;
    float next;
    bool mending;

    internal static void Register()
    {
        oathHash = Shown(OathEffect, "iov_oath", new[] { "Battleaxe", "SwordIron" });
        debtHash = Shown(DebtEffect, "iov_debt", new[] { "TrophyDraugr", "TrophySerpent" });
    }

    /// <summary>
    /// Gives the created effect the icon of the first listed item prefab that has one, trying them
    /// in order; if none has one, the icon is left as it was.
    /// </summary>
    static int Shown(string name, string token, string[] icons)
    {
        var se = SeafarerGear.Effect(name, token, false);
        foreach (string icon in icons)
        {
            var prefab = PrefabManager.Instance.GetPrefab(icon);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
            {
                se.m_icon = drop.m_itemData.m_shared.m_icons[0];
                break;
            }
        }
        return name.GetStableHashCode();
    }

    void Update()
    {
        if (Time.time < next)
            return;
        // Both gifts need this player's day from EnvMan and network state, hence the early return
        // below.
        next = Time.time + 0.25f;   // A quarter of a second between looks.

        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || EnvMan.instance == null || ZNet.instance == null)
            return;

        bool oathHave = Story.Key("iovvalhalladuelwon");
        bool debtHave = RanNet.Done;
        Told(player, OathTold, oathHave, "$iov_oath_given", "$iov_oath_page", 9f, ref oathSeen);
        Told(player, DebtTold, debtHave, "$iov_drowned_given", "$iov_debt_page", 16f, ref debtSeen);

        Oath(player);
        Debt(player);
    }

    /// <summary>
    /// Works as a small state machine. When the gift is not had, the timer is reset. When it was
    /// already told, the known text is added again on each pass. Otherwise the first pass starts
    /// the timer, and a later pass at least `after` seconds on, outside a duel, tells it. Example:
    /// earned at t=100 with after 9, it is told on the first pass at t≥109.
    /// </summary>
    static void Told(Player player, string key, bool have, string line, string page, float after, ref float seen)
    {
        if (have && player.HaveSeenTutorial(key))
        {
            player.AddKnownText(page, page + "_text");
            seen = -1f;
            return;
        }
        if (!have)
        {
            seen = -1f;
            return;
        }

        // It turns up a little while after it is earned rather than on the same frame.
        if (seen < 0f)
        {
            seen = Time.time;
            return;
        }
        if (Time.time - seen < after || ValhallaDuel.Active)
            return;

        player.SetSeenTutorial(key);
        player.Message(MessageHud.MessageType.Center, line, 0, null);
        player.AddKnownText(page, page + "_text");
    }

    static int Today() => EnvMan.instance.GetDay();

    /// <summary>
    /// Used on day 12, the stored "12" blocks the gift until day 13. A missing key means it is
    /// available.
    /// </summary>
    static bool UsedToday(Player player, string key)
        => player.m_customData.TryGetValue(key, out string used) && used == Today().ToString();

    static void Use(Player player, string key)
        => player.m_customData[key] = Today().ToString();

    /// <summary>
    /// AddStatusEffect is called with its reset flag set, then its time-to-live is replaced so the
    /// icon lasts exactly `seconds`.
    /// </summary>
    internal static void Showing(Player player, int hash, float seconds)
    {
        var seman = player != null ? player.GetSEMan() : null;
        if (seman == null || hash == 0)
            return;
        var shown = seman.AddStatusEffect(hash, true);
        if (shown != null)
            shown.m_ttl = seconds;
    }

    internal static void Ended(Player player, int hash)
    {
        var seman = player != null ? player.GetSEMan() : null;
        if (seman != null && hash != 0 && seman.HaveStatusEffect(hash))
            seman.RemoveStatusEffect(hash, true);
    }

    // Both gifts can be had again today.
    internal static void Ready(Player player)
    {
        player.m_customData.Remove(OathDay);
        player.m_customData.Remove(DebtDay);
    }

    void Oath(Player player)
    {
        if (!Story.Key("iovvalhalladuelwon") || ValhallaDuel.Active || UsedToday(player, OathDay))
            return;
        if (player.GetHealth() > player.GetMaxHealth() * Pressed)
            return;

        // Picks the nearest enemy strictly within 20 m of the player.
        var foe = Foe(player, player.transform.position, FoeNear);
        if (foe == null)
            return;
        // The day is marked before the coroutine starts, so the next quarter-second pass can't
        // call a second ally.
        Use(player, OathDay);
        StartCoroutine(Comes(player, foe));
    }

    /// <summary>
    /// Returns null when nothing hostile and alive is closer than `reach`.
    /// </summary>
    internal static Character Foe(Player player, Vector3 near, float reach)
    {
        Character nearest = null;
        float best = reach;
        foreach (var character in Character.GetAllCharacters())
        {
            if (character == null || character == player || character.IsDead() || !BaseAI.IsEnemy(player, character))
                continue;
            var d = Vector3.Distance(character.transform.position, near);
            if (d < best)
            {
                best = d;
                nearest = character;
            }
        }
        return nearest;
    }

    // A beam where he lands, then Starkaðr at the player's side, turned toward the foe.
    internal IEnumerator Comes(Player player, Character foe)
    {
        // Only the horizontal direction is used; if the foe stands on the player, Vector3.forward
        // is used instead.
        Vector3 towards = foe != null ? foe.transform.position - player.transform.position : player.transform.forward;
        towards.y = 0f;
        towards = towards.sqrMagnitude > 0.01f ? towards.normalized : Vector3.forward;
        // Cross(up, towards) points to the right of `towards`, so the spot is 1.8 m ahead and 1.4
        // m to the right. The ground is probed from 2 m above it, falling back to the player's own
        // position.
        Vector3 target = player.transform.position + towards * 1.8f + Vector3.Cross(Vector3.up, towards) * Rise;
        Vector3 at = BossKit.Ground(target + Vector3.up * 2f) ?? player.transform.position;

        LightBeam.Over(at, 3.4f, 1.8f, 0.9f, 2.2f, true);
        yield return new WaitForSeconds(1f);
        // The player may be gone after the one-second wait.
        if (player == null)
            yield break;

        var him = Starkadr(at, player, foe);
        if (him == null)
            yield break;

        var ally = him.gameObject.AddComponent<ChampionAlly>();
        ally.player = player;
        ally.until = Time.time + OathStays;
        Showing(player, oathHash, OathStays);
        if (Chat.instance != null)
            Chat.instance.SetNpcText(him.gameObject, Vector3.up * 2.4f, 30f, 4f, "", "$iov_oath_arrive", false);
        Plugin.Debug($"Oath: Starkaðr at the player's side, {him.GetMaxHealth():F0} health" + (foe != null ? $", against {foe.m_name}" : ""));
    }

    /// <summary>
    /// The prefab's default items are filled in only while Instantiate runs, then emptied again, so
    /// the spawned copy is equipped without other spawns of the same prefab carrying the kit. The
    /// hair and beard set on the prefab are not reset.
    /// </summary>
    static Character Starkadr(Vector3 at, Player player, Character foe)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("IoV_StarkadrAlly") : null;
        var human = prefab != null ? prefab.GetComponent<Humanoid>() : null;
        if (human == null || ObjectDB.instance == null)
        {
            Plugin.Log.LogWarning("Oath: no IoV_StarkadrAlly");
            return null;
        }

        // His weapon follows the duel's tier; his armour is never below tier 6.
        int tier = ValhallaDuel.Tier();
        // Max raises any tier below 6 to 6 and Clamp keeps the index inside Armour: tier 3 uses
        // index 6 if the array is long enough, otherwise the last set.
        var set = ValhallaDuel.Armour[Mathf.Clamp(Mathf.Max(tier, 6), 0, ValhallaDuel.Armour.Length - 1)];
        var defaults = new List<GameObject>();
        // A great weapon for the tier, three armour pieces and a cape; empty or unknown names are
        // skipped.
        string[] kit = { ValhallaDuel.Pick(ValhallaDuel.Great, tier), set[0], set[1], set[2], "CapeWolf" };
        foreach (string item in kit)
        {
            var piece = string.IsNullOrEmpty(item) ? null : ObjectDB.instance.GetItemPrefab(item);
            if (piece != null)
                defaults.Add(piece);
        }
        human.m_defaultItems = defaults.ToArray();
        Traverse.Create(human).Field("m_hairItem").SetValue("Hair8");
        Traverse.Create(human).Field("m_beardItem").SetValue("Beard10");

        Vector3 toward = (foe != null ? foe.transform.position : player.transform.position + player.transform.forward * 5f) - at;
        toward.y = 0f;
        var go = Object.Instantiate(prefab, at + Vector3.up * 0.3f, Quaternion.LookRotation(toward.sqrMagnitude > 0.01f ? toward : Vector3.forward));
        human.m_defaultItems = new GameObject[0];

        var character = go.GetComponent<Character>();
        // One and a half times the duel's health for the tier: a table value of 2000 gives 3000.
        float health = ValhallaDuel.Health[Mathf.Clamp(tier, 0, ValhallaDuel.Health.Length - 1)] * 1.5f;
        character.SetMaxHealth(health);
        character.SetHealth(health);
        var fighter = go.GetComponent<EinherjarFighter>();
        if (fighter != null)
        {
            fighter.modelWanted = 0;
            fighter.hairWanted = "Hair8";
            fighter.beardWanted = "Beard10";
        }
        var look = go.GetComponent<VisEquipment>();
        if (look != null)
        {
            look.SetModel(0);
            look.SetHairColor(new Vector3(0.4f, 0.27f, 0.17f));
            look.SetSkinColor(Vector3.one * 0.95f);
        }
        var ai = go.GetComponent<MonsterAI>();
        if (ai != null)
            ai.SetFollowTarget(player.gameObject);
        ChampionAlly.Target(character, foe);
        return character;
    }

    /// <summary>
    /// The hull's health comes from the ZDO, defaulting to its full health. With full health 1000,
    /// the gift fires for 1 to 250 and not for a sunk hull at 0.
    /// </summary>
    void Debt(Player player)
    {
        if (!RanNet.Done || mending || UsedToday(player, DebtDay))
            return;

        var ship = Ship.GetLocalShip();
        if (ship == null)
            return;
        var hull = ship.GetComponent<WearNTear>();
        var nview = ship.GetComponent<ZNetView>();
        if (hull == null || nview == null || !nview.IsValid())
            return;
        float health = nview.GetZDO().GetFloat(ZDOVars.s_health, hull.m_health);
        if (health <= 0f || health > hull.m_health * Pressed)
            return;

        Use(player, DebtDay);
        StartCoroutine(Mend(player, ship, nview));
    }

    internal IEnumerator Mend(Player player, Ship ship, ZNetView nview)
    {
        mending = true;
        player.Message(MessageHud.MessageType.Center, "$iov_debt_rise", 0, null);
        Showing(player, debtHash, 5.7f);

        var bounds = ShipBounds(ship);
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : ship.transform.position.y;

        var hands = new List<SpiritHuman>();
        var spots = new List<Vector3>();   // Each one's place, in the ship's own frame.
        int made = 0;
        foreach (float sideways in new[] { -1f, 1f })
            foreach (float along in new[] { -0.3f, 0.3f })
            {
                // Four spots, one on each side 0.4 m past the half-width, at ±30% of the length
                // from the hull's centre. They are kept in the ship's frame so the figures follow
                // a moving ship.
                Vector3 local = new Vector3(sideways * (bounds.extents.x + 0.4f), 0f, bounds.center.z + along * bounds.size.z);
                Vector3 spot = ship.transform.TransformPoint(local);
                spot.y = water - 1.8f;   // Not yet risen.
                LightBeam.Over(new Vector3(spot.x, water - 0.2f, spot.z), 5.7f, 0.55f, 0.9f, 1.2f, true);
                // `made` advances even when a figure fails to spawn, so each spot keeps its own
                // index.
                var d = SpiritHuman.MakeLocal(ValhallaPeople.BrimFolk(made++), 0, "", 1, null,
                    spot, Facing(ship, spot), "Hammer", "");
                if (d == null)
                    continue;
                hands.Add(d);
                spots.Add(local);
                BossKit.Effect("vfx_WaterImpact_Karve", new Vector3(spot.x, water, spot.z));
            }

        // They rise out of the water, hammer at the hull, and sink back down.
        bool mended = false;
        long tapped = -1;
        float t = 0f;
        while (ship != null && t < 5.7f)
        {
            // The figures start 1.8 m under water and rise 1 m over the first 1.4 s. After 4.6 s
            // they sink 1.6 m per 1.1 s: at t=4.6 the term is 0 (water-0.8), and at t=5.7 it is
            // 1.6 (water-2.4).
            float height = water - 1.8f + 1f * Mathf.Clamp01(t / Rise) - (t > 4.6f ? (t - Rise - Work) / Sink * 1.6f : 0f);
            Vector3 camera = Utils.GetMainCamera() != null ? Utils.GetMainCamera().transform.position : ship.transform.position;
            for (int i = 0; i < hands.Count; i++)
                if (!(hands[i] == null))
                {
                    Vector3 wanted = ship.transform.TransformPoint(spots[i]);
                    wanted.y = height;
                    hands[i].transform.SetPositionAndRotation(wanted, Facing(ship, wanted));
                    hands[i].Detail(Vector3.Distance(camera, wanted));
                }

            // Hammering, one of them at a time, while they are up.
            if (t > Rise && t < 4.6f)
            {
                // Each 0.4 s between 1.4 and 4.6 s is one stroke, numbered 0 to 7. Strokes go
                // round the figures by modulo, and Strike gets the stroke divided by four.
                long stroke = (long)((t - Rise) / 0.4f);
                if (stroke != tapped)
                {
                    tapped = stroke;
                    var hand = hands.Count > 0 ? hands[(int)(stroke % Mathf.Max(1, hands.Count))] : null;
                    if (hand != null)
                    {
                        hand.Strike((int)(stroke / 4), null);
                        BossKit.Effect("sfx_build_hammer_wood", hand.transform.position + Vector3.up * 1.2f + hand.transform.forward * 0.5f);
                    }
                }
            }

            // The mend is requested only once, at 2.6 s, and only while the ship's view is still
            // valid.
            if (!mended && t >= MendsAt && nview != null && nview.IsValid())
            {
                mended = true;
                nview.InvokeRPC(MendRpc);
                Plugin.Debug("Debt: the drowned mend the ship");
            }

            // The loop stops after 5.7 s or when the ship is destroyed; the figures are destroyed
            // and the flag cleared either way.
            yield return null;
            t += Time.deltaTime;
        }

        foreach (var hand in hands)
            if (hand != null)
                Destroy(hand.gameObject);
        Ended(player, debtHash);
        mending = false;
    }

    static Quaternion Facing(Ship ship, Vector3 from)
    {
        Vector3 toward = ship.transform.position - from;
        toward.y = 0f;
        // If the point is on the ship's centre, the direction falls back to Vector3.forward.
        return Quaternion.LookRotation(toward.sqrMagnitude > 0.01f ? toward : Vector3.forward);
    }

    // The hull's box in the ship's own frame, no wider than about a third of its length.
    static Bounds ShipBounds(Ship ship)
    {
        // If no mesh is found, a 2 × 1 × 6 box at the origin is returned.
        var bounds = new Bounds(Vector3.zero, new Vector3(2f, 1f, 6f));
        bool any = false;
        Matrix4x4 toShip = ship.transform.worldToLocalMatrix;
        foreach (var renderer in ship.GetComponentsInChildren<MeshRenderer>())
        {
            var filter = renderer.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
                continue;
            Bounds mesh = filter.sharedMesh.bounds;
            Matrix4x4 toLocal = toShip * filter.transform.localToWorldMatrix;
            // The three low bits of i pick the sign on each axis, giving the mesh box's eight
            // corners in the ship's frame.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = toLocal.MultiplyPoint3x4(mesh.center + Vector3.Scale(mesh.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
                if (!any)
                {
                    bounds = new Bounds(corner, Vector3.zero);
                    any = true;
                }
                else
                    bounds.Encapsulate(corner);
            }
        }
        // The half-width is capped at the larger of 1 and 35% of the half-length: a half-length of
        // 10 caps a mesh half-width of 5 at 3.5.
        bounds.extents = new Vector3(Mathf.Min(bounds.extents.x, Mathf.Max(1f, bounds.extents.z * 0.35f)), bounds.extents.y, bounds.extents.z);
        return bounds;
    }

    // The hull's owner brings it back up to at least half health.
    [HarmonyPatch(typeof(Ship), "Awake")]
    static class MendRpcPatch
    {
        /// <summary>
        /// The handler is registered on each ship as it wakes, but only the owner writes the ZDO
        /// and then tells everyone through RPC_HealthChanged.
        /// </summary>
        static void Postfix(Ship __instance)
        {
            var nview = __instance.GetComponent<ZNetView>();
            var hull = __instance.GetComponent<WearNTear>();
            if (nview == null || hull == null || nview.GetZDO() == null)
                return;

            nview.Register(MendRpc, (long sender) =>
            {
                if (!nview.IsValid() || !nview.IsOwner())
                    return;
                float health = nview.GetZDO().GetFloat(ZDOVars.s_health, hull.m_health);
                // With full health 1000, a hull at 150 goes to 500 and a hull at 700 stays at 700.
                float mended = Mathf.Max(health, hull.m_health * 0.5f);
                nview.GetZDO().Set(ZDOVars.s_health, mended);
                nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", mended);
            });
        }
    }
}
