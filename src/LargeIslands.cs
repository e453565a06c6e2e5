/*
 * Defines a gate behaviour that polls a story key and hides its Ice child once the key is set,
 * with break effects shown only when the change happens while the gate is watching. Also defines
 * the data types IsletBuilder uses to describe large islands: layout entries, dungeon interiors,
 * terrain cuts, home pieces, styles, island kinds, life, lanes, props and wrecks. Most are plain
 * field holders. A Harmony postfix on Teleport.GetTeleportPoint raises a dungeon exit that lands
 * just under the ground of an IoV location onto that ground.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using TMPro;

namespace IslandsOfValheim
{
    /// <summary>Melts its ice once a story key is set; forgetting the key puts the ice back up.</summary>
    internal class FinalArenaGate : MonoBehaviour
    {
        [SerializeField]
        internal string key;
        /// <summary>Where the break effects appear, in the parent's local space.</summary>
        [SerializeField]
        internal Vector3 middle;
        private bool open;
        private bool seen;

        private static readonly string[] breaking = new string[] { "vfx_ice_destroyed", "fx_frostcloud", "sfx_ice_destroyed", "sfx_rock_destroyed" };

        /// <summary>
        /// Check runs after half a second and then every second; OnDisable cancels it, so a
        /// re-enabled gate starts polling again.
        /// </summary>
        private void OnEnable()
        {
            InvokeRepeating("Check", 0.5f, 1f);
        }

        private void OnDisable()
        {
            CancelInvoke("Check");
        }

        private void Check()
        {
            // An empty or null key never opens the gate.
            bool open = !string.IsNullOrEmpty(key) && Story.Key(key);
            // Once the first check has run, nothing is done unless the state has flipped.
            if (seen && open == this.open) return;
            Transform ice = transform.Find("Ice");
            if (ice != null)
                ice.gameObject.SetActive(!open);
            // The first check after OnEnable sets the state up, it isn't the place anything changes.
            if (seen && open && ZNetScene.instance != null)
            {
                // The middle point is turned from parent space into world space; without a parent
                // it is used as is.
                Vector3 at = transform.parent != null ? transform.parent.TransformPoint(middle) : middle;
                foreach (string name in breaking)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab != null) UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                }
            }
            this.open = open;
            seen = true;
        }
    }

    internal static partial class IsletBuilder
    {
        /// <summary>One placed entry of a drafted layout.</summary>
        internal class DraftEntry
        {
            internal float X;
            internal float Z;
            internal float Above;
            internal float Radius;
            /// <summary>
            /// Derived from Rot, so setting Rot changes the yaw.
            /// </summary>
            internal float Yaw => Rot.eulerAngles.y;
            internal string Kind = "";
            internal string Prefab = "";
            internal string Source = "";
            internal string Group = "";
            internal float Chance = 1f;
            internal Quaternion Rot = Quaternion.identity;
            internal Vector3 Scale = Vector3.one;
        }

        /// <summary>The interior a location carries, copied onto the location when it is built.</summary>
        internal class DungeonInterior
        {
            internal bool HasInterior;
            internal bool UseCustomTransform;
            internal bool NoBuild;
            internal float Radius;
            internal float ExteriorRadius;
            internal float Footprint;
            internal string Environment;
            internal Transform InteriorTransform;
            internal DungeonGenerator Generator;
            internal GameObject InteriorPrefab;
            internal float DoorDeg = float.NaN;

            /// <summary>
            /// Copies only the fields that Location has; NoBuild, Footprint and DoorDeg stay on
            /// this object.
            /// </summary>
            internal void CopyTo(Location location)
            {
                // The exterior radius only grows; a location's larger radius is kept.
                location.m_exteriorRadius = Mathf.Max(location.m_exteriorRadius, ExteriorRadius);
                location.m_hasInterior = HasInterior;
                location.m_interiorRadius = Radius;
                location.m_interiorEnvironment = Environment;
                location.m_interiorTransform = InteriorTransform;
                location.m_useCustomInteriorTransform = UseCustomTransform;
                location.m_generator = Generator;
                location.m_interiorPrefab = InteriorPrefab;
            }
        }

        private class TerrainCut
        {
            internal float X;
            internal float Z;
            internal float Y;
            internal float Level;
            internal float Smooth;
            internal float Yaw;
            internal bool Square;
            internal int Order;
        }

        /// <summary>Lifts a dungeon exit that lands under an islet's ground back up onto it.</summary>
        [HarmonyPatch(typeof(Teleport), "GetTeleportPoint")]
        private static class ExitOnGroundPatch
        {
            private static void Postfix(ref Vector3 __result)
            {
                if (__result.y > 1000f) return;
                Location location = Location.GetLocation(__result, false);
                // Only locations whose prefab name starts with IoV_ are adjusted.
                if (location == null || !Utils.GetPrefabName(location.gameObject).StartsWith("IoV_")) return;
                int mask = LayerMask.GetMask("static_solid");
                // Casts 6 m down from 3 m above the exit, so static_solid hits within about 3 m of
                // it are found.
                foreach (RaycastHit hit in Physics.RaycastAll(__result + Vector3.up * 3f, Vector3.down, 6f, mask, QueryTriggerInteraction.Ignore))
                {
                    // Only the IoV_Ground collider counts, and only when it lies above the exit.
                    // The first such hit lifts the exit 0.1 m above it and stops.
                    if (hit.collider == null || hit.collider.name != "IoV_Ground" || hit.point.y <= __result.y) continue;
                    Plugin.Debug("Dungeon exit lifted " + (hit.point.y + 0.1f - __result.y).ToString("F1") + " m onto the islet's ground");
                    __result.y = hit.point.y + 0.1f;
                    return;
                }
            }
        }

        /// <summary>One piece of a home, placed from its offsets.</summary>
        internal struct HomePiece
        {
            internal string[] Prefab;
            internal Vector3 At;
            internal float Yaw;
            internal bool AlongZ;
            internal float Scale;
        }

        private class Style
        {
            internal Trade Trade;
            internal float Length, Width, Yaw;
            internal string[] Rows;
            internal string[] Light;
            internal string Shingle = "darkwood_roof_45", Cap = "darkwood_roof_top_45";
            internal string Floor = "wood_floor";
        }

        private enum Trade { Hall, Home, Smith, Weaver, Fisher, Brewer }

        internal enum Layout { Village, FulingStronghold, CharredFortress }

        /// <summary>Everything that identifies an island variant, in one place.</summary>
        internal class LargeKind
        {
            internal IsletTier Tier;
            internal int Variant;
            /// <summary>
            /// Design 1 is the default; it adds no number to LandName.
            /// </summary>
            internal int Design = 1;
            internal float Scale = 2.5f;
            internal float Height;
            internal float DungeonTurn = float.NaN;
            internal string[] Dungeon;
            internal Layout Layout = Layout.Village;
            internal bool Shaped;
            internal string[] Guardian;
            internal Life[] Life;
            internal string[] Extra;
            internal bool Peaceful;
            internal Vector2 DungeonAt;
            internal float Plateau;
            internal float Shore, NoBuildRadius;
            internal Vector3 KeeperOffset, LandKeeperOffset;

            internal Action<LargeKind> Custom;

            internal string LocationName => LargePrefix + Tier.Name;
            /// <summary>
            /// For a tier named T, design 1 gives LargePrefix + "T_Land" and design 2 gives
            /// LargePrefix + "T_Land2". LandKeeperName always appends the design, for example
            /// "IoV_LargeKeeper_T_Land1".
            /// </summary>
            internal string LandName => LargePrefix + Tier.Name + "_Land" + (Design > 1 ? Design.ToString() : "");
            internal string KeeperName => "IoV_LargeKeeper_" + Tier.Name;
            internal string LandKeeperName => "IoV_LargeKeeper_" + Tier.Name + "_Land" + Design;

            /// <summary>
            /// For tier T and design 2 this is "T_2", which makes BaseName "IoVTest_Base_T_2".
            /// </summary>
            internal string DraftId => Tier.Name + "_" + Design;
            internal string BaseName => "IoVTest_Base_" + DraftId;

            /// <summary>
            /// One chest name per band, for example band 3 of tier T is "IoV_LargeChest_T_3".
            /// </summary>
            internal string ChestName(int band) { return "IoV_LargeChest_" + Tier.Name + "_" + band; }
        }

        /// <summary>One design of a ring and the room it takes.</summary>
        private class RingItem
        {
            internal Action Design;
            internal float Size;
        }

        /// <summary>Where on the island something goes.</summary>
        internal enum Where
        {
            Plateau,
            Slope,
            Shore,
            Water,
            Air
        }

        /// <summary>One life the island carries.</summary>
        internal class Life
        {
            internal string Prefab;
            /// <summary>
            /// The most of this life the island carries.
            /// </summary>
            internal int Cap;
            internal Where Where;
        }

        private struct LaneDef
        {
            internal int K;
            internal bool Stone;
            internal List<Vector2> Points;
            internal float Width;
            internal float Total;
        }

        internal enum RuinStyle { StoneHall, StiltHut, FulingCamp, DvergrRuin, GraustenFort, DvergrCamp, FrostKeep }

        /// <summary>One prop to place.</summary>
        private struct Thing
        {
            internal string[] Names;
            internal float Yaw;
            internal bool Table;
        }

        private struct FramePose
        {
            internal Transform Frame;
            internal Vector3 At;
            internal float Yaw;
        }

        private struct Footprint
        {
            /// <summary>
            /// Half holds half-extents, so the full size is twice each component.
            /// </summary>
            internal Vector2 At, Half;
            internal float Yaw;
        }

        private struct Wreck
        {
            internal float Deg;
            internal float Out;
            internal float Yaw;
            internal float Pitch;
            internal float Roll;
            internal float BowTop;
            internal float MastLean;
            internal bool Stern;
        }
    }
}
