// Stand-in for the host game's own prefabs, locations and status effects: blank placeholders made from one list.
// ZNetScene.Awake takes the prefabs, ObjectDB.Awake the items and status effects, ZoneSystem.SetupLocations the
// locations. Each placeholder carries only the components the mod reads; art (meshes, materials, icons) is blank.
using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

/// <summary>
/// Builds every placeholder lazily, on the first read of Prefabs, Items, Effects or ZoneLocations.
/// Make splits each List line into fields, and MakePrefab adds components by kind and flag.
/// References to other prefabs (a pickable's item, a fire's fuel, a fish's bait) are queued and
/// resolved by name only after the whole list exists, so a line may name a prefab defined further
/// down. A name that matches no line leaves that reference null. Creature lines also make their
/// attack items and ragdolls, which join the same shared lists.
/// </summary>
public static class VanillaPrefabs
{
    // One line each: name, kind, values. Kinds and their values:
    //   item      <ItemType> [stack] [fish]: ItemDrop ("$item_<name>"), body, collider, ZNetView
    //   piece     [health] [flags]: Piece ("$piece_<name>"), WearNTear, collider, ZNetView
    //   creature  <health> <Faction> [char] [tame] [attacks=<a>,..]: Humanoid ("$enemy_<name>") with an attack item, or a Character
    //             (char); MonsterAI, CharacterDrop, VisEquipment, body, collider, ZNetView; "Player" is the player
    //   plain     [local] [flags]: a networked object (local: without ZNetView) with a renderer and collider
    //   fx        [aoe[=<status effect>]] [projectile]: a local effect object; aoe gives it an Aoe, projectile a Projectile
    // Flags: fire chest door bed chair stand craft cook ferment feast offer ward portal ship trader rune destruct
    // spawner pick=<item>; snap points: roof (a 45° slope), ridge, wall (a sconce's peg).
    public static readonly string[] List =
    {
        // items: name type [stack] [flags]
        "Amber                                  item     Material 20",
        "AmberPearl                             item     Material 20",
        "Ruby                                   item     Material 20",
        "Coins                                  item     Material 999",
        "Crystal                                item     Material 50",
        "Feathers                               item     Material 100",
        "LeatherScraps                          item     Material 50",
        "TrollHide                              item     Material 50",
        "WolfPelt                               item     Material 50",
        "AskHide                                item     Material 50",
        "SerpentScale                           item     Material 50",
        "Tar                                    item     Material 50",
        "Thunderstone                           item     Material 50",
        "Resin                                  item     Material 100",
        "Wood                                   item     Material 50",
        "Stone                                  item     Material 50",
        "Flint                                  item     Material 50",
        "Copper                                 item     Material 30",
        "Iron                                   item     Material 30",
        "Silver                                 item     Material 30",
        "BlackMetal                             item     Material 30",
        "BlackMetalScrap                        item     Material 30",
        "IronScrap                              item     Material 30",
        "IronNails                              item     Material 100",
        "Chain                                  item     Material 50",
        "Coal                                   item     Material 50",
        "Guck                                   item     Material 50",
        "Obsidian                               item     Material 50",
        "SurtlingCore                           item     Material 50",
        "BlackCore                              item     Material 30",
        "BlackMarble                            item     Material 50",
        "Blackwood                              item     Material 50",
        "Carapace                               item     Material 50",
        "CharredBone                            item     Material 50",
        "Eitr                                   item     Material 50",
        "FlametalOreNew                         item     Material 30",
        "Flax                                   item     Material 50",
        "Barley                                 item     Material 50",
        "FreezeGland                            item     Material 50",
        "FrostCore                              item     Material 30",
        "Frostwood                              item     Material 50",
        "GemstoneBlue                           item     Material 50",
        "GemstoneGreen                          item     Material 50",
        "GemstoneRed                            item     Material 50",
        "GiantBloodSack                         item     Material 50",
        "Grausten                               item     Material 50",
        "Ice                                    item     Material 50",
        "MoltenCore                             item     Material 30",
        "RoyalJelly                             item     Material 50",
        "Softtissue                             item     Material 50",
        "SulfurStone                            item     Material 50",
        "WitheredBone                           item     Material 50",
        "YggdrasilWood                          item     Material 50",
        "Bloodbag                               item     Material 50",
        "DvergrNeedle                           item     Material 50",
        "Wisp                                   item     Material 50",
        "SpiceDeepNorth                         item     Material 50",
        "TurnipSeeds                            item     Material 100",
        "RawMeat                                item     Material 20",
        "FishRaw                                item     Material 20",
        "BoneFragments                          item     Material 50",
        "SilverNecklace                         item     Misc 50",
        "VegvisirShard_Bonemass                 item     Misc 1",
        "Bread                                  item     Consumable 10",
        "CookedEgg                              item     Consumable 20",
        "CookedMeat                             item     Consumable 20",
        "CookedBjornMeat                        item     Consumable 20",
        "CookedChickenMeat                      item     Consumable 20",
        "CookedDeerMeat                         item     Consumable 20",
        "CookedHareMeat                         item     Consumable 20",
        "CookedLoxMeat                          item     Consumable 20",
        "CookedMooseMeat                        item     Consumable 20",
        "CookedWolfMeat                         item     Consumable 20",
        "FishAndBread                           item     Consumable 10",
        "FishCooked                             item     Consumable 20",
        "FishWraps                              item     Consumable 10",
        "MeatPlatter                            item     Consumable 10",
        "QueensJam                              item     Consumable 10",
        "Salad                                  item     Consumable 10",
        "SerpentMeatCooked                      item     Consumable 20",
        "SerpentStew                            item     Consumable 10",
        "BlackSoup                              item     Consumable 10",
        "CarrotSoup                             item     Consumable 10",
        "LoxPie                                 item     Consumable 10",
        "MinceMeatSauce                         item     Consumable 10",
        "TurnipStew                             item     Consumable 10",
        "Honey                                  item     Consumable 50",
        "Raspberry                              item     Consumable 50",
        "Blueberries                            item     Consumable 50",
        "Cloudberry                             item     Consumable 50",
        "Mushroom                               item     Consumable 50",
        "MushroomJotunPuffs                     item     Consumable 50",
        "MushroomMagecap                        item     Consumable 50",
        "Dandelion                              item     Material 50",
        "Thistle                                item     Material 50",
        "Carrot                                 item     Consumable 50",
        "Turnip                                 item     Consumable 50",
        "Fiddleheadfern                         item     Consumable 50",
        "SmokePuff                              item     Material 50",
        "MeadFrostResist                        item     Consumable 10",
        "MeadStaminaLingering                   item     Consumable 10",
        "MeadStaminaMedium                      item     Consumable 10",
        "MeadStaminaMinor                       item     Consumable 10",
        "MeadTasty                              item     Consumable 10",
        "MeadEitrMinor                          item     Consumable 10",
        "MeadHealthMedium                       item     Consumable 10",
        "MeadHealthMinor                        item     Consumable 10",
        "MeadPoisonResist                       item     Consumable 10",
        "Fish1                                  item     Fish 1 fish",
        "Fish2                                  item     Fish 1 fish",
        "Fish3                                  item     Fish 1 fish",
        "Fish4_cave                             item     Fish 1 fish",
        "Fish5                                  item     Fish 1 fish",
        "Fish6                                  item     Fish 1 fish",
        "Fish7                                  item     Fish 1 fish",
        "Fish8                                  item     Fish 1 fish",
        "Fish9                                  item     Fish 1 fish",
        "Fish10                                 item     Fish 1 fish",
        "Fish11                                 item     Fish 1 fish",
        "Fish12                                 item     Fish 1 fish",
        "ArrowFire                              item     Ammo 100",
        "ArrowFlint                             item     Ammo 100",
        "ArrowCarapace                          item     Ammo 100",
        "ArrowCharred                           item     Ammo 100",
        "ArrowFrost                             item     Ammo 100",
        "ArrowIron                              item     Ammo 100",
        "ArrowNeedle                            item     Ammo 100",
        "ArrowObsidian                          item     Ammo 100",
        "FishingBait                            item     Ammo 100",
        "FishingBaitOcean                       item     Ammo 100",
        "AxeFlint                               item     OneHandedWeapon",
        "AxeBronze                              item     OneHandedWeapon",
        "AxeIron                                item     OneHandedWeapon",
        "AxeBlackMetal                          item     OneHandedWeapon",
        "AxeJotunBane                           item     OneHandedWeapon",
        "MaceBronze                             item     OneHandedWeapon",
        "MaceIron                               item     OneHandedWeapon",
        "MaceSilver                             item     OneHandedWeapon",
        "KnifeFlint                             item     OneHandedWeapon",
        "SwordBronze                            item     OneHandedWeapon",
        "SwordIron                              item     OneHandedWeapon",
        "SwordSilver                            item     OneHandedWeapon",
        "SwordBlackmetal                        item     OneHandedWeapon",
        "SwordChitin                            item     OneHandedWeapon",
        "SwordMistwalker                        item     OneHandedWeapon",
        "SwordNiedhogg                          item     OneHandedWeapon",
        "SpearFlint                             item     OneHandedWeapon",
        "SpearBronze                            item     OneHandedWeapon",
        "SpearCarapace                          item     OneHandedWeapon",
        "SpearChitin                            item     OneHandedWeapon",
        "SpearElderbark                         item     OneHandedWeapon",
        "SpearSplitner                          item     OneHandedWeapon",
        "SpearWolfFang                          item     OneHandedWeapon",
        "Battleaxe                              item     TwoHandedWeapon",
        "BattleaxeCrystal                       item     TwoHandedWeapon",
        "AxeBerzerkr                            item     TwoHandedWeapon",
        "AtgeirBronze                           item     TwoHandedWeapon",
        "AtgeirIron                             item     TwoHandedWeapon",
        "AtgeirBlackmetal                       item     TwoHandedWeapon",
        "AtgeirHimminAfl                        item     TwoHandedWeapon",
        "SledgeIron                             item     TwoHandedWeapon",
        "SledgeStagbreaker                      item     TwoHandedWeapon",
        "SledgeDemolisher                       item     TwoHandedWeapon",
        "THSwordKrom                            item     TwoHandedWeapon",
        "THSwordSlayer                          item     TwoHandedWeapon",
        "StaffShield                            item     TwoHandedWeapon",
        "Hammer                                 item     Tool",
        "Hoe                                    item     Tool",
        "FishingRod                             item     Tool",
        "Torch                                  item     Torch",
        "Lantern                                item     Utility",
        "ShieldWood                             item     Shield",
        "ShieldWoodTower                        item     Shield",
        "ShieldBanded                           item     Shield",
        "ShieldBronzeBuckler                    item     Shield",
        "ShieldIronSquare                       item     Shield",
        "ShieldIronTower                        item     Shield",
        "ShieldSilver                           item     Shield",
        "ShieldSerpentscale                     item     Shield",
        "ShieldBlackmetal                       item     Shield",
        "ShieldCarapace                         item     Shield",
        "ShieldFlametal                         item     Shield",
        "ShieldGold                             item     Shield",
        "HelmetLeather                          item     Helmet",
        "HelmetFishingHat                       item     Helmet",
        "HelmetHat4                             item     Helmet",
        "HelmetHat10                            item     Helmet",
        "HelmetBronze                           item     Helmet",
        "HelmetIron                             item     Helmet",
        "HelmetTrollLeather                     item     Helmet",
        "HelmetRoot                             item     Helmet",
        "HelmetFenring                          item     Helmet",
        "HelmetDrake                            item     Helmet",
        "HelmetPadded                           item     Helmet",
        "HelmetCarapace                         item     Helmet",
        "HelmetBerserker                        item     Helmet",
        "HelmetFlametal                         item     Helmet",
        "HelmetOdin                             item     Helmet",
        "ArmorLeatherChest                      item     Chest",
        "ArmorRagsChest                         item     Chest",
        "ArmorBronzeChest                       item     Chest",
        "ArmorIronChest                         item     Chest",
        "ArmorTrollLeatherChest                 item     Chest",
        "ArmorRootChest                         item     Chest",
        "ArmorWolfChest                         item     Chest",
        "ArmorFenringChest                      item     Chest",
        "ArmorPaddedCuirass                     item     Chest",
        "ArmorCarapaceChest                     item     Chest",
        "ArmorMageChest                         item     Chest",
        "ArmorBerserkerChest                    item     Chest",
        "ArmorFlametalChest                     item     Chest",
        "ArmorDress1                            item     Chest",
        "ArmorDress2                            item     Chest",
        "ArmorTunic3                            item     Chest",
        "ArmorTunic5                            item     Chest",
        "ArmorLeatherLegs                       item     Legs",
        "ArmorRagsLegs                          item     Legs",
        "ArmorBronzeLegs                        item     Legs",
        "ArmorIronLegs                          item     Legs",
        "ArmorTrollLeatherLegs                  item     Legs",
        "ArmorRootLegs                          item     Legs",
        "ArmorWolfLegs                          item     Legs",
        "ArmorFenringLegs                       item     Legs",
        "ArmorPaddedGreaves                     item     Legs",
        "ArmorCarapaceLegs                      item     Legs",
        "ArmorMageLegs                          item     Legs",
        "ArmorBerserkerLegs                     item     Legs",
        "ArmorFlametalLegs                      item     Legs",
        "CapeDeerHide                           item     Shoulder",
        "CapeLinen                              item     Shoulder",
        "CapeTrollHide                          item     Shoulder",
        "CapeWolf                               item     Shoulder",
        "CapeLox                                item     Shoulder",
        "CapeFeather                            item     Shoulder",
        "CapeAsh                                item     Shoulder",
        "CapeOdin                               item     Shoulder",
        "TrinketBronzeStamina                   item     Utility",
        "TrinketIronStamina                     item     Utility",
        "TrinketIronHealth                      item     Utility",
        "TrinketSilverResist                    item     Utility",
        "TrinketChitinSwim                      item     Utility",
        "Tankard                                item     Misc",
        "TankardAnniversary                     item     Misc",
        "TrophyBoar                             item     Trophy 20",
        "TrophyDeer                             item     Trophy 20",
        "TrophyNeck                             item     Trophy 20",
        "TrophyDraugr                           item     Trophy 20",
        "TrophyDraugrElite                      item     Trophy 20",
        "TrophySerpent                          item     Trophy 20",
        "TrophyAbomination                      item     Trophy 20",
        "TrophyAsksvin                          item     Trophy 20",
        "TrophyBjorn                            item     Trophy 20",
        "TrophyCultist                          item     Trophy 20",
        "TrophyFenring                          item     Trophy 20",
        "TrophyFrostTroll                       item     Trophy 20",
        "TrophyGoblinBrute                      item     Trophy 20",
        "TrophyGreydwarfBrute                   item     Trophy 20",
        "TrophyHatchling                        item     Trophy 20",
        "TrophyLox                              item     Trophy 20",
        "TrophySeeker                           item     Trophy 20",
        "TrophySeekerBrute                      item     Trophy 20",
        "TrophyTroll                            item     Trophy 20",
        "TrophyUlv                              item     Trophy 20",
        "TrophyWolf                             item     Trophy 20",
        "TrophyWraith                           item     Trophy 20",
        "HairNone                               item     Misc",
        "Hair1                                  item     Misc",
        "Hair2                                  item     Misc",
        "Hair3                                  item     Misc",
        "Hair4                                  item     Misc",
        "Hair5                                  item     Misc",
        "Hair6                                  item     Misc",
        "Hair7                                  item     Misc",
        "Hair8                                  item     Misc",
        "Hair9                                  item     Misc",
        "Hair10                                 item     Misc",
        "Hair11                                 item     Misc",
        "Hair12                                 item     Misc",
        "Hair13                                 item     Misc",
        "Hair14                                 item     Misc",
        "Hair16                                 item     Misc",
        "Hair17                                 item     Misc",
        "Hair18                                 item     Misc",
        "Hair20                                 item     Misc",
        "Hair28                                 item     Misc",
        "Beard1                                 item     Misc",
        "Beard2                                 item     Misc",
        "Beard3                                 item     Misc",
        "Beard5                                 item     Misc",
        "Beard6                                 item     Misc",
        "Beard7                                 item     Misc",
        "Beard9                                 item     Misc",
        "Beard10                                item     Misc",
        "Beard11                                item     Misc",
        "Beard12                                item     Misc",
        // creatures: name health faction [char: a Character, not a Humanoid] [flags]
        "Player                                 creature 25 Players",
        "Greydwarf                              creature 40 ForestMonsters",
        "Greydwarf_Shaman                       creature 60 ForestMonsters",
        "Greydwarf_Elite                        creature 300 ForestMonsters",
        "Draugr                                 creature 100 Undead",
        "Draugr_Ranged                          creature 100 Undead",
        "Draugr_Elite                           creature 200 Undead",
        "Goblin                                 creature 175 ForestMonsters",
        "GoblinArcher                           creature 150 ForestMonsters",
        "GoblinShaman                           creature 150 ForestMonsters",
        "GoblinBrute                            creature 800 ForestMonsters",
        "Seeker                                 creature 200 ForestMonsters",
        "SeekerBrute                            creature 1000 ForestMonsters",
        "SeekerBrood                            creature 50 ForestMonsters",
        "Dverger                                creature 200 Dverger",
        "DvergerMageFire                        creature 200 Dverger",
        "DvergerMageIce                         creature 200 Dverger",
        "DvergerMageSupport                     creature 200 Dverger",
        "Charred_Melee                          creature 600 Undead",
        "Charred_Melee_Dyrnwyn                  creature 3000 Undead",
        "Charred_Archer                         creature 450 Undead",
        "Charred_Mage                           creature 600 Undead",
        "Skeleton_DeepNorth                     creature 300 Undead",
        "Ulv                                    creature 100 ForestMonsters",
        "Fenring                                creature 300 ForestMonsters",
        "Fenring_Cultist                        creature 200 ForestMonsters",
        "FallenValkyrie                         creature 3000 Undead attacks=spin,claw",
        "JotunWarrior                           creature 2000 ForestMonsters",
        "Morgen                                 creature 5000 ForestMonsters",
        "Morgen_NonSleeping                     creature 5000 ForestMonsters",
        "Abomination                            creature 800 ForestMonsters",
        "Wraith                                 creature 400 Undead",
        "Serpent                                creature 1200 SeaMonsters",
        "BonemawSerpent                         creature 1200 SeaMonsters",
        "Neck                                   creature 5 ForestMonsters",
        "Leech                                  creature 60 ForestMonsters",
        "Deathsquito                            creature 10 ForestMonsters",
        "BlobTar                                creature 600 ForestMonsters",
        "Tick                                   creature 80 ForestMonsters",
        "Volture                                creature 400 ForestMonsters",
        "Asksvin                                creature 750 AnimalsVeg",
        "Lox                                    creature 1000 AnimalsVeg tame",
        "Boar                                   creature 10 AnimalsVeg tame",
        "Wolf                                   creature 80 ForestMonsters tame",
        "Wolf_cub                               creature 20 ForestMonsters",
        "Bjorn                                  creature 1000 ForestMonsters",
        "Moose                                  creature 1000 AnimalsVeg char",
        "Deer                                   creature 10 AnimalsVeg char",
        "Hare                                   creature 20 AnimalsVeg char",
        "Seal                                   creature 100 AnimalsVeg char",
        "Crow                                   creature 1 AnimalsVeg char",
        "Seagal                                 creature 1 AnimalsVeg char",
        "Valkyrie                               creature 1000 AnimalsVeg char",
        "Eikthyr                                creature 500 Boss",
        "gd_king                                creature 2500 Boss",
        "Bonemass                               creature 5000 Boss",
        "Dragon                                 creature 7500 Boss",
        "GoblinKing                             creature 10000 Boss",
        "SeekerQueen                            creature 12500 Boss",
        "Fader                                  creature 12500 Boss",
        // pieces: name [health] [flags]
        "wood_beam                              piece",
        "wood_pole                              piece",
        "wood_pole2                             piece",
        "wood_pole4                             piece",
        "wood_floor                             piece",
        "wood_fence                             piece",
        "wood_roof                              piece    roof",
        "wood_roof_45                           piece    roof",
        "wood_roof_top_45                       piece    ridge",
        "wood_wall_half                         piece",
        "wood_wall_roof_45                      piece",
        "woodwall                               piece",
        "wood_door                              piece    400 door",
        "wood_dragon1                           piece",
        "wood_stack                             piece",
        "wood_core_stack                        piece",
        "wood_frost_stack                       piece",
        "stone_arch                             piece    1000",
        "stone_floor_2x2                        piece    1000",
        "stone_pillar                           piece    1000",
        "stone_wall_1x1                         piece    1000",
        "stone_wall_2x1                         piece    1000",
        "stone_wall_4x2                         piece    1000",
        "stone_wall_1x1_ruin                    piece    1000",
        "stone_wall_2x1_ruin                    piece    1000",
        "darkwood_beam                          piece",
        "darkwood_beam4x4                       piece",
        "darkwood_pole                          piece",
        "darkwood_pole4                         piece",
        "darkwood_roof_45                       piece    roof",
        "darkwood_roof_top_45                   piece    ridge",
        "darkwood_gate                          piece    800 door",
        "darkwood_raven                         piece",
        "ashwood_beam_2m                        piece",
        "ashwood_pole_2m                        piece",
        "ashwood_floor_2x2                      piece",
        "ashwood_wall_2x2                       piece",
        "ashwood_halfwall_1x2                   piece",
        "ashwood_wall_roof_45                   piece",
        "ashwood_decowall_tree                  piece",
        "ashwood_door                           piece    400 door",
        "blackmarble_2x1x1                      piece    1500",
        "blackmarble_2x2x1                      piece    1500",
        "blackmarble_arch                       piece    1500",
        "blackmarble_base_1                     piece    1500",
        "blackmarble_column_1                   piece    1500",
        "blackmarble_column_2                   piece    1500",
        "blackmarble_column_3                   piece    1500",
        "blackmarble_floor                      piece    1500",
        "blackmarble_floor_large                piece    1500",
        "blackmarble_head01                     piece    1500",
        "blackmarble_head_big01                 piece    1500",
        "blackmarble_tile_floor_1x1             piece    1500",
        "blackmarble_tile_floor_2x2             piece    1500",
        "blackmarble_tip                        piece    1500",
        "Piece_grausten_floor_2x2               piece    1500",
        "Piece_grausten_floor_4x4               piece    1500",
        "Piece_grausten_pillarbase_medium       piece    1500",
        "Piece_grausten_pillarbeam_medium       piece    1500",
        "Piece_grausten_pillarbeam_small        piece    1500",
        "Piece_grausten_wall_1x2                piece    1500",
        "Piece_grausten_wall_2x2                piece    1500",
        "piece_grausten_roof_45                 piece    1500 roof",
        "piece_grausten_stonestair              piece    1500",
        "MountainKit_int_floor_2x2              piece    1500",
        "MountainKit_int_wall_2x4               piece    1500",
        "MountainKit_int_wall_4x2               piece    1500",
        "MountainKit_int_wall_4x4               piece    1500",
        "SunkenKit_int_arch                     piece    1500",
        "SunkenKit_int_wall_1x2                 piece    1500",
        "SunkenKit_int_wall_1x4                 piece    1500",
        "SunkenKit_int_wall_2x4                 piece    1500",
        "sunken_crypt_gate                      piece    1500 door",
        "Ashlands_Arch1                         piece    1500",
        "Ashlands_Arch2_Broken1                 piece    1500",
        "Ashlands_Arch2_Broken2                 piece    1500",
        "Ashlands_Fortress_Wall_Pillar          piece    1500",
        "Ashlands_Fortress_Wall_PillarTop       piece    1500",
        "Ashlands_Fortress_Wall_PillarTopStone  piece    1500",
        "Ashlands_Fortress_Wall_Pillar_base     piece    1500",
        "Ashlands_Pillar4                       piece    1500",
        "Ashlands_Pillar4_tip_broken1           piece    1500",
        "Ashlands_Ruins_Floor_3x3               piece    1500",
        "Ashlands_Ruins_Floor_3x3_broken1       piece    1500",
        "Ashlands_Ruins_Floor_6x6_broken1       piece    1500",
        "Ashlands_Ruins_TopStone                piece    1500",
        "Ashlands_Ruins_Wall_Broken3_4x6        piece    1500",
        "Ashlands_Ruins_Wall_Window_4x6_broken2 piece    1500",
        "Ashlands_Ruins_twist_PillarBase        piece    1500",
        "Ashlands_Ruins_twist_PillarBaseSmall   piece    1500",
        "goblin_banner                          piece",
        "goblin_fence                           piece",
        "goblin_pole                            piece",
        "goblin_roof_45d                        piece    roof",
        "goblin_stepladder                      piece",
        "goblin_strawpile                       piece",
        "goblin_totempole                       piece",
        "goblin_trashpile                       piece",
        "goblin_woodwall_2m                     piece",
        "goblin_woodwall_2m_ribs                piece",
        "dvergrprops_barrel                     plain    destruct",
        "dvergrprops_bed                        piece    400 bed",
        "dvergrprops_chair                      piece    400 chair",
        "dvergrprops_stool                      piece    400 chair",
        "dvergrprops_crate                      piece",
        "dvergrprops_crate_long                 piece",
        "dvergrprops_lantern_standing           piece",
        "dvergrprops_pickaxe                    piece",
        "dvergrprops_table                      piece",
        "dvergrprops_wood_beam                  piece",
        "dvergrprops_wood_pole                  piece",
        "dvergrprops_wood_stakewall             piece",
        "dvergrprops_wood_wall                  piece",
        "deepnorth_lantern_standing             piece",
        "dverger_guardstone                     piece    1000 ward",
        "piece_banner01                         piece",
        "piece_banner02                         piece",
        "piece_banner03                         piece",
        "piece_banner04                         piece",
        "piece_banner05                         piece",
        "piece_banner06                         piece",
        "piece_banner07                         piece",
        "piece_barrel                           piece",
        "piece_beehive                          piece",
        "piece_bed02                            piece    400 bed",
        "bed                                    piece    400 bed",
        "prop_bed02                             piece    400 bed",
        "piece_bench01                          piece    400 chair",
        "piece_bench_runed                      piece    400 chair",
        "piece_logbench01                       piece    400 chair",
        "piece_chair02                          piece    400 chair",
        "piece_throne01                         piece    400 chair",
        "piece_throne02                         piece    400 chair",
        "piece_bone_throne                      piece    400 chair",
        "piece_blackmarble_throne               piece    1500 chair",
        "piece_chest                            piece    400 chest",
        "piece_chest_wood                       piece    400 chest",
        "piece_chest_barrel                     piece    400 chest",
        "piece_cauldron                         piece    400 craft",
        "piece_MeadCauldron                     piece    400 craft",
        "piece_cookingstation                   piece    400 cook",
        "piece_cookingstation_iron              piece    400 cook",
        "piece_oven                             piece    400 cook",
        "piece_preptable                        piece",
        "piece_hoodedlantern                    piece",
        "piece_offerbowl                        piece    1000 offer",
        "piece_sharpstakes                      piece",
        "piece_spinningwheel                    piece",
        "piece_table                            piece",
        "piece_table_oak                        piece",
        "piece_table_runed                      piece",
        "piece_workbench                        piece    400 craft",
        "forge                                  piece    400 craft",
        "forge_ext1                             piece",
        "forge_ext2                             piece",
        "forge_ext3                             piece",
        "forge_ext4                             piece",
        "forge_ext5                             piece",
        "fermenter                              piece    400 ferment",
        "itemstand                              piece    400 stand",
        "ArmorStand_Male                        piece",
        "rug_deer                               piece",
        "rug_fur                                piece",
        "rug_seal                               piece",
        "rug_wolf                               piece",
        "rug_straw                              piece",
        "bar_gold_stack                         piece",
        "Morkhalla_Trainingdummy1               piece",
        "Morkhalla_Trainingdummy2               piece",
        "hearth                                 piece    1000 fire",
        "bonfire                                piece    1000 fire",
        "fire_pit                               piece    400 fire",
        "fire_pit_iron                          piece    400 fire",
        "fire_pit_haldor                        piece    400 fire",
        "piece_walltorch                        piece    400 fire wall",
        "piece_groundtorch                      piece    400 fire",
        "piece_groundtorch_wood                 piece    400 fire",
        "piece_groundtorch_blue                 piece    400 fire",
        "piece_brazierfloor01                   piece    400 fire",
        "piece_brazierfloor02                   piece    400 fire",
        "piece_brazierceiling01                 piece    400 fire",
        "CastleKit_groundtorch                  piece    400 fire",
        "MountainKit_brazier                    piece    400 fire",
        "MountainKit_brazier_blue               piece    400 fire",
        "FeastMeadows                           piece    400 feast",
        "FeastBlackforest                       piece    400 feast",
        "FeastOceans                            piece    400 feast",
        "FeastMountains                         piece    400 feast",
        "FeastPlains                            piece    400 feast",
        "FeastSwamps                            piece    400 feast",
        "FeastMistlands                         piece    400 feast",
        "FeastAshlands                          piece    400 feast",
        "portal_stone                           piece    1000 portal",
        "Raft                                   piece    300 ship",
        "Karve                                  piece    500 ship",
        "VikingShip                             piece    1000 ship",
        // plain: networked objects with a renderer and collider (local: without a ZNetView)
        "Haldor                                 plain    trader",
        "Beech1                                 plain",
        "Beech_small1                           plain",
        "Beech_small2                           plain",
        "Birch1                                 plain",
        "Birch2                                 plain",
        "Birch1_aut                             plain",
        "Birch2_aut                             plain",
        "Oak1                                   plain",
        "Pinetree_01                            plain",
        "FirTree_small                          plain",
        "FirTree_small_dead                     plain",
        "SnowFirTree_small                      plain",
        "Pinetree_Snow                          plain",
        "Pinetree_Snow_dead                     plain",
        "SwampTree1                             plain",
        "SwampTree2                             plain",
        "AshlandsTree1                          plain",
        "AshlandsTree3                          plain",
        "AshlandsTree4                          plain",
        "AshlandsTree5                          plain",
        "AshlandsTree6                          plain",
        "YggaShoot1                             plain",
        "YggaShoot2                             plain",
        "YggaShoot3                             plain",
        "YggaShoot_small1                       plain",
        "Bush01                                 plain",
        "Bush01_heath                           plain",
        "Bush01_deepnorth                       plain",
        "Bush02_en                              plain",
        "shrub_2                                plain",
        "AshlandsBush1                          plain",
        "AshlandsBush2                          plain",
        "root07                                 plain",
        "root08                                 plain",
        "rock1                                  plain",
        "rock1_mountain                         plain",
        "rock3_mountain                         plain",
        "rock4_coast                            plain",
        "Rock_3                                 plain",
        "Rock_3_deepnorth                       plain",
        "Rock_4                                 plain",
        "Rock_4_deepnorth                       plain",
        "Rock_7                                 plain",
        "Rock_7_meadows                         plain",
        "Rock_7_deepnorth                       plain",
        "ice1                                   plain",
        "ice_rock1                              plain",
        "IceShard_01                            plain",
        "IceShard_02                            plain",
        "IceShard_03                            plain",
        "IceShard_04                            plain",
        "IceShard_05                            plain",
        "IceShard_06                            plain",
        "grausten_pile                          plain",
        "stone_pile                             plain",
        "blackmarble_pile                       plain",
        "RaspberryBush                          plain    pick=Raspberry",
        "BlueberryBush                          plain    pick=Blueberries",
        "CloudberryBush                         plain    pick=Cloudberry",
        "LingonberryBush                        plain    pick=Cloudberry",
        "Pickable_Barley                        plain    pick=Barley",
        "Pickable_Barley_Wild                   plain    pick=Barley",
        "Pickable_Flax                          plain    pick=Flax",
        "Pickable_Flax_Wild                     plain    pick=Flax",
        "Pickable_Carrot                        plain    pick=Carrot",
        "Pickable_Turnip                        plain    pick=Turnip",
        "Pickable_Dandelion                     plain    pick=Dandelion",
        "Pickable_Thistle                       plain    pick=Thistle",
        "Pickable_Mushroom                      plain    pick=Mushroom",
        "Pickable_Mushroom_JotunPuffs           plain    pick=MushroomJotunPuffs",
        "Pickable_Mushroom_Magecap              plain    pick=MushroomMagecap",
        "Pickable_Fiddlehead                    plain    pick=Fiddleheadfern",
        "Pickable_SmokePuff                     plain    pick=SmokePuff",
        "Pickable_Branch                        plain    pick=Wood",
        "Pickable_Branch_Snow                   plain    pick=Wood",
        "Pickable_Flint                         plain    pick=Flint",
        "Pickable_Stone                         plain    pick=Stone",
        "Pickable_BlackCoreStand                plain    pick=BlackCore",
        "Pickable_DvergrLantern                 plain    pick=Lantern",
        "Pickable_DvergrStein                   plain    pick=Tankard",
        "Pickable_ForestCryptRemains01          plain    pick=BoneFragments",
        "Pickable_ForestCryptRemains02          plain    pick=BoneFragments",
        "Pickable_ForestCryptRemains03          plain    pick=BoneFragments",
        "RuneStone_Meadows                      plain    rune",
        "RuneStone_Swamps                       plain    rune",
        "RuneStone_Plains                       plain    rune",
        "RuneStone_Mistlands                    plain    rune",
        "RuneStone_Ashlands                     plain    rune",
        "RuneStone_DeepNorth                    plain    rune",
        "TreasureChest_meadows                  plain    chest",
        "TreasureChest_heath                    plain    chest",
        "TreasureChest_swamp                    plain    chest",
        "TreasureChest_mountains                plain    chest",
        "TreasureChest_plains_stone             plain    chest",
        "TreasureChest_dvergrtower              plain    chest",
        "TreasureChest_charredfortress          plain    chest",
        "TreasureChest_deepnorth_village        plain    chest",
        "CargoCrate                             plain    chest",
        "barrell                                plain    destruct",
        "barrell_static                         plain",
        "ashland_pot1_green                     plain    destruct",
        "ashland_pot1_red                       plain    destruct",
        "ashland_pot2_green                     plain    destruct",
        "ashland_pot2_red                       plain    destruct",
        "ashland_pot3_red                       plain    destruct",
        "Beehive                                plain    destruct",
        "SeekerEgg                              plain    destruct",
        "Spawner_GreydwarfNest                  plain    destruct spawner",
        "BonePileSpawner_swamp                  plain    destruct spawner",
        "GraveStone_CharredTwitcherNest         plain    destruct spawner",
        "bone_stack                             plain",
        "skull_pile                             plain",
        "treasure_pile                          plain",
        "treasure_stack                         plain",
        "crypt_skeleton_laying                  plain",
        "FrozenGD                               plain",
        "FrozenSkeleton_Pose1                   plain",
        "FrozenSkeleton_Pose2                   plain",
        "giant_ribs                             plain",
        "giant_skull                            plain",
        "MountainGraveStone01                   plain",
        "StatueFreya                            plain",
        "StatueThor                             plain",
        "StatueThor_broken_bottom               plain",
        "shipwreck_karve_bow                    plain",
        "shipwreck_karve_stern                  plain",
        "shipwreck_karve_bottomboards           plain",
        "shipwreck_vikingship_front             plain",
        "shipwreck_vikingship_rear              plain",
        "shipwreck_vikingship_mast1             plain",
        "marker01                               plain",
        "marker02                               plain",
        "ForceField                             plain    local",
        // effects: local objects without a collider (aoe: with an Aoe, and the status effect it gives)
        "staff_shield_aoe                       fx       aoe=Staff_shield",
        "bonemass_aoe                           fx       aoe",
        "FenringIceNova_aoe                     fx       aoe",
        "troll_groundslam_aoe                   fx       aoe",
        "lightningAOE                           fx       aoe",
        "fallenvalkyrie_feather_projectile      fx       projectile",
        "fx_JotunWitch_Dodge                    fx",
        "fx_WaterImpact_Big                     fx",
        "fx_fenring_icenova                     fx",
        "fx_float_hitwater                      fx",
        "fx_footstep_water                      fx",
        "fx_frostcloud                          fx",
        "fx_guardstone_activate                 fx",
        "fx_land_water                          fx",
        "fx_raven_despawn                       fx",
        "fx_summon_spirit_spawn                 fx",
        "sfx_FireAddFuel                        fx",
        "sfx_HammerHit                          fx",
        "sfx_MeadBurp                           fx",
        "sfx_StaffLightning_charge              fx",
        "sfx_build_hammer_metal                 fx",
        "sfx_build_hammer_stone                 fx",
        "sfx_build_hammer_wood                  fx",
        "sfx_deepnorth_gate_activate            fx",
        "sfx_dverger_ice_aoe_start              fx",
        "sfx_fallenvalkyrie_attack_spin_charge  fx",
        "sfx_fallenvalkyrie_attack_spit_charge  fx",
        "sfx_frozenking_spirit_death            fx",
        "sfx_ghost_death                        fx",
        "sfx_ice_destroyed                      fx",
        "sfx_jotunwitch_dodge                   fx",
        "sfx_land_water                         fx",
        "sfx_metal_blocked                      fx",
        "sfx_odin_despawn                       fx",
        "sfx_offering                           fx",
        "sfx_pickable_pick                      fx",
        "sfx_raven_kaw                          fx",
        "sfx_rock_destroyed                     fx",
        "sfx_sledge_iron_hit                    fx",
        "sfx_sledge_swing                       fx",
        "sfx_spawn                              fx",
        "sfx_valkyrie_flapwing                  fx",
        "sfx_wraith_death                       fx",
        "vfx_DraugrSpawn                        fx",
        "vfx_Frost                              fx",
        "vfx_Place_stone_wall_2x1               fx",
        "vfx_SawDust                            fx",
        "vfx_WaterImpact_Karve                  fx",
        "vfx_WaterImpact_Raft                   fx",
        "vfx_WaterImpact_VikingShip             fx",
        "vfx_Wet                                fx",
        "vfx_blob_death                         fx",
        "vfx_frosttroll_hit                     fx",
        "vfx_ghost_death                        fx",
        "vfx_ghost_spawn                        fx",
        "vfx_ice_destroyed                      fx",
        "vfx_icecube_destroyed                  fx",
        "vfx_odin_despawn                       fx",
        "vfx_prespawn                           fx",
        "vfx_raven_feathers                     fx",
        "vfx_serpent_death                      fx",
        "vfx_sledge_iron_hit                    fx",
        "vfx_spawn                              fx",
        "vfx_spawn_large                        fx",
        "vfx_water_surface_fish                 fx",
        "vfx_wraith_death                       fx",
    };

