/*
 * Declares the data records the islet builder works from, a Harmony patch that lifts dungeon exits
 * onto islet ground, a set of custom weathers for Ægir's hall, and the component that runs the
 * hall while the local player is near it. AegirHallWeather's postfix on EnvMan.Awake appends five
 * environments by name, and AegirHallHere later forces those names through
 * EnvMan.SetForceEnvironment, so the Awake patch must have run first. Every enabled hall component
 * sits in one static list, which the no-build, placement and minimap checks all read. A single
 * static flag, Here, is set by Apply and read by the minimap patch, so it tracks the last hall to
 * apply rather than each hall separately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        /// <summary>
        /// One placed piece of a draft: its prefab, its offset on the X/Z plane, its height above
        /// the surface and its rotation and scale. Chance defaults to 1 and Scale to one.
        /// </summary>
        internal class DraftEntry
        {
            internal string Kind = "";
            internal string Prefab = "";
            internal string Source = "";
            internal string Group = "";
            internal float X;
            internal float Z;
            internal float Above;
            internal float Chance = 1f;
            internal float Radius;
            /// <summary>
            /// Read-only and taken from Rot, so setting Rot is the only way to set it; Euler angles
            /// come back in 0..360, so a turn of -90 reads as 270.
            /// </summary>
            internal float Yaw => Rot.eulerAngles.y;
            internal Quaternion Rot = Quaternion.identity;
            internal Vector3 Scale = Vector3.one;
        }
        internal class DungeonInterior
        {
            internal bool HasInterior, UseCustomTransform, NoBuild;
            internal float Radius, ExteriorRadius, Footprint;
            internal string Environment;
            internal Transform InteriorTransform;
            internal DungeonGenerator Generator;
            internal GameObject InteriorPrefab;
            /// <summary>
            /// ExteriorRadius can only widen the location's own radius: with 20 on the location and
            /// 12 here, 20 stays. Every interior field is overwritten, nulls included. Footprint,
            /// NoBuild and DoorDeg are not copied.
            /// </summary>
            internal void CopyTo(Location location)
            {
                location.m_exteriorRadius = Mathf.Max(location.m_exteriorRadius, ExteriorRadius);
                location.m_hasInterior = HasInterior;
                location.m_interiorRadius = Radius;
                location.m_interiorEnvironment = Environment;
                location.m_interiorTransform = InteriorTransform;
                location.m_useCustomInteriorTransform = UseCustomTransform;
                location.m_generator = Generator;
                location.m_interiorPrefab = InteriorPrefab;
            }
            /// <summary>
            /// NaN means no angle was given, and float.IsNaN tells it apart from a real 0; any
            /// comparison against NaN is false.
            /// </summary>
            internal float DoorDeg = float.NaN;
        }
        private class TerrainCut
        {
            internal float X, Z;
            internal float Y, Level, Smooth;
            internal float Yaw;
            internal bool Square;
            internal int Order;
        }
        [HarmonyPatch(typeof(Teleport), "GetTeleportPoint")]
        private static class ExitOnGroundPatch
        {
            /// <summary>
            /// Runs after the game picks where a teleport lands and may move that point upward onto
            /// an IoV_ islet's ground mesh.
            /// </summary>
            private static void Postfix(ref Vector3 __result)
            {
                // Points above 1000 m are left alone; the game places dungeon interiors at that
                // height.
                if (__result.y > 1000.0f) return;
                var location = Location.GetLocation(__result, false);
                // Only points inside a location whose prefab name begins with "IoV_" are touched.
                if (location == null || !Utils.GetPrefabName(location.gameObject).StartsWith("IoV_")) return;
                var ground = LayerMask.GetMask("static_solid");
                // The ray starts 3 m above the point and runs 6 m down, so ground from 3 m above
                // to 3 m below is seen. RaycastAll returns hits in no set order, so the first
                // matching hit in the array is used. The point is only ever raised: with the point
                // at y 10 and ground at 11.4, it becomes 11.5.
                foreach (var hit in Physics.RaycastAll(__result + Vector3.up * 3.0f, Vector3.down, 6.0f, ground, QueryTriggerInteraction.Collide))
                    if (hit.collider != null && hit.collider.name == "IoV_Ground" && hit.point.y > __result.y)
                    {
                        Plugin.Debug("Dungeon exit lifted " + ((hit.point.y + 0.1f) - __result.y).ToString("F1") + " m onto the islet's ground");
                        __result.y = hit.point.y + 0.1f;
                        break;
                    }
            }
        }
        internal enum Layout { Village, FulingStronghold, CharredFortress }
        internal enum RuinStyle { StoneHall, StiltHut, FulingCamp, DvergrRuin, GraustenFort, DvergrCamp, FrostKeep }
        internal enum Where { Plateau, Slope, Shore, Water, Air }
        internal class Life
        {
            internal string Prefab;
            internal int Cap;
            internal Where Where;
        }
        internal class LargeKind
        {
            internal IsletTier Tier;
            internal int Variant;
            internal float Scale = 2.5f;
            internal float Height;
            internal string[] Dungeon;
            internal int Design = 1;
            internal Layout Layout;
            internal bool Shaped;
            internal string[] Guardian;
            internal Life[] Life;
            internal string[] Extra;
            internal bool Peaceful;
            /// <summary>
            /// NaN when no turn is set, in the same way as DoorDeg.
            /// </summary>
            internal float DungeonTurn = float.NaN;
            internal Vector2 DungeonAt;
            internal float Plateau, Shore;
            internal Vector3 KeeperOffset, LandKeeperOffset;
            internal Action<LargeKind> Custom;
            /// <summary>
            /// LandName adds the Design number only above 1, but LandKeeperName always adds it: for
            /// Design 1 these give "..._Land" and "IoV_LargeKeeper_..._Land1", and for Design 2
            /// "..._Land2" for both.
            /// </summary>
            internal string LocationName => LargePrefix + Tier.Name;
            internal string LandName => LargePrefix + Tier.Name + "_Land" + (Design > 1 ? Design.ToString() : "");
            internal string KeeperName => "IoV_LargeKeeper_" + Tier.Name;
            internal string LandKeeperName => "IoV_LargeKeeper_" + Tier.Name + "_Land" + Design;
            internal string DraftId => Tier.Name + "_" + Design;
            internal string BaseName => "IoVTest_Base_" + DraftId;
            /// <summary>
            /// One chest name per band number, for example band 3 gives
            /// "IoV_LargeChest_&lt;tier&gt;_3".
            /// </summary>
            internal string ChestName(int band) => "IoV_LargeChest_" + Tier.Name + "_" + band;
            internal float NoBuildRadius;
        }
        private struct LaneDef
        {
            internal int K;
            internal bool Stone;
            internal List<Vector2> Points;
            internal float Width, Total;
        }
        private struct Wreck
        {
            internal float Deg, Out, Yaw, Pitch, Roll;
            internal float BowTop, MastLean;
            internal bool Stern;
        }
        private struct Thing
        {
            internal string[] Names;
            internal float Yaw;
            internal bool Table;
        }
        internal struct HomePiece
        {
            internal string[] Prefab;
            internal Vector3 At;
            internal float Yaw;
            internal bool AlongZ;
            internal float Scale;
        }
        private enum Trade { Hall, Home, Smith, Weaver, Fisher, Brewer }
        private struct Footprint
        {
            internal Vector2 At;
            internal float Yaw;
            internal Vector2 Half;
        }
        private struct FramePose
        {
            internal Transform Frame;
            internal Vector3 At;
            internal float Yaw;
        }
        private class Style
        {
            internal string Shingle = "darkwood_roof_45";
            internal string Cap = "darkwood_roof_top_45";
            internal string Floor = "wood_floor";
            internal Trade Trade;
            internal float Length, Width, Yaw;
            internal string[] Rows;
            internal string[] Light;
        }
        private class RingItem
        {
            internal System.Action Design;
            internal float Size;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "Awake")]
    internal static class AegirHallWeather
    {
        internal const string Name = "IoV_AegirHall";
        internal const string Murk = "IoV_AegirHall_Murk";
        internal const string Clear = "IoV_AegirHall_Clear";
        internal const string Glow = "IoV_AegirHall_Glow";
        internal const string Lit = "IoV_AegirHall_Lit";
        /// <summary>
        /// Turns and Takes are parallel arrays of six entries each. The usual weather alternates
        /// with the other three, and one full round is 1360 s.
        /// </summary>
        private static readonly string[] Turns = { Name, Murk, Name, Clear, Name, Glow };
        private static readonly float[] Takes = { 300.0f, 200.0f, 200.0f, 240.0f, 180.0f, 240.0f };
        private static string held;
        /// <summary>
        /// A named option pins that weather and "auto" unpins it. Any other word steps to the next
        /// entry in `all` after the current one, wrapping around: held Glow gives Lit, and Lit
        /// gives the usual weather. With nothing held, the step starts from whatever the clock
        /// shows now.
        /// </summary>
        internal static void Hold(string which, Terminal context)
        {
            string[] all = { Name, Murk, Clear, Glow, Lit };
            switch (which)
            {
                case "usual":
                    held = Name;
                    break;
                case "murk":
                    held = Murk;
                    break;
                case "clear":
                    held = Clear;
                    break;
                case "glow":
                    held = Glow;
                    break;
                case "lit":
                    held = Lit;
                    break;
                case "auto":
                    held = null;
                    break;
                default:
                    held = all[(Array.IndexOf(all, held ?? Now()) + 1) % all.Length];
                    break;
            }
            // The report reads Now() after the change, so on "auto" it names the clock's current
            // weather.
            context.AddString(held == null ? "Ægir's hall: its weather turns by the clock again (now " + Now() + ")." : "Ægir's hall: weather held at " + held + " (iov_p3 weather auto to let it turn).");
        }
        /// <summary>
        /// A held weather wins first, then Lit whenever RanPrice.Gave is set, and otherwise the
        /// point in the 1360 s round. The clock is network time when ZNet exists and Time.time
        /// otherwise. For a clock of 2000: 2000 % 1360 = 640; minus 300 gives 340, minus 200 gives
        /// 140, and 140 &lt; 200 picks Turns[2], the usual weather.
        /// </summary>
        internal static string Now()
        {
            if (held != null) return held;
            if (RanPrice.Gave) return Lit;
            double clock = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            float round = 0.0f;
            foreach (var spell in Takes) round += spell;
            var at = (float)(clock % round);
            for (int i = 0; i < Turns.Length; i++)
            {
                if (at < Takes[i]) return Turns[i];
                at -= Takes[i];
            }
            // The loop covers the whole round, so this line is only reached through float rounding
            // at the end of the round.
            return Name;
        }
        internal static bool Mine(string name)
        {
            return name == Name || name == Murk || name == Clear || name == Glow || name == Lit;
        }
        /// <summary>
        /// Builds the five weathers once the game's own list exists. Only Lit gets its own warm sun
        /// colour; the other four fall back to the teal default in Made.
        /// </summary>
        private static void Postfix(EnvMan __instance)
        {
            Made(__instance, Name, 0.022f, new Color(0.15f, 0.32f, 0.33f), 0.6f, 0.10f, 0.25f);
            Made(__instance, Murk, 0.048f, new Color(0.08f, 0.18f, 0.18f), 0.35f, 0.35f, 0.60f);
            Made(__instance, Clear, 0.009f, new Color(0.24f, 0.46f, 0.46f), 0.95f, 0.03f, 0.10f);
            Made(__instance, Glow, 0.030f, new Color(0.04f, 0.09f, 0.11f), 0.18f, 0.08f, 0.18f);
            Made(__instance, Lit, 0.008f, new Color(0.34f, 0.42f, 0.32f), 1.10f, 0.03f, 0.10f, new Color(1.0f, 0.88f, 0.6f));
        }
        /// <summary>
        /// The parameter Name hides the class constant, so the class constant is written out in
        /// full below. The template is "SunkenCrypt" if the list has it, otherwise the first
        /// "Crypt", otherwise "Clear". Without any of these, no weather is added and Now() can
        /// return a name the game doesn't have.
        /// </summary>
        private static void Made(EnvMan __instance, string Name, float density,
                                 Color amb, float intensity, float windMin, float windMax,
                                 Color? sun = null)
        {
            EnvSetup sunken = null, clear = null;
            var names = new List<string>();
            foreach (var env in __instance.m_environments)
            {
                if (env == null) continue;
                names.Add(env.m_name);
                if (env.m_name == "Clear") clear = env;
                // "SunkenCrypt" replaces an earlier Crypt match, while a Crypt is only taken if
                // nothing was found yet.
                if (env.m_name == "SunkenCrypt" || (sunken == null && env.m_name == "Crypt")) sunken = env;
            }
            var source = sunken ?? clear;
            if (source == null)
            {
                Plugin.Log.LogWarning("Ægir's hall: no weather of the game's to make its own from");
                return;
            }
            // Works on a clone, so the game's own template is not changed. Everything that would
            // make the weather wet, cold, dark, snowy, noisy or musical is stripped, and fog takes
            // SeaGlass's colour for all times of day.
            var weather = source.Clone();
            weather.m_name = Name;
            weather.m_default = false;
            weather.m_isWet = weather.m_isFreezing = weather.m_isFreezingAtNight = weather.m_isCold = weather.m_isColdAtNight = false;
            weather.m_alwaysDark = false;
            weather.m_snowBuildup = 0.0f;
            var fog = SeaGlass.FogColour;
            var light = sun ?? new Color(0.45f, 0.8f, 0.8f);
            weather.m_ambColorDay = weather.m_ambColorNight = amb;
            weather.m_sunColorMorning = weather.m_sunColorDay = weather.m_sunColorEvening = weather.m_sunColorNight = light;
            weather.m_lightIntensityDay = weather.m_lightIntensityNight = intensity;
            weather.m_fogColorMorning = weather.m_fogColorDay = weather.m_fogColorEvening = weather.m_fogColorNight = fog;
            weather.m_fogColorSunMorning = weather.m_fogColorSunDay = weather.m_fogColorSunEvening = weather.m_fogColorSunNight = fog;
            weather.m_fogDensityMorning = weather.m_fogDensityDay = weather.m_fogDensityEvening = weather.m_fogDensityNight = density;
            weather.m_windMin = windMin;
            weather.m_windMax = windMax;
            weather.m_psystems = new GameObject[0];
            weather.m_envObject = null;
            weather.m_rainCloudAlpha = 0.0f;
            weather.m_ambientList = "";
            // A crypt template keeps its ambient loop; a Clear template has its loop removed.
            if (sunken == null) weather.m_ambientLoop = null;
            weather.m_musicMorning = weather.m_musicDay = weather.m_musicEvening = weather.m_musicNight = "";
            __instance.AppendEnvironment(weather);
            // The list of the game's weathers is logged only for the first, usual weather, not for
            // all five.
            Plugin.Debug("Ægir's hall: weather " + Name + " made from " + source.m_name + ", its sound " + (weather.m_ambientLoop != null ? weather.m_ambientLoop.name : "none") + (Name == AegirHallWeather.Name ? "; the game's weathers: " + string.Join(", ", names.ToArray()) : ""));
        }
    }

    internal class AegirHallHere : MonoBehaviour
    {
        private void OnEnable()
        {
            if (!all.Contains(this)) all.Add(this);
        }
        /// <summary>
        /// Returns the transform of the first registered hall that still exists, or null when none
        /// does.
        /// </summary>
        internal static Transform AnyFloor()
        {
            foreach (var hall in all)
                if (hall != null) return hall.transform;
            return null;
        }
        private void OnDisable()
        {
            all.Remove(this);
        }
        /// <summary>
        /// The shared registry. OnEnable adds a hall without duplicates and OnDisable removes it.
        /// </summary>
        private static readonly List<AegirHallHere> all = new List<AegirHallHere>();
        private bool inside;
        private float nextCheck, nameAt = -1.0f;
        private float savedTransition = -1.0f;
        private const string NamedKey = "iovp3hallnamed";
        internal static bool Here;
        [HarmonyPatch(typeof(Minimap), "UpdateBiome")]
        private static class MinimapName
        {
            private static readonly FieldInfo shown = AccessTools.Field(typeof(Minimap), "m_biome");
            private static bool named;
            /// <summary>
            /// While Here is set, this writes the hall's name into both biome labels, only when the
            /// text differs, and skips the game's method. The first call after Here clears resets
            /// m_biome to its type's default value once and then lets the game's method run again.
            /// </summary>
            private static bool Prefix(Minimap __instance)
            {
                if (Here)
                {
                    var said = Localization.instance != null ? Localization.instance.Localize("$iov_p3_hall") : "Ægir's Hall";
                    if (__instance.m_biomeNameSmall != null && __instance.m_biomeNameSmall.text != said) __instance.m_biomeNameSmall.text = said;
                    if (__instance.m_biomeNameLarge != null && __instance.m_biomeNameLarge.text != said) __instance.m_biomeNameLarge.text = said;
                    named = true;
                    return false;
                }
                if (named)
                {
                    named = false;
                    if (shown != null) shown.SetValue(__instance, shown.FieldType.IsValueType ? Activator.CreateInstance(shown.FieldType) : null);
                }
                return true;
            }
        }
        /// <summary>
        /// True if the point is within any hall's cylinder, widened by 3 m.
        /// </summary>
        internal static bool Covers(Vector3 p)
        {
            foreach (var hall in all)
                if (hall != null && hall.Within(p, 3.0f)) return true;
            return false;
        }
        /// <summary>
        /// Tests only horizontal distance, under 5 m, to any hall's origin. Height is ignored.
        /// </summary>
        internal static bool Under(Vector3 pool)
        {
            foreach (var hall in all)
                if (hall != null && Utils.DistanceXZ(hall.transform.position, pool) < 5.0f) return true;
            return false;
        }
        /// <summary>
        /// The test runs in the hall's local space: a vertical cylinder of radius 95 plus margin,
        /// from 30 below to 58 above the origin. The 30 m margin used in Update makes the entry
        /// radius 125.
        /// </summary>
        private bool Within(Vector3 world, float margin)
        {
            var local = transform.InverseTransformPoint(world);
            var ring = new Vector2(local.x, local.z).magnitude;
            return ring < 95.0f + margin && local.y > -30.0f && local.y < 58.0f;
        }
        [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
        private static class NoBuilding
        {
            private static void Postfix(Vector3 point, ref bool __result)
            {
                // Only ever turns a false into true; a no-build answer from the game is never
                // cleared.
                if (!__result && Covers(point)) __result = true;
            }
        }
        /// <summary>
        /// Each frame this applies or clears the hall state as the player crosses the widened
        /// cylinder. It shows the hall's name once per player and catches falls, and while inside
        /// it re-applies every second so the weather follows the clock.
        /// </summary>
        private void Update()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var inNow = Within(player.transform.position, 30.0f);
            if (inNow && !inside)
            {
                inside = true;
                // Resetting this on each entry restarts the 1.5 s delay before the name is shown.
                // The delay is rescheduled only while no teleport is under way and RanPrice has no
                // record for this player, and See records it so the message shows once.
                nameAt = -1.0f;
                Apply(true);
                Plugin.Debug("Ægir's hall: in");
            }
            else if (!inNow && inside)
            {
                inside = false;
                Apply(false);
                Plugin.Debug("Ægir's hall: out");
            }
            if (!inside) return;
            if (!player.IsTeleporting() && !RanPrice.Seen(player, NamedKey))
            {
                if (nameAt < 0.0f) nameAt = Time.time + 1.5f;
                else if (Time.time >= nameAt)
                {
                    RanPrice.See(player, NamedKey);
                    if (MessageHud.instance != null) MessageHud.instance.ShowBiomeFoundMsg(Localization.instance.Localize("$iov_p3_hall"), true);
                }
            }
            var local = transform.InverseTransformPoint(player.transform.position);
            // The catch area is tighter than the 125 m entry area: 12 below the origin, or 92 out
            // from the centre.
            if (local.y < -12.0f || new Vector2(local.x, local.z).magnitude > 92.0f)
            {
                if (!player.IsTeleporting()) Catch(player);
            }
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 1.0f;
                Apply(true);
            }
        }
        private float arrivedAt;
        private bool playing;
        /// <summary>
        /// On the first apply after leaving, this saves the game's transition time and the arrival
        /// time. After 10 s inside, transitions are stretched to 50 s so clock changes fade slowly,
        /// while the first change on arrival is not slowed. Leaving restores the saved value. Music
        /// prefers RanPrice.Gave, then Kept, then the usual theme, and is stopped only if this hall
        /// started it.
        /// </summary>
        private void Apply(bool on)
        {
            var env = EnvMan.instance;
            Here = on;
            if (env != null)
            {
                if (on)
                {
                    if (savedTransition < 0) {
                        savedTransition = env.m_transitionDuration;
                        arrivedAt = Time.time;
                    }
                    if (Time.time > arrivedAt + 10.0f) env.m_transitionDuration = 50.0f;
                    env.SetForceEnvironment(AegirHallWeather.Now());
                }
                else
                {
                    env.SetForceEnvironment("");
                    if (savedTransition >= 0) { env.m_transitionDuration = savedTransition; savedTransition = -1.0f; }
                }
            }
            if (on)
            {
                RanMusic.Want(RanPrice.Gave ? RanMusic.AegirGave : RanPrice.Kept ? RanMusic.AegirKept : RanMusic.AegirHall);
                playing = true;
            }
            else if (playing)
            {
                RanMusic.Want(null);
                playing = false;
            }
        }
        /// <summary>
        /// The landing point is AegirArrival in the hall's local space, 0.5 m up. Resetting
        /// m_maxAirAltitude to the landing height keeps the drop from counting as a fall from where
        /// the player was caught.
        /// </summary>
        private void Catch(Player player)
        {
            var landing = transform.TransformPoint(IsletBuilder.AegirArrival + Vector3.up * 0.5f);
            player.TeleportTo(landing, transform.rotation, false);
            Traverse.Create(player).Field("m_maxAirAltitude").SetValue(landing.y);
            Plugin.Debug("Ægir's hall: caught a fall");
        }
        /// <summary>
        /// Puts weather, transition time and music back only if the player was inside. A failure is
        /// logged by exception type instead of thrown.
        /// </summary>
        private void OnDestroy()
        {
            if (!inside) return;
            try { Apply(false); }
            catch (Exception e) { Plugin.Debug("Ægir's hall: weather not put back on the way out (" + e.GetType().Name + ")"); }
        }
    }
}
