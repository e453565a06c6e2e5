using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace IslandsOfValheim
{
    /// <summary>
    /// Kit and captain's gear, sold by the trader. They're real Valheim items, cloned from pieces the game already has, so
    /// icons, pickup and the equipment model all work the way Valheim wrote them.
    /// </summary>
    internal static class SeafarerGear
    {
        internal const string Lure = "IoV_AncientLure";
        internal const string Cape = "IoV_SeafarerCape";
        internal const string Hat = "IoV_CaptainHat";
        internal const string Vest = "IoV_SeafarerVest";
        internal const string Trousers = "IoV_DeckhandTrousers";
        internal const string Caulk = "IoV_CaulkingKit";
        internal const string StormMead = "IoV_StormMead";
        internal const string RansBlessing = "IoV_RansBlessing";
        internal const string SaltedFish = "IoV_SaltedFish";
        internal const string Hardtack = "IoV_Hardtack";

        private const string SetName = "IoV_Seafarer";
        private const string CaulkToken = "$iov_caulk";
        private const float LureBite = 0.85f;
        private const float LureStarChance = 0.6f;
        private const string LuredKey = "IoV_Lured";
        private const float LureRange = 35f;

        internal static readonly List<GameObject> Items = new List<GameObject>();

        private static int hatEffect;
        private static int vestEffect;
        private static int trousersEffect;
        private static int capeEffect;
        private static int setEffect;
        private static int stormEffect;
        private static int ranEffect;

        internal static void Register()
        {
            // The cap's bonus is a hidden effect; the visible one is the set effect, which gets
            // its own icon further down.
            SE_Stats hat = Effect("IoV_SE_CaptainHat", "iov_se_hat", true);
            if (hat != null)
            {
                hat.m_skillLevel = Skills.SkillType.Fishing;
                hat.m_skillLevelModifier = 10f;
            }
            
            SE_Stats vest = Effect("IoV_SE_SeafarerVest", "iov_se_vest", true);
            // Swimming stamina costs a quarter less with the vest on.
            if (vest != null) vest.m_swimStaminaUseModifier = -0.25f;
            SE_Stats trousers = Effect("IoV_SE_DeckhandTrousers", "iov_se_trousers", true);
            SE_Stats cape = Effect("IoV_SE_SeafarerCape", "iov_se_cape", true);

            // the seafarer's hide is the swimming set: worn together they're better at it than pieces ever are
            SE_Stats childOfTheSea = Effect("IoV_SE_ChildOfTheSea", "iov_se_set");
            if (childOfTheSea != null) childOfTheSea.m_swimSpeedModifier = 0.25f;

            Armor(Hat, new[] { "HelmetFishingHat", "HelmetHat4", "HelmetHat10", "HelmetLeather" }, "iov_hat",     6f, 1f, hat, NavyAndGold);
            Armor(Vest, new[] { "ArmorLeatherChest" },                     "iov_vest",    10f, 5f, vest, NavyAndSailcloth);
            Armor(Trousers, new[] { "ArmorLeatherLegs" },                "iov_trousers", 10f, 5f, trousers, Tarred);
            Armor(Cape, new[] { "CapeDeerHide", "CapeLinen" },          "iov_cape",     1f, 1f, cape, OiledWool);
            Gloss(Trousers, 0.65f);
            Gloss(Cape, 0.4f);

            // At this point Items holds only the armour pieces that could be cloned, because the
            // meads, food and kit are cloned below this loop. Moving any of those clones above it
            // would make them set pieces too.
            foreach (GameObject item in Items)
            {
                ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_setName = SetName;
                // The set needs all four pieces. If one of them failed to clone, the other three
                // can never complete it.
                shared.m_setSize = 4;
                shared.m_setStatusEffect = childOfTheSea;
            }

            // The set effect borrows no piece's icon, so it is given one here.
            if (childOfTheSea != null) childOfTheSea.m_icon = Icons.Waves;

            SE_Stats storm = Effect("IoV_SE_StormMead", "iov_se_storm");
            // 600 s is ten minutes of storm mead.
            if (storm != null) storm.m_ttl = 600;
            SE_Stats ran = Effect("IoV_SE_RansBlessing", "iov_se_ran");
            if (ran != null)
            {
                ran.m_ttl = 600f;
                ran.m_swimSpeedModifier = 0.4f;
                ran.m_swimStaminaUseModifier = -0.4f;
                ran.m_startEffects = Effects("fx_float_hitwater", "sfx_land_water");
            }

            Mead(StormMead, new[] { "MeadFrostResist" }, "iov_stormmead", storm, Recolor.ToHue(0.6f, 0.45f, 0.75f));
            Mead(RansBlessing, new[] { "MeadStaminaLingering", "MeadTasty" }, "iov_ransblessing", ran, Recolor.ToHue(0.48f, 0.6f, 0.9f));

            // Salted fish gives 25 health and 50 stamina for 40 × 60 = 2400 s, regenerating 2.
            Food(SaltedFish, new[] { "FishCooked" }, "iov_saltedfish", 25f, 50f, 40 * 60f, 2f, Recolor.Pale(0.45f, 1.1f));
            // Hardtack gives 35/35 for 60 × 60 = 3600 s.
            Food(Hardtack, new[] { "Bread" }, "iov_hardtack", 35f, 35f, 60 * 60f, 2f, Recolor.ToHue(0.1f, 0.28f, 1.2f));

            Simple(Lure, new[] { "FishingBaitOcean", "FishingBait" }, "iov_lure", 50, 0.1f, Recolor.ToHue(0.11f, 0.7f, 1.1f));
            CustomItem caulk = Simple(Caulk, new[] { "Tar" }, "iov_caulk", 10, 2f, Recolor.Lift(0.08f, 0.55f, 0.35f));
            if (caulk != null)
            {
                // Made Misc so that using it goes through Humanoid.UseItem, where CaulkPatch
                // catches it by its name token.
                caulk.ItemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                // A hammer, not a tar roof: what a carpenter actually carries, copied from one.
                Reskin(caulk.ItemPrefab, caulk.ItemDrop.m_itemData.m_shared, "Hammer", BossKit.Cast(new Color(0.16f, 0.11f, 0.08f), 0.5f, 0.9f));
            }
            // the ancient lure carries a light of its own
            Glow(Lure, new Color(1f, 0.72f, 0.3f), 1.9f, 1.5f, 1f);

            // The hashes are taken only once every effect exists. A null effect hashes to 0, and
            // Has treats 0 as never present, so a missing effect simply grants nothing.
            hatEffect = Hash(hat);
            vestEffect = Hash(vest);
            trousersEffect = Hash(trousers);
            capeEffect = Hash(cape);
            setEffect = Hash(childOfTheSea);
            stormEffect = Hash(storm);
            ranEffect = Hash(ran);
        }

        /// <summary>
        /// The Valheim hash of a status effect, 0 when it doesn't exist.
        /// </summary>
        private static int Hash(StatusEffect effect) => effect == null ? 0 : effect.NameHash();

        // bright parts go to sailcloth, darker ones to deep blue
        private static Color NavyAndSailcloth(Color c)
        {
            // With value 0.8, the result is sailcloth at value 0.92. With value 0.3, it is blue at
            // 0.3 × 0.85 = 0.255.
            Color.RGBToHSV(c, out float hue, out float saturation, out float value);
            // Near-black texels stay as they are, so outlines and shadows survive the recolor.
            if (value < 0.06f) return c;
            Color gold = value > 0.5f
                ? Color.HSVToRGB(0.11f, 0.12f, Mathf.Clamp01(value * 1.15f))
                : Color.HSVToRGB(0.61f, 0.55f, Mathf.Clamp01(value * 0.85f));
            gold.a = c.a;
            return gold;
        }

        private static EffectList Effects(params string[] names)
        {
            List<EffectList.EffectData> list = new List<EffectList.EffectData>();
            foreach (string name in names)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                // A missing effect prefab is skipped. With none found, the list is empty rather
                // than null.
                if (prefab == null) continue;
                EffectList.EffectData data = new EffectList.EffectData();
                data.m_prefab = prefab;
                data.m_enabled = true;
                list.Add(data);
            }
            return new EffectList { m_effectPrefabs = list.ToArray() };
        }

        /// <summary>Pale and weathered: bright parts go almost white, dark ones to a grey-blue.</summary>
        internal static Color GullWhite(Color c)
        {
            // Rec. 601 luma weights. Brightness 0.625 or more lands fully on the off-white;
            // brightness 0.5 sits 0.2 of the way toward grey-blue.
            float brightness = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            Color whitened = Color.Lerp(new Color(0.93f, 0.93f, 0.9f), new Color(0.58f, 0.6f, 0.62f),
                1f - Mathf.Clamp01(brightness * 1.6f));
            whitened.a = c.a;
            return whitened;
        }

        /// <summary>The glow a little above the model: 0.15 up.</summary>
        internal static void Glow(string name, Color color, float range, float intensity, float breathe)
            => Glow(name, color, range, intensity, breathe, 0.15f);

        /// <summary>
        /// A kit item's own light, in a child of the prefab so every copy of the item carries it, and a faint glow on its
        /// materials so it shows even where the light is drowned out.
        /// </summary>
        internal static void Glow(string name, Color color, float range, float intensity, float breathe, float height)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null) return;
            GameObject holder = new GameObject("IoV_ItemGlow");
            // Parented to the prefab itself, so every instance spawned from it carries the light.
            holder.transform.SetParent(prefab.transform, false);
            holder.transform.localPosition = Vector3.up * height;
            Light light = holder.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            // ForcePixel keeps a small item light from being dropped as a vertex light.
            light.renderMode = LightRenderMode.ForcePixel;
            ItemGlow glow = holder.AddComponent<ItemGlow>();
            glow.speed = breathe;
            glow.strength = intensity;
            int glowing = 0;
            // No graphics device on a headless server, so materials are left alone there. The
            // light is still added, because it costs nothing without rendering.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle renderers are left out so their effects keep their own colours.
                    if (renderer is ParticleSystemRenderer) continue;
                    foreach (Material mat in renderer.sharedMaterials)
                    {
                        if (mat == null || !mat.HasProperty("_EmissionColor")) continue;
                        mat.EnableKeyword("_EMISSION");
                        // At 0.35 of the light's colour, the material only faintly glows.
                        mat.SetColor("_EmissionColor", color * 0.35f);
                        glowing++;
                    }
                }
            }
            Plugin.Debug($"{name}: a light of its own ({range} m), and {glowing} of its materials glow");
        }

        /// <summary>Bright parts to gold, the rest to navy</summary>
        private static Color NavyAndGold(Color c)
        {
            Color.RGBToHSV(c, out float hue, out float saturation, out float value);
            if (value < 0.06f) return c;
            // Bright texels above 0.55 go gold at 0.9 of their value; darker ones go navy at 0.7.
            Color gold = value > 0.55f
                ? Color.HSVToRGB(0.12f, 0.6f, Mathf.Clamp01(value * 0.9f))
                : Color.HSVToRGB(0.62f, 0.6f, Mathf.Clamp01(value * 0.7f));
            gold.a = c.a;
            return gold;
        }

        /// <summary>Tanned hide darkened and oiled: keeps its own texture, reads as wax rather than leather</summary>
        private static Color Tarred(Color c)
        {
            float brightness = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            // White becomes about (0.255, 0.212, 0.17), black becomes (0.075, 0.062, 0.05). The
            // texture's shading survives only as brightness.
            Color tar = new Color(0.075f, 0.062f, 0.05f) + new Color(0.18f, 0.15f, 0.12f) * brightness;
            tar.a = c.a;
            return tar;
        }

        /// <summary>Deckhand wool: the cape's canvas and hood are the same grey, the hood splits on brightness (no black in it to key off); same wax, less of it</summary>
        private static Color OiledWool(Color c)
        {
            float brightness = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            // Each texel moves 0.85 of the way toward a dark teal, scaled by its own brightness.
            Color oiled = Color.Lerp(c, new Color(0.13f, 0.34f, 0.3f) * (0.45f + brightness * 1.1f), 0.85f);
            oiled.a = c.a;
            return oiled;
        }

        /// <summary>
        /// Raises the gloss of an item's materials to at least a level, never lowering one that's glossier already: every
        /// renderer on the prefab, and the armour material it puts on the wearer.
        /// </summary>
        private static void Gloss(string name, float gloss)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return; // nothing to render on a headless server
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            ItemDrop it = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Without an ItemDrop there is no armour material to reach, so nothing is glossed.
            if (it == null) return;
            // every renderer on the prefab, not only some of them, so no part of a set stays matte
            foreach (Renderer smr in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (Material mat in smr.sharedMaterials)
                    if (mat != null && mat.HasProperty("_Glossiness"))
                        mat.SetFloat("_Glossiness", Mathf.Max(mat.GetFloat("_Glossiness"), gloss));
            // The worn armour uses this material rather than the prefab's renderers, so it has to
            // be raised separately.
            Material shared = it.m_itemData.m_shared.m_armorMaterial;
            if (shared != null && shared.HasProperty("_Glossiness"))
                shared.SetFloat("_Glossiness", Mathf.Max(shared.GetFloat("_Glossiness"), gloss));
        }

        /// <summary>
        /// Swaps a clone's model for another item's and recolors the icon from it, keeping the mod's own name/tooltip/
        /// value. The other item's icon array is copied first, so recoloring doesn't touch that item's own icons.
        /// </summary>
        internal static void Reskin(GameObject item, ItemDrop.ItemData.SharedData shared, string lookFrom, Recolor.Shift shift)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(lookFrom);
            ItemDrop look = source != null ? source.GetComponent<ItemDrop>() : null;
            if (look == null)
            {
                Plugin.Debug($"{item.name}: {lookFrom} not found, keeps its own look");
                return;
            }

            // The old children are listed before copying, so the new copies aren't destroyed along
            // with them.
            List<GameObject> old = new List<GameObject>();
            foreach (Transform child in item.transform) old.Add(child.gameObject);
            foreach (Transform child in source.transform)
            {
                GameObject copy = Object.Instantiate(child.gameObject, item.transform, false);
                copy.name = child.name;
            }
            // Immediate rather than deferred, so the prefab never holds both models when it is
            // next cloned or instantiated.
            foreach (GameObject child in old) Object.DestroyImmediate(child);

            Sprite[] base_ = look.m_itemData.m_shared.m_icons;
            // If the look item has no icons, the clone keeps its own.
            shared.m_icons = (Sprite[])base_?.Clone() ?? shared.m_icons;
            Recolor.Item(item, shared, shift);
            Plugin.Debug($"{item.name} looks like {lookFrom}");
        }

        private static SE_Stats Effect(string name, string token) => Effect(name, token, false);

        /// <summary>
        /// breaksSleep: whether the effect keeps its bearer awake. The tale's effects all pass false,
        /// so none does, and nothing more is kept for it.
        /// </summary>
        internal static SE_Stats Effect(string name, string token, bool hidden = false, bool breaksSleep = false)
        {
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = name;
            effect.m_name = "$" + token;
            effect.m_tooltip = "$" + token + "_tooltip";
            effect.m_hidden = hidden;
            // Registered at creation, whether or not an item ends up using it.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
            return effect;
        }

        /// <summary>
        /// Tries each base in turn until one exists, so a renamed prefab falls through to the next rather than silently
        /// vanishing from the trader. Returns the first one made, or null, with a warning, if none of them exist.
        /// </summary>
        internal static CustomItem Clone(string name, string[] bases, string token, Recolor.Shift shift)
        {
            foreach (string prefab in bases)
            {
                // Missing bases are skipped, so list order sets which base is preferred.
                if (PrefabManager.Instance.GetPrefab(prefab) == null) continue;
                ItemConfig config = new ItemConfig { Name = "$" + token, Description = "$" + token + "_desc" };
                CustomItem item = new CustomItem(name, prefab, config);
                // A base with no ItemDrop is also passed over for the next one.
                if (item.ItemDrop == null) continue;

                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                // Worth nothing when sold back, so trader stock can't be resold for coins.
                shared.m_value = 0;
                shared.m_teleportable = true;
                shared.m_questItem = false;
                Recolor.Item(item.ItemPrefab, shared, shift);

                ItemManager.Instance.AddItem(item);
                // Only items that were actually made land in Items, so later loops over it never
                // meet null.
                Items.Add(item.ItemPrefab);
                Plugin.Debug($"Trader item {name} made from {prefab}");
                return item;
            }
            Plugin.Log.LogWarning($"None of {string.Join(", ", bases)} exist; the trader won't sell {name}.");
            return null;
        }

        private static void Armor(string name, string[] bases, string token, float armor, float weight,
            StatusEffect effect, Recolor.Shift shift)
        {
            CustomItem custom = Clone(name, bases, token, shift);
            if (custom == null) return;
            ItemDrop.ItemData.SharedData shared = custom.ItemDrop.m_itemData.m_shared;
            shared.m_armor = armor;
            // One quality level only, with no armour gain per level.
            shared.m_armorPerLevel = 0;
            shared.m_maxQuality = 1;
            shared.m_useDurability = false; // nothing breaks on its own
            shared.m_weight = weight;
            shared.m_movementModifier = 0f;
            // An empty list, so none of the leather base's resistances or weaknesses carry over.
            shared.m_damageModifiers = new List<HitData.DamageModPair>(); // dropped from a leather set: none at all
            shared.m_equipStatusEffect = effect;
            // Read after Clone has recolored the icon, so the effect shows the recolored one.
            if (effect != null) effect.m_icon = custom.ItemDrop.m_itemData.GetIcon();
        }

        private static void Mead(string name, string[] bases, string token, StatusEffect effect, Recolor.Shift shift)
        {
            CustomItem custom = Clone(name, bases, token, shift);
            if (custom == null) return;
            ItemDrop.ItemData.SharedData shared = custom.ItemDrop.m_itemData.m_shared;
            shared.m_consumeStatusEffect = effect;
            shared.m_maxStackSize = 10;
            if (effect != null) effect.m_icon = custom.ItemDrop.m_itemData.GetIcon();
        }

        internal static CustomItem Food(string name, string[] bases, string token,
            float health, float stamina, float seconds, float regen, Recolor.Shift shift)
        {
            CustomItem custom = Clone(name, bases, token, shift);
            if (custom == null) return null;
            ItemDrop.ItemData.SharedData shared = custom.ItemDrop.m_itemData.m_shared;
            shared.m_food = health;
            shared.m_foodStamina = stamina;
            shared.m_foodEitr = 0;
            shared.m_foodBurnTime = seconds;
            shared.m_foodRegen = regen;
            // Cleared so no status effect from the base food comes along.
            shared.m_consumeStatusEffect = null;
            shared.m_maxStackSize = 20;
            return custom;
        }

        internal static CustomItem Simple(string name, string[] bases, string token, int stackSize, float weight, Recolor.Shift shift)
        {
            CustomItem custom = Clone(name, bases, token, shift);
            if (custom == null) return null;
            custom.ItemDrop.m_itemData.m_shared.m_maxStackSize = stackSize;
            custom.ItemDrop.m_itemData.m_shared.m_weight = weight;
            custom.ItemDrop.m_itemData.m_shared.m_attackForce = 0;
            return custom;
        }

        /// <summary>
        /// Valheim's own wet time, read from the game rather than guessed at, once it's first needed.
        /// </summary>
        private static float wetTime = -1f;
        private static float WetTime
        {
            get
            {
                // -1 means not read yet. Before ObjectDB exists it stays -1, and the Postfix then
                // leaves wet time alone.
                if (wetTime < 0 && ObjectDB.instance != null)
                {
                    StatusEffect real = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectWet);
                    if (real != null) wetTime = real.m_ttl;
                }
                return wetTime;
            }
        }

        private static void UseCaulk(Player player, ItemDrop.ItemData kit)
        {
            Ship ship = Ship.GetLocalShip();
            WearNTear wear = ship != null ? ship.GetComponent<WearNTear>() : null;
            if (wear == null)
            {
                player.Message(MessageHud.MessageType.Center, "$iov_caulk_noship");
                return;
            }
            // 0.999 rather than 1, so a ship with a rounding sliver of damage counts as whole and
            // no kit is spent.
            if (wear.GetHealthPercentage() >= 0.999f)
            {
                player.Message(MessageHud.MessageType.Center, "$iov_caulk_fine");
                return;
            }
            // If the repair fails, the kit is kept.
            if (!wear.Repair()) return;
            player.GetInventory().RemoveOneItem(kit);
            player.Message(MessageHud.MessageType.Center, "$iov_caulk_done");
            Plugin.Debug($"Caulking kit used on {ship.name}");
        }

        /// <summary>
        /// The overload is pinned by its parameter types, so Harmony patches exactly this one.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short))]
        private static class WeatherPatch
        {
            private static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
            {
                // the full set keeps off the wet, the cape the cold, and storm mead both
                bool replaced = false;
                // Storm mead covers both wet and cold, the set covers wet, and the cape covers
                // cold.
                if (nameHash == SEMan.s_statusEffectWet) replaced = Has(__instance, setEffect) || Has(__instance, stormEffect);
                else if (nameHash == SEMan.s_statusEffectCold) replaced = Has(__instance, capeEffect) || Has(__instance, stormEffect);

                if (!replaced) return true;
                // one already on is taken off as well
                if (__instance.HaveStatusEffect(nameHash)) __instance.RemoveStatusEffect(nameHash, true);
                // A null result with false skips the game's own method, so the effect is never
                // added.
                __result = null;
                return false;
            }

            // the trousers halve how long being wet lasts
            private static void Postfix(SEMan __instance, int nameHash, StatusEffect __result)
            {
                // Only runs when wet was really added and the game's wet time is known.
                if (nameHash != SEMan.s_statusEffectWet || __result == null || WetTime <= 0f) return;
                // Wet time is halved with the trousers on, e.g. 120 s becomes 60 s. Otherwise the
                // full game value is restored.
                __result.m_ttl = Has(__instance, trousersEffect) ? WetTime * 0.5f : WetTime;
            }

            private static bool Has(SEMan seman, int effect) => effect != 0 && seman.HaveStatusEffect(effect);
        }

        /// <summary>
        /// The ancient lure bites only on the islands' fishing grounds, and now and then brings a fish a star better.
        /// </summary>
        [HarmonyPatch(typeof(Fish), "TestBate")]
        private static class LurePatch
        {
            private static bool Prefix(Fish __instance, FishingFloat ff, ref bool __result)
            {
                // Any other bait runs the game's own check.
                if (ff == null || ff.GetBait() != Lure) return true;

                __result = false;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return false;
                ZDO zdo = view.GetZDO();
                int ground = zdo.GetInt("IoV_FishGround", 0);
                // Only fish tagged with a ground from 1 to the number of tiers bite, and then with
                // chance 0.85.
                if (ground <= 0 || ground > IsletTier.All.Count || Random.value >= LureBite) return false;
                __result = true;
                // Only the owner writes, and the ZDO flag makes the star roll happen once per
                // fish, however many times it tests.
                if (view.IsOwner() && !zdo.GetBool(LuredKey, false))
                {
                    zdo.Set(LuredKey, true);
                    ItemDrop item = __instance.GetComponent<ItemDrop>();
                    IsletTier tier = IsletTier.All[ground - 1];
                    // sometimes a star more, up to one above what the ground allows
                    if (item != null && Random.value < LureStarChance)
                    {
                        // For a ground allowing 2 stars on an item with max quality 5, the top is
                        // 3. A max quality of 0 counts as 1, so no star is added.
                        int top = Mathf.Min(tier.FishMaxLevel + 1, Mathf.Max(1, item.m_itemData.m_shared.m_maxQuality));
                        if (item.m_itemData.m_quality < top) item.SetQuality(item.m_itemData.m_quality + 1);
                    }
                    Plugin.Debug($"Lure taken by {__instance.name} (level {(item != null ? item.m_itemData.m_quality : 0)})");
                }
                return false;
            }
        }

        /// <summary>
        /// When a fish on the islands' grounds finds no float of its own, it comes for the nearest lure in the water within
        /// 35 m that has nothing on its hook yet.
        /// </summary>
        [HarmonyPatch(typeof(Fish), "FindFloat")]
        private static class LureRangePatch
        {
            private static void Postfix(Fish __instance, ref FishingFloat __result)
            {
                // A float the game already found is kept; the lure only fills in when there is
                // none.
                if (__result != null) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || view.GetZDO().GetInt("IoV_FishGround", 0) <= 0) return;
                // The reach shrinks to each closer lure, so the nearest one within 35 m wins.
                float reach = LureRange;
                foreach (FishingFloat candidate in FishingFloat.GetAllInstances())
                {
                    // Floats that are out of the water, already hooked, or baited with anything
                    // else are ignored.
                    if (candidate == null || !candidate.IsInWater() || candidate.GetCatch() != null || candidate.GetBait() != Lure) continue;
                    float distance = Vector3.Distance(candidate.transform.position, __instance.transform.position);
                    if (distance < reach) { reach = distance; __result = candidate; }
                }
                // Only longer reaches are logged, so ordinary close bites stay quiet.
                if (__result != null && reach > 8f)
                    Plugin.Debug($"Lure: {__instance.name} comes for it from {reach:0} m");
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static class LureTooltipPatch
        {
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
            if (item?.m_shared == null || item.m_shared.m_name != "$iov_lure" || __result == null) return;
            // The lure's attack force is 0, so its knockback line is removed from the tooltip.
            __result = System.Text.RegularExpressions.Regex.Replace(__result, @"\n?\$item_knockback: <color=orange>[^<]*</color>", "");
            }
        }

        /// <summary>
        /// Using a caulking kit repairs the ship you're on.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static class CaulkPatch
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Matched on the name token, so any item carrying $iov_caulk behaves as a kit.
                if (item?.m_shared == null || item.m_shared.m_name != CaulkToken) return true;
                // only the local player uses a kit; for anyone else the use does nothing
                if (__instance is Player player && player == Player.m_localPlayer)
                    UseCaulk(player, item);
                // Returning false for every user means the game's own use never runs for a kit.
                return false;
            }
        }
    }
}