    // Vanilla locations the mod finds or clones by name: name, [dungeon], then child paths it reads. Placed nowhere
    // (quantity 0). A dungeon entrance has an interior, a levelled spot, a way in (Teleport) and a DungeonGenerator.
    public static readonly string[] Locations =
    {
        "Crypt2                        dungeon",
        "Crypt3                        dungeon",
        "Crypt4                        dungeon",
        "SunkenCrypt1                  dungeon",
        "SunkenCrypt2                  dungeon",
        "SunkenCrypt3                  dungeon",
        "SunkenCrypt4                  dungeon",
        "Mistlands_DvergrTownEntrance1 dungeon",
        "Mistlands_DvergrTownEntrance2 dungeon",
        "MorkBorg                      dungeon exterior/Morkhalla_jotun_gate",
        "TheDarkestHole                dungeon",
        "DN_gammeltrollFrac01          TrollFrost_Frac_legs",
        "DN_gammeltrollFrac02          TrollFrost_Frac_arm",
        "FaderLocation                 center",
        "GDKing                        offeraltar_gdking platforms/StonePillarTall/StonePillar",
        "Runestone_Meadows             Runestone",
    };

    // Status effects the mod reads from ObjectDB: name, type and how long it lasts (none: until taken off).
    public static readonly string[] StatusEffects =
    {
        "Wet          SE_Stats 120",
        "Cold         SE_Stats",
        "Frost        SE_Stats",
        "Rested       SE_Rested",
        "Staff_shield SE_Shield",
        "GP_Eikthyr   StatusEffect",
        "GP_TheElder  StatusEffect",
        "GP_Bonemass  StatusEffect",
        "GP_Moder     StatusEffect",
    };

