using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace IslandsOfValheim {
  /// <summary>
  /// Odin's call. Not heard, but noticed: the morning after the tale's end is
  /// seen, the gate in the harbour wakes. Odin's own beam stands over it,
  /// visible from afar, until the gate has been passed through. Hugin lands
  /// once on the journal to say so.
  /// <para>Hugin's tips are a setting of their own (on New Game Plus it may
  /// be off), so a call that would ring in silence is spoken for here
  /// instead: once, against the screen where he would have come, with the
  /// heading raised out of the way. (The raise is set back the moment that
  /// screen is no longer there.)</para>
  /// </summary>
  class ValhallaCall : MonoBehaviour {
    /// <summary>
    /// Both bases get the world's UID appended, so each world keeps its own call and entry.
    /// </summary>
    const string CallBase = "iovvalhallacall";
    const string EnteredBase = "iovvalhallaentered";
    /// <summary>The morning, on a game that kept the call's day to itself.</summary>
    const string DayKey = "iovcallday";
    /// <summary>How far the game's own heading is raised for the telling
    /// without Hugin.</summary>
    const float RaiseBy = 60f;
    /// <summary>Opens the call at once, without waiting for the tale's end.</summary>
    internal static bool devNow;
    float next;
    /// <summary>The telling, spoken once per world.</summary>
    bool told;
    CallLight beam;

    /// <summary>
    /// Without a network instance the suffix is empty and the keys fall back to their bare bases.
    /// </summary>
    static string World =>
      (Object)ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "";
    internal static string CallKey => CallBase + World;
    internal static string EnteredKey => EnteredBase + World;

    /// <summary>
    /// Seen, by the world's own key, or by the bare key once the welcome has
    /// been given in this world.
    /// </summary>
    static bool Seen(Player player, string key) {
      // A bare key counts only after this world's welcome, so a bare key left over from another
      // world does not silence this one.
      return player.HaveSeenTutorial(key + World)
        || (player.HaveSeenTutorial(key) && Story.Key("iovvalhallawelcomed"));
    }

    /// <summary>
    /// The game's own heading lifted for the few words put up without Hugin,
    /// and set back on the screen's hiding.
    /// </summary>
    static RectTransform raised;
    static Vector2 raisedFrom;
    static void Raise() {
      if ((Object)TextViewer.instance == null
          || (Object)TextViewer.instance.m_ravenRoot == null) {
        return;
      }
      var root = TextViewer.instance.m_ravenRoot.GetComponent<RectTransform>();
      // A second raise before the restore would overwrite raisedFrom with the raised spot, so the
      // first raise must be restored before another.
      if ((Object)root == null || (Object)raised != null) {
        return;
      }
      raised = root;
      raisedFrom = root.anchoredPosition;
      root.anchoredPosition = raisedFrom + new Vector2(0f, RaiseBy);
    }

    void Update() {
      // The restore runs every frame, ahead of the throttle, so the heading drops back as soon as
      // the screen hides.
      if ((Object)raised != null && ((Object)TextViewer.instance == null
          || !TextViewer.instance.IsVisible())) {
        raised.anchoredPosition = raisedFrom;
        raised = null;
      }
      if (Time.time < next) {
        return;
      }
      // Everything past here is checked at most once a second.
      next = Time.time + 1f;

      ZoneSystem zones = ZoneSystem.instance;
      Player player = Player.m_localPlayer;
      EnvMan env = EnvMan.instance;
      if ((Object)player == null) {
        // With no player, told resets, so the next player loaded can be told again.
        told = false;
      }
      if ((Object)zones == null || (Object)player == null || (Object)env == null) {
        Light(false, player);
        return;
      }

      bool open = zones.GetGlobalKey("iovvalhallaopen");
      // Odin waits for the early morning after the tale's end.
      if (!open && (devNow || Story.Key("iovstory_final_done"))) {
        // int.MinValue lets any day pass for the dev switch.
        int day = devNow ? int.MinValue : EndDay(zones, env);
        // The call opens on a later day, once a quarter of that day has gone: an end seen on day
        // 12 opens on day 13 at fraction 0.25.
        if (devNow || (env.GetDay() > day && env.GetDayFraction() >= .25f)) {
          zones.SetGlobalKey("iovvalhallaopen");
          open = true;
          Plugin.Log.LogInfo("Odin's call: the harbour's gate wakes");
        }
      }
      if (!open) {
        Light(false, player);
        return;
      }

      // told guards this session, and Seen guards across sessions.
      if (!told && !Seen(player, CallBase)) {
        told = true;
        if (Raven.m_tutorialsEnabled) {
          Raven.AddTempText(CallKey, "$iov_call_topic", "$iov_call_text");
          Plugin.Debug(
            "Odin's call: Hugin has it for you");
        } else if ((Object)TextViewer.instance != null) {
          // Hugin's tips off (New Game Plus may set them so): the telling is
          // put plainly against his screen, set high, without him, and kept
          // as seen.
          TextViewer.instance.ShowText(TextViewer.Style.Raven,
            "$iov_call_topic", "$iov_call_text", false);
          Raise();
          // Marked seen here so a later load does not show it again.
          player.SetSeenTutorial(CallKey);
          Plugin.Debug(
            "Odin's call: shown without Hugin (his tips are off)");
        }
      }
      // The beam stays lit until the gate has been entered.
      Light(!Seen(player, EnteredBase), player);
    }

    /// <summary>
    /// The day the tale's end was seen, cast for the first time and kept in a
    /// global key; where several are found, the earliest is taken.
    /// </summary>
    static int EndDay(ZoneSystem zones, EnvMan env) {
      // int.MaxValue marks that no day key has been found yet.
      int day = int.MaxValue;
      foreach (string key in zones.GetGlobalKeys()) {
        if (key.StartsWith(DayKey) && int.TryParse(
          key.Substring(DayKey.Length).Trim(), out int cast)) {
          day = Mathf.Min(day, cast);
        }
      }
      if (day != int.MaxValue) {
        return day;
      }
      int now = env.GetDay();
      // The first cast is stored, so later loads find it and the day does not move.
      zones.SetGlobalKey(DayKey + now);
      Plugin.Log.LogInfo("Odin's call: the tale's end seen on day " + now
        + "; the call comes the next morning");
      return now;
    }

    /// <summary>
    /// Odin's beam over the gate once he has called, until it has been
    /// passed through. The beam is at the old landing when the gate is not
    /// there, and nowhere when the harbour is not built.
    /// </summary>
    void Light(bool on, Player player) {
      if (!on) {
        if ((Object)beam != null) {
          // The beam is destroyed rather than hidden, so turning it back on builds a fresh one.
          Object.Destroy(beam.gameObject);
          beam = null;
        }
        return;
      }
      if ((Object)beam == null) {
        beam = CallLight.Make();
      }
      // The first gate on the near side wins, and the landing is only a fallback.
      foreach (ValhallaGate gate in ValhallaGate.All) {
        if ((Object)gate != null && !gate.valhallaSide) {
          beam.transform.position = gate.transform.position;
          beam.gameObject.SetActive(true);
          return;
        }
      }
      Vector3 dock;
      bool wharf = ValhallaWhere.Harbour(out dock);
      if (wharf) {
        beam.transform.position =
          new Vector3(dock.x, ZoneSystem.instance.m_waterLevel + 3f, dock.z);
      }
      // SetActive is called only when the state actually changes.
      if (beam.gameObject.activeSelf != wharf) {
        beam.gameObject.SetActive(wharf);
      }
    }

    /// <summary>
    /// The world reset: the call sounds again, and the next telling is
    /// spoken anew.
    /// </summary>
    internal static void Reset() {
      devNow = false;

      ZoneSystem zones = ZoneSystem.instance;
      if ((Object)zones != null) {
        zones.RemoveGlobalKey("iovvalhallaopen");
        zones.RemoveGlobalKey("iovvalhallawelcomed");
        // The keys are copied so removal does not change the collection being walked.
        foreach (string key in new List<string>(zones.GetGlobalKeys())) {
          if (key.StartsWith(DayKey)) {
            zones.RemoveGlobalKey(key);
          }
        }
      }

      Player player = Player.m_localPlayer;
      if ((Object)player != null) {
        // The seen set is a private field, reached by reflection, and both the world-suffixed and
        // bare keys are cleared.
        var seen = Traverse.Create(player).Field("m_shownTutorials")
          .GetValue<HashSet<string>>();
        if (seen != null) {
          seen.Remove(CallKey);
          seen.Remove(EnteredKey);
          seen.Remove(CallBase);
          seen.Remove(EnteredBase);
          seen.Remove("iovvalhallafound");
          seen.Remove("iovvalhallawaylit");
        }
      }
      // Every live caller forgets it has told, not only one.
      foreach (ValhallaCall call in FindObjectsOfType<ValhallaCall>()) {
        call.told = false;
      }
    }
  }

  /// <summary>
  /// Odin's light: a standing pillar of light at the gate, tall enough to be
  /// seen from afar. Several facets (four, two perpendicular pairs) and a
  /// glow, fading out with distance and slowly breathing.
  /// </summary>
  internal class CallLight : MonoBehaviour {
    const float Height = 260f;
    const float Width = 7f;
    /// <summary>
    /// Fully bright out to Full, faded out entirely by Seen.
    /// </summary>
    const float Seen = 1500f, Full = 300f;
    Material material;
    Light glow;

    /// <summary>
    /// The pillar: four soft quads in the first see-through shader found,
    /// and a point light near its foot.
    /// </summary>
    internal static CallLight Make() {
      // These are tried in order, and the first one found is used.
      string[] tried = {
        "Sprites/Default",
        "Legacy Shaders/Particles/Additive", "Unlit/Transparent" };
      Shader shader = null;
      foreach (string name in tried) {
        if ((Object)(shader = Shader.Find(name)) != null) {
          break;
        }
      }
      var origin = new GameObject("IoV_CallLight");
      var beam = origin.AddComponent<CallLight>();
      // With no shader found there are no facets, only the glow.
      if ((Object)shader != null) {
        beam.material = new Material(shader);
        beam.material.mainTexture = LightBeam.Soft();
        for (int i = 0; i < 4; i++) {
          var facet = GameObject.CreatePrimitive(PrimitiveType.Quad);
          // The collider is removed so the pillar blocks nothing.
          Object.Destroy(facet.GetComponent<Collider>());
          facet.transform.SetParent(origin.transform, false);
          // Two wide facets a quarter apart, then two narrower ones turned
          // an eighth round.
          bool skewed = i >= 2;
          // Centred at half height, so the quad's foot rests at the origin.
          facet.transform.localPosition = new Vector3(0f, Height / 2f, 0f);
          facet.transform.localRotation =
            Quaternion.Euler(0f, i % 2 * 90f + (skewed ? 45f : 0f), 0f);
          facet.transform.localScale =
            new Vector3(skewed ? Width * .45f : Width, Height, 1f);
          var body = facet.GetComponent<Renderer>();
          body.sharedMaterial = beam.material;
          body.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
          body.receiveShadows = false;
        }
      }

      // A lit glow near the pillar's foot, at the gate's own hand.
      var glimmer = new GameObject("IoV_CallLightGlow");
      glimmer.transform.SetParent(origin.transform, false);
      glimmer.transform.localPosition = Vector3.up * 4f;
      beam.glow = glimmer.AddComponent<Light>();
      beam.glow.type = LightType.Point;
      beam.glow.color = new Color(1f, .88f, .62f);
      beam.glow.range = 18f;
      beam.glow.shadows = LightShadows.None;
      Plugin.Debug("Odin's call: the light over the harbour"
        + ((Object)shader != null ? " (" + ((Object)shader).name + ")"
          : " (no see-through shader: glow only)"));
      return beam;
    }

    /// <summary>
    /// The column and its glow fade by distance and breathe slowly; the
    /// pillar turns to face the eye.
    /// </summary>
    void Update() {
      Camera camera = Utils.GetMainCamera();
      if ((Object)camera == null) {
        return;
      }
      Vector3 eye = camera.transform.position;
      Vector3 at = transform.position;
      float far = Vector2.Distance(new Vector2(eye.x, eye.z),
        new Vector2(at.x, at.z));
      // SmoothStep clamps its input, so within 300 this is 1 and beyond 1500 it is 0.
      float nearness = 1f - Mathf.SmoothStep(0f, 1f, (far - Full) / (Seen - Full));
      // The breathing moves the two together.
      float breathe = .85f + .15f * Mathf.Sin(Time.time * .8f);
      if ((Object)material != null) {
        // Alpha peaks at 0.6, even close and at full breath.
        material.color = new Color(1f, .9f, .68f, .6f * nearness * breathe);
      }
      if ((Object)glow != null) {
        glow.intensity = 2.2f * nearness * breathe;
      }
      Vector3 to = eye - at;
      to.y = 0f;
      // Within 1 unit the direction is too short to turn by, so the last rotation is kept.
      if (to.sqrMagnitude > 1f) {
        // The pillar turns to face the eye, on the level.
        transform.rotation = Quaternion.LookRotation(to.normalized);
      }
    }

    void OnDestroy() {
      // The facets only share this material, so it is destroyed here once.
      if ((Object)material != null) {
        Object.Destroy(material);
      }
    }
  }
}
