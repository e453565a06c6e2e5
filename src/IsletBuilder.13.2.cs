using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;

static partial class IsletBuilder
{
    // ---- village centre ----

    // an abandoned house: floor out of planks, walls partly gone, a ridge beam, a barrel and a wood stack. Raised on
    // poles when stilts is set, else standing on the plateau itself
    static void RuinedHouse(bool stilts)
    {
        float deck = stilts ? PlateauHeight + 1 : PlateauHeight + 0.1f;

        // Tiles at x -2, 0, 2 and z -3, -1, 1, 3 make a grid of 12. The two tests drop the
        // opposite corners (2,3) and (-2,-3), leaving 10 planks.
        for (int x = -2; x <= 2; x += 2) for (int z = -3; z <= 3; z += 2) if (x != 2 || z != 3) if (x != -2 || z != -3)
            At("wood_floor", new(x, deck, z), Vector3.zero, true);
        // There are six stilts, at x -3 and 3 and at z -4, 0 and 4, just outside the floor grid.
        if (stilts) for (int x = -3; x <= 3; x += 6) for (int z = -4; z <= 4; z += 4)
        {
            float ground = GroundMin(x, z, 0.2f) - 0.5f;        // half a metre into the ground
            // Mathf.Min keeps each pole's foot at least 2 m under the deck, even where the ground
            // comes up close to it.
            At("wood_pole2", new(x, Mathf.Min(ground, deck - 2), z));
        }

        float eave = deck - 0.05f;
        float apex = eave + 2;
        // The ridge height starts at eave + 2 and drops to the lowest top of the three back-wall
        // planks. That keeps the ridge beam from floating above the shortest wall.
        foreach (int x in new[] { -2, 0, 2 }) apex = Mathf.Min(apex, Top(At(Planks, new(x, eave, 4)), eave + 2));            // the back wall
        At("wood_wall_half", new(-2, apex, 4));                                                                            // the stump of another
        At(Planks, new(-3, eave, 3), new(0, 90, 0));
        At(Planks, new(-3, eave, -1), new(0, 90, 0));
        At(Planks, new(-3, eave, -3), new(0, 90, 0));
        At(Planks, new(3, eave, 1), new(0, 90, 0));
        At("wood_wall_half", new(3, eave, -3), new(0, 90, 0));
        At(Planks, new(-2, eave, -4));
        At("wood_wall_half", new(2, eave, -4));

        At("wood_beam", new(0, apex, 3.6f));                                                                                // the ridge
        At("wood_beam", new(0.8f, deck, FloorRise), new(0, 35, 0));                                                        // the joists the planks rotted off
        At("wood_beam", new(-1.2f, deck, -1.4f), new(0, 100, 0));
        At(Planks, new(5.2f, PlateauHeight - 0.1f, 2.6f), new(0, 80, 84));                                               // a board off the wall
        At("wood_beam", new(-4.6f, PlateauHeight - 0.05f, -2), new(0, DuelRadius * 2.5f, 0));

        if (!stilts) Prop(new[] { "barrell_static", "barrell" }, new(-1.8f, 2.6f), CragAx);
        Prop(new[] { "wood_stack" }, new(4.4f, -1.2f), 90);
    }

    // the well of a square: out of stone on the plateau's own floor, a pole each side with the lintel down between them
    static void Well()
    {
        float floor = PlateauHeight - 0.05f;
        At("stone_wall_1x1", new(0, floor, 0.75f));
        At("stone_wall_1x1", new(0, floor, -0.75f));
        At("stone_wall_1x1", new(0.75f, floor, 0), new(0, 90, 0));
        At("stone_wall_1x1", new(-0.75f, floor, 0), new(0, 90, 0));
        float a = Top(At("wood_pole2", new(-1.4f, floor, 0)), floor + 2);
        float b = Top(At("wood_pole2", new(1.4f, floor, 0)), floor + 2);
        // The lintel sits 0.2 m under the lower of the two pole tops, so it rests between them on
        // uneven ground.
        Across("wood_beam", new(0, Mathf.Min(a, b) - 0.2f, 0));
        Prop(new[] { "barrell_static", "barrell" }, new(1.6f, -1.4f), 0);
    }

