using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using IslandsOfValheim;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 16 and 17: Ketill's fight, and the final arena's keepers Grímr, Ormr and Hafdís.</summary>
    public class BossTests
    {
        // ---- what the tests see: the blows that reach the local player

        private struct Blow
        {
            public string From;
            public HitData.DamageTypes Damage;
            public float Push;
            public int Effect;
        }

        private static readonly List<Blow> taken = new List<Blow>();

        private static void Taken(Character __instance, HitData hit)
        {
            if (__instance != Player.m_localPlayer || hit == null) return;
            Character from = hit.GetAttacker();
            taken.Add(new Blow
            {
                From = from != null ? Utils.GetPrefabName(from.gameObject) : "",
                Damage = hit.m_damage,
                Push = hit.m_pushForce,
                Effect = hit.m_statusEffectHash,
            });
        }

        /// <summary>A fresh game whose player can take a long fight, with the blows he takes recorded.</summary>
        private static Player Start()
        {
            Player player = World.Start();
            player.SetMaxHealth(100000f);
            player.SetHealth(100000f);
            taken.Clear();
            new Harmony("tests.boss").Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                postfix: new HarmonyMethod(typeof(BossTests), nameof(Taken)));
            return player;
        }

        private static void Run(float seconds) => Engine.RunFor(seconds, 0.1f);

        private static Vector3 Islet(string name) =>
            ZoneSystem.instance.GetLocationList().First(l => l.m_location.m_prefabName == name).m_position;

        private static List<Character> Alive(string prefab) =>
            Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab).ToList();

        private static int Stage(Character c, string key) => c.GetComponent<ZNetView>().GetZDO().GetInt(key);

        /// <summary>The player strikes: a plain blunt blow through the host's Character.Damage.</summary>
        private static void Strike(Player player, Character target, float share)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = target.GetMaxHealth() * share;
            hit.m_point = target.transform.position;
            hit.SetAttacker(player);
            target.Damage(hit);
        }

        private static bool Shown(string token) =>
            MessageHud.instance.m_shown.Any(m => m.Value.Contains(Localization.instance.Localize(token)));

        private static bool Exists(string prefab) =>
            Object.FindObjectsOfType<Transform>().Any(t => t.parent == null && Utils.GetPrefabName(t.gameObject) == prefab);

        // ---- job 16

        [Fact]
        public void KetillRisesFromHisSpawnerFightsInStagesAndDropsTheFirstFragment()
        {
            Player player = Start();
            Assert.Empty(Alive(Story.Ketill));
            player.TeleportTo(Islet(Story.KetillIslet) + Vector3.up * 5f, Quaternion.identity, true);
            Run(3f);

            Character ketill = Assert.Single(Alive(Story.Ketill));
            Assert.True(ketill.IsBoss());
            Assert.True(EnemyHud.instance.m_huds.ContainsKey(ketill));
            int draugr = Alive("Draugr").Count + Alive("Draugr_Ranged").Count;

            // Past two thirds of his health his crew rise around him.
            Strike(player, ketill, 0.4f);
            Run(3f);
            Assert.Equal(1, Stage(ketill, "IoV_KetillStage"));
            Assert.Equal(draugr + 3, Alive("Draugr").Count + Alive("Draugr_Ranged").Count);

            // Past a third the curse: the storm, a quicker pace, bolts; his swings slam and poison.
            Strike(player, ketill, 0.3f);
            Run(15f);
            Assert.Equal(2, Stage(ketill, "IoV_KetillStage"));
            Assert.Equal("ThunderStorm", EnvMan.instance.m_forceEnv);
            List<Blow> his = taken.Where(b => b.From == Story.Ketill).ToList();
            Assert.Contains(his, b => b.Damage.m_blunt == 32f);          // the tide slam
            Assert.Contains(his, b => b.Damage.m_lightning == 40f);      // a bolt
            Assert.Contains(his, b => b.Damage.m_slash > 0f && b.Damage.m_poison == 20f); // the blade
            // He is no keeper: his blows push in full.
            Assert.Contains(his, b => b.Damage.m_slash > 0f && b.Push == 30f);

            Strike(player, ketill, 1f);
            Assert.True(ketill == null || ketill.IsDead());
            Assert.True(Exists(KetillBoss.LastLight));
            Run(6f);
            Assert.True(Shown("$iov_ketill_death"));
            Assert.Equal("", EnvMan.instance.m_forceEnv);
            Assert.DoesNotContain(Character.GetAllCharacters(), c => !c.IsDead() && c.name.StartsWith("Draugr")
                && Vector3.Distance(c.transform.position, player.transform.position) < 30f);
            Assert.Single(Object.FindObjectsOfType<ItemDrop>(), i => Utils.GetPrefabName(i.gameObject) == Story.Piece1);
            Assert.Empty(Engine.Exceptions);
        }

        // ---- job 17

        /// <summary>The player at the arena, with the tale's earlier steps done as the given keys say.</summary>
        private static FinalArena Arena(Player player, params string[] keys)
        {
            foreach (string key in keys) ZoneSystem.instance.SetGlobalKey(key);
            player.TeleportTo(Islet(Story.Arena) + Vector3.up * 5f, Quaternion.identity, true);
            Run(1f);
            return Object.FindObjectsOfType<FinalArena>().Single();
        }

        private static Vector3 Hollow(FinalArena arena, int keeper)
        {
            Vector4 h = IsletBuilder.ArenaHollows[keeper + 1];
            return arena.transform.position + arena.transform.rotation * new Vector3(h.x, h.w, h.y);
        }

        private static bool Iced(string key) =>
            Object.FindObjectsOfType<FinalArenaGate>().Single(g => g.key == key).transform.Find("Ice").gameObject.activeSelf;

        [Fact]
        public void TheKeepersComeInTurnAndGrimrFightsWithShieldRageAndFrost()
        {
            Player player = Start();
            FinalArena arena = Arena(player);

            // Before the ashes are done the arena only tells the player to wait.
            player.transform.position = Hollow(arena, 0);
            Run(8f);
            Assert.Empty(Alive(Story.Grimr));
            Assert.True(Shown("$iov_arena_waiting"));

            // Then Ormr's hollow brings no one while Grímr still stands; Grímr's brings him.
            ZoneSystem.instance.SetGlobalKey(Story.AshesDone);
            player.transform.position = Hollow(arena, 1);
            Run(4f);
            Assert.Empty(Alive(Story.OrmrBoss));
            player.transform.position = Hollow(arena, 0);
            Run(4f);
            Character grimr = Assert.Single(Alive(Story.Grimr));
            Assert.True(grimr.IsBoss());
            Assert.Equal(2, grimr.GetLevel());
            float pace = grimr.m_speed;

            // At three quarters his shield.
            Strike(player, grimr, 0.26f);
            Run(1f);
            Assert.Equal(1, Stage(grimr, "IoV_GrimrStage"));
            Assert.True(grimr.GetSEMan().HaveStatusEffect("IoV_SE_GrimrShield".GetStableHashCode()));

            // The shield takes the first 400 of the next blows.
            float health = grimr.GetHealth();
            Strike(player, grimr, 0.2f);
            Assert.Equal(health - 200f, grimr.GetHealth(), 1);

            // At half his rage, but not before ten seconds have passed since the last stage.
            Strike(player, grimr, 0.2f);
            Run(1f);
            Assert.Equal(1, Stage(grimr, "IoV_GrimrStage"));
            Run(10f);
            Assert.Equal(2, Stage(grimr, "IoV_GrimrStage"));
            Assert.Equal(pace * 1.3f, grimr.m_speed, 3);
            // His frost nova reaches the player and chills him.
            int chill = GrimrBoss.Chill.GetStableHashCode();
            Assert.Contains(taken, b => b.From == Story.Grimr && b.Damage.m_frost > 0f && b.Damage.m_slash == 0f && b.Effect == chill);

            // At a quarter the shield again; then his fall.
            Strike(player, grimr, 0.26f);
            Run(10f);
            Assert.Equal(3, Stage(grimr, "IoV_GrimrStage"));
            Assert.True(Iced(Story.GrimrDown));
            // Raging, his blade carries 20 frost and the chill; every blow of his pushes at a quarter of its 30.
            Assert.Contains(taken, b => b.From == Story.Grimr && b.Damage.m_slash > 0f && b.Damage.m_frost == 20f && b.Effect == chill);
            Assert.All(taken.Where(b => b.From == Story.Grimr), b => Assert.Equal(7.5f, b.Push, 3));
            Strike(player, grimr, 1f);
            Assert.True(Story.Key(Story.GrimrDown));
            Assert.True(Shown("$iov_grimr_death"));
            Run(2f);
            Assert.False(Iced(Story.GrimrDown));
            Assert.True(Iced(Story.OrmrDown));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void OrmrAndHafdisTakeTheirTurnsAndHafdisDropsTheSixthFragment()
        {
            Player player = Start();
            FinalArena arena = Arena(player, Story.AshesDone, Story.GrimrDown);

            // Ormr comes; once he has left, he comes again only after ten minutes.
            player.transform.position = Hollow(arena, 1);
            Run(8f);
            Character left = Assert.Single(Alive(Story.OrmrBoss));
            left.transform.position += Vector3.right * 300f;
            Run(4f);
            Assert.Single(Alive(Story.OrmrBoss));
            ZNet.instance.m_startTime += 600;
            Run(4f);
            Character ormr = Alive(Story.OrmrBoss).Single(c => c != left);

            // His shades at two thirds; the mist takes him and he comes out behind the player.
            Strike(player, ormr, 0.4f);
            Run(2f);
            Assert.Equal(1, Stage(ormr, "IoV_OrmrStage"));
            Assert.Equal(2, Alive(OrmrBossFight.Shade).Count);
            ZDO his = ormr.GetComponent<ZNetView>().GetZDO();
            bool wasHidden = false, cameOutBehind = false;
            for (int i = 0; i < 100 && !cameOutBehind; i++)
            {
                Engine.RunFrame(0.1f);
                bool hidden = his.GetBool("IoV_OrmrHidden");
                if (wasHidden && !hidden)
                    cameOutBehind = Utils.DistanceXZ(ormr.transform.position, player.transform.position - player.transform.forward * 2.5f) < 1f;
                wasHidden = hidden;
            }
            Assert.True(cameOutBehind);

            // At a third he feeds on what he deals.
            Strike(player, ormr, 0.3f);
            Run(1f);
            Assert.Equal(2, Stage(ormr, "IoV_OrmrStage"));
            float health = ormr.GetHealth();
            int blows = taken.Count(b => b.From == Story.OrmrBoss);
            Run(6f);
            Assert.True(taken.Count(b => b.From == Story.OrmrBoss) > blows);
            Assert.True(ormr.GetHealth() > health);

            Strike(player, ormr, 1f);
            Assert.True(Story.Key(Story.OrmrDown));
            Assert.True(Shown("$iov_ormr_death"));
            Run(2f);
            Assert.Empty(Alive(OrmrBossFight.Shade));
            Assert.False(Iced(Story.OrmrDown));

            // Hafdís comes peaceful and offers; struck, she fights.
            player.transform.position = Hollow(arena, 2);
            Run(4f);
            Character hafdis = Assert.Single(Alive(Story.Hafdis));
            Story.Keeper keeper = Story.KeeperOf(hafdis);
            Assert.NotEqual(keeper.Faction, hafdis.m_faction);
            Strike(player, hafdis, 0.4f);
            Run(2f);
            Assert.Equal(keeper.Faction, hafdis.m_faction);
            Assert.Equal(1, Stage(hafdis, "IoV_HafdisStage"));

            // Close by, her claws; near or far, the mark and the feathers falling on it.
            bool marked = false, feathers = false;
            void Look()
            {
                Run(0.5f);
                marked |= Exists(HafdisBoss.Mark);
                feathers |= Exists("fallenvalkyrie_feather_projectile");
            }
            for (int i = 0; i < 8; i++)
            {
                player.transform.position = hafdis.transform.position + hafdis.transform.forward * 1.5f;
                Look();
            }
            Assert.Contains(taken, b => b.From == Story.Hafdis && b.Damage.m_slash == HafdisBoss.ClawSlash);

            // Kept at a distance, her pull that wets the player.
            ZDO her = hafdis.GetComponent<ZNetView>().GetZDO();
            for (int i = 0; i < 24; i++)
            {
                // The player keeps his distance, within her reach.
                Vector3 away = player.transform.position - hafdis.transform.position;
                away.y = 0f;
                player.transform.position = hafdis.transform.position + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 8f;
                Look();
            }
            Assert.True(marked);
            Assert.True(feathers);
            Assert.True(her.GetInt("IoV_HafdisPulls") > 0);
            Assert.True(player.GetSEMan().HaveStatusEffect("Wet".GetStableHashCode()));

            Strike(player, hafdis, 1f);
            Assert.True(Story.Key(Story.HafdisDown));
            Assert.True(Shown("$iov_hafdis_death"));
            Assert.Single(Object.FindObjectsOfType<ItemDrop>(), i => Utils.GetPrefabName(i.gameObject) == Story.Piece6);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ARepaintedCreatureFallsInItsOwnColours()
        {
            Player player = Start();
            GameObject prefab = ZNetScene.instance.GetPrefab("IoV_Hafgufa");
            Material painted = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial;
            Character hafgufa = Object.Instantiate(prefab, player.transform.position + Vector3.forward * 20f, Quaternion.identity).GetComponent<Character>();
            Run(0.5f);
            Strike(player, hafgufa, 1f);
            Run(0.5f);

            Ragdoll body = Object.FindObjectsOfType<Ragdoll>().Single();
            Assert.Equal("Serpent_ragdoll", Utils.GetPrefabName(body.gameObject));
            Assert.Same(painted, body.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial);
            Assert.Equal("IoV_Hafgufa", body.GetComponent<ZNetView>().GetZDO().GetString("IoV_FellAs"));
            // Another creature's body keeps the plain skin.
            Character draugr = Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr"), player.transform.position + Vector3.back * 20f, Quaternion.identity).GetComponent<Character>();
            Run(0.5f);
            Strike(player, draugr, 1f);
            Run(0.5f);
            Ragdoll plain = Object.FindObjectsOfType<Ragdoll>().Single(r => r != body);
            Assert.Equal("PlaceholderSkin", plain.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial.name);
            // Keepers cast in other colours from one skin keep a texture each.
            Texture Skin(string keeper) => ZNetScene.instance.GetPrefab(keeper).GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial.mainTexture;
            Assert.NotSame(Skin(Story.Grimr), Skin(Story.Hafdis));
            Assert.Empty(Engine.Exceptions);
        }
    }
}
