/*
 * Registers a custom trader prefab by cloning the first usable body in Bodies. The clone is
 * stripped to its visual and network parts, recoloured when the body is Haldor, and then given a
 * hidden chest child, a SeaTraderNpc and a disabled Trader. That Trader is configured with
 * dialogue tokens and with stock built from Goods. Harmony patches recognise this trader by its
 * name token through IsOurs. They route its speech straight to Chat, hide the store's sell button
 * and yield no sellable item while it is the open trader. A further patch adds two location icons
 * to the minimap when it starts.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;

internal static class SeaTrader
{
    internal const string PrefabName = "IoV_SeaTrader";
    internal const string NameToken = "$iov_trader_name";
    internal const string ChestChild = "IoV_SaevarChest";

    /// <summary>
    /// A flat table read in groups of four by Setup: prefab name, stack, price and required global
    /// key. The types at each position must match the casts there.
    /// </summary>
    private static readonly object[] Goods = {
        "IoV_SeaChart",       1,  150,                    "",
        "IoV_AncientLure",    10,  40,                    "",
        "IoV_SeafarerCape",   1,   250,                   "",

        "IoV_CaulkingKit",    3,   150,                    "defeated_bonemass",
        "IoV_CaptainHat",     1,   350,                    "defeated_bonemass",
        "IoV_SaltedFish",     5,   45,                     "defeated_bonemass",

        "IoV_SeafarerVest",   1,   650,                    "defeated_dragon",
        "IoV_DeckhandTrousers", 1, 550,                    "defeated_dragon",
        "IoV_StormMead",      3,   120,                    "defeated_dragon",
        "IoV_Hardtack",       5,   70,                     "defeated_dragon",
        "IoV_RansBlessing",   2,   200,                    "defeated_goblinking",
        "IoV_BrimOil",        1,   60,                     "iovstory_first_told",

        "IoV_StormGlass",     1,   120,                    "iovstory_ketill_done",
        "IoV_GullFeather",    3,   100,                    "iovstory_sigrun_done",
        "IoV_BrimHarpoon",    1,   600,                    "iovstory_ormr_done",
        "IoV_SerpentCharm",   2,   150,                    "iovstory_dvergr_done",

        "IoV_AshTar",         1,   200,                    "iovstory_ashes_done",
    };

    /// <summary>
    /// Tried in order; the first body that exists and has a renderer is used.
    /// </summary>
    private static readonly string[] Bodies = {
        "ShadowPerson", "Haldor",
    };

    /// <summary>
    /// Stays empty, with Prefab left null, when no body is usable.
    /// </summary>
    internal static string Body = "";

    internal static GameObject Prefab;

    /// <summary>
    /// For example, Lines("greet", 3) yields $iov_trader_greet1 through $iov_trader_greet3.
    /// </summary>
    private static List<string> Lines(string prefix, int count)
    {
        List<string> lines = new List<string>();
        for (int i = 1; i <= count; i++) lines.Add($"$iov_trader_{prefix}{i}");
        return lines;
    }

    internal static void Register()
    {
        foreach (string body in Bodies)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(body);
            if (source == null || source.GetComponentInChildren<Renderer>(true) == null) continue;

            Plugin.Debug($"Sea trader body {body}:\n{Describe(source.transform, 0)}");

            GameObject trader = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
            StripToBody(trader);
            // Only the Haldor body is shifted toward hue 0.58. Recolor.Material clones each
            // material, so the source prefab keeps its own.
            if (body == "Haldor") Haldorless(trader);
            Setup(trader);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(trader, false));

            Prefab = trader;
            Body = body;
            Plugin.Log.LogInfo($"Sea trader made from {body} ({trader.GetComponentsInChildren<Renderer>(true).Length} renderers, animator {trader.GetComponentInChildren<Animator>(true) != null})");
            // Returning here means only one prefab is ever registered, from the first usable body.
            return;
        }
        Plugin.Log.LogWarning("No body found for the sea trader; harbour islets will have none.");
    }

    /// <summary>
    /// Removes every MonoBehaviour except ZNetView and VisEquipment, walking backwards each pass.
    /// The loop repeats, up to five passes, until a pass finds nothing left to remove.
    /// </summary>
    private static void StripToBody(GameObject go)
    {
        for (int pass = 0; pass < 5; pass++)
        {
            bool destroyed = false;
            MonoBehaviour[] all = go.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = all.Length - 1; i >= 0; i--)
            {
                if (all[i] is ZNetView || all[i] is VisEquipment) continue;
                UnityEngine.Object.DestroyImmediate(all[i]);
                destroyed = true;
            }
            if (!destroyed) break;
        }

        // Rigidbodies go too, so the clone has no physics body.
        foreach (Rigidbody body in go.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.DestroyImmediate(body);

        // With root motion off, animations cannot move the transform.
        foreach (Animator animator in go.GetComponentsInChildren<Animator>(true))
            animator.applyRootMotion = false;

        ZNetView view = go.GetComponent<ZNetView>();
        // Marks the network object persistent, so its instances are kept with the world.
        view.m_persistent = true;
    }

    private static void Haldorless(GameObject go)
    {
        Recolor.Shift shift = Recolor.ToHue(0.58f, 0.45f, 0.85f);
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer) continue;
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++) materials[i] = Recolor.Material(materials[i], shift);
            renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Takes the first source prefab that exists and strips all its MonoBehaviours and rigidbodies.
    /// It then parents the result at the trader's origin, inactive. If neither source exists, no
    /// chest is added, and Leave then hides the body with nothing shown.
    /// </summary>
    private static void AddChest(GameObject go)
    {
        string[] sources = { "piece_chest_wood", "TreasureChest_meadows" };
        foreach (string source in sources)
        {
            if (PrefabManager.Instance.GetPrefab(source) == null) continue;

            GameObject chest = PrefabManager.Instance.CreateClonedPrefab(ChestChild, source);
            for (int pass = 0; pass < 5; pass++)
            {
                MonoBehaviour[] all = chest.GetComponentsInChildren<MonoBehaviour>(true);
                if (all.Length == 0) break;
                for (int i = all.Length - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(all[i]);
            }
            foreach (Rigidbody body in chest.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);

            // The name must equal ChestChild, because SeaTraderNpc.Leave finds the chest with
            // transform.Find by that name.
            chest.name = ChestChild;
            chest.transform.SetParent(go.transform, false);
            chest.transform.localPosition = Vector3.zero;
            chest.transform.localRotation = Quaternion.identity;
            chest.SetActive(false);
            Plugin.Debug($"Sævar's chest made from {source}");
            return;
        }
    }

    private static void Setup(GameObject go)
    {
        AddChest(go);
        go.AddComponent<SeaTraderNpc>();

        Trader trader = go.AddComponent<Trader>();
        // Disabled, so the Trader's own per-frame logic does not run. SeaTraderNpc reads these
        // fields and drives greetings, goodbyes and idle talk itself.
        trader.enabled = false;

        trader.m_name = NameToken;
        trader.m_standRange = 15f;
        // Greeting at 6 and goodbye at 9 leave a gap, so a player standing between them does not
        // trigger either repeatedly.
        trader.m_greetRange = 6f;
        trader.m_byeRange = 9f;
        trader.m_hideDialogDelay = 5f;
        trader.m_randomTalkInterval = 40f;
        trader.m_dialogHeight = 2.3f;
        trader.m_randomTalk = Lines("talk", 7);
        trader.m_randomGreets = Lines("greet", 3);
        trader.m_randomGoodbye = Lines("bye", 3);
        trader.m_randomStartTrade = Lines("trade", 3);
        trader.m_randomBuy = Lines("buy", 3);
        trader.m_randomSell = Lines("buy", 3);

        trader.m_items = new List<Trader.TradeItem>();
        // Steps through Goods four entries at a time. A name with no prefab or no ItemDrop is
        // skipped silently; the logged count shows how many were kept.
        for (int i = 0; i < Goods.Length; i += 4)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab((string)Goods[i]);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            Trader.TradeItem item = new Trader.TradeItem();
            item.m_prefab = drop;
            item.m_stack = (int)Goods[i + 1];
            item.m_price = (int)Goods[i + 2];
            item.m_requiredGlobalKey = (string)Goods[i + 3];
            trader.m_items.Add(item);
        }
        Plugin.Debug($"Sea trader sells {trader.m_items.Count} goods");
    }

    /// <summary>
    /// Builds a debug dump of the hierarchy, indented two spaces per level and marking inactive
    /// objects "(off)". Each line lists component types and the first material with its shader.
    /// Null components are skipped, and recursion stops below depth 6.
    /// </summary>
    private static string Describe(Transform t, int depth)
    {
        StringBuilder text = new StringBuilder();
        text.Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)").Append(':');
        foreach (Component component in t.GetComponents<Component>())
        {
            if (component != null && !(component is Transform))
                text.Append(' ').Append(component.GetType().Name);
        }

        Renderer renderer = t.GetComponent<Renderer>();
        if (renderer != null && renderer.sharedMaterial != null)
        {
            text.Append(" [").Append(renderer.sharedMaterial.name).Append(" / ")
                .Append(renderer.sharedMaterial.shader != null ? renderer.sharedMaterial.shader.name : "?").Append(']');
        }
        text.Append('\n');

        if (depth < 6)
        {
            foreach (Transform child in t)
                text.Append(Describe(child, depth + 1));
        }
        return text.ToString();
    }

    /// <summary>
    /// StoreGui's trader field is read through reflection in SellPatch.
    /// </summary>
    private static readonly FieldInfo storeTrader = AccessTools.Field(typeof(StoreGui), "m_trader");

    /// <summary>
    /// Any Trader carrying this name token counts as ours.
    /// </summary>
    internal static bool IsOurs(Trader trader) => trader != null && trader.m_name == NameToken;

    [HarmonyPatch(typeof(Trader), "Say", typeof(string), typeof(string))]
    private static class SayPatch
    {
        /// <summary>
        /// For our trader, shows the line through Chat and returns false to skip the original Say.
        /// Every other trader passes through untouched.
        /// </summary>
        private static bool Prefix(Trader __instance, string text)
        {
            if (!IsOurs(__instance)) return true;
            if (Chat.instance != null)
                Chat.instance.SetNpcText(__instance.gameObject, Vector3.up * __instance.m_dialogHeight, 20f, __instance.m_hideDialogDelay, "", text, false);
            return false;
        }
    }

    [HarmonyPatch(typeof(StoreGui), "Show")]
    private static class ShowPatch
    {
        /// <summary>
        /// The same StoreGui serves every trader, so the sell button is set on every Show: hidden
        /// for ours, shown again for others.
        /// </summary>
        private static void Postfix(StoreGui __instance, Trader trader)
        {
            if (__instance.m_sellButton != null)
                __instance.m_sellButton.gameObject.SetActive(!IsOurs(trader));
        }
    }

    [HarmonyPatch(typeof(StoreGui), "GetSellableItem")]
    private static class SellPatch
    {
        /// <summary>
        /// Forces a null sellable item for ours and skips the original method.
        /// </summary>
        private static bool Prefix(StoreGui __instance, ref ItemDrop.ItemData __result)
        {
            if (!IsOurs(storeTrader.GetValue(__instance) as Trader)) return true;
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), "Start")]
    private static class IconPatch
    {
        /// <summary>
        /// Registers the anchor icon and the house icon under these two location names each time
        /// Minimap.Start runs.
        /// </summary>
        private static void Postfix(Minimap __instance)
        {
            Minimap.LocationSpriteData icon = new Minimap.LocationSpriteData();
            icon.m_name = "IoV_SeaHarbour";
            icon.m_icon = Icons.Anchor;
            __instance.m_locationIcons.Add(icon);

            Minimap.LocationSpriteData spirits = new Minimap.LocationSpriteData();
            spirits.m_name = "IoV_Story_Spirits";
            spirits.m_icon = Icons.House;
            __instance.m_locationIcons.Add(spirits);
        }
    }
}
