/*
 * Builds the harbour location and a set of small camp and ruin layouts, and copies vanilla dungeon
 * entrances onto the island. Frame sets the shared hc, hs and hf fields that H, GateSpot and
 * HarbourFrame read to convert between island and harbour coordinates. RegisterHarbour sets the
 * shared static build state, raises the ground under the gate while BuildGround, the rocks and the
 * harbour are placed, then paves, adds a Location component and registers the container through
 * Jotunn's ZoneManager. AddDungeon clones a vanilla location, reparents its parts under a new
 * holder, strips its terrain changes and measures the entrance's reach and door angle into a
 * DungeonInterior. The camp methods place props through helpers such as At, Prop and OnTop, at
 * heights taken from the floor top or the plateau.
 */
namespace IslandsOfValheim;

using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using ItemDrop = global::ItemDrop;
using Object = UnityEngine.Object;

internal static partial class IsletBuilder
{
	/// <summary>
	/// Returns a point and a direction in the harbour's frame: x is the offset along hs and y the
	/// offset along hf, both measured from hc, so it reverses H when hf has unit length. The
	/// direction is only projected, not shifted, and then normalized; a zero direction comes back
	/// as zero.
	/// </summary>
	internal static void HarbourFrame(Vector2 local, Vector2 dir, out Vector2 h, out Vector2 hDir)
	{
		Vector2 d = local - hc;
		h = new Vector2(Vector2.Dot(d, hs), Vector2.Dot(d, hf));
		hDir = new Vector2(Vector2.Dot(dir, hs), Vector2.Dot(dir, hf)).normalized;
	}

	/// <summary>
	/// This is a property, so it is computed from hc, hs and hf at each read, and Frame must run
	/// first. The spot is 11.5 m toward negative hs and 13.4 m along hf from hc.
	/// </summary>
	private static Vector2 GateSpot => H(-11.5f, 13.4f);

	private static void Frame(float j)
	{
		hf = Polar(j, 1f);
		// The side axis is hf turned a quarter counterclockwise, so the two axes are perpendicular
		// and have the same length.
		hs = new Vector2(-hf.y, hf.x);
		// The centre lies LargeScale out, on the side opposite hf's direction.
		hc = Polar(j + 180f, LargeScale);
	}
	/// <summary>
	/// Maps frame coordinates back to island coordinates: for example, H(0, 2) is hc moved 2 m
	/// along hf.
	/// </summary>
	private static Vector2 H(float lx, float lz) => hc + hs * lx + hf * lz;

	private static void ClearPlants(Vector2 at, float within)
	{
		string[] kind = { "tree", "beech", "birch", "oak", "pine", "fir", "bush", "shrub", "pickable", "flower" };
		int n = 0;
		// Children are walked backwards because DestroyImmediate removes a child from the list at
		// once, and a forward index would then skip the next one. Only direct children of parent
		// are checked.
		for (int i = parent.childCount - 1; i >= 0; i--)
		{
			var child = parent.GetChild(i);
			// The distance is taken on the ground plane, where the Vector2's y holds the z
			// coordinate.
			Vector2 p = new(child.localPosition.x - at.x, child.localPosition.z - at.y);
			// Comparing squared distances avoids a square root; a child exactly on the edge is
			// still cleared.
			if (p.sqrMagnitude > within * within) continue;
			string name = child.name.ToLowerInvariant();
			foreach (string k in kind)
			{
				// The name check is a case-insensitive substring match, so "Beech_small" counts.
				// The break stops one child from being destroyed or counted twice when several
				// words match.
				if (!name.Contains(k)) continue;
				Object.DestroyImmediate(child.gameObject);
				n++;
				break;
			}
		}
		if (n > 0) Plugin.Debug($"Harbour: {n} plants cleared from the gate's place");
	}

