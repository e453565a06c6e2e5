/*
 * Moves a decorative swimmer and carries the player between the sea surface and the hall below.
 * HallSwimmer sizes its creature once in Start from its solid colliders and renderers. Each Update
 * then walks it along the rounded-rectangle track from Path and lifts it above the ground that
 * Under samples at several points. It also sets pitch, yaw and an animator speed. AegirWay and
 * AegirExit move the local player by teleport and share one static cooldown, nextTry, which a
 * dive, a surfacing or any check within reach pushes forward.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

/**
  * A creature swimming a rounded rectangle around the hall, kept clear of whatever lies below it.
  */
namespace IslandsOfValheim
{
  internal class HallSwimmer : MonoBehaviour
  {
    /// <summary>
    /// rx and rz are the track's half-sizes, y its base height and speed the rate at which turn
    /// grows per second; phase shifts the start point and every sine below.
    /// </summary>
    public float rx, rz, y, speed, phase;
    /** The hall's centre. */
    public float cx, cz;
    /// <summary>
    /// When set, Under reads IsletBuilder.SeabedAt instead of casting a ray.
    /// </summary>
    public bool overFloor;
    /// <summary>
    /// round is the corner radius as a share of the smaller half-size, bob the height of the slow
    /// vertical sway, sway the yaw wobble in degrees, and clearance the gap kept above the ground.
    /// </summary>
    public float round = 0.25f, bob = 0.8f, sway = 8f, clearance = 1.5f;
    public float wiggle = 1.1f, animSpeed = 1f;

    /// <summary>
    /// Filled in Start; speedParams has one entry per animator at the same index.
    /// </summary>
    private Animator[] animators;
    /** The speed parameter each animator is driven by, or null. */
    private string[] speedParams;
    private bool logged;
    /// <summary>
    /// Shared by every swimmer; 0 means not yet looked up.
    /// </summary>
    private static int groundMask;

    /// <summary>
    /// Half the longest horizontal extent, never under 0.3.
    /// </summary>
    private float halfLength = 1f;
    /// <summary>
    /// NaN until the first Update, which then snaps straight to its target instead of easing.
    /// </summary>
    private float height = float.NaN;
    /// <summary>
    /// below is how far the body hangs under its pivot; rising is the smoothed vertical speed that
    /// drives pitch.
    /// </summary>
    private float below, rising;

    private void Start()
    {
      List<Collider> real = new List<Collider>();
      foreach (Collider collider in GetComponentsInChildren<Collider>(true))
        if (!collider.isTrigger) real.Add(collider);
      // Starts as an empty box at the pivot; have makes the first collider replace it rather than
      // stretch it to include the pivot.
      Bounds bounds = new Bounds(transform.position, Vector3.zero);
      bool have = false;
      if (real.Count > 0) foreach (Collider collider in real)
      {
        if (!have) { bounds = collider.bounds; have = true; }
        else bounds.Encapsulate(collider.bounds);
      }
      Bounds drawn = bounds;
      bool drawnAny = false;
      foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
      {
        // Particle renderers are skipped so effects don't count towards the body's size.
        if (renderer is ParticleSystemRenderer) continue;
        if (!drawnAny) { drawn = renderer.bounds; drawnAny = true; }
        else drawn.Encapsulate(renderer.bounds);
      }
      // With no solid collider the drawn box is used; either way it is merged, so the box covers
      // both. With neither, the box stays empty at the pivot, giving halfLength 0.3 and below 0.
      if (!have) bounds = drawn;
      if (drawnAny) bounds.Encapsulate(drawn);
      // The world box's size turned into the creature's own axes, made positive. Yawed 90° with a
      // world size of (1, 1, 4), it comes to about (4, 1, 1), so halfLength is 2.
      Vector3 size = Quaternion.Inverse(transform.rotation) * bounds.size;
      size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
      halfLength = Mathf.Max(0.3f, Mathf.Max(size.x, size.z) * 0.5f);
      below = Mathf.Max(0f, transform.position.y - bounds.min.y);
      // without a body of its own, it gets a capsule the size of what is drawn.
      if (real.Count == 0 && drawnAny)
      {
        CapsuleCollider capsule = gameObject.AddComponent<CapsuleCollider>();
        // Dividing by the scale turns world sizes into the capsule's local units; the 0.01 floor
        // keeps the division finite.
        float scale = Mathf.Max(0.01f, transform.lossyScale.x);
        // Axis 2 is z and 0 is x: the capsule lies along whichever is longer.
        capsule.direction = size.z >= size.x ? 2 : 0;
        capsule.height = halfLength * 2f / scale;
        capsule.radius = Mathf.Max(0.15f, Mathf.Min(size.y, Mathf.Min(size.x, size.z)) * 0.45f) / scale;
        capsule.center = transform.InverseTransformPoint(drawn.center);
        gameObject.layer = LayerMask.NameToLayer("character");
      }
      if (GetComponent<Rigidbody>() == null)
      {
        // Kinematic and without gravity, so the body moves only where Update puts it.
        Rigidbody body = gameObject.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
      }
      if (groundMask == 0) groundMask = LayerMask.GetMask("static_solid", "Default", "piece", "terrain");
      animators = GetComponentsInChildren<Animator>(true);
      speedParams = new string[animators.Length];
      List<string> seen = new List<string>();
      // forward_speed always wins; otherwise the first float containing "speed" without "side" or
      // "turn". With turn_speed, speed and forward_speed in that order: turn_speed is passed over,
      // speed is taken, then forward_speed replaces it.
      for (int i = 0; i < animators.Length; i++)
      {
        Animator animator = animators[i];
        if (animator == null || animator.runtimeAnimatorController == null) continue;
        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
          seen.Add(parameter.name + ":" + parameter.type);
          if (parameter.type == AnimatorControllerParameterType.Float
              && (parameter.name == "forward_speed"
                  || speedParams[i] == null
                     && parameter.name.IndexOf("speed", System.StringComparison.OrdinalIgnoreCase) >= 0
                     && parameter.name.IndexOf("side", System.StringComparison.OrdinalIgnoreCase) < 0
                     && parameter.name.IndexOf("turn", System.StringComparison.OrdinalIgnoreCase) < 0))
            speedParams[i] = parameter.name;
          // Swimming flags are switched on once here and never reset.
          if (parameter.type == AnimatorControllerParameterType.Bool && (parameter.name == "inWater" || parameter.name == "swimming"))
            animator.SetBool(parameter.name, true);
        }
      }
      if (!logged)
      {
        logged = true;
        Plugin.Debug("Ægir's hall: " + name + " swims by " + string.Join(", ", System.Array.ConvertAll(speedParams, s => s ?? "-"))
          + " (its animator has " + string.Join(", ", seen.ToArray()) + "); " + halfLength.ToString("F1") + " m to either end, "
          + below.ToString("F1") + " m hanging below, its own body " + (real.Count > 0 ? "kept" : "made"));
      }
    }

