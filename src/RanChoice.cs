using UnityEngine;

namespace IslandsOfValheim
{
    // Rán's choice comes after Kolga. The player either gives the Heart of the Sea back or
    // keeps it, and keeping it is asked twice. Once the choice is made, it stays.
    internal static class RanChoice
    {
        // Only the local player may choose, once Kolga is done and the hall's scene has been
        // seen, with the Heart on them and Ægir's scene there.
        internal static bool CanChoose(Player player)
        {
            // The choice can be made only once, and only while every part of the scene is in
            // place.
            return player != null && player == Player.m_localPlayer && Kolga.Done &&
                   !RanPrice.Chosen && RanPrice.Seen(player, "iovp3hallscene") &&
                   Story.Has(player, "IoV_BrimHeart") && AegirScene.Instance != null;
        }

        internal static void Ask(string text, System.Action yes, System.Action no = null)
        {
            // Without a popup neither callback runs, so the choice simply isn't offered.
            if (!UnifiedPopup.IsAvailable())
            {
                Plugin.Log.LogWarning("Rán's price: no popup to ask with");
                return;
            }

            // Both buttons close the popup before acting, so a callback can push the next one.
            UnifiedPopup.Push(new YesNoPopup("$iov_p3_page", text,
                () => { UnifiedPopup.Pop(); if (yes != null) yes(); },
                () => { UnifiedPopup.Pop(); if (no != null) no(); },
                true, true));
        }

        internal static void Give(Player player)
        {
            // No new question while Ægir's scene is busy.
            if (!CanChoose(player) || AegirScene.Instance.Busy) return;

            Ask("$iov_p3_give_confirm", delegate ()
            {
                // Checked again because things may have changed while the popup was open.
                if (!CanChoose(player)) return;
                Story.Take(player, "IoV_BrimHeart");
                Story.Set("iovp3gave");
                RanPrice.ChoseHere(true);
                Plugin.Log.LogInfo("Rán's price: the Heart of the Sea hung back on its hook (given)");
                AegirScene.Instance.Gave(player);
            });
        }

        internal static bool AskKeep(Player player)
        {
            if (!CanChoose(player) || AegirScene.Instance.Busy) return false;

            // Keeping needs two yeses, and a no at either step changes nothing.
            Ask("$iov_p3_keep_ask", () => Ask("$iov_p3_keep_confirm", delegate ()
            {
                if (!CanChoose(player)) return;
                Story.Set("iovp3kept");
                RanPrice.ChoseHere(false);
                Story.AwakenHeart();
                Plugin.Log.LogInfo("Rán's price: the Heart of the Sea kept");
                AegirScene.Instance.Kept(player);
            }));
            // True means the question was asked, not that the Heart was kept.
            return true;
        }

        // On each client, the Heart wakes or sleeps by the choice that was made, and its status
        // is refreshed when its swim speed no longer matches
        internal static void Tick(Player player)
        {
            bool want = RanPrice.Kept;
            // Applied on every tick, so each client follows the shared choice.
            if (want) Story.AwakenHeart(); else Story.SleepHeart();

            if (player == null) return;
            if (RanPrice.Chosen) RanPrice.WritePage(player);

            SEMan man = player.GetSEMan();
            StatusEffect heart = man != null && Story.HeartEffect != 0 ? man.GetStatusEffect(Story.HeartEffect) : null;

            SE_Stats stat = heart as SE_Stats;
            if (stat != null)
            {
                // Awake the Heart gives 0.5 swim speed, asleep 0.3.
                float wanted = Story.HeartAwake ? 0.5f : 0.3f;
                // The 0.01 margin keeps float noise from re-adding the effect every tick.
                if (Mathf.Abs(stat.m_swimSpeedModifier - wanted) > 0.01f)
                {
                    // AddStatusEffect doesn't replace one already there: out and back
                    man.RemoveStatusEffect(Story.HeartEffect, true);
                    man.AddStatusEffect(Story.HeartEffect, true);
                }
            }

            // The light needs both the Heart's effect on the player and the Heart awake.
            HeartLight.Keep(player, heart != null && Story.HeartAwake);
        }
    }

    // A light on the player while the Heart is theirs and awake
    internal class HeartLight : MonoBehaviour
    {
        private const string Name = "IoV_HeartLight";

        internal static void Keep(Player player, bool on)
        {
            // Found by its child name, so only one light is ever added per player.
            Transform had = player.transform.Find(Name);
            if (on && had == null)
            {
                GameObject go = new GameObject(Name);
                go.transform.SetParent(player.transform, false);
                go.transform.localPosition = new Vector3(0f, 1.3f, 0.2f);
                Light l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(0.78f, 1f, 0.86f);
                l.range = 16f;
                l.intensity = 2.6f;
                l.shadows = LightShadows.None;
                l.renderMode = LightRenderMode.ForcePixel;
                go.AddComponent<HeartLight>();
            }
            else if (!on && had != null)
            {
                Destroy(had.gameObject);
            }
        }
    }
}