	/* A vanilla location is cloned and its parts are moved under a holder of our own,
	 * its terrain changes are left out and spawners below the ground are lifted onto it. */
	private static DungeonInterior AddDungeon(string source, Vector2 at, float rotY, string tag, bool shaped)
	{
		// Returns null when the clone fails, before anything is added under parent.
		var clone = ZoneManager.Instance.CreateClonedLocation(tag + "_Source", source);
		if (clone == null || clone.Prefab == null) { Plugin.Log.LogWarning($"{tag}: couldn't clone the vanilla location {source}"); return null; }
		var prefab = clone.Prefab;
		var original = prefab.GetComponent<Location>();
		Plugin.Debug($"{tag}: dungeon from {source}:\n{DescribeTree(prefab.transform, 0, 3)}");
		var holder = new GameObject("IoV_Dungeon");
		holder.transform.SetParent(parent, false);
		// A shaped entrance is lifted by dungeonShift on top of the slightly sunk plateau height.
		holder.transform.localPosition = new Vector3(at.x, PlateauHeight - 0.05f + (shaped ? dungeonShift : 0f), at.y);
		holder.transform.localRotation = Quaternion.Euler(0f, rotY, 0f);
		var moved = new List<Transform>();
		// Children are gathered into a list first because reparenting them while iterating
		// prefab.transform would change the collection being walked. They must also leave the
		// prefab before it is destroyed at the end.
		foreach (Transform child in prefab.transform) moved.Add(child);
		foreach (var child in moved) child.SetParent(holder.transform, false);

		int removed = 0;
		foreach (var tm in holder.GetComponentsInChildren<TerrainModifier>(true)) { Object.DestroyImmediate(tm.gameObject); removed++; }
		foreach (var op in holder.GetComponentsInChildren<TerrainOp>(true)) { Object.DestroyImmediate(op.gameObject); removed++; }

		foreach (var s in holder.GetComponentsInChildren<CreatureSpawner>(true))
		{
			// Spawners are checked in root space, where Height gives the ground level; any spawner
			// above 1000 m is left where it is.
			Vector3 p = root.transform.InverseTransformPoint(s.transform.position);
			if (p.y > 1000f) continue;
			float g = Height(p.x, p.z);
			// For example, with the ground at 30 a spawner at 30.1 is below 30.2, so it moves to
			// 30.3; a spawner at 30.25 stays put.
			if (p.y < g + 0.2f)
			{
				s.transform.position = root.transform.TransformPoint(new Vector3(p.x, g + 0.3f, p.z));
				Plugin.Debug($"  {tag}: spawner {s.name} raised to the ground");
			}
		}

		var generator = holder.GetComponentInChildren<DungeonGenerator>(true);
		Plugin.Debug($"{tag}: {moved.Count} parts moved, {removed} terrain changes left out, generator {(generator ? generator.name + " at " + generator.transform.localPosition.ToString("F0") : "none")}");
		var si = new DungeonInterior();
		foreach (var mf in holder.GetComponentsInChildren<MeshFilter>(true))
		{
			if (mf.sharedMesh == null || !ActiveBelow(mf.transform, holder.transform)) continue;
			var b = mf.sharedMesh.bounds;
			for (int ci = 0; ci < 8; ci++)
			{
				// The three low bits of ci choose the sign of each extent: ci 5 has bits 1 and 4
				// set, which gives the corner (+x, -y, +z).
				Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((ci & 1) == 0 ? -1 : 1, (ci & 2) == 0 ? -1 : 1, (ci & 4) == 0 ? -1 : 1));
				// Each corner goes from mesh space to world space to holder space, so the
				// footprint is measured from the holder's origin in its rotated frame.
				Vector3 lp = holder.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
				// Corners higher than 500 m are not counted.
				if (lp.y > 500f) continue;
				// Footprint becomes the largest horizontal distance any counted corner reaches; a
				// corner at x 3, z 4 gives 5.
				si.Footprint = Mathf.Max(si.Footprint, new Vector2(lp.x, lp.z).magnitude);
			}
		}
		foreach (var t in holder.GetComponentsInChildren<Teleport>(true))
		{
			Vector3 wp = root.transform.InverseTransformPoint(t.transform.position);
			if (wp.y > 500f) continue;
			Vector3 dir = root.transform.InverseTransformDirection(t.transform.forward);
			// The door angle is the teleport's forward on the ground plane, in degrees from root's
			// x axis toward z. When there are several teleports, the last one read wins.
			si.DoorDeg = Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg;
		}
		Plugin.Debug($"{tag}: the entrance reaches {si.Footprint:F1} m from its middle, its way in faces {(float.IsNaN(si.DoorDeg) ? "?" : si.DoorDeg.ToString("0"))} degrees");
		/* The interior settings are copied off the original location. */
		if (original != null)
		{
			si.ExteriorRadius = original.m_exteriorRadius;
			si.HasInterior = original.m_hasInterior;
			si.Radius = original.m_interiorRadius;
			si.Environment = original.m_interiorEnvironment;
			si.InteriorTransform = original.m_interiorTransform;
			si.UseCustomTransform = original.m_useCustomInteriorTransform;
			// Falls back to the generator found among the moved parts when the location names
			// none.
			si.Generator = original.m_generator != null ? original.m_generator : generator;
			si.InteriorPrefab = original.m_interiorPrefab;
			si.NoBuild = original.m_noBuild;
		}