    private static GameObject root;
    private static readonly List<GameObject> prefabs = new List<GameObject>();
    private static readonly List<GameObject> items = new List<GameObject>();
    private static readonly List<StatusEffect> effects = new List<StatusEffect>();
    private static readonly List<ZoneSystem.ZoneLocation> locations = new List<ZoneSystem.ZoneLocation>();
    private static Mesh mesh;
    private static Material material;
    private static Material skin;
    private static Sprite icon;

    /// <summary>Every placeholder prefab, items included (ZNetScene's).</summary>
    public static List<GameObject> Prefabs
    {
        get { Make(); return prefabs; }
    }

    /// <summary>The item prefabs (ObjectDB's).</summary>
    public static List<GameObject> Items
    {
        get { Make(); return items; }
    }

    public static List<StatusEffect> Effects
    {
        get { Make(); return effects; }
    }

    public static List<ZoneSystem.ZoneLocation> ZoneLocations
    {
        get { Make(); return locations; }
    }

    // Made once under an inactive root, so nothing on them wakes; made again once Engine.Reset has destroyed them.
    private static void Make()
    {
        if (root) return;
        prefabs.Clear();
        items.Clear();
        effects.Clear();
        locations.Clear();
        root = new GameObject("_VanillaPrefabs");
        root.SetActive(false);
        // The placeholder mesh has bounds one unit across but no vertices or triangles, so every
        // renderer given it draws nothing, unlike the host game's modelled prefabs.
        mesh = new Mesh { name = "Placeholder", bounds = new Bounds(Vector3.zero, Vector3.one) };
        material = new Material(Shader.Find("Standard")) { name = "Placeholder" };
        // A creature's skin has a texture of its own, as the host's creature materials do.
        skin = new Material(Shader.Find("Standard")) { name = "PlaceholderSkin", mainTexture = new Texture2D(4, 4) { name = "PlaceholderSkin" } };
        // This single blank sprite is the icon of every item, piece and status effect, so none of
        // them can be told apart by icon as the host game's can.
        icon = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
        icon.name = "Placeholder";

        var byName = new Dictionary<string, GameObject>();
        var links = new List<KeyValuePair<Component, string>>();
        foreach (string line in List)
        {
            GameObject prefab = MakePrefab(Fields(line), links);
            byName[prefab.name] = prefab;
        }
        // What one placeholder takes from another: a pickable's item, a fire's fuel, a fish's bait (at one in two).
        foreach (KeyValuePair<Component, string> link in links)
        {
            byName.TryGetValue(link.Value, out GameObject other);
            ItemDrop drop = other != null ? other.GetComponent<ItemDrop>() : null;
            if (link.Key is Pickable pickable) pickable.m_itemPrefab = other;
            else if (link.Key is Fireplace fire) fire.m_fuelItem = drop;
            else if (link.Key is Fish fish) fish.m_baits.Add(new Fish.BaitSetting { m_bait = drop, m_chance = 0.5f });
        }
        foreach (string line in StatusEffects) effects.Add(MakeStatusEffect(Fields(line)));
        foreach (string line in Locations) locations.Add(MakeLocation(Fields(line)));
    }