    // a fire: the pit, three logs around it, a barrel, and the pile of wood to burn
    static void Campfire()
    {
        Prop(new[] { "fire_pit" }, Vector2.zero);
        At("wood_beam", new(0, PlateauHeight - 0.05f, 1.8f), new(0, 90, 0));
        At("wood_beam", new(1.8f, PlateauHeight - 0.05f, -0.4f), new(0, DuelRadius, 0));
        At("wood_beam", new(-1.7f, PlateauHeight - 0.05f, -0.6f), new(0, 160, 0));
        Prop(new[] { "barrell_static", "barrell" }, new(-2.4f, 1.6f), 40);
        Prop(new[] { "wood_stack" }, new(2.4f, 1.8f), CragAx);
    }

    // a graveyard: six markers in two rows, a skeleton, and a fence on three sides
    static void Graveyard()
    {
        // This is a 2 x 3 grid: x at -1.6, 0 and 1.6, z at -0.9 and 1.1. The two marker kinds
        // alternate like a chessboard. The yaw j * 9 - 6 gives -6, 3 and 12 degrees, so the rows
        // look uneven.
        for (int i = 0; i < 2; i++) for (int j = 0; j < 3; j++)
            Prop(new[] { (j + i) % 2 == 0 ? "marker01" : "marker02", "marker01" }, new(-1.6f + j * 1.6f, -0.9f + i * 2), j * 9 - 6, 0.15f);
        Prop(new[] { "crypt_skeleton_laying" }, new(2.6f, -2.2f), 360 - 240);
        float floor = PlateauHeight - 0.05f;
        At("wood_fence", new(0, floor, 2.6f));
        At("wood_fence", new(-3.2f, floor, 0.2f), new(0, 90, 0));
        At("wood_fence", new(3.2f, floor, 0.8f), new(0, 90, 0f + 6));
    }

    // ---- the Fuling stronghold ----

    // their camp: a ring of fence with a gate between totem poles and banners, three huts, a fire and a totem pole,
    // straw and trash piles, their spawners and a chest
    static void FulingStronghold()
    {
        float floor = PlateauHeight - 0.05f;

        // their wall: a gap for the gate, and one more where a section is missing
        for (int i = 0; i < 30; i++)
        {
            // Thirty sections, 12 degrees apart, on a ring of radius 13.
            float a = i * 360f / 30;
            // Sections within DuelRadius degrees of 270 are left out, which opens the gate that
            // the totems and banners below frame.
            if (Mathf.Abs(Mathf.DeltaAngle(a, 270)) < DuelRadius) continue;
            // This drops i = 5, 16 and 27, the sections at 60, 192 and 324 degrees.
            if (i % 11 == 5) continue;
            var p = Polar(a, 13);
            // Each section takes the ground height at its own spot and is sunk 0.2 m. Its yaw of
            // -(a + 90) turns it along the ring.
            At("goblin_fence", new(p.x, Height(p.x, p.y) - 0.2f, p.y), new(0, -(a + 90), 0));
        }

        // the totem poles either side of the gate, and the banners inside it
        var g1 = Polar(258, 13.6f);
        var g2 = Polar(282, 13.6f);
        At("goblin_totempole", new(g1.x, floor, g1.y), new(0, 180, 0));
        At("goblin_totempole", new(g2.x, floor, g2.y), new(0, 180, 0));
        var gate = Polar(270, 11.5f);
        At("goblin_banner", new(gate.x - 2.4f, floor, gate.y), new(0, 180, 0));
        At("goblin_banner", new(gate.x + 2.4f, floor, gate.y), new(0, 180, 0));

        // their huts, each roofed with two of the roof pieces
        Village(40, 8.5f, FulingHut);
        Village(RockDepth, 8.5f, FulingHut);
        Village(210, 8.5f, FulingHut);

        Prop(new[] { "fire_pit" }, Vector2.zero);
        At("goblin_totempole", new(0, floor, 2.6f));
        Prop(new[] { "goblin_strawpile" }, new(-6, -3), CragAx, 0.1f);
        Prop(new[] { "goblin_strawpile" }, new(5.5f, -4), 360 - 160, 0.1f);
        Prop(new[] { "goblin_trashpile" }, new(-9, SpiritsHeight), 60, 0.1f);
        Prop(new[] { "goblin_trashpile" }, new(9.5f, -1), 140, 0.1f);

        float spawn = PlateauHeight + 0.2f;
        PlaceNetworked(IsletTier.SpawnerName("Goblin"), new(3, spawn, -2), 0);
        PlaceNetworked(IsletTier.SpawnerName("Goblin"), new(-3, spawn, -1), 0);
        PlaceNetworked(IsletTier.SpawnerName("GoblinArcher"), new(0, spawn, -8), 0);
        PlaceNetworked(IsletTier.SpawnerName("GoblinShaman"), new(-1.5f, spawn, 3.5f), 0);
        PlaceNetworked(IsletTier.SpawnerName("Goblin"), new(6, spawn, 6), 0);
        PlaceNetworked(tier.ChestName, new(1.4f, PlateauHeight, 4), 180);                                                          // their head man's chest, in the open
    }

