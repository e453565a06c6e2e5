/*
 * Runs a three-bout arena duel, or a single bout against Hafdís, as a state machine that Update
 * drives every frame. Begin or BeginHafdis sets a nonzero round and a spawn time. Spawn queues
 * fighter creation through Later, and the queued actions run together a second later. Update then
 * checks the player's distance and health and whether any fighter still stands, and it moves to
 * the next round, a win or a loss. Once a result is reached, endAt holds the duel for a few
 * seconds before Stop removes the fighters and resets every field. Gear and health come from
 * tables indexed by Tier.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim;

// The ring's duel. Three bouts, each one harder: one man with a sword and a
// shield, then two together - an axe with a shield and an atgeir - and last
// the Champion with a two-handed weapon. Their gear follows how many bosses
// the world has beaten.
internal class ValhallaDuel : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points here. The static Active,
    /// HafdisBout and Music all read through it.
    /// </summary>
    internal static ValhallaDuel Current;

    /// <summary>
    /// Story key stored by Win when the third bout ends with every fighter yielded.
    /// </summary>
    internal const string WonKey = "iovvalhalladuelwon";
    // Set the first time your bout with Hafdís ended in her yielding.
    internal const string HafdisWonKey = "iovt5duelwon";

    /// <summary>
    /// Sets how close the fighters appear to the centre (RingRadius - 2.5), where Hafdís's bout
    /// starts (within RingRadius + 2) and what counts as fleeing (beyond RingRadius + 2.5).
    /// </summary>
    private const float RingRadius = 10f;

    /// <summary>
    /// Zero means no duel is running, and Active tests exactly that; 1 to 3 are the bouts, with 3
    /// being the Champion.
    /// </summary>
    private int round;
    /// <summary>
    /// Update calls Spawn once this time has passed and the fighters list is empty.
    /// </summary>
    private float boutAt;
    /// <summary>
    /// Negative while a bout is being fought. A positive value means a result is in, so Update only
    /// waits for this time and then calls Stop, and Lose ignores any further calls.
    /// </summary>
    private float endAt = -1f;
    /// <summary>
    /// Characters spawned for the current bout. Entries can turn null when destroyed, so every loop
    /// checks for null. The list is cleared when all of them yield and by Stop.
    /// </summary>
    private readonly List<Character> fighters = new();
    /// <summary>
    /// Spawn actions queued by Later. They all run in the same frame once pendingAt is reached.
    /// </summary>
    private readonly List<Action> pending = new();
    /// <summary>
    /// Each Later call resets this to now + 1, so both fighters of round 2 appear one second after
    /// the last call.
    /// </summary>
    private float pendingAt;
    /// <summary>
    /// Limits the re-targeting by EyesOn to once every half second.
    /// </summary>
    private float nextRemind;
    /// <summary>
    /// Time the player first stepped past the flee distance, or -1 while inside the ring.
    /// </summary>
    private float outsideSince = -1f;
    /// <summary>
    /// Summed fighter health from the previous frame, or -1 after a new round so that the first
    /// sample cannot trigger a cheer.
    /// </summary>
    private float lastHealth = -1f;
    private float nextCheer;
    /// <summary>
    /// Time the current fighters appeared. The -100 start value keeps the face-the-player window
    /// closed before the first spawn.
    /// </summary>
    private float cameAt = -100f;

    internal static bool Active => Current != null && Current.round > 0;

    // Hafdís's bout: one opponent, who waits until you step into the ring.
    private bool hafdisBout;
    /// <summary>
    /// While true, Update only spawns Hafdís and waits for the player to enter the ring, and Music
    /// returns null.
    /// </summary>
    private bool waitingForYou;
    /// <summary>
    /// Makes the ringmaster's call happen at most once per Hafdís bout.
    /// </summary>
    private bool calledIn;

    internal static bool HafdisBout => Active && Current.hafdisBout;

    // The music played while a bout is on; the Champion's bout has its own.
    internal static readonly string[] BoutMusic = { "boss_eikthyr" };
    internal static readonly string[] ChampionMusic = { "boss_frozenking" };
    // Hafdís's bout.
    internal static readonly string[] HafdisMusic = { "boss_moder", "boss_bonemass" };
    // Hafdís's hair colour.
    internal static readonly Vector3 HafdisHair = new(1f, 0.9f, 0.62f);

    /// <summary>
    /// Null when no bout is running or Hafdís is still waiting. Otherwise it picks her music, then
    /// the Champion's music from round 3 on, then the ordinary bout music.
    /// </summary>
    internal static string[] Music
    {
        get
        {
            if (!Active || Current.waitingForYou) return null;
            if (Current.hafdisBout) return HafdisMusic;
            return Current.round >= 3 ? ChampionMusic : BoutMusic;
        }
    }

    /// <summary>
    /// Unlike Begin, this skips Next, so no round message is shown. Round 1 with waitingForYou set
    /// makes Update spawn her after 6 seconds and hold the fight until the player steps in.
    /// </summary>
    internal void BeginHafdis()
    {
        if (Active) return;
        if (ValhallaPeople.Current != null) ValhallaPeople.Current.RingCleared(true);
        hafdisBout = true;
        waitingForYou = true;
        calledIn = false;
        round = 1;
        boutAt = Time.time + 6f;
        lastHealth = -1f;
        Message("$iov_t5_wait");
        Plugin.Debug("T5: Hafdís waits in the ring");
    }

    /// <summary>
    /// Local x and z of the ring centre relative to this object; the height comes from
    /// IsletBuilder.SkyGround at that point.
    /// </summary>
    private static readonly Vector2 Ring = new(40f, 6f);

    private void Awake() => Current = this;
    /// <summary>
    /// Stop runs first so fighters owned here are removed even when the object goes away in the
    /// middle of a bout.
    /// </summary>
    private void OnDestroy()
    {
        Stop();
        if (Current == this) Current = null;
    }

    private Vector3 RingCentre => transform.TransformPoint(new Vector3(Ring.x,
        IsletBuilder.SkyGround(Ring.x, Ring.y), Ring.y));

    /// <summary>
    /// Does nothing if a duel is already running. The start round is clamped, so for example
    /// Begin(0) starts at round 1 and Begin(5) goes straight to the Champion.
    /// </summary>
    internal void Begin(int from = 1)
    {
        if (Active) return;
        if (ValhallaPeople.Current != null) ValhallaPeople.Current.RingCleared(true);
        Next(Mathf.Clamp(from, 1, 3));
        Plugin.Debug("Duel: begun, at the tier of " + Tier() + " bosses beaten");
    }

    private void Next(int r)
    {
        round = r;
        // The first bout spawns after 5 seconds and later bouts after 6, counted from when Next is
        // called.
        boutAt = Time.time + (r == 1 ? 5f : 6f);
        lastHealth = -1f;
        Message(r == 1 ? "$iov_duel_round1" : r == 2 ? "$iov_duel_round2" : "$iov_duel_round3");
    }

    /// <summary>
    /// Sets endAt rather than calling Stop, so the win message and the ringmaster's shout play
    /// before Update clears the ring.
    /// </summary>
    private void Win()
    {
        Message("$iov_duel_won");
        ValhallaSpeaker.Shout(5, "$iov_ringmaster_won");
        Story.Set(WonKey);
        if (ValhallaPeople.Current != null) ValhallaPeople.Current.CaptainsArrive();
        endAt = Time.time + 5f;
        Plugin.Debug("Duel: won");
    }

    /// <summary>
    /// A lost bout hands over its message key, for example fleeing or low health.
    /// </summary>
    internal void Lose(string why)
    {
        if (!Active || endAt > 0f) return;
        Message(why);
        foreach (Character fighter in fighters)
        {
            if (fighter == null) continue;
            EinherjarFighter brain = fighter.GetComponent<EinherjarFighter>();
            // The fighters yield once the bout is lost.
            if (brain != null) brain.Yield(false);
        }
        endAt = Time.time + 4f;
        Plugin.Debug("Duel: lost (" + why + ")");
    }

    // Whatever is standing in the ring when the duel stops is removed.
    internal void Stop()
    {
        // Only fighters whose ZNetView this client owns are destroyed through ZNetScene. The list
        // is cleared either way.
        foreach (Character fighter in fighters)
            if (fighter != null && fighter.GetComponent<ZNetView>() != null
                && fighter.GetComponent<ZNetView>().IsOwner() && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(fighter.gameObject);
        fighters.Clear();
        pending.Clear();
        // The round check keeps a Stop on an idle duel, as from OnDestroy, from telling
        // ValhallaPeople that the ring was cleared.
        if (round > 0 && ValhallaPeople.Current != null) ValhallaPeople.Current.RingCleared(false);
        // A Hafdís bout that ended without her yielding sends her and the
        // witnesses away.
        if (hafdisBout && ValhallaPeople.Current != null && !Story.Key(HafdisWonKey))
        {
            ValhallaPeople.Current.HafdisAway(false, 0f);
            ValhallaPeople.Current.Witnesses(false);
        }
        hafdisBout = waitingForYou = false;
        round = 0;
        endAt = -1f;
        outsideSince = -1f;
    }

    /// <summary>
    /// Called when Hafdís's only fighter yields. If her EinherjarFighter and ValhallaPeople exist,
    /// the ring is held for up to 300 seconds while the ceremony plays; otherwise it ends after 11.
    /// </summary>
    private void HafdisWon(Character her)
    {
        Message("$iov_t5_won");
        Story.Set(HafdisWonKey);
        Story.Set("iovvalhalladone");
        EinherjarFighter brain = her != null ? her.GetComponent<EinherjarFighter>() : null;
        if (ValhallaPeople.Current != null && brain != null)
        {
            // Her ceremony: the ring holds until it is over.
            brain.ceremony = true;
            endAt = Time.time + 300f;
            ValhallaPeople.Current.Ceremony(her);
        }
        else endAt = Time.time + 11f;
        Plugin.Debug("T5: Hafdís yielded");
    }

    private static void Message(string text)
    {
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
    }

    /// <summary>
    /// Each frame runs its checks in a fixed order: a missing or dead player, then the closing
    /// delay, then the Hafdís waiting phase, then leaving the ring, low health, pending spawns, and
    /// last the fighters' state.
    /// </summary>
    private void Update()
    {
        if (!Active) return;
        Player player = Player.m_localPlayer;
        // A dead or missing player stops the duel at once, without a loss message or a closing
        // delay.
        if (player == null || player.IsDead()) { Stop(); return; }

        if (endAt > 0f)
        {
            if (Time.time >= endAt) Stop();
            return;
        }

        Vector3 centre = RingCentre;

        if (waitingForYou)
        {
            // Spawns queued while she waits run here without setting cameAt, so the turn-to-face
            // window does not open in this phase.
            if (pending.Count > 0)
            {
                if (Time.time >= pendingAt)
                {
                    foreach (Action make in pending) make();
                    pending.Clear();
                }
                return;
            }

            if (fighters.Count == 0 && Time.time >= boutAt) { Spawn(player, centre); return; }
            float distance = Utils.DistanceXZ(player.transform.position, centre);
            // Within 32 units of the centre, after she has spawned, the ringmaster calls the
            // player in once.
            if (!calledIn && fighters.Count > 0 && distance < 32f)
            {
                calledIn = true;
                ValhallaSpeaker.Shout(5, "$iov_t5_ringmaster");
            }
            // The bout begins only once she exists and the player is within RingRadius + 2, which
            // is 12 units, of the centre.
            if (distance > RingRadius + 2f || fighters.Count == 0) return;
            waitingForYou = false;
            foreach (Character fighter in fighters)
            {
                EinherjarFighter brain = fighter != null
                    ? fighter.GetComponent<EinherjarFighter>() : null;
                if (brain != null) brain.Fight();
                EyesOn(fighter, player);
            }
            if (ValhallaPeople.Current != null) ValhallaPeople.Current.Witnesses(true);
            Message("$iov_t5_bout");
            Plugin.Debug("T5: Hafdís's bout begins");
            return;
        }

        // Beyond 12.5 units a timer starts, and staying out for more than 2 seconds loses. For
        // example, stepping out at 10.0 s and still being out at 12.1 s calls Lose.
        if (Utils.DistanceXZ(player.transform.position, centre) > RingRadius + 2.5f)
        {
            if (outsideSince < 0f) outsideSince = Time.time;
            else if (Time.time - outsideSince > 2f) { Lose("$iov_duel_fled"); return; }
        }
        else outsideSince = -1f;

        // Below a tenth of maximum health, for example under 15 of 150, the bout is lost at once.
        if (player.GetHealth() < player.GetMaxHealth() * 0.1f)
        {
            Lose("$iov_duel_lost");
            return;
        }

        // The fighters spawn once their beam has risen, then turn to face you
        // for a moment.
        if (pending.Count > 0)
        {
            if (Time.time >= pendingAt)
            {
                foreach (Action make in pending) make();
                pending.Clear();
                cameAt = Time.time;
            }
            return;
        }

        if (fighters.Count == 0)
        {
            if (Time.time >= boutAt) Spawn(player, centre);
            return;
        }

        // The sum counts yielded fighters too, so any health drop among them can still set off a
        // cheer.
        float wantedHealth = 0f;
        bool anyStanding = false;
        bool remind = Time.time >= nextRemind;
        if (remind) nextRemind = Time.time + 0.5f;
        foreach (Character fighter in fighters)
        {
            if (fighter == null) continue;
            wantedHealth += fighter.GetHealth();
            EinherjarFighter brain = fighter.GetComponent<EinherjarFighter>();
            // A fighter without an EinherjarFighter, or one that has yielded, does not count as
            // standing.
            if (brain == null || brain.yielded) continue;
            anyStanding = true;
            if (remind) EyesOn(fighter, player);
            // For 2.5 seconds after arriving, each standing fighter that is not attacking turns on
            // the flat plane to face the player.
            if (Time.time - cameAt < 2.5f && !fighter.InAttack())
            {
                Vector3 toward = player.transform.position - fighter.transform.position;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.01f)
                    fighter.SetLookDir(toward.normalized, 0f);
            }
        }

        // The crowd cheers whenever the fighters lose health.
        if (lastHealth >= 0f && wantedHealth < lastHealth - 0.5f
            && Time.time >= nextCheer && ValhallaPeople.Current != null)
        {
            ValhallaPeople.Current.Cheer();
            nextCheer = Time.time + 1.2f;
        }
        // Stored every frame, so a cheer needs a drop of more than 0.5 health since the previous
        // frame, at least 1.2 seconds after the last cheer.
        lastHealth = wantedHealth;

        // The bout goes on while any fighter is still standing.
        if (anyStanding) return;

        // The first spawned fighter is passed on as the one for Hafdís's ceremony; her bout spawns
        // only her.
        Character champion = fighters.Count > 0 ? fighters[0] : null;
        fighters.Clear();
        if (hafdisBout) { HafdisWon(champion); return; }
        if (round >= 3) { Win(); return; }

        // Between bouts you get back a good part of your health.
        player.Heal(player.GetMaxHealth() * 0.35f, true);
        // After the heal, the next round is queued with its own delay and message.
        Next(round + 1);
    }

    // ---- the bouts -------------------------------------------------------

    internal static int Tier()
    {
        // Gives one plus the index of the last key in this list that is set, not a count of the
        // keys. For example, Eikthyr and Bonemass beaten gives 3, and only the Queen beaten gives
        // 6.
        if (ZoneSystem.instance == null) return 0;
        string[] keys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        int tier = 0;
        for (int i = 0; i < keys.Length; i++)
            if (ZoneSystem.instance.GetGlobalKey(keys[i])) tier = i + 1;
        return tier;
    }

    private void Spawn(Player player, Vector3 centre)
    {
        int tier = Tier();
        // They come in across the ring, on the side away from you.
        Vector3 from = transform.TransformDirection(Vector3.forward);
        from.y = 0f;
        from = from.normalized;
        // If the player stands within 2.5 units of the forward spawn point, the fighters come from
        // the opposite side of the ring.
        if (Utils.DistanceXZ(player.transform.position,
            centre + from * (RingRadius - 2.5f)) < 2.5f)
            from = -from;
        if (hafdisBout)
        {
            Vector3 one = centre + from * (RingRadius - 2.5f);
            Later(one, () =>
            {
                // She gets 2.2 times the tier's health and model 1. The empty first armour entry
                // is skipped in Fighter, so she wears no helmet.
                Character her = Fighter("IoV_HafdisDuelist", one, player, tier,
                    Health[tier] * 2.2f, 1, Pick(Spears, tier), Pick(RoundShields, tier),
                    "Hair20", "", "CapeFeather",
                    new[] { "", "ArmorCarapaceChest", "ArmorCarapaceLegs" });
                EinherjarFighter brain = her != null ? her.GetComponent<EinherjarFighter>() : null;
                if (brain != null)
                {
                    brain.hafdis = true;
                    brain.echoPierce = 25f + 12f * tier;
                    // She is created standing still if the player has not yet entered. Update
                    // later calls Fight on her when the bout starts.
                    brain.waiting = waitingForYou;
                }
                // The boss flag is cleared while she waits.
                if (her != null && waitingForYou) her.m_boss = false;
                VisEquipment look = her != null ? her.GetComponent<VisEquipment>() : null;
                if (look != null) look.SetHairColor(HafdisHair);
            });
        }
        else if (round == 1)
        {
            Vector3 at = centre + from * (RingRadius - 2.5f);
            Later(at, () =>
            {
                Character c = Fighter(PrefabName(false), at, player, tier, Health[tier],
                    0, Pick(Swords, tier), Pick(Shields, tier), "Hair5", "Beard3", Capes[tier]);
                EinherjarFighter brain = c != null ? c.GetComponent<EinherjarFighter>() : null;
                // The round-1 swordsman gets QuickerSoon with the values 1 and 1.2.
                if (brain != null) brain.QuickerSoon(1f, 1.2f);
            });
        }
        else if (round == 2)
        {
            // A horizontal vector across the spawn direction, placing the two fighters 4.4 units
            // apart. Each has 0.7 of the tier's health.
            Vector3 side = Vector3.Cross(Vector3.up, from);
            Vector3 one = centre + from * (RingRadius - 2.5f) + side * 2.2f;
            Vector3 other = centre + from * (RingRadius - 2.5f) - side * 2.2f;
            Later(one, () =>
                Fighter(PrefabName(false), one, player, tier, Health[tier] * 0.7f,
                    0, Pick(Axes, tier), Pick(Shields, tier), "Hair9", "Beard7", Capes[tier]));
            Later(other, () =>
                Fighter(PrefabName(false), other, player, tier, Health[tier] * 0.7f,
                    1, Pick(Polearms, tier), "", "Hair14", "", Capes[tier]));
        }
        else
        {
            Vector3 at = centre + from * (RingRadius - 2.5f);
            Later(at, () =>
            {
                // The Champion's armour tier is at least 6, so he always wears carapace or
                // flametal, while his health follows the real tier. At tier 2 that is 260 × 2.5 =
                // 650.
                Character c = Fighter(PrefabName(true), at, player, Mathf.Max(tier, 6),
                    Health[tier] * 2.5f, 0, Pick(Great, tier), "", "Hair8", "Beard10", "CapeWolf");
                EinherjarFighter brain = c != null ? c.GetComponent<EinherjarFighter>() : null;
                if (brain != null) brain.slamDamage = 25f + 18f * tier;
            });
        }
        // The count here is the number of queued spawns, since none have been created yet.
        Plugin.Debug("Duel: bout " + round + ", " + pending.Count
            + " coming into the ring (tier " + tier + ")");
    }

    // Lights a beam where the fighter will stand and spawns them a second
    // later, once the beam has risen.
    private void Later(Vector3 at, Action make)
    {
        LightBeam.Over(at, 3.4f, 1.8f, 0.9f, 2.2f, true);
        pending.Add(make);
        // Each call pushes the shared spawn time back, so every fighter queued in one Spawn
        // appears together.
        pendingAt = Time.time + 1f;
    }

    private static void EyesOn(Character fighter, Player player)
    {
        // Sets the private target fields of MonsterAI through Harmony's Traverse and calls
        // SetAlerted(true), so the fighter goes after the player at once.
        MonsterAI ai = fighter != null ? fighter.GetComponent<MonsterAI>() : null;
        if (ai == null || player == null) return;
        Traverse ai2 = Traverse.Create(ai);
        ai2.Field("m_targetCreature").SetValue(player);
        ai2.Field("m_lastKnownTargetPos").SetValue(player.transform.position);
        ai2.Method("SetAlerted", new[] { typeof(bool) }).GetValue(true);
    }

    private static string PrefabName(bool champion)
        => champion ? "IoV_EinherjarChampion" : "IoV_Einherjar";

    // The first item of the tier's row that the game knows, or none.
    internal static string Pick(string[][] table, int tier)
    {
        // The tier is clamped to the table's rows. Within a row, names are tried in order, and an
        // empty string comes back when none is known or ObjectDB is missing, which Fighter then
        // skips.
        foreach (string name in table[Mathf.Clamp(tier, 0, table.Length - 1)])
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(name) != null)
                return name;
        return "";
    }

    private Character Fighter(string prefabName, Vector3 at, Player player, int armourTier, float health,
        int model, string right, string left, string hair, string beard, string cape, string[] armour = null)
    {
        // Returns null and logs a warning if the prefab or its Humanoid is missing; callers check
        // for null.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        Humanoid template = prefab != null ? prefab.GetComponent<Humanoid>() : null;
        if (template == null)
        {
            Plugin.Log.LogWarning("Duel: no " + prefabName);
            return null;
        }

        List<GameObject> items = new();
        // Without a given armour set, the tier's row is used, clamped to the table.
        armour ??= Armour[Mathf.Clamp(armourTier, 0, Armour.Length - 1)];
        // Empty or unknown names are left out, so a missing item simply leaves that slot bare.
        foreach (string name in new[] { right, left, armour[0], armour[1], armour[2], cape })
        {
            GameObject item = string.IsNullOrEmpty(name) || ObjectDB.instance == null
                ? null : ObjectDB.instance.GetItemPrefab(name);
            if (item != null) items.Add(item);
        }

        // The prefab carries this fighter's gear and looks only while it is
        // being spawned.
        template.m_defaultItems = items.ToArray();
        Traverse.Create(template).Field("m_hairItem").SetValue(hair ?? "");
        Traverse.Create(template).Field("m_beardItem").SetValue(beard ?? "");
        Vector3 facing = player.transform.position - at;
        facing.y = 0f;
        GameObject made = Instantiate(prefab, at + Vector3.up * 0.3f,
            Quaternion.LookRotation(facing.sqrMagnitude > 0.01f ? facing : Vector3.forward));
        // Emptied right after Instantiate so a later spawn of the same prefab does not pick up
        // this fighter's gear.
        template.m_defaultItems = new GameObject[0];

        Character fighter = made.GetComponent<Character>();
        // Maximum and current health are both set to the given value, so each fighter starts at
        // full health.
        fighter.SetMaxHealth(health);
        fighter.SetHealth(health);
        EinherjarFighter brain = made.GetComponent<EinherjarFighter>();
        if (brain != null)
        {
            // The chosen model, hair and beard are also stored on the EinherjarFighter.
            brain.modelWanted = model;
            brain.hairWanted = hair ?? "";
            brain.beardWanted = beard ?? "";
        }
        VisEquipment look = made.GetComponent<VisEquipment>();
        if (look != null)
        {
            look.SetModel(model);
            // Model 1 gets light hair and model 0 dark; Hafdís's hair is then set again after she
            // spawns.
            look.SetHairColor(model == 1 ? new Vector3(0.85f, 0.7f, 0.45f) : new Vector3(0.4f, 0.27f, 0.17f));
            look.SetSkinColor(Vector3.one * 0.95f);
        }
        EyesOn(fighter, player);
        fighters.Add(fighter);
        Plugin.Debug("Duel: " + prefabName + " with " + right + (left != "" ? " and " + left : "")
            + ", " + health.ToString("F0") + " health");
        return fighter;
    }

    // Armour by tier, then weapons.
    internal static readonly string[][] Armour = {
        new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" },
        new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" },
        new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" },
        new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" },
        new[] { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs" },
        new[] { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves" },
        new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs" },
        new[] { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" },
    };

    /// <summary>
    /// Indexed straight by tier, one cape for each of the eight tiers 0 to 7 that Tier can return.
    /// </summary>
    private static readonly string[] Capes =
    {
        "CapeDeerHide", "CapeDeerHide", "CapeTrollHide",
        "CapeTrollHide", "CapeWolf", "CapeLox", "CapeFeather", "CapeAsh",
    };

    private static readonly string[][] Swords =
    {
        new[] { "SwordBronze" },
        new[] { "SwordBronze" },
        new[] { "SwordBronze" },
        new[] { "SwordIron" },
        new[] { "SwordSilver" },
        new[] { "SwordBlackmetal" },
        new[] { "SwordMistwalker", "SwordBlackmetal" },
        new[] { "SwordNiedhogg", "SwordMistwalker", "SwordBlackmetal" },
    };

    private static readonly string[][] Shields =
    {
        new[] { "ShieldWood" }, new[] { "ShieldBronzeBuckler", "ShieldWood" },
        new[] { "ShieldBronzeBuckler" }, new[] { "ShieldBanded" },
        new[] { "ShieldSilver" }, new[] { "ShieldBlackmetal" },
        new[] { "ShieldCarapace", "ShieldBlackmetal" },
        new[] { "ShieldFlametal", "ShieldCarapace", "ShieldBlackmetal" },
    };

    private static readonly string[][] Axes =
    {
        new[] { "AxeFlint" }, new[] { "AxeBronze" }, new[] { "AxeBronze" },
        new[] { "AxeIron" }, new[] { "AxeIron" }, new[] { "AxeBlackMetal", "AxeIron" },
        new[] { "AxeJotunBane", "AxeBlackMetal" },
        new[] { "AxeBerzerkr", "AxeJotunBane", "AxeBlackMetal" },
    };

    private static readonly string[][] Polearms =
    {
        new[] { "AtgeirBronze" }, new[] { "AtgeirBronze" }, new[] { "AtgeirBronze" },
        new[] { "AtgeirIron" }, new[] { "AtgeirIron" }, new[] { "AtgeirBlackmetal" },
        new[] { "AtgeirHimminAfl", "AtgeirBlackmetal" },
        new[] { "AtgeirHimminAfl", "AtgeirBlackmetal" },
    };

    internal static readonly string[][] Great =
    {
        new[] { "Battleaxe" }, new[] { "Battleaxe" }, new[] { "Battleaxe" },
        new[] { "Battleaxe" }, new[] { "BattleaxeCrystal", "Battleaxe" },
        new[] { "BattleaxeCrystal", "Battleaxe" }, new[] { "THSwordKrom", "BattleaxeCrystal" },
        new[] { "THSwordSlayer", "THSwordKrom", "BattleaxeCrystal" },
    };

    /// <summary>
    /// Base health for tiers 0 to 7; each bout's fighters scale it by 0.7, 1, 2.2 or 2.5.
    /// </summary>
    internal static readonly float[] Health =
        { 120f, 180f, 260f, 400f, 600f, 850f, 1200f, 1700f };

    // ---- Hafdís's bout ---------------------------------------------------

    // Her spear, by tier.
    private static readonly string[][] Spears =
    {
        new[] { "SpearFlint" }, new[] { "SpearBronze", "SpearFlint" },
        new[] { "SpearBronze" }, new[] { "SpearElderbark", "SpearBronze" },
        new[] { "SpearWolfFang", "SpearElderbark" },
        new[] { "SpearWolfFang" }, new[] { "SpearCarapace", "SpearWolfFang" },
        new[] { "SpearSplitner", "SpearCarapace", "SpearWolfFang" },
    };

    // The shield she carries with it.
    private static readonly string[][] RoundShields =
    {
        new[] { "ShieldWood" }, new[] { "ShieldBronzeBuckler", "ShieldWood" },
        new[] { "ShieldBronzeBuckler" }, new[] { "ShieldBanded" },
        new[] { "ShieldSerpentscale", "ShieldSilver" },
        new[] { "ShieldSerpentscale" }, new[] { "ShieldSerpentscale" },
        new[] { "ShieldSerpentscale", "ShieldFlametal" },
    };
}