    private void Update()
    {
      float t = Time.time;
      // along the track at a pace that speeds up and slows down.
      float turn = phase + speed * (t + 4f * Mathf.Sin(t * 0.12f + phase));
      // Ranges from 0.52 to 1.48.
      float pace = 1f + 0.48f * Mathf.Cos(t * 0.12f + phase);
      Vector3 local = Path(turn, t);
      // what is under the whole body, not just under the middle, and a little ahead of it.
      Vector3 ahead = Path(turn + 0.015f * Mathf.Sign(speed), t + 0.5f) - local;
      Vector3 along = new Vector3(ahead.x, 0, ahead.z).normalized, end = along * halfLength;
      // Samples at the middle, both ends and a point two half-lengths plus 4 m ahead; with
      // halfLength 2 they fall at −2, 0, +2 and +8 m along the heading. The highest wins, then
      // clearance and the hanging depth are added.
      float under = Mathf.Max(Mathf.Max(Under(local), Under(local + end)), Mathf.Max(Under(local - end), Under(local + end * 2 + along * 4f))) + clearance + below;
      float target = Mathf.Max(local.y, under);
      float previous = float.IsNaN(height) ? target : height;
      // Eases at 0.9 of the gap per second; at 60 frames a second, each frame closes about 1.5%.
      height = float.IsNaN(height) ? target : Mathf.Lerp(height, target, Mathf.Clamp01(Time.deltaTime * 0.9f));
      // However slowly it eases, the bottom stays at least 0.2·clearance above the highest sample,
      // which is 0.3 m with the default 1.5.
      if (height < under - clearance * 0.8f) height = under - clearance * 0.8f;
      // A 1 ms floor keeps a zero frame time from dividing by zero.
      float step = Mathf.Max(0.001f, Time.deltaTime);
      rising = Mathf.Lerp(rising, (height - previous) / step, Mathf.Clamp01(step * 2f));
      local.y = height;
      transform.localPosition = local;
      float forward = new Vector2(ahead.x, ahead.z).magnitude / 0.5f;
      // A zero-size track gives ahead no horizontal length; the rotation is then left as it was.
      if (forward > 0.0001f)
      {
        float yaw = Mathf.Atan2(ahead.x, ahead.z) * Mathf.Rad2Deg + sway * Mathf.Sin(t * wiggle + phase * 3f);
        // a climbing creature noses up and a diving one down, limited to 25 degrees either way.
        float pitch = Mathf.Clamp(-Mathf.Atan2(rising, forward) * Mathf.Rad2Deg * 0.7f, -25f, 25f);
        transform.localRotation = Quaternion.Euler(pitch, yaw, 0f);
      }
      // Pace of 0.52 to 1.48 sends 0.91 to 1.49 times animSpeed.
      if (animators != null)
        for (int i = 0; i < animators.Length; i++)
          if (animators[i] != null && speedParams[i] != null) animators[i].SetFloat(speedParams[i], animSpeed * (0.6f + 0.6f * pace));
    }