    // one of theirs: a house built of board and wall ribs and pole, with a roof over it and straw
    static void FulingHut()
    {
        float floor = PlateauHeight - 0.05f;
        float ridge = Mathf.Min(Top(At("goblin_woodwall_2m", new(-1, floor, 1)), floor + 2), Top(At("goblin_woodwall_2m", new(1, floor, 1)), floor + 2));
        At("goblin_woodwall_2m_ribs", new(-2, floor, 0), new(0, 90, 0));
        At("goblin_woodwall_2m", new(2, floor, 0), new(0, 90, 0));
        At("goblin_pole", new(-2, floor, 1));
        At("goblin_pole", new(2, floor, 1));
        At("goblin_roof_45d", new(0, ridge, 0.5f));
        At("goblin_roof_45d", new(0, ridge, -0.5f), new(0, 180, 0));
        Prop(new[] { "goblin_strawpile" }, new(0, 0.2f), 0, 0.1f);
    }

    // ---- the Charred settlement ----

    // broken walls round a court with one piece fallen in, a pillar at each corner (three of them taller, one capped),
    // the fort in the middle, their spawners, rubble and pots
    static void CharredFortress()
    {
        float floor = PlateauHeight - 0.05f;
        var a1 = new[] { "Ashlands_Ruins_Wall_Broken3_4x6", "Ashlands_Ruins_Wall_Window_4x6_broken2" };
        // Four sides of five slots each, at e * 4 from -8 to 8 along the side, 10 m out from the
        // centre.
        for (int c = 0; c < 4; c++) for (int e = -2; e <= 2; e++)
        {
            // The middle slot of the first side stays open as the way in.
            if (c == 0 && e == 0) continue;
            var p = Quaternion.Euler(0, c * 90, 0) * new Vector3(e * 4, 0, -10);
            // Inside the loop, this test is true only for (c 1, e 2) and (c 3, e -1). Those two
            // slots get a piece lying nearly flat. The 1.12 factor moves it out past the wall
            // line.
            if ((c * 5 + e + 10) % 7 == 3)
                At("Piece_grausten_wall_2x2", new(p.x * 1.12f, PlateauHeight - 0.15f, p.z * 1.12f), new(0, c * 90 + 20, 85));      // one fallen into the court
            else
                At(a1[(c + e + 4) % 2], new(p.x, floor, p.z), new(0, c * 90, 0));
        }
        // Pillar bases stand at the four corners, 10.5 m out on both axes.
        foreach (int x in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 })
        {
            float base_ = Top(At("Ashlands_Fortress_Wall_Pillar_base", new(x * 10.5f, floor, z * 10.5f)), floor + 2);
            float tip = base_;
            // Every corner except (-1,-1) gets a shaft on its base, and only (+1,+1) gets the cap.
            // Where there is no shaft, tip stays at the base top.
            if (x > 0 || z > 0) tip = Top(At("Ashlands_Fortress_Wall_Pillar", new(x * 10.5f, base_, z * 10.5f)), base_ + 4);
            if (x > 0 && z > 0) At("Ashlands_Fortress_Wall_PillarTop", new(x * 10.5f, tip, z * 10.5f));
        }
        GraustenFort();
        float spawn = PlateauHeight + 0.2f;
        PlaceNetworked(IsletTier.SpawnerName("Charred_Melee"), new(-2.5f, spawn, -8), 0);
        PlaceNetworked(IsletTier.SpawnerName("Charred_Archer"), new(8, spawn, 8), 0);
        Prop(new[] { "grausten_pile" }, new(-7, -6), 0, 0.2f);
        Prop(new[] { "grausten_pile" }, new(7.5f, 5), 80, 0.2f);
        Prop(new[] { "ashland_pot1_red" }, new(6, -7), 0, 0.02f);
        Prop(new[] { "ashland_pot2_green" }, new(-6.5f, 7), CragAx, 0.02f);
        Prop(new[] { "ashland_pot3_red" }, new(7, -6.2f), 60, 0.02f);
    }

    // ---- the mage tower ----

    // a column of black marble: base, two shafts and the tip, with rubble beside it
    static void MarbleSpire()
    {
        float floor = PlateauHeight - 0.05f;
        // Each piece stands on the top of the one under it, so the column follows whatever heights
        // the pieces really have.
        float top = Top(At("blackmarble_base_1", new(0, floor, 0)), floor + 1);
        top = Top(At("blackmarble_column_3", new(0, top, 0)), top + 3);
        top = Top(At("blackmarble_column_3", new(0, top, 0)), top + 3);
        At("blackmarble_tip", new(0, top, 0));
        Prop(new[] { "blackmarble_pile" }, new(1.6f, -1.2f), CragAx, 0.2f);
        Prop(new[] { "blackmarble_head01", "blackmarble_pile" }, new(-1.8f, 1), 140, 0.2f);
    }

    // a ruined tower of stone walls: three courses on one side, fewer on the others, a pillar on top, and stones
    // fallen off it
    static void WatchTower()
    {
        float floor = PlateauHeight - 0.05f;
        // Each side keeps its own running height, so the sides can stop at different courses.
        float top = Top(At("stone_wall_4x2", new(0, floor, 2)), floor + 2);
        float left = Top(At("stone_wall_4x2", new(-2, floor, 0), new(0, 90, 0)), floor + 2);
        float right = Top(At("stone_wall_4x2", new(2, floor, 0), new(0, 90, 0)), floor + 2);
        float shin = Top(At("stone_wall_1x1", new(-1.5f, floor, -2)), floor + 1);
        At("stone_wall_1x1", new(1.5f, floor, -2));                                                                 // the low front wall
        At("stone_wall_1x1", new(-1.5f, shin, -2));
        top = Top(At("stone_wall_4x2", new(0, top, 2)), top + 2);
        left = Top(At("stone_wall_4x2", new(-2, left, 0), new(0, 90, 0)), left + 2);
        right = Top(At("stone_wall_4x2", new(2, right, 0), new(0, 90, 0)), right + 2);
        top = Top(At("stone_wall_4x2", new(0, top, 2)), top + 2);                                                   // three courses up one side, then the other sides part way and a pillar on the edge
        left = Top(At(Stone, new(-2, left, 1), new(0, 90, 0)), left + 1);
        At(Stone, new(2, right, 1), new(0, 90, 0));
        float spire = Top(At(Stone, new(-1, top, 2)), top + 1);
        At("stone_pillar", new(-1.6f, spire, 2));
        At("stone_wall_1x1", new(3.4f, PlateauHeight - 0.15f, -1.6f), new(12, 360 - 320, 80));                                        // one fallen off
        At(Stone, new(-3.6f, PlateauHeight - 0.15f, -2.4f), new(80, FleetReach, 0), false);                             // and another
        Prop(new[] { "stone_wall_1x1" }, new(0.6f, -3.6f), CragAx, 0.2f);                                                // a loose stone
    }

    // ---- the sunken fleet ----

    // a field of wrecks on the floor of the deep ocean, registered as a location of its own
    static void SunkenFleet()
    {
        // The builder keeps its state in shared static fields. All of them are set again here, so
        // nothing left from an earlier location leaks into this one.
        tier = IsletTier.All[6];
        locationName = "IoV_Story_Graveyard";
        SetVariant(0);
        root = ZoneManager.Instance.CreateLocationContainer(locationName);
        parent = root.transform;
        built = 0;
        missing = 0;

        // Any part that throws is only logged. The container is still registered with whatever
        // parts were built, and the counts below show how far the build got.
        try
        {
            FleetParts();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"The sunken fleet failed: {e}");
        }

        Plugin.Debug($"{locationName} built: {built} parts, {missing} prefabs not found");

        // Three candidate spots, only in ocean at least 20 m deep, and 300 m further out than the
        // tier's own minimum. Unique keeps a single one.
        var config = new LocationConfig
        {
            Biome = Heightmap.Biome.Ocean,
            BiomeArea = Heightmap.BiomeArea.Median,
            Quantity = 3,
            Priotized = true,
            Unique = true,
            SnapToWater = true,
            RandomRotation = true,
            ClearArea = false,
            ExteriorRadius = FleetReach,
            MinAltitude = -1000,
            MaxAltitude = -20,                                                                                 // deep water only
            MinTerrainDelta = 0,
            MaxTerrainDelta = 1000,
            MinDistance = tier.MinDistance + 300,
            MaxDistance = tier.MaxDistance,
            Group = locationName,
            MinDistanceFromSimilar = 600
        };

        var location = root.AddComponent<Location>();
        location.m_applyRandomDamage = false;
        // The component is given the same reach as the config.
        location.m_exteriorRadius = FleetReach;

        ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, config));
        Plugin.Log.LogInfo($"Registered location {locationName} ({config.Quantity} possible spots, one is kept)");
    }

    static void FleetParts()
    {
        // each wreck: its bow on the seabed, its broken mast beside the hull, and on some of them the stern further along
        foreach (var w in Fleet)
        {
            var at = Polar(w.Deg, w.Out);
            // This is a one-metre step along the wreck's heading, taken from its yaw.
            var step = Polar(90 - w.Yaw, 1);                                                                       // along the wreck

            Sunk(new[] { "shipwreck_vikingship_front", "shipwreck_karve_bow" }, at, new(w.Pitch, w.Yaw, w.Roll), w.BowTop, 1);
            // The mast lies 4 m back along the hull and 1.5 m to one side. (step.y, -step.x) is
            // the step turned a right angle.
            var after = at - step * 4 + new Vector2(step.y, -step.x) * 1.5f;                                      // the mast, beside the hull
            SunkFoot(new[] { "shipwreck_vikingship_mast1" }, after, new(w.MastLean, w.Yaw + 70, w.MastLean * 0.4f), -2.5f, 1.6f);
            // The stern lies 11 m behind the bow. Its pitch and roll are mirrored so the two
            // halves look broken apart.
            if (w.Stern) Sunk(new[] { "shipwreck_vikingship_rear", "shipwreck_karve_stern" }, at - step * 11, new(-w.Pitch * FloorRise, w.Yaw, -w.Roll), 1.6f, 1);
        }

        PlaceNetworked("IoV_Story_GraveyardStand", Vector3.zero, 0);
    }

    // a wreck part with its foot at the given height, scaled as asked
    static void SunkFoot(string[] names, Vector2 at, Vector3 euler, float foot, float scale)
    {
        // This places the part by its foot height, where Sunk places a part by its top.
        var ship = Copy(names, euler, 0, true);
        if (ship == null) return;
        // Scaling is done before the bounds are taken, so the move below uses the scaled size.
        if (scale != 1) ship.transform.localScale *= scale;
        var b = LocalBounds(ship);
        Move(ship, b, new(at.x, foot, at.y), false);
        Plugin.Debug(locationName + ": " + ship.name + " at " + at.ToString("F0") + ", " + b.size.ToString("F1") + " m, its top " + (foot + b.size.y).ToString("F1") + " m over the water");
    }

    // a wreck part on the seabed, with its fires and sounds turned off
    static void Sunk(string[] names, Vector2 at, Vector3 euler, float top = 0, float scale = 1)
    {
        var ship = Copy(names, euler, 0, true);
        if (ship == null) return;
        // The wreck's own root is skipped so the whole part stays active. Only child effects are
        // switched off.
        foreach (var ps in ship.GetComponentsInChildren<ParticleSystem>(true)) if (ps.gameObject != ship) ps.gameObject.SetActive(false);   // the helms' torches and such
        foreach (var s in ship.GetComponentsInChildren<AudioSource>(true)) s.enabled = false;
        if (scale != 1) ship.transform.localScale *= scale;
        var b = LocalBounds(ship);
        Move(ship, b, new(at.x, top, at.y), true);
        // The depth logged is the part's height minus the top value it was given. For example, a 6
        // m part with top 1 reads 5 m.
        Plugin.Debug(locationName + ": " + ship.name + " at " + at.ToString("F0") + ", " + b.size.ToString("F1") + " m, " + (b.size.y - top).ToString("F1") + " m under the water");
    }

    internal static void RegisterSpiritsIslet()
    {
        BuildLarge(SpiritsKind, SpiritsName, true, 0, false);
    }
}
