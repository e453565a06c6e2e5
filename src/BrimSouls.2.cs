/*
 * Spawns and removes the Brim Folk figures around this object as the local player comes and goes,
 * and animates them while they exist. A repeating Check decides from the story state and the
 * player's distance whether to build a figure for every SoulSpot under the parent or to destroy
 * them all. The made, everyone, doings and walkers lists hold what was built, and Clear empties
 * them together. While figures exist, Update steps eating and hammering in Perform, moves each
 * Walker along its precomputed route through Where and Ground, and refreshes level of detail four
 * times a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace IslandsOfValheim;

// The Brim Folk at their village or harbour: they appear when the player comes near, once the tale is done
class BrimSouls: MonoBehaviour
{
  /// <summary>
  /// Tutorial flag set on the player at the first village arrival; it also tells later visits apart
  /// from the first.
  /// </summary>
  internal const string ArrivedKey = "iovsoulshome";
  /// <summary>
  /// Two radii give hysteresis: figures appear inside 90 m but only go beyond 110 m, so a player
  /// standing around 100 m away does not make them appear and vanish on alternate checks.
  /// </summary>
  const float Near = 90f, Far = 110f;

  public bool village;          // on IoV_Story_Spirits: the whole of Brim

  /// <summary>
  /// True between Make and Clear; it keeps a second set from being built on top of the first.
  /// </summary>
  bool here;
  readonly List<GameObject> made = new();
  readonly List<SpiritHuman> everyone = new();   // for appearance
  readonly List<Doing> doings = new();
  readonly List<Walker> walkers = new();
  static int terrain;

  /// <summary>
  /// Override for Home: below zero the story decides, 1 forces home, and any other value forces not
  /// home.
  /// </summary>
  internal static int devHome = -1;

  static bool Home
  {
    // Home once the tale is over, unless devHome says otherwise
    get => devHome < 0 ? Story.Key("iovvalhalladone") : devHome == 1;
  }

  void OnEnable()
  {
    // Checks every 2 s; the random first delay spreads the first checks of several of these
    // objects apart.
    InvokeRepeating("Check", UnityEngine.Random.Range(.3f, 1.2f), 2f);
  }

  void OnDisable()
  {
    CancelInvoke("Check");
    // Disabling destroys everything built, so the next enable starts from empty lists.
    Clear();
  }

  void Check()
  {
    var player = Player.m_localPlayer;
    // The village only fills once the spirits' islet has reached stage 2
    var home = player != null && Home && (!village || SpiritsIslet.Stage >= 2);
    // With no local player the distance counts as infinite, and home is false as well, so any
    // existing figures are cleared.
    var near = player != null ? Utils.DistanceXZ(player.transform.position, transform.position)
      : float.MaxValue;
    if(!here && home && near < Near) Make(player);
    if(here && (!home || near > Far)) Clear();
  }

  void Make(Player player)
  {
    here = true;
    // Spots are searched under the parent, inactive ones included; a spot whose figure could not
    // be made is skipped.
    foreach(var spot in transform.parent.GetComponentsInChildren<SoulSpot>(true))
    {
      var person = Make(spot); if(!person) continue;
      made.Add(person.gameObject); everyone.Add(person);
    }
    Plugin.Debug((village ? "Brim village: " : "Harbour: ") + made.Count +
      " of the Brim Folk at home (" + walkers.Count + " walking)");
    // The gifts page again on later visits; the first time also the messages
    if(village && made.Count > 0 && player.HaveSeenTutorial(ArrivedKey))
      player.AddKnownText("$iov_brimgifts_page", "$iov_brimgifts_page_text");
    // This runs after the branch above has already tested the flag, so on the first arrival only
    // this block runs and the page is added once; SetSeenTutorial sends every later arrival
    // through the earlier branch.
    if(village && made.Count > 0 && !player.HaveSeenTutorial(ArrivedKey))
    {
      player.SetSeenTutorial(ArrivedKey);
      player.Message(MessageHud.MessageType.Center, "$iov_souls_home");
      player.Message(MessageHud.MessageType.TopLeft, "$iov_hearth_given");
      player.Message(MessageHud.MessageType.TopLeft, "$iov_friend_given");
      player.AddKnownText("$iov_brimgifts_page", "$iov_brimgifts_page_text");
    }
  }

  void Clear()
  {
    foreach(var o in made)
      if(o) Destroy(o);
    made.Clear(); everyone.Clear(); doings.Clear(); walkers.Clear();
    here = false;
  }

  SpiritHuman Make(SoulSpot spot)
  {
    // who picks the figure: 2 is Saevar, 1 the elder, and anything else one of the Brim Folk
    // chosen by the spot's index; a non-empty chest on the spot replaces the look's chest piece.
    var look = spot.who == 2 ? ValhallaPeople.Saevar() :
      spot.who == 1 ? Elder() : ValhallaPeople.BrimFolk(spot.index);
    if(spot.chest.Length > 0) look.Chest = spot.chest;

    SpiritHuman who = null;
    // Kinds 0 and 1 sit on the spot's parent, 2 and 3 stand at the spot, and 4 walks a route; any
    // other kind makes nobody, and the caller then skips the spot.
    switch(spot.kind)
    {
      case 0: case 1:
        who = SpiritHuman.SitOn(look, spot.transform.parent, spot.along, 1, transform,
          holds: spot.holds); break;
      case 2: case 3:
        who = SpiritHuman.MakeLocal(look, 0, "", 1, transform,
          spot.transform.position, spot.transform.rotation, spot.holds); break;
      case 4: who = Walk(look, spot); break;
    }
    if(!who) return null;

    // Eaters and hammerers also get a Doing for Perform; offsets from the spot index stagger them,
    // e.g. index 2 eats with an offset of 2 × 4.3 + 2 = 10.6 s, and a hammer beat is never shorter
    // than 0.8 s.
    if(spot.kind == 1) doings.Add(new Doing
      { who = who, kind = 1, offset = spot.index * 4.3f + 2f });
    if(spot.kind == 3) doings.Add(new Doing { who = who, kind = 3,
      every = Mathf.Max(.8f, spot.every), offset = spot.index * 1.7f });

    // Talkers get a capsule collider on the character layer, lower and shorter when seated, and a
    // speaker whose who is 11 for Saevar in the village, 10 for him elsewhere, 9 for the elder and
    // 8 for anyone else; the spot's lines replace the speaker's only when there are some.
    if(spot.talks)
    {
      bool sitting = spot.kind == 0 || spot.kind == 1;
      var c = who.gameObject.AddComponent<CapsuleCollider>();
      c.center = sitting ? new Vector3(0f, .45f, .1f) : new Vector3(0f, .95f, 0f);
      c.height = sitting ? 1.3f : 1.9f;
      c.radius = .33f;
      who.gameObject.layer = LayerMask.NameToLayer("character");
      var s = who.gameObject.AddComponent<ValhallaSpeaker>();
      s.who = spot.who == 2 ? (village ? 11 : 10) : spot.who == 1 ? 9 : 8;
      s.height = sitting ? 1.7f : 2.2f;
      if(spot.lines != null && spot.lines.Length > 0) s.lines = spot.lines;
    }
    return who;
  }

  static SpiritHuman.Look Elder() => new()
  {
    Hair = "Hair6", Beard = "Beard10", HairColor = new Vector3(.74f, .73f, .72f),
    Chest = "IoV_SeafarerVest", Legs = "IoV_DeckhandTrousers", Shoulder = "CapeLinen"
  };

  // Walks its route at an even pace, straight from point to point, resting at the ends of a line
  SpiritHuman Walk(SpiritHuman.Look look, SoulSpot spot)
  {
    // A route of fewer than two points gives no walker and no figure.
    if(spot.route == null || spot.route.Length < 2) return null;
    var points = new List<Vector3>(spot.route);
    // A line is unfolded into a closed circuit: A, B, C, D becomes A, B, C, D, C, B, and the wrap
    // from B back to A closes it, so lines and loops share the same segment code.
    if(!spot.loop)
      // A line: along it there and back
      for(int b = spot.route.Length - 2; b > 0; b--) points.Add(spot.route[b]);

    // Speed is at least 0.3, so every leg time stays finite; loops never rest.
    var w = new Walker { points = points.ToArray(), speed = Mathf.Max(.3f, spot.speed),
      rest = spot.loop ? 0f : spot.rest, loop = spot.loop };
    w.lengths = new float[w.points.Length];
    // Leg i runs from point i to the next, wrapping to point 0 after the last; lengths ignore
    // height because Ground sets it later. Two points 6 m apart at speed 2 with rest 1 give a
    // cycle of 3 + 1 + 3 + 1 = 8 s.
    for(int i = 0; i < w.points.Length; i++)
    {
      var a = w.points[i]; var b = w.points[(i + 1) % w.points.Length];
      w.lengths[i] = Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
      w.cycle += w.lengths[i] / w.speed + RestAt(w, i);
    }
    // A zero cycle, with every point in one place and no rest, gives no walker, since Where
    // divides time by the cycle.
    if(w.cycle <= 0f) return null;
    w.clock = Now() + spot.index * 37d;     // nobody walks in step with another

    // The figure is made where its clock already places it, facing its current leg, not at the
    // first point.
    Where(w, out var at, out var heading);
    w.facing = heading != Vector3.zero ? Quaternion.LookRotation(heading) : Quaternion.identity;
    w.who = SpiritHuman.MakeLocal(look, 0, "", 1, transform,
      transform.TransformPoint(at), transform.rotation * w.facing, spot.holds);
    if(!w.who) return null;
    w.who.keepMoving = true;
    walkers.Add(w);
    return w.who;
  }

  static double Now() => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;
  /// <summary>
  /// Rests fall on point 0 and on the middle index of the unfolded list, which is the far end of
  /// the original line.
  /// </summary>
  static float RestAt(Walker w, int i) =>      // nobody on a loop stops
    w.loop ? 0f : (i == 0 || i == w.points.Length / 2) ? w.rest : 0f;

  void Where(Walker w, out Vector3 at, out Vector3 heading)
  {
    // The time into the cycle is spent in order: the rest at a point, then the walk to the next
    // point. Where it runs out gives the position, with a zero heading while resting. In the 8 s
    // example, t = 5 is 1 s of rest, then 3 s to B, then 1 s into B's rest.
    var t = (float)(w.clock % w.cycle);
    for(int i = 0; i < w.points.Length; i++)
    {
      var a = w.points[i]; var b = w.points[(i + 1) % w.points.Length];
      float rest = RestAt(w, i);
      if(t < rest) { at = Ground(a); heading = Vector3.zero; return; }
      t -= rest;
      float leg = w.lengths[i] / w.speed;
      if(t < leg)
      {
        at = Ground(Vector3.Lerp(a, b, t / leg));
        heading = new Vector3(b.x - a.x, 0, b.z - a.z).normalized;
        return;
      }
      t -= leg;
    }
    at = Ground(w.points[0]); heading = Vector3.zero;
  }

  Vector3 Ground(Vector3 p)
  {
    // The terrain mask is looked up once and kept in a static; zero means it has not been looked
    // up yet.
    if(terrain == 0) terrain = LayerMask.GetMask("terrain");
    // Points are local to this object: the ray starts 6 m above the point, runs 20 m along this
    // object's down direction, and takes the local height of the terrain hit; with no hit, the
    // point keeps its own height.
    if(Physics.Raycast(transform.TransformPoint(p + Vector3.up * 6f), -transform.up, out var h,
      20f, terrain, QueryTriggerInteraction.Ignore))
      p.y = transform.InverseTransformPoint(h.point).y;
    return p;
  }

  float nextDetail;
  void Update()
  {
    if(made.Count == 0) return;
    double now = Now();
    Perform(now);
    float dt = Time.deltaTime;
    // Walkers advance by frame time from the start set in Walk. They turn smoothly toward their
    // heading at a rate of 4 per second, and report their speed as walking only while not resting.
    foreach(var w in walkers)
    {
      if(!w.who) continue;
      w.clock += dt; Where(w, out var at, out var heading);
      if(heading != Vector3.zero)
        w.facing = Quaternion.Slerp(w.facing, Quaternion.LookRotation(heading), dt * 4f);
      w.who.walking = heading != Vector3.zero ? w.speed : 0f;
      w.who.transform.SetPositionAndRotation(transform.TransformPoint(at),
        transform.rotation * w.facing);
    }

    // Level of detail for every figure is refreshed only every 0.25 s, from its distance to the
    // camera.
    if(Time.time < nextDetail) return;
    nextDetail = Time.time + .25f;
    var cam = Utils.GetMainCamera(); if(!cam) return;
    var o = cam.transform.position;
    foreach(var s in everyone)
      if(s) s.Detail(Vector3.Distance(o, s.transform.position));
  }

  /// <summary>
  /// Route state of one walking figure: the closed circuit's points, each leg's length, the total
  /// cycle time and its own running clock.
  /// </summary>
  class Walker
  {
    public SpiritHuman who;
    public Vector3[] points;
    public float[] lengths;
    public float speed, rest, cycle;
    public bool loop;
    public double clock;
    public Quaternion facing;
  }

  /// <summary>
  /// Timed action of one eating or hammering figure; last holds the most recent phase acted on, and
  /// long.MinValue means none yet.
  /// </summary>
  class Doing
  {
    public SpiritHuman who;
    public int kind;                 // 1 = eat, 3 = hammer
    public float every;
    public float offset;
    public long last = long.MinValue;
  }

  /// <summary>
  /// Each doing acts at most once per phase, the whole number of its period in game time plus its
  /// offset.
  /// </summary>
  void Perform(double now)
  {
    foreach(var d in doings)
    {
      if(!d.who) continue;
      var t = now + d.offset;
      if(d.kind == 1)
      {
        // One bite every 15 s, slightly staggered
        long phase = (long)(t / 15);
        if(phase == d.last) continue;
        // The first phase after creation is only recorded, so nobody bites the moment they appear;
        // every later new phase is a bite, and one phase in 23, those leaving remainder 11, also
        // brings a burp.
        if(d.last != long.MinValue)
        {
          d.who.Eat();
          if(phase % 23 == 11) d.who.Burp();
        }
        d.last = phase;
      }
      else
      {
        long phase = (long)(t / d.every);
        if(phase == d.last) continue;
        // Hammering runs in rounds of six beats: strokes 0 to 3 strike, and beats 4 and 5 are
        // pauses. With every = 1 s, phases 12 to 15 strike and 16 and 17 are quiet.
        int stroke = (int)(phase % 6);
        if(stroke < 4) d.who.Strike(stroke);
        d.last = phase;
      }
    }
  }
}
