using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;

// Eitri the speaker: once a day she mends the player's equipped gear and grants fifteen
// minutes in which that gear keeps its durability, plus a ten percent harder blow.

internal static class DwarfWork
{
    private const string Effect = "IoV_SE_DwarfWork", DayKey = "IoV_DwarfDay";

    private static int hash;
    /// <summary>
    /// In seconds.
    /// </summary>
    private const float Lasts = 900;         // 15 minutes

    internal static void Register()
    {
        SE_Stats st = SeafarerGear.Effect(Effect, "iov_dwarfwork", false);
        st.m_ttl = Lasts;
        st.m_modifyAttackSkill = Skills.SkillType.All;
        // Scales damage by 1.1; for example, a 50-point blow lands as 55.
        st.m_damageModifier = 1.1f;
        foreach(string source in new string[] { "Hammer", "SledgeIron" })   // the icon of the first one found
        {
            GameObject proto = PrefabManager.Instance.GetPrefab(source);
            ItemDrop drop = proto != null ? proto.GetComponent<ItemDrop>() : null;
            if(drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
            { st.m_icon = drop.m_itemData.m_shared.m_icons[0]; break; }
        }
        // Tick treats a zero hash as unregistered and does nothing.
        hash = Effect.GetStableHashCode();
    }

    internal static void Give(Player player, ValhallaSpeaker eitri)
    {
        if(ValhallaGifts.UsedToday(player, DayKey))
        { eitri.Say("$iov_eitri_later", 9f); return; }

        // The day is spent before mending, even if nothing was worn down.
        ValhallaGifts.Use(player, DayKey);
        int mended = 0;
        foreach(ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
        {
            if(item == null || !item.m_shared.m_useDurability) continue;
            // Only worn items are counted, but every durable equipped item is set to full.
            if(item.m_durability < item.GetMaxDurability()) mended++;
            item.m_durability = item.GetMaxDurability();          // equipped only
        }
        // Marks start fresh for the new effect, which drops items that are no longer worn.
        kept.Clear();
        SEMan sem = player.GetSEMan();
        if(sem != null) sem.AddStatusEffect(hash, true);
        eitri.Say("$iov_eitri_given", 9f);
        Plugin.Debug("Valhalla: dwarf-work for " + player.GetPlayerName() + " (" + mended + " mended)");
    }

    // while the effect lasts, equipped gear keeps its durability: it may rise, never fall
    internal static void Tick()
    {
        // Only the local player's gear is held.
        Player player = Player.m_localPlayer;
        SEMan sem = player != null ? player.GetSEMan() : null;
        if(sem == null || hash == 0 || !sem.HaveStatusEffect(hash))
        {
            if(kept.Count > 0) kept.Clear();     // an ended effect's marks are not reinstated later
            return;
        }
        foreach(ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
        {
            if(item == null || !item.m_shared.m_useDurability) continue;
            float now;
            // The first sighting or a rise records the mark, and a drop is undone. With a mark of
            // 200, wear to 195 is set back to 200; a repair to 250 makes 250 the mark.
            if(!kept.TryGetValue(item, out now) || item.m_durability > now) kept[item] = item.m_durability;
            else if(item.m_durability < now) item.m_durability = now;
        }
    }

    /// <summary>
    /// Keyed by item instance. Entries remain until the effect ends or the gift is given again.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, float> kept = new Dictionary<ItemDrop.ItemData, float>();

    // clears today's use, so the gift can be given again
    internal static void Ready(Player player) { player.m_customData.Remove(DayKey); }

}