    private static string[] Fields(string line) => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

    private static bool Has(string[] f, string flag) => Array.IndexOf(f, flag) >= 2;

    // The value of a "flag=value" field; null without the flag, "" with the bare flag.
    private static string Value(string[] f, string flag)
    {
        for (int i = 2; i < f.Length; i++)
        {
            if (f[i] == flag) return "";
            if (f[i].StartsWith(flag + "=")) return f[i].Substring(flag.Length + 1);
        }
        return null;
    }

    private static float Number(string[] f, int index, float otherwise) =>
        f.Length > index && float.TryParse(f[index], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float n) ? n : otherwise;

    private static GameObject MakePrefab(string[] f, List<KeyValuePair<Component, string>> links)
    {
        string name = f[0], kind = f[1], token = name.ToLowerInvariant();
        GameObject go = New(name, root.transform);
        if (kind != "fx" && !Has(f, "local")) go.AddComponent<ZNetView>().m_persistent = true;
        if (kind != "creature" && kind != "fx")
        {
            // An item's look hangs on its "attach" child, which item stands show.
            Look(kind == "item" ? New("attach", go.transform) : go);
            go.AddComponent<BoxCollider>();
        }
        switch (kind)
        {
            case "item":
                MakeItem(go, f);
                break;
            case "piece":
                go.AddComponent<Piece>().m_name = "$piece_" + (token.StartsWith("piece_") ? token.Substring(6) : token);
                go.GetComponent<Piece>().m_icon = icon;
                go.AddComponent<WearNTear>().m_health = Number(f, 2, 400f);
                break;
            case "creature":
                MakeCreature(go, f);
                break;
        }

        if (Has(f, "fire"))
        {
            // Every fire is queued to burn Wood here, torches and braziers included, though
            // several of the host game's fires take other fuel.
            Fireplace fire = go.AddComponent<Fireplace>();
            fire.m_name = "$piece_fire";
            fire.m_enabledObject = New("_enabled", go.transform);
            fire.m_enabledObject.AddComponent<Light>();
            links.Add(new KeyValuePair<Component, string>(fire, "Wood"));
        }
        // Snap points: a 45° roof's lower and upper edges (downhill +z), a ridge's two eaves, a sconce's peg on its wall.
        if (Has(f, "roof")) Snaps(go, new Vector3(-1f, -1f, 1f), new Vector3(1f, -1f, 1f), new Vector3(-1f, 1f, -1f), new Vector3(1f, 1f, -1f));
        if (Has(f, "ridge")) Snaps(go, new Vector3(-1f, -0.5f, -1f), new Vector3(1f, -0.5f, -1f), new Vector3(-1f, -0.5f, 1f), new Vector3(1f, -0.5f, 1f));
        if (Has(f, "wall"))
        {
            Snaps(go, new Vector3(0f, 0f, -0.5f));
            Fireplace sconce = go.GetComponent<Fireplace>();
            if (sconce != null) sconce.m_enabledObject.transform.localPosition = new Vector3(0f, 0.3f, 0.35f);
        }
        if (Has(f, "chest")) go.AddComponent<Container>().m_name = "$piece_chest";
        if (Has(f, "door"))
        {
            go.AddComponent<Door>().m_name = "$piece_door";
            Look(New("door", go.transform));
        }
        if (Has(f, "bed")) go.AddComponent<Bed>().m_spawnPoint = New("spawnpoint", go.transform).transform;
        if (Has(f, "chair")) go.AddComponent<Chair>().m_attachPoint = New("attachpoint", go.transform).transform;
        if (Has(f, "stand"))
        {
            ItemStand stand = go.AddComponent<ItemStand>();
            stand.m_name = "$piece_itemstand";
            stand.m_attachOther = New("attach_other", go.transform).transform;
        }
        if (Has(f, "craft"))
        {
            CraftingStation station = go.AddComponent<CraftingStation>();
            station.m_name = "$piece_" + token;
            station.m_haveFireObject = New("have_fire", go.transform);
            station.m_haveFireObject.SetActive(false);
        }
        if (Has(f, "cook"))
        {
            CookingStation cook = go.AddComponent<CookingStation>();
            cook.m_name = "$piece_cookingstation";
            cook.m_slots = new[] { New("slot0", go.transform).transform, New("slot1", go.transform).transform, New("slot2", go.transform).transform };
        }
        if (Has(f, "ferment"))
        {
            Fermenter fermenter = go.AddComponent<Fermenter>();
            fermenter.m_name = "$piece_fermenter";
            fermenter.m_topObject = New("top", go.transform);
            fermenter.m_fermentingObject = New("fermenting", go.transform);
            fermenter.m_readyObject = New("ready", go.transform);
        }
        if (Has(f, "feast"))
        {
            go.AddComponent<Feast>().m_feastParts.Add(new Feast.FeastPart
            {
                m_onAboveEquals = New("full", go.transform),
                m_onBelow = New("eaten", go.transform),
                m_threshold = 0.5f,
            });
        }
        if (Has(f, "offer")) go.AddComponent<OfferingBowl>();
        if (Has(f, "ward")) go.AddComponent<PrivateArea>();
        if (Has(f, "portal"))
        {
            TeleportWorld portal = go.AddComponent<TeleportWorld>();
            portal.m_model = go.GetComponent<MeshRenderer>();
            portal.m_target_found = New("target_found", go.transform).AddComponent<EffectFade>();
            GameObject way = New("trigger", go.transform);
            way.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            BoxCollider volume = way.AddComponent<BoxCollider>();
            volume.isTrigger = true;
            volume.size = new Vector3(2f, 3f, 1f);
            way.AddComponent<TeleportWorldTrigger>();
        }
        if (Has(f, "ship"))
        {
            Ship ship = go.AddComponent<Ship>();
            ship.m_sailObject = New("sail", go.transform);
            ship.m_body = go.AddComponent<Rigidbody>();
        }
        // The Trader keeps its default, empty wares and sayings lists. The store therefore opens
        // with nothing for sale, and every Say call returns without a word, unlike the host game's
        // stocked trader.
        if (Has(f, "trader")) go.AddComponent<Trader>();
        if (Has(f, "rune")) go.AddComponent<RuneStone>().m_name = "$piece_rune";
        // Every destructible gets the same 50 health, whatever it is.
        if (Has(f, "destruct")) go.AddComponent<Destructible>().m_health = 50f;
        // The SpawnArea keeps its default, empty spawn list, so these nests and spawners are
        // present but spawn nothing.
        if (Has(f, "spawner")) go.AddComponent<SpawnArea>();
        string pick = Value(f, "pick");
        if (pick != null) links.Add(new KeyValuePair<Component, string>(go.AddComponent<Pickable>(), pick));
        // Every fish is linked to FishingBait alone (at one in two), so FishingBaitOcean is never
        // a bait for any fish here.
        if (Has(f, "fish")) links.Add(new KeyValuePair<Component, string>(go.GetComponent<Fish>(), "FishingBait"));
        string aoe = Value(f, "aoe");
        if (aoe != null) go.AddComponent<Aoe>().m_statusEffect = aoe;
        if (Has(f, "projectile")) go.AddComponent<Projectile>();

        prefabs.Add(go);
        return go;
    }

