/*
 * Every 2 seconds, keeps owned altars at the planned spot and asks VillageMusic for the stage's
 * track while the local player is within Reach. It also activates only the parent's child group
 * named for the current stage. VillageMusic picks the first listed track that MusicMan has clips
 * for and forces it to loop while chosen, restoring the flag when the choice changes. A Harmony
 * postfix hands the track to the game only when no override is already set.
 */
using UnityEngine;

namespace IslandsOfValheim {
  /// <summary>Shows the settlement group that belongs to the current stage.</summary>
  internal class SpiritStages : MonoBehaviour {
    readonly Transform[] groups = new Transform[3];
    int shown = -1;

    internal static string GroupName(int stage) => "IoV_SpiritStage" + stage;

    void Start() {
      // Groups are found by name on the parent; a missing one stays null and Check skips it.
      for (int i = 0; i < 3; i++) groups[i] = transform.parent.Find(GroupName(i));
      InvokeRepeating(nameof(Check), 0.1f, 2f);
    }

    bool near;

    /// <summary>Puts each nearby altar this client owns back at the place the plan gives it.</summary>
    void KeepAltar() {
      Transform parent = transform.parent;
      Vector3 at = parent.TransformPoint(IsletBuilder.SpiritAltarAt);
      foreach (SpiritAltar altar in SpiritAltar.All) {
        if (altar == null || Utils.DistanceXZ(altar.transform.position, parent.position) > 80f) continue;
        ZNetView view = altar.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) continue;
        // Within 0.3 m counts as in place, so a settled altar is not rewritten every tick.
        if (Vector3.Distance(altar.transform.position, at) < 0.3f) continue;
        altar.transform.SetPositionAndRotation(at, parent.rotation);
        // The ZDO gets the same position and rotation as the transform, so the move is stored with
        // the object and not only on screen.
        view.GetZDO().SetPosition(at);
        view.GetZDO().SetRotation(parent.rotation);
        Plugin.Debug($"Brim village: the altar moved to where the plan has it, {at:F1}");
      }
    }

    void OnDisable() {
      // Leaving the islet must not strand the place's own track on the music.
      if (near) { near = false; VillageMusic.Want(-1); }
    }

    void Check() {
      KeepAltar();
      int stage = SpiritsIslet.Stage;
      Player player = Player.m_localPlayer;
      bool closeNow = player != null && Utils.DistanceXZ(player.transform.position, transform.parent.position) < VillageMusic.Reach;
      if (closeNow) VillageMusic.Want(stage);
      else if (near) VillageMusic.Want(-1);
      near = closeNow;

      // A stage outside 0–2 leaves every group inactive.
      if (stage == shown) return;
      shown = stage;
      for (int i = 0; i < 3; i++) {
        if (groups[i] != null) groups[i].gameObject.SetActive(i == stage);
      }
    }
  }

  /// <summary>Music while near the village, picked by stage from the first track that
  /// exists; the game's own music plays when none is picked.</summary>
  internal static class VillageMusic {
    internal const float Reach = 65f;
    static readonly string[][] ByStage = {
      new[] { "location_deepnorth_memorialsite", "location_ashlands_ruins", "evening" },
      new[] { "location_deepnorth_timberhallvillage", "home", "morning" },
      new[] { "credits", "home", "meadows" },
    };
    static int wanted = -1;
    static string playing;
    static MusicMan.NamedMusic looped;
    static bool loopedBefore;

    internal static void Want(int stage) {
      // Repeated calls with the same stage do nothing, so the loop flag is not toggled on every
      // tick.
      if (stage == wanted) return;
      wanted = stage;
      Unloop();
      // A stage of -1 or out of range gives null, which lets the game's own music play.
      playing = stage >= 0 && stage < ByStage.Length ? First(ByStage[stage]) : null;
      Plugin.Debug("Brim village: music " + (playing ?? "the game's own"));
    }

    static string First(string[] list) {
      MusicMan mm = MusicMan.instance;
      // Before MusicMan is ready, the first name is returned unchecked and left unlooped.
      if (mm == null || mm.m_music == null) return list[0];
      foreach (string name in list) {
        foreach (MusicMan.NamedMusic nm in mm.m_music) {
          if (nm == null || nm.m_name != name || nm.m_clips == null || nm.m_clips.Length == 0) continue;
          // Only tracks that were not looping are recorded, so Unloop restores just the flag this
          // class changed.
          if (!nm.m_loop) { looped = nm; loopedBefore = nm.m_loop; nm.m_loop = true; }
          return name;
        }
      }
      return null;
    }

    static void Unloop() {
      if (looped != null) looped.m_loop = loopedBefore;
      looped = null;
    }

    [HarmonyLib.HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.GetMusicOverride))]
    static class OverridePatch {
      static void Postfix(ref string __result) {
        // Only an empty result is filled, so any override already chosen keeps priority.
        if (string.IsNullOrEmpty(__result) && playing != null) __result = playing;
      }
    }
  }
}