		built++;
		// The clone only serves as a source: its custom location and prefab are removed here, and
		// the moved parts survive because they were reparented first.
		ZoneManager.Instance.DestroyCustomLocation(clone.Name);
		if (prefab != null) Object.DestroyImmediate(prefab);
		return si;
	}

	private static string DescribeTree(Transform t, int depth, int maxDepth)
	{
		var sb = new System.Text.StringBuilder();
		// Each line gets two spaces of indent per depth, then the name, the local position and a
		// colon.
		sb.Append(' ', depth * 2).Append(t.name).Append(" @").Append(t.localPosition.ToString("F0")).Append(':');
		// Component type names follow, leaving out the Transform; null entries are skipped.
		foreach (var c in t.GetComponents<Component>()) { if (c != null && c is not Transform) sb.Append(' ').Append(c.GetType().Name); }
		sb.Append('\n');
		// Recursion stops at maxDepth, so a call from depth 0 with maxDepth 3 lists four levels.
		if (depth < maxDepth) foreach (Transform ch in t) sb.Append(DescribeTree(ch, depth + 1, maxDepth));
		return sb.ToString();
	}

	private static void DvergrCamp()
	{
		// The two loops place four floor tiles, at x and z of -1 and 1.
		for (int fx = -1; fx <= 1; fx += 2)
		{
			for (int fz = -1; fz <= 1; fz += 2)
				At("blackmarble_floor", new Vector3(fx, FloorTop, fz), Vector3.zero, true);
		}
		// Props stand 0.05 m below the floor top or the plateau height, so they sit slightly into
		// the surface.
		float floor = FloorTop - 0.05f, rigging = PlateauHeight - 0.05f;
		At("dvergrprops_wood_wall", new Vector3(-1.2f, rigging, 3.2f), Vector3.zero);
		At("dvergrprops_wood_wall", new Vector3(1.4f, rigging, 3.2f), Vector3.zero);
		At("dvergrprops_wood_wall", new Vector3(3.2f, rigging, 1.2f), new Vector3(0f, 90f, 0f));
		/* A fence of stakes round the floor, each set a little into the ground. */
		foreach (var ang in new float[] { 160f, 200f, 235f, 305f, 340f, 20f })
		{
			float face = (float)ang;
			Vector2 st = Polar(face, 6f);
			// Each stake stands 6 m from the middle at its angle, 0.1 m below the ground height
			// there. Its yaw follows the angle, so at 160 degrees the yaw is -250.
			At("dvergrprops_wood_stakewall", new Vector3(st.x, Height(st.x, st.y) - 0.1f, st.y), new Vector3(0f, -(face + 90f), 0f));
		}
		var table = At("dvergrprops_table", new Vector3(1f, floor, -1.3f), Vector3.zero);
		// OnTop sets each pickable on the table's top, and places nothing if the table was not
		// created.
		OnTop(table, "Pickable_DvergrStein", -0.4f, 0f, CragAx);
		OnTop(table, "Pickable_DvergrLantern", 0.45f, 0.1f, 0f);
		At("dvergrprops_chair", new Vector3(-0.3f, floor, -1.3f), new Vector3(0f, 90f, 0f));
		At("dvergrprops_stool", new Vector3(2.4f, floor, -1.5f));
		At("dvergrprops_bed", new Vector3(-3f, rigging, 1.6f));
		At("dvergrprops_bed", new Vector3(-3f, rigging, -1.2f));
		At("dvergrprops_barrel", new Vector3(2.6f, rigging, -2.6f));
		At("dvergrprops_barrel", new Vector3(-2.4f, rigging, -3.2f), new Vector3(0f, 40f, 0f));
		At("dvergrprops_crate", new Vector3(2.4f, rigging, 2.4f), new Vector3(0f, 15f, 0f));
		At("dvergrprops_crate_long", new Vector3(-0.4f, rigging, 4.3f));
		At("dvergrprops_lantern_standing", new Vector3(1.6f, rigging, -3.6f));
		At("dvergrprops_lantern_standing", new Vector3(-2.2f, rigging, 3.8f));
		CourtyardGuardsAndChest(FloorTop, new Vector3(FloorRise, FloorTop, 2f), 180f);
	}

	private static void DvergrDigSite()
	{
		float rigging = PlateauHeight - 0.05f;
		// The second stone is stacked at the height Top gives for the first one.
		float lower = Top(At("blackmarble_2x2x1", new Vector3(-3f, rigging, 2.5f)), rigging + 1f);
		At("blackmarble_2x1x1", new Vector3(-3f, lower, 2.5f));
		At("blackmarble_2x2x1", new Vector3(-0.8f, rigging, 3.4f), new Vector3(0f, 10f, 0f));
		At("blackmarble_2x2x1", new Vector3(3.6f, rigging, 2.8f), new Vector3(0f, 35f, 0f));
		float pole = Top(At("dvergrprops_wood_pole", new Vector3(-1.6f, rigging, -0.4f)), rigging + 2f);
		float poleB = Top(At("dvergrprops_wood_pole", new Vector3(1.6f, rigging, -0.4f)), rigging + 2f);
		// The beam rests at the lower of the two pole tops, midway between the poles; Across turns
		// it a quarter if it runs along z.
		Across("dvergrprops_wood_beam", new Vector3(0f, Mathf.Min(pole, poleB), -0.4f));
		PlaceNetworked("Pickable_BlackCoreStand", new Vector3(0f, PlateauHeight, -0.4f));
		Prop(new[] { "dvergrprops_pickaxe" }, new Vector2(-2.2f, 1f), 70f, 0.05f);
		var crate = At("dvergrprops_crate", new Vector3(2.4f, rigging, -2.6f), new Vector3(0f, 20f, 0f));
		OnTop(crate, "Pickable_DvergrLantern", 0f, 0f, 0f);
		At("dvergrprops_crate_long", new Vector3(3.4f, rigging, 0.2f), new Vector3(0f, 90f, 0f));
		At("dvergrprops_barrel", new Vector3(-3.2f, rigging, -2.4f));
		At("dvergrprops_lantern_standing", new Vector3(-2.8f, rigging, -0.6f));
		At("dvergrprops_lantern_standing", new Vector3(2.8f, rigging, 1.6f));
		CourtyardGuardsAndChest(PlateauHeight, new Vector3(-1.2f, PlateauHeight, 2.2f), 180f);
	}

	/* A lookout post on the ridge: a stake wall, a lantern, a crate and a barrel. */
	private static void DvergrWatch()
	{
		// Every piece is placed through Local using the spot, rotation and reach that RidgeSpot
		// gives, so the post keeps its layout wherever the ridge lies.
		RidgeSpot(2f, out var s, out var q, out float reach);
		Local("dvergrprops_wood_stakewall", s, q, 0f, 1.3f, reach);
		Local("dvergrprops_lantern_standing", s, q, -1.3f, 0f, reach);
		Local("dvergrprops_crate", s, q, 1.1f, -0.4f, reach, 20f);
		Local("dvergrprops_barrel", s, q, 1.7f, 0.7f, reach);
	}

	private static void PlaceDvergrWard()
	{
		PlaceNetworked("IoV_DvergrWard", new Vector3(0f, PlateauHeight, 0f));
	}

	/* The tier's raiders, spread along the shore some way round from the cliff. */
	private static void PlaceRaiders()
	{
		Optional(0.3f, () =>
		{
			for (int i = 0; i < tier.Raiders.Length; i++)
			{
				// Each raider is 14 degrees further round than the last, starting 215 degrees from
				// the cliff and 4 m inside the shore; the third one is at cliffDeg + 243.
				float a = cliffDeg + 215f + i * 14f;
				PlaceNetworked(new[] { IsletTier.SpawnerName(tier.Raiders[i]) }, Polar(a, ShoreAt(a) - 4f), 0f, 0.3f);
			}
		});
	}

	/* A pickable set on top of the prop under it; nothing where there is no prop. */
	private static void OnTop(GameObject under, string pickable, float dx, float dz, float rotY)
	{
		if (under == null) return;
		Bounds b = SolidBounds(under);
		// The pickable sits at the top of the prop's solid bounds, offset from their centre by dx
		// and dz.
		PlaceNetworked(pickable, new Vector3(b.center.x + dx, b.max.y, b.center.z + dz), rotY);
	}

	/* The prop is turned a quarter round when it is longer along z than along x,
	 * then moved back onto the spot it was placed at. */
	private static void Across(string name, Vector3 pos)
	{
		var g = At(name, pos);
		if (g == null) return;
		var b = SolidBounds(g);
		// A prop that is as long along z as along x is left as placed.
		if (b.size.z <= b.size.x) return;
		// This rotation replaces any rotation the prop had, and turning it shifts its bounds, so
		// Move puts it back on pos.
		g.transform.localRotation = Quaternion.Euler(0, 90, 0);
		Move(g, SolidBounds(g), pos);
	}

	private static void PlaceFishingGround()
	{
		Optional(0.5f, () => PlaceNetworked(IsletFishing.PrefabName(tier), new Vector3(0, PlateauHeight, 0)));
	}

	private static void FrostKeep()
	{
		// The floor is a 3 by 3 grid at -2, 0 and 2, so eight tiles are laid.
		for (int fx = -2; fx <= 2; fx += 2)
		{
			for (int fz = -2; fz <= 2; fz += 2)
			{
				if (fx == -2 && fz == -2) continue; // one corner of the floor is left open
				At("MountainKit_int_floor_2x2", new Vector3(fx, FloorTop, fz), Vector3.zero, true);
			}
		}
		float floor = FloorTop - 0.05f;
		At("MountainKit_int_wall_4x4", new Vector3(0, floor, 3.4f));
		At("MountainKit_int_wall_4x2", new Vector3(-3.4f, floor, 1f), new Vector3(0, 90, 0));
		At("MountainKit_int_wall_2x4", new Vector3(3.4f, floor, 2f), new Vector3(0, 90, 0));
		At("MountainKit_int_wall_2x4", new Vector3(-2f, floor, -3.4f));
		At("MountainKit_int_wall_4x2", new Vector3(4.6f, PlateauHeight - 0.2f, -2.5f), new Vector3(0, CragAx, 85)); // fallen
		Ice(new Vector2(4.8f, FloorRise), 20, 2.8f);
		Ice(new Vector2(-4.6f, -3.2f), 140, 2.4f);
		Ice(new Vector2(-4.4f, 3.9f), 250, 2.2f);
		PropAtMost("FrozenSkeleton_Pose1", new Vector2(1.8f, -0.6f), 200, 0.05f, 2.2f);
		PropAtMost("FrozenGD", new Vector2(-1.8f, -1.6f), 40);
		Prop(new[] { "deepnorth_lantern_standing", "dvergrprops_lantern_standing" }, new Vector2(1.6f, -4.4f), 0f, 0.05f);
		CourtyardGuardsAndChest(FloorTop, new Vector3(-2f, FloorTop, 1.4f), 90f);
	}

	private static void FrozenCamp()
	{
		float rigging = PlateauHeight - 0.05f;
		float roof = Top(At("woodwall", new Vector3(-1f, rigging, 3f)), rigging + 2f);
		float roofB = Top(At("woodwall", new Vector3(1f, rigging, 3f)), rigging + 2f);
		// The roof goes on the lower of the two wall tops so it sits on both walls.
		float eaves = Mathf.Min(roof, roofB);
		At("woodwall", new Vector3(-2f, rigging, 2f), new Vector3(0f, 90f, 0f));
		At("woodwall", new Vector3(2f, rigging, 2f), new Vector3(0f, 90f, 0f));
		At("wood_roof", new Vector3(0f, eaves, 2f), new Vector3(0f, 180f, 0f));
		At("wood_roof", new Vector3(0.4f, rigging, 0.8f), new Vector3(12f, 15f, 0f));
		Prop(new[] { "fire_pit" }, new Vector2(0f, -1.6f));
		Prop(new[] { "wood_frost_stack", "wood_stack" }, new Vector2(-3.4f, 2.6f), 90f);
		PropAtMost("prop_bed02", new Vector2(-0.8f, 2f), 90f, 0.05f, 2.4f);
		PropAtMost("FrozenSkeleton_Pose2", new Vector2(1.4f, -2.4f), 300f);
		PropAtMost("FrozenSkeleton_Pose1", new Vector2(-1.5f, -2.2f), 60f, 0.05f, 2.2f);
		Ice(new Vector2(4.2f, 2.8f), 70, 2.6f);
		Ice(new Vector2(-4.5f, -2.5f), 190, 2.2f);
		Ice(new Vector2(3.6f, -4.2f), 310, 2f);
		CourtyardGuardsAndChest(PlateauHeight, new Vector3(0.9f, PlateauHeight, 2.1f), 180f);
	}

	/* Grave stones in a row along the ridge, with a skeleton and ice beside them. */
	private static void FrozenGraves()
	{
		RidgeSpot(LargeScale, out var s, out var q, out _);
		// Each row gives an offset across and along the ridge, turned by q before it is added to
		// the ridge spot.
		var graves = new float[,] { { -1.4f, 0f }, { 0f, 0.3f }, { 1.4f, -0.1f } };
		for (int i = 0; i < graves.GetLength(0); i++)
		{
			var corner = q * new Vector3(graves[i, 0], 0, graves[i, 1]);
			// Each stone is turned 9 degrees more than the one before it: q's yaw plus 0, 9 and
			// 18.
			Prop(new[] { "MountainGraveStone01", "marker01" },
				new Vector2(s.x + corner.x, s.y + corner.z), q.eulerAngles.y + i * 9f, 0.15f);
		}
		// The skeleton lies FloorRise across and 1.4 m back from the spot, turned half round from
		// the ridge's yaw.
		var fall = q * new Vector3(FloorRise, 0, -1.4f);
		PropAtMost("FrozenSkeleton_Pose2", new Vector2(s.x + fall.x, s.y + fall.z), q.eulerAngles.y + 180);
		var ice = q * new Vector3(-1.8f, 0, 1.2f);
		Ice(new Vector2(s.x + ice.x, s.y + ice.z), q.eulerAngles.y, 2.4f);
	}

	/* One of the ice shards, picked from the spot so the same place always gets the same one. */
	private static void Ice(Vector2 at, float rotY, float size = 2f)
	{
		// The index depends only on the position: at (1, 2) the sum is 7 + 26 = 33. Abs keeps the
		// index from going negative for negative coordinates, because C#'s % keeps the sign of its
		// left operand.
		int i = Mathf.Abs(Mathf.RoundToInt(at.x * 7f + at.y * 13f)) % iceShards.Length;
		PropAtMost(iceShards[i], at, rotY, 0.2f, size);
	}

	/* Put the harbour on the map, with cleared ground below the gate.  `count` is how
	 * many spots it is offered, one of them is kept. */
	internal static void RegisterHarbour(int count)
	{
		// Every static set here is shared with the builder methods, so all of them must be set
		// before BuildGround and the placing calls read them.
		tier = IsletTier.All[0];
		locationName = HarbourName;
		SetVariant(0);
		seed = 911f;
		plateauRadius = 11;
		shoreRadius = 23;
		// 23 + 26 gives a maxRadius of 49.
		maxRadius = shoreRadius + 26f;
		root = ZoneManager.Instance.CreateLocationContainer(locationName);
		parent = root.transform;
		built = 0;
		missing = 0;
		// The harbour frame is turned 229 degrees from the cliff; GateSpot and H read it from this
		// point on.
		var j = cliffDeg + 229;
		Frame(j);
		/* The ground under the gate is raised level so the door stands on flat earth. */
		riseAt = GateSpot;
		riseRadius = 3.6f;
		riseFade = 3f;
		// The ground rises to 0.1 m above the plateau, using riseRadius 3.6 and riseFade 3 around
		// the gate.
		riseTo = PlateauHeight + 0.1f;
		Material ground;
		try
		{
			ground = BuildGround();
			HarbourRocks();
			PlaceHarbour(j);
			// The gate's place is cleared last, after the rocks and harbour pieces are down.
			ClearPlants(GateSpot, 5f);
		}
		finally
		{
			// The finally block resets riseRadius so the raise stops applying to later ground
			// builds, even when building throws.
			riseRadius = 0f;
		}
		// Paving runs after the raise has been switched off.
		Pave(ground, PavedPath(j), 0.8f);
		Plugin.Debug($"{locationName} built: {built} parts, {missing} prefabs not found");

		// Only ocean spots at altitude -6 or lower qualify, in the band from tier 1's minimum
		// distance to tier 2's maximum.
		var lc = new LocationConfig
		{
			Biome = Heightmap.Biome.Ocean,
			BiomeArea = Heightmap.BiomeArea.Median,
			Quantity = count,
			Priotized = true,
			Unique = true,
			IconPlaced = true,
			SnapToWater = true,
			RandomRotation = true,
			ClearArea = false,
			ExteriorRadius = 34,
			MinAltitude = -1000, MaxAltitude = -6,
			MinTerrainDelta = 0,
			MaxTerrainDelta = 1000,
			MinDistance = IsletTier.All[1].MinDistance,
			MaxDistance = IsletTier.All[2].MaxDistance,
			Group = HarbourName,
			MinDistanceFromSimilar = 1000,
		};
		// Building is barred on the location, with the radius taken from NoBuildRadius.
		var harbour = root.AddComponent<Location>();
		harbour.m_applyRandomDamage = false;
		harbour.m_noBuild = true;
		harbour.m_noBuildRadiusOverride = NoBuildRadius;
		Dome();
		ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, lc));
		Plugin.Log.LogInfo($"Registered location {locationName} ({count} possible spots, one is kept)");
	}

	private static void HarbourRocks()
	{
		// Angles are measured from cliffDeg and paired by index with the sizes, so both arrays
		// must keep the same length.
		var relative = new[] { 159f, 209f, 249f, 304f, 354f, 29f, 84f, 124f };
		var sizes = new[] { 7f, 4.5f, 6f, 5f, 9f, 7.5f, 6f, 4f };
		for (int i = 0; i < relative.Length; i++)
		{
			float a = cliffDeg + relative[i];
			// Each rock sits 2 m inside the shore, turned by three times its angle.
			OnGround(tier.BigRocks, Polar(a, ShoreAt(a) - 2f), a * 3f, sizes[i], 0.4f);
		}
		// A few more halfway between the plateau and the shore.
		float[] between = { cliffDeg + 25, cliffDeg - 35, cliffDeg + 70f };
		for (int i = 0; i < between.Length; i++)
		{
			float a = between[i];
			// For example, with PlateauAt 11 and ShoreAt 23 at that angle, the rock goes 18 m out.
			// These rocks have sizes 3.5, 4.5 and 5.5.
			float mid = (PlateauAt(a) + ShoreAt(a)) * 0.5f + 1f;
			OnGround(tier.BigRocks, Polar(a, mid), a * 2f, 3.5f + i, 0.5f);
		}
	}
}