    private static void MakeItem(GameObject go, string[] f)
    {
        go.AddComponent<Rigidbody>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + go.name.ToLowerInvariant();
        shared.m_description = shared.m_name + "_description";
        shared.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), f[2]);
        shared.m_maxStackSize = (int)Number(f, 3, 1f);
        shared.m_icons = new[] { icon };
        drop.m_itemData.m_durability = shared.m_maxDurability;
        // Gear wears and weapons hit: a plain number each, by kind.
        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                bool two = shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
                shared.m_useDurability = true;
                shared.m_animationState = two ? ItemDrop.ItemData.SharedData.AnimationState.TwoHanded
                    : shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ? ItemDrop.ItemData.SharedData.AnimationState.Torch
                    : ItemDrop.ItemData.SharedData.AnimationState.OneHanded;
                // Spears pierce; the rest cut.
                if (go.name.StartsWith("Spear")) shared.m_damages.m_pierce = 20f;
                else shared.m_damages.m_slash = two ? 40f : 20f;
                shared.m_attack.m_attackAnimation = two ? "swing_longsword" : "swing_sword";
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                shared.m_useDurability = true;
                shared.m_animationState = ItemDrop.ItemData.SharedData.AnimationState.Shield;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
                shared.m_useDurability = true;
                // Every armour piece gives the same 4 armour, from rags to flametal.
                shared.m_armor = 4f;
                shared.m_armorMaterial = material;
                break;
        }
        if (Has(f, "fish"))
        {
            // A fish comes in levels (its stars).
            shared.m_maxQuality = 5;
            Fish fish = go.AddComponent<Fish>();
            fish.m_name = shared.m_name;
            fish.m_itemDrop = drop;
            fish.m_pickupItem = go;
        }
        items.Add(go);
    }

    private static void MakeCreature(GameObject go, string[] f)
    {
        bool player = go.name == "Player";
        Character character = player ? go.AddComponent<Player>()
            : Has(f, "char") ? go.AddComponent<Character>() : go.AddComponent<Humanoid>();
        character.m_name = player ? "Human" : "$enemy_" + go.name.ToLowerInvariant();
        character.m_health = Number(f, 2, 10f);
        character.m_faction = (Character.Faction)Enum.Parse(typeof(Character.Faction), f[3]);
        go.AddComponent<Rigidbody>();
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        // Bodies are on the character layer, which the game's ground casts leave out.
        go.layer = LayerMask.NameToLayer("character");
        GameObject visual = New("Visual", go.transform);
        SkinnedMeshRenderer look = visual.AddComponent<SkinnedMeshRenderer>();
        look.sharedMesh = mesh;
        look.sharedMaterial = skin;
        visual.AddComponent<Animator>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        if (character is Humanoid humanoid)
        {
            VisEquipment looks = go.AddComponent<VisEquipment>();
            looks.m_isPlayer = player;
            looks.m_bodyModel = look;
            // A creature's attack is an item it holds: it hits for a twentieth of its health.
            // attacks=<a>,<b> gives it one such item per name, the last one held.
            if (!player)
            {
                string[] names = (Value(f, "attacks") ?? "attack").Split(',');
                humanoid.m_defaultItems = new GameObject[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    GameObject attack = MakePrefab(new[] { go.name + "_" + names[i], "item", "OneHandedWeapon" }, null);
                    ItemDrop drop = attack.GetComponent<ItemDrop>();
                    drop.m_itemData.m_shared.m_useDurability = false;
                    // For example, Greydwarf's 40 health gives 2, which is raised to 5; Draugr's
                    // 100 gives exactly 5; Bjorn's 1000 gives 50; and Fader's 12500 gives 625,
                    // which is capped at 80.
                    drop.m_itemData.m_shared.m_damages.m_slash = Mathf.Clamp(character.m_health / 20f, 5f, 80f);
                    drop.m_itemData.m_shared.m_attack.m_attackAnimation = "attack";
                    drop.m_itemData.m_shared.m_attack.m_attackRange = 2f;
                    drop.m_itemData.m_shared.m_aiAttackRange = 2f;
                    humanoid.m_defaultItems[i] = attack;
                }
            }
        }
        if (!player)
        {
            // The dvergr keep the peace until angered.
            go.AddComponent<MonsterAI>().m_aggravatable = character.m_faction == Character.Faction.Dverger;
            go.AddComponent<CharacterDrop>();
            // Its body left when it dies (<name>_ragdoll), in the creature's skin.
            GameObject ragdoll = New(go.name + "_ragdoll", root.transform);
            ragdoll.AddComponent<ZNetView>();
            SkinnedMeshRenderer remains = New("Visual", ragdoll.transform).AddComponent<SkinnedMeshRenderer>();
            remains.sharedMesh = mesh;
            remains.sharedMaterial = skin;
            ragdoll.AddComponent<Ragdoll>();
            prefabs.Add(ragdoll);
            character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll, m_enabled = true } };
        }
        if (Has(f, "tame")) go.AddComponent<Tameable>();
    }

    private static StatusEffect MakeStatusEffect(string[] f)
    {
        StatusEffect effect;
        switch (f[1])
        {
            case "SE_Stats": effect = ScriptableObject.CreateInstance<SE_Stats>(); break;
            case "SE_Rested": effect = ScriptableObject.CreateInstance<SE_Rested>(); break;
            case "SE_Shield": effect = ScriptableObject.CreateInstance<SE_Shield>(); break;
            default: effect = ScriptableObject.CreateInstance<StatusEffect>(); break;
        }
        effect.name = f[0];
        effect.m_name = "$se_" + f[0].ToLowerInvariant() + "_name";
        effect.m_icon = icon;
        effect.m_ttl = Number(f, 2, 0f);
        return effect;
    }

    private static ZoneSystem.ZoneLocation MakeLocation(string[] f)
    {
        GameObject go = New(f[0], root.transform);
        Location location = go.AddComponent<Location>();
        location.m_exteriorRadius = 20f;
        for (int i = 1; i < f.Length; i++)
        {
            if (f[i] == "dungeon") continue;
            Transform at = go.transform;
            foreach (string part in f[i].Split('/'))
            {
                Transform next = at.Find(part);
                at = next != null ? next : New(part, at).transform;
            }
            Look(at.gameObject);
        }
        if (Array.IndexOf(f, "dungeon") > 0)
        {
            // The entrance on a levelled spot, its way in facing +z, and the interior far above.
            Look(New("Entrance", go.transform));
            GameObject door = New("Teleport", go.transform);
            door.transform.localPosition = new Vector3(0f, 0.5f, 3f);
            door.AddComponent<Teleport>();
            TerrainModifier level = New("Terrain", go.transform).AddComponent<TerrainModifier>();
            level.m_level = true;
            level.m_levelRadius = 6f;
            level.m_smooth = true;
            level.m_smoothRadius = 9f;
            level.m_square = false;
            GameObject interior = New("Interior", go.transform);
            interior.transform.localPosition = new Vector3(0f, 5000f, 0f);
            location.m_hasInterior = true;
            location.m_interiorRadius = 64f;
            location.m_interiorEnvironment = "Crypt";
            location.m_interiorTransform = interior.transform;
            location.m_generator = interior.AddComponent<DungeonGenerator>();
        }
        return new ZoneSystem.ZoneLocation
        {
            m_prefabName = go.name,
            m_prefab = new SoftReference<GameObject>(go),
            m_quantity = 0,
            m_exteriorRadius = location.m_exteriorRadius,
            m_interiorRadius = location.m_interiorRadius,
        };
    }

    private static GameObject New(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static void Snaps(GameObject go, params Vector3[] points)
    {
        foreach (Vector3 point in points)
        {
            GameObject snap = New("_snappoint", go.transform);
            snap.tag = "snappoint";
            snap.transform.localPosition = point;
        }
    }

    // A blank look: a unit cube's mesh and a blank material.
    private static void Look(GameObject go)
    {
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
}