    private float Under(Vector3 local)
    {
      if (overFloor) return IsletBuilder.SeabedAt(local.x, local.z);
      Transform parent = transform.parent;
      // With no parent, or with no hit below, the answer is −100, so that sample never lifts the
      // creature.
      if (parent == null) return -100f;
      // The ray starts 80 units up in the parent's space and reaches 200 world units down; the hit
      // is turned back into the parent's height.
      Vector3 from = parent.TransformPoint(new Vector3(local.x, 80f, local.z));
      return Physics.Raycast(from, Vector3.down, out RaycastHit hit, 200f, groundMask, QueryTriggerInteraction.Ignore) ? parent.InverseTransformPoint(hit.point).y : -100f;
    }

    /**
      * The path in local space at turn `turn` (a full round is 2π): a rectangle of half-sizes rx and rz
      * around the hall's centre, with quarter-circle corners, bobbing as it goes.
      */
    private Vector3 Path(float turn, float t)
    {
      // With rx 10, rz 6 and round 0.25: corner 1.5, sx 8.5, sz 4.5, each arc about 2.36, for a
      // total of about 61.4.
      float corner = Mathf.Min(rx, rz) * round;
      float sx = rx - corner, sz = rz - corner;
      float arc = Mathf.PI * corner * 0.5f;
      // The legs run up the +x side towards +z, then across the top towards −x, then down the −x
      // side, then back along the bottom, with an arc after each leg.
      float[] legs = { 2f * sz, arc, 2f * sx, arc, 2f * sz, arc, 2f * sx, arc };
      float total = 0f;
      foreach (float leg in legs) total += leg;
      // Repeat wraps any turn, negative ones too, into a single round.
      float distance = Mathf.Repeat(turn / (Mathf.PI * 2f), 1f) * total;
      int index = 0;
      // Index stops at 7 so rounding can't run past the last arc.
      while (index < 7 && distance > legs[index])
      {
        distance -= legs[index];
        index++;
      }
      // A zero-length leg, as when rx equals rz and round is 1, gives share 0.
      float share = legs[index] > 0f ? distance / legs[index] : 0f;
      float x, z;
      switch (index)
      {
        case 0:
          x = rx;
          z = Mathf.Lerp(-sz, sz, share);
          break;
        case 2:
          x = Mathf.Lerp(sx, -sx, share);
          z = rz;
          break;
        case 4:
          x = -rx;
          z = Mathf.Lerp(sz, -sz, share);
          break;
        case 6:
          x = Mathf.Lerp(-sx, sx, share);
          z = -rz;
          break;
        default:
          // Arcs 1, 3, 5 and 7 start at 0°, 90°, 180° and 270° around the inner corner (ox, oz).
          // Arc 1 starts at (rx, sz), where leg 0 ends.
          float angle = (index / 2 * 90f + share * 90f) * Mathf.Deg2Rad;
          float ox = index == 1 || index == 7 ? sx : -sx;
          float oz = index == 1 || index == 3 ? sz : -sz;
          x = ox + Mathf.Cos(angle) * corner;
          z = oz + Mathf.Sin(angle) * corner;
          break;
      }
      // A slow swell of height bob, plus a 0.3 ripple tied to the position along the track.
      return new Vector3(cx + x, y + Mathf.Sin(t * 0.17f + phase * 2f) * bob + Mathf.Sin(turn * 3.1f) * 0.3f, cz + z);
    }
  }

  /** Leaving the hall: takes the player back up to the surface. */
  internal class AegirExit : MonoBehaviour, Hoverable, Interactable
  {
    public string GetHoverName() { return Localization.instance.Localize("$iov_p3_hall_exit"); }
    public float GetHoverOffset() { return 0f; }
    public string GetHoverText() { return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $iov_p3_hall_exit"); }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
      Player player = user as Player;
      // Only a tap by the local player who is not already teleporting counts.
      if (hold || player == null || player != Player.m_localPlayer || player.IsTeleporting()) return false;
      Vector3 location;
      // Without a pool position, the player surfaces straight above at water level, or at 30 when
      // there is no zone system.
      if (!Kolga.PoolAt(out location)) location = new Vector3(transform.position.x, ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f, transform.position.z);
      AegirWay.Surface(player, location);
      return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
  }

  /**
    * The way down through the whirlpool and back up. A swimmer within reach of the pool is taken
    * down into the hall if it carries Rán's Blessing, and thrown back out if not.
    */
  internal static class AegirWay
  {
    /// <summary>
    /// A Time.time value; Watch does nothing until it passes.
    /// </summary>
    private static float nextTry;
    private static readonly int Blessing = "IoV_SE_RansBlessing".GetStableHashCode();
    private const float DiveReach = 4f;

    /** Called from the player hook with the pool's position. */
    internal static void Watch(Player player, Vector3 pool)
    {
      // Dead, teleporting and non-swimming players are ignored and do not start a cooldown.
      if (Time.time < nextTry || player.IsDead() || player.IsTeleporting() || !player.IsSwimming()) return;
      if (Utils.DistanceXZ(player.transform.position, pool) > DiveReach) return;
      // After any check within reach, the next one waits 4 seconds.
      nextTry = Time.time + 4f;
      if (!player.GetSEMan().HaveStatusEffect(Blessing)) { Throw(player, pool); return; }
      // Blessed but with no hall under the pool, it tries again after 2 s instead of 4.
      if (!AegirHallHere.Under(pool)) { nextTry = Time.time + 2f; return; }
      Dive(player, pool);
    }

    /** Down into the hall, with a splash where the player went under. */
    internal static void Dive(Player player, Vector3 pool)
    {
      float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : pool.y;
      Vector3 from = player.transform.position;
      BossKit.Effect("vfx_WaterImpact_VikingShip", new Vector3(from.x, level, from.z));
      BossKit.Effect("sfx_land_water", from);
      // 4000 above the water level at the pool, moved by IsletBuilder.AegirArrival and lifted 0.3.
      Vector3 arrival = new Vector3(pool.x, level + 4000f, pool.z) + IsletBuilder.AegirArrival + Vector3.up * 0.3f;
      player.TeleportTo(arrival, Quaternion.identity, true);
      // A 10 s wait, so Watch can't act again right after the teleport.
      nextTry = Time.time + 10f;
      Plugin.Log.LogInfo("Rán's price: down into Ægir's hall");
    }

    /** Back up at the surface: beside the nearest ship within 80m, else south of the pool, facing it. */
    internal static void Surface(Player player, Vector3 pool)
    {
      float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : pool.y;
      // Unless a ship is found, 22 m towards −z of the pool.
      Vector3 arrival = pool + new Vector3(0f, 0f, -22f);
      Ship moored = null;
      // Only ships closer than 80 m count, and the nearest of them wins; destroyed entries get the
      // largest distance.
      float best = 80f;
      foreach (Ship ship in Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
      {
        float d = ship != null ? Utils.DistanceXZ(ship.transform.position, pool) : float.MaxValue;
        if (d < best) { best = d; moored = ship; }
      }
      // 5 m off the ship's right side.
      if (moored != null) arrival = moored.transform.position + moored.transform.right * 5f;
      arrival.y = level + 0.3f;
      Vector3 away = pool - arrival;
      away.y = 0f;
      // Faces the pool, or the identity rotation when standing on it.
      player.TeleportTo(arrival, away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(away) : Quaternion.identity, true);
      nextTry = Time.time + 10f;
      Plugin.Log.LogInfo("Rán's price: back up out of Ægir's hall" + (moored != null ? ", beside the ship" : ""));
    }

    private static void Throw(Player player, Vector3 pool)
    {
      float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : pool.y;
      Vector3 from = player.transform.position;
      Vector3 away = from - pool;
      away.y = 0f;
      // Pushes straight away from the pool; within 0.2 m of its centre, backwards from where the
      // player faces.
      away = away.sqrMagnitude > 0.04f ? away.normalized : -player.transform.forward;
      BossKit.Effect("vfx_WaterImpact_VikingShip", new Vector3(from.x, level, from.z));
      BossKit.Effect("vfx_WaterImpact_Karve", new Vector3(pool.x, level, pool.z));
      // Sets the player's private m_pushForce field through Harmony's Traverse, at 18 units along
      // the push direction.
      Traverse.Create(player).Field("m_pushForce").SetValue(away * 18f);
      player.Message(MessageHud.MessageType.Center, "$iov_p3_pool_thrown");
      Plugin.Debug("Rán's price: thrown back out of the whirlpool (no Rán's Blessing)");
    }
  }

  internal class FeastBench : MonoBehaviour { }

  internal class HallThrone : MonoBehaviour { }

  internal class HallLife : MonoBehaviour
  {
    /** The hall's own scene, by piece: on and off together. */
    internal static void Set(Transform hall, bool on)
    {
      if (hall == null) return;
      // Inactive pieces are included, so a hidden scene can be switched back on; only pieces whose
      // own state differs are changed.
      foreach (HallLife member in hall.GetComponentsInChildren<HallLife>(true))
        if (member.gameObject.activeSelf != on) member.gameObject.SetActive(on);
    }
  }
}
