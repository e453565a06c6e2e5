using System;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim
{
    // Odin's call: the harbour's gate glows when Valhalla is open (the morning after the
    // tale's end), the first time Hugin tells you, and a warm light over the harbour
    // shows you the way. Also the tale's reset.
    internal class ValhallaCall : MonoBehaviour
    {
        internal const string CallKey = "iovvalhallacall";       // Hugin's topic, for know-it-all
        internal const string EnteredKey = "iovvalhallaentered";// inside, the beam is done
        private const string DayKey = "iovcallday";              // when the tale's end was seen
        private const float RaiseBy = 60f;                       // Hugin flies a little higher

        /// <summary>
        /// Next time the slow part of Update may run; it keeps that part to about once a second.
        /// </summary>
        private float next;
        private bool told;
        private CallLight beam;

        // Developer toggle: fires the call at once, without waiting for the morning.
        internal static bool devNow;

        // Hugin's caw carries above anything on screen (and he's there when a caption
        // hides him), for the length of the tip.
        private static RectTransform raised;
        /// <summary>
        /// Where the raven sat before Raise, so Update can put it back exactly once the viewer
        /// closes.
        /// </summary>
        private static Vector2 raisedFrom;
        private static void Raise()
        {
            if (TextViewer.instance == null || TextViewer.instance.m_ravenRoot == null)
            {
                return;
            }
            RectTransform raven = TextViewer.instance.m_ravenRoot.GetComponent<RectTransform>();
            // Only one raise at a time: raising again while up would store the raised spot as the
            // rest spot and never return.
            if (raven == null || raised != null)
            {
                return;                               // nothing to move, or one is still up
            }
            raised = raven;
            raisedFrom = raven.anchoredPosition;
            raven.anchoredPosition = raisedFrom + new Vector2(0f, RaiseBy);
        }

        private void Update()
        {
            // Runs every frame, before the once-a-second gate, so the raven drops back as soon as
            // the text viewer is closed or gone.
            if (raised != null && (TextViewer.instance == null || !TextViewer.instance.IsVisible()))
            {
                raised.anchoredPosition = raisedFrom;
                raised = null;
            }
            if (Time.time < next)
            {
                return;
            }
            next = Time.time + 1f;
            ZoneSystem zones = ZoneSystem.instance;
            Player player = Player.m_localPlayer;
            EnvMan env = EnvMan.instance;
            if (zones == null || player == null || env == null)
            {
                // Without the world, player or sky clock the beam is taken down rather than left
                // where it was.
                Light(false, player);
                return;
            }

            bool open = zones.GetGlobalKey("iovvalhallaopen");
            // The open key is set once and then read back, so the morning check runs only until
            // the gate first opens.
            if (!open && (devNow || Story.Key("iovstory_final_done")))
            {
                // The call waits for morning: the night the tale ends, its light still
                // rises; the morning after, Odin's is the first word.
                int endDay = devNow ? int.MinValue : EndDay(zones, env);
                // Needs a later day and at least a quarter of it gone; ending on day 40 opens the
                // gate on day 41 at fraction 0.25, not the night of day 40.
                if (devNow || (env.GetDay() > endDay && env.GetDayFraction() >= 0.25f))
                {
                    zones.SetGlobalKey("iovvalhallaopen");
                    open = true;
                    Plugin.Log.LogInfo("Odin's call: the harbour's gate wakes");
                }
            }
            if (!open)
            {
                Light(false, player);
                return;
            }

            // told keeps this to one try per component even when the tutorial is never marked
            // seen, as with Hugin's tips on.
            if (!told && !player.HaveSeenTutorial(CallKey))
            {
                told = true;
                if (Raven.m_tutorialsEnabled)
                {
                    Raven.AddTempText(CallKey, "$iov_call_topic", "$iov_call_text", "", false);
                    Plugin.Debug("Odin's call: Hugin has it for you");
                }
                else if (TextViewer.instance != null)
                {
                    // Hugin's tips are off: the word is shown on its own.
                    TextViewer.instance.ShowText(TextViewer.Style.Raven, "$iov_call_topic", "$iov_call_text", false);
                    Raise();
                    // With Hugin's tips off nothing else records the word as seen, so it is marked
                    // here to keep it from showing again.
                    player.SetSeenTutorial(CallKey);
                    Plugin.Debug("Odin's call: shown without Hugin (his tips are off)");
                }
            }
            // The beam stays up from the opening until the entered tutorial is marked, and
            // reappears after a reset clears it.
            Light(!player.HaveSeenTutorial(EnteredKey), player);
        }

        // The day the tale's end was first seen, kept as a key, so the call waits for the
        // next morning.
        private static int EndDay(ZoneSystem zones, EnvMan env)
        {
            int best = int.MaxValue;
            foreach (string k in zones.GetGlobalKeys())
            {
                // Keys look like the prefix plus a day number; one that does not parse is ignored.
                // The smallest day wins if several exist.
                if (k.StartsWith(DayKey) && int.TryParse(k.Substring(DayKey.Length).Trim(), out int d))
                {
                    best = Mathf.Min(best, d);
                }
            }
            if (best != int.MaxValue)
            {
                return best;
            }
            // The first time it is asked, the current day is stored, so the end counts from the
            // first check after the tale's end, not from later loads.
            int day = env.GetDay();
            zones.SetGlobalKey(DayKey + day);
            Plugin.Log.LogInfo("Odin's call: the tale's end seen on day " + day + "; the call comes the next morning");
            return day;
        }

        // The light over the harbour while the call stands; gone once Valhalla is entered.
        private void Light(bool on, Player player)
        {
            if (!on)
            {
                if (beam != null)
                {
                    Destroy(beam.gameObject);
                    beam = null;
                }
                return;
            }
            if (beam == null)
            {
                beam = CallLight.Make();
            }
            // Right over the harbour's gate; failing that, over the sea harbour's spot.
            foreach (ValhallaGate g in ValhallaGate.All)
            {
                // Only a gate on this side counts; the Valhalla-side gate is skipped.
                if (g != null && !g.valhallaSide)
                {
                    beam.transform.position = g.transform.position;
                    return;
                }
            }
            foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.GetLocationList())
            {
                if (loc.m_location != null && loc.m_location.m_prefabName == "IoV_SeaHarbour")
                {
                    // Set a little above the water level, since the location's own height is not
                    // used.
                    beam.transform.position = new Vector3(loc.m_position.x, ZoneSystem.instance.m_waterLevel + 3f, loc.m_position.z);
                    return;
                }
            }
        }

        // `iov reset2`: back to an unborn tale (the map's own state included).
        internal static void Reset()
        {
            devNow = false;
            if (ZoneSystem.instance != null)
            {
                ZoneSystem.instance.RemoveGlobalKey("iovvalhallaopen");
                ZoneSystem.instance.RemoveGlobalKey("iovvalhallawelcomed");
                // Copied to a list first so keys can be removed while walking them.
                foreach (string k in new System.Collections.Generic.List<string>(ZoneSystem.instance.GetGlobalKeys()))
                {
                    if (k.StartsWith(DayKey))
                    {
                        ZoneSystem.instance.RemoveGlobalKey(k);
                    }
                }
            }
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // The seen tutorials are read through reflection from a private field; if it is
                // not a set of strings nothing is cleared.
                System.Collections.Generic.HashSet<string> seen = AccessTools.Field(typeof(Player), "m_shownTutorials").GetValue(player) as System.Collections.Generic.HashSet<string>;
                if (seen != null)
                {
                    seen.Remove(CallKey);
                    seen.Remove(EnteredKey);
                    seen.Remove("iovvalhallafound");
                    seen.Remove("iovvalhallawaylit");
                }
            }
            // Clears told on every live instance so the call can be told again after the reset.
            foreach (ValhallaCall c in FindObjectsOfType<ValhallaCall>())
            {
                c.told = false;
            }
        }
    }

    // The call's beam, at the harbour: a soft, gently pulsing shaft high into the sky,
    // fading out with distance, with a warm glow where you stand.
    internal class CallLight : MonoBehaviour
    {
        private const float Height = 260f;
        private const float Width = 7f;
        private const float Seen = 1500f;                        // gone beyond this
        private const float Full = 300f;                         // fully lit within this
        private Material material;
        private Light glow;

        internal static CallLight Make()
        {
            Shader shader = null;
            // Tried in order; the first found is used. With none the beam has no shaft, only the
            // point light.
            foreach (string s in new string[] { "Sprites/Default", "Legacy Shaders/Particles/Additive", "Unlit/Transparent" })
            {
                if ((shader = Shader.Find(s)) != null)
                {
                    break;
                }
            }
            GameObject go = new GameObject("IoV_CallLight");
            CallLight light = go.AddComponent<CallLight>();
            if (shader != null)
            {
                light.material = new Material(shader);
                light.material.mainTexture = LightBeam.Soft();
                // Four quads crossed at 0, 90, 45 and 135 degrees so the shaft looks solid from
                // any side; the diagonals are narrower.
                for (int i = 0; i < 4; i++)
                {
                    GameObject plane = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    // Colliders are removed so the shaft blocks nothing.
                    GameObject.Destroy(plane.GetComponent<Collider>());
                    plane.transform.SetParent(go.transform, false);
                    bool diagonal = i >= 2;
                    // Quads are centred, so they are raised by half the height to stand on the
                    // base.
                    plane.transform.localPosition = new Vector3(0f, Height * 0.5f, 0f);
                    plane.transform.localRotation = Quaternion.Euler(0f, i % 2 * 90f + (diagonal ? 45f : 0f), 0f);
                    plane.transform.localScale = new Vector3(diagonal ? Width * 0.45f : Width, Height, 1f);
                    Renderer r = plane.GetComponent<Renderer>();
                    r.sharedMaterial = light.material;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }
            }
            GameObject glowGo = new GameObject("IoV_CallLightGlow");
            glowGo.transform.SetParent(go.transform, false);
            glowGo.transform.localPosition = Vector3.up * 4f;
            light.glow = glowGo.AddComponent<Light>();
            light.glow.type = LightType.Point;
            light.glow.color = new Color(1f, 0.88f, 0.62f);
            light.glow.range = 18f;
            light.glow.shadows = LightShadows.None;
            Plugin.Debug("Odin's call: the light over the harbour" + (shader != null ? " (" + shader.name + ")" : " (no see-through shader: glow only)"));
            return light;
        }

        private void Update()
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null)
            {
                return;
            }
            Vector3 camP = cam.transform.position;
            Vector3 p = transform.position;
            float h = Vector2.Distance(new Vector2(camP.x, camP.z), new Vector2(p.x, p.z));
            // Full at 300 or nearer, zero at 1500 or farther, eased between; at 900, half way, the
            // opacity is 0.5.
            float opacity = 1f - Mathf.SmoothStep(0f, 1f, (h - Full) / (Seen - Full));
            // Ranges 0.7 to 1.0.
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 0.8f);
            if (material != null)
            {
                material.color = new Color(1f, 0.9f, 0.68f, 0.6f * opacity * pulse);
            }
            if (glow != null)
            {
                glow.intensity = 2.2f * opacity * pulse;
            }
            // Turn the shaft to face the camera.
            Vector3 toward = camP - p;
            toward.y = 0f;
            // Below one unit of flat distance the direction is unsteady, so the last rotation is
            // kept.
            if (toward.sqrMagnitude > 1f)
            {
                transform.rotation = Quaternion.LookRotation(toward.normalized);
            }
        }

        private void OnDestroy()
        {
            // The material was made in code and is not freed with the object, so it is destroyed
            // here.
            if (material != null)
            {
                Destroy(material);
            }
        }
    }
}
