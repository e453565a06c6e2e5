/*
 * Sets up Hafdís's boss prefab at her normal scale: it steadies, tints and lights her and adds
 * HafdisFight. It also registers her mark and last-light lights, her beam, and her claw strike, a
 * hurt prefab built from troll_groundslam_aoe.
 */
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>Hafdís, at full power.</summary>
    internal static class HafdisBoss
    {
        internal const float Scale = 1f;
        internal static readonly Color Glow = new Color(1f, 0.9f, 0.62f);
        internal const string Mark = "IoV_HafdisMark";
        internal const string Claws = "IoV_HafdisClaws";
        /// <summary>
        /// Slash damage of her claw strike, passed to RegisterHurt.
        /// </summary>
        internal const float ClawSlash = 110f;
        internal const string LastLight = "IoV_HafdisLastLight";
        internal const string Beam = "IoV_HafdisBeam";

        internal static void Setup(GameObject go)
        {
            Character character = go.GetComponent<Character>();
            BossKit.Steady(character, "Hafdís");
            BossKit.Tint(go, BossKit.Cast(new Color(0.9f, 0.85f, 0.7f), 0.5f, 1.15f), 0.3f, "Hafdís");
            BossKit.AddGlow(go, Glow, 6f, 2f, "Hafdís");
            go.AddComponent<HafdisFight>();
            BossKit.RegisterLight(Mark, Glow, 3.5f, 4f, 1.8f);
            BossKit.RegisterLight(LastLight, Glow, 7f, 3.5f, 6f);
            BossKit.RegisterBeam(Beam, 7f, 1.4f, 2.5f);
            BossKit.RegisterHurt(Claws, "troll_groundslam_aoe", new HitData.DamageTypes { m_slash = ClawSlash }, 1.8f, 8f);
        }
    }
}
