/*
 * Registers a food item whose health, stamina and regen grow with ValhallaDuel.Tier(), and serves
 * it once a day through a cook. The item's shared data is kept and rewritten by Fit on player
 * spawn, before CanEat for this item and before each serving. This keeps the numbers current as
 * the tier changes.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;

/// <summary>
/// The roast every einherjar is served, one portion a day, by the cook.
/// Its strength follows the tier reached in the duels.
/// </summary>
internal static class ValhallaFeast
{
    internal const string Meat = "IoV_SaehrimnirMeat";
    private const string DayKey = "IoV_FeastDay";

    /// <summary>
    /// Stays null if Register got no item; Fit then does nothing.
    /// </summary>
    private static ItemDrop.ItemData.SharedData shared;

    /// <summary>Called once with the other extended items.</summary>
    internal static void Register()
    {
        var item = SeafarerGear.Food(Meat, new[] { "CookedMeat" }, "iov_saehrimnir",
            35f, 15f, 1800f, 2f, Recolor.ToHue(0.09f, 0.6f, 1.2f));
        if (item == null) return;

        shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_maxStackSize = 5;
    }

    /// <summary>Sets the food's numbers for the current tier.</summary>
    internal static void Fit()
    {
        if (shared == null) return;

        int tier = ValhallaDuel.Tier();
        // Example for tier 2: food = round(35 + 15) = 50, stamina = 19, regen = 2 + 1 = 3. tier /
        // 2 is integer division, so tier 3 also gives a regen of 3.
        shared.m_food = Mathf.Round(35f + tier * 7.5f);
        shared.m_foodStamina = 15f + tier * 2f;
        shared.m_foodRegen = 2f + tier / 2;
        shared.m_foodBurnTime = 1800f;     // half an hour
    }

    /// <summary>One plate a day.</summary>
    internal static void Serve(Player player, ValhallaSpeaker cook)
    {
        // The day check comes before Fit and Use, so a refused plate changes nothing.
        if (ValhallaGifts.UsedToday(player, DayKey))
        {
            cook.Say("$iov_cook_later", 9f);
            return;
        }

        Fit();
        ValhallaGifts.Use(player, DayKey);
        Story.Give(player, Meat);
        cook.Say("$iov_cook_give", 9f);
        Plugin.Debug("Valhalla: a plate of Sæhrímnir (tier " + ValhallaDuel.Tier() + ": " + shared.m_food + " health, " + shared.m_foodStamina + " stamina)");
    }

    /// <summary>Spawning sets the numbers for the current tier.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class FitOnSpawn
    {
        private static void Postfix() => Fit();
    }

    /// <summary>Eating reads the numbers immediately before.</summary>
    [HarmonyPatch(typeof(Player), "CanEat")]
    private static class FitBeforeEating
    {
        private static void Prefix(ItemDrop.ItemData item)
        {
            // A reference comparison on the shared data, so only this food triggers a refit.
            if (item != null && item.m_shared == shared) Fit();
        }
    }
}
