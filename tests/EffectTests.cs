/*
 * Drives a running game through player actions and checks the cosmetic effects the plug-in
 * attaches to the local player. Each test opens a Game in a using block and equips ids through
 * Game.Save. It then triggers an action or a game mode and reads Game.Worn and the player's child
 * transforms, moving time on with Game.Wait or PlayerLoop.RunFrame. Act maps an action word to the
 * player call that fires it. The last test writes a legacy config into a fresh temporary directory
 * and starts the game over it twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BombRushMP.Plugin.Gamemodes;
using BRCGambling;
using Reptile;
using UnityEngine;
using WallPlant;
using Xunit;

namespace Tests
{
    public class EffectTests
    {
        /// <summary>
        /// Each row gives the action word for Act, the effect id to equip and the expected local
        /// position of its clone; Rail and Grab both expect the boost flames effect.
        /// </summary>
        [Theory]
        [InlineData("jump", "common_jump_dust", "(0.00, 0.00, 0.00)")]
        [InlineData("land", "common_land_puff", "(0.00, 0.00, 0.00)")]
        [InlineData("die", "epic_death_ghost", "(0.00, 1.00, 0.00)")]
        [InlineData("dance", "epic_emote_confetti", "(0.00, 2.20, 0.00)")]
        [InlineData("wallplant", "rare_wallplant_burst", "(0.00, 1.00, 0.00)")]
        [InlineData("Grind", "common_grind_sparks", "(0.00, 0.00, 0.00)")]
        [InlineData("Slide", "rare_slide_trail", "(0.00, 0.00, 0.00)")]
        [InlineData("Manual", "rare_manual_glow", "(0.00, 0.00, 0.00)")]
        [InlineData("Rail", "epic_boost_flames", "(0.00, 1.00, 0.00)")]
        [InlineData("Grab", "epic_boost_flames", "(0.00, 1.00, 0.00)")]
        [InlineData("SprayCrew", "common_spray_sparkle", "(0.00, 1.00, 0.00)")]
        public void ActionPlaysItsEquippedEffectForTwoSeconds(string action, string id, string at)
        {
            using (new Game())
            {
                // Acting before anything is equipped must leave nothing worn, so the clone checked
                // later comes from the equip and not from the action alone.
                Act(action);
                Assert.Empty(Game.Worn);
                Assert.True(Game.Save.TryEquip(id));
                Act(action);
                // Unity names an instantiated object after its prefab with "(Clone)" appended,
                // which is how the worn child is found under the player.
                string clone = EffectRegistry.Get(id).PrefabName + "(Clone)";
                Assert.Equal(new List<string> { clone }, Game.Worn);
                Assert.Equal(at, Game.Player.transform.Find(clone).localPosition.ToString());
                // The effect is still there at 1.9 s and gone by 2.1 s, which pins its lifetime to
                // two seconds within the 0.2 s step.
                Game.Wait(1.9f);
                Assert.Single(Game.Worn);
                Game.Wait(0.2f);
                Assert.Empty(Game.Worn);
            }
        }

        [Fact]
        public void AnotherPlayersJumpPlaysNothing()
        {
            using (new Game())
            {
                Game.Save.TryEquip("common_jump_dust");
                // The jump comes from a second player, so the effect equipped locally must not
                // appear on the local player.
                WorldHandler.instance.CreatePlayer("Other").Jump();
                Assert.Empty(Game.Worn);
            }
        }

        [Fact]
        public void GameModeRunsTheDuringGraceEffectFromStartToEnd()
        {
            using (new Game())
            {
                Game.Save.TryEquip("legendary_grace_aura");
                Game.Save.TryEquip("legendary_grace_fireworks");
                GraffitiRace race = new GraffitiRace();
                // Starting the race plays the fireworks at once; the second OnStart checks that a
                // repeated start still leaves a single aura.
                race.OnStart();
                Assert.Contains("GraceFireworks(Clone)", Game.Worn);
                race.OnStart();
                // After 2.1 s the fireworks have timed out like an action effect, while the aura
                // stays for as long as the race runs.
                Game.Wait(2.1f);
                Assert.Equal(new List<string> { "GraceAura(Clone)" }, Game.Worn);
                race.OnEnd(false);
                // The items are removed on the frame after OnEnd, so a frame is run before
                // checking.
                PlayerLoop.RunFrame();
                Assert.Empty(Game.Worn);
            }
        }

        [Fact]
        public void WornItemSitsAtTheHeadBoneAndFollowsItsPlacement()
        {
            using (new Game())
            {
                Game.Save.TryEquip("mythic_crown");
                Game.Save.TryEquip("legendary_halo");
                Transform head = Game.Player.GetComponentsInChildren<Transform>().First(t => t.name == "head");
                // The head bone is moved 0.4 sideways; after one frame the crown's world position
                // follows it to x 0.40, with y at 1.80.
                head.localPosition = new Vector3(0.4f, 0.3f, 0f);
                PlayerLoop.RunFrame();
                Transform crown = Game.Player.transform.Find("MythicCrown(Clone)");
                Assert.Equal("(0.40, 1.80, 0.00)", crown.position.ToString());
                Assert.Equal("#FFD700", crown.GetComponent<Renderer>().materials[0].color.ToString());
                // The halo is checked by local position, which stays at (0.00, 1.90, 0.00) with
                // the head moved.
                Assert.Equal("(0.00, 1.90, 0.00)", Game.Player.transform.Find("Halo(Clone)").localPosition.ToString());

                // An offset of 0.5 up and a scale of 2 lift the crown from y 1.80 to 2.30 and
                // scale it to 2 on every axis after one frame.
                Wearables.SetLocalAdjust("mythic_crown", new Placement { Offset = new Vector3(0f, 0.5f, 0f), Scale = 2f });
                PlayerLoop.RunFrame();
                Assert.Equal("(0.40, 2.30, 0.00)", crown.position.ToString());
                Assert.Equal("(2.00, 2.00, 2.00)", crown.localScale.ToString());

                // Loading another stage must re-attach both worn items, in the order they were
                // equipped.
                WorldHandler.Create("Next");
                PlayerLoop.RunFrame();
                Assert.Equal(new List<string> { "MythicCrown(Clone)", "Halo(Clone)" }, Game.Worn);
                Game.Save.Unequip("mythic_crown");
                PlayerLoop.RunFrame();
                Assert.Equal(new List<string> { "Halo(Clone)" }, Game.Worn);
            }
        }

        [Fact]
        public void OldMythicSettingsMigrateOnce()
        {
            // A fresh directory for each run keeps this config away from other tests.
            string dir = Path.Combine(Path.GetTempPath(), "brc-tests", Guid.NewGuid().ToString("N"));
            string cfg = Path.Combine(dir, "config", GamblingPlugin.GUID + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // Writes a config that holds only the legacy Mythic section, before the game first
            // loads it.
            File.WriteAllText(cfg, "[Mythic]\nHeightOffset = 2\n");
            using (new Game(dir: dir))
                Assert.Equal("0,0.5,0|0,0,0|1", CrownPlacement());
            // Once migrated, the legacy key is gone from the file.
            Assert.DoesNotContain("HeightOffset", File.ReadAllText(cfg));

            // A legacy key added again must not be read a second time, so the placement stays as
            // it was after the first run.
            File.AppendAllText(cfg, "[Mythic]\nHeightOffset = 3\n");
            using (new Game(dir: dir))
                Assert.Equal("0,0.5,0|0,0,0|1", CrownPlacement());
        }

        /// <summary>
        /// Reads the crown's placement from the loaded plug-in's config as its serialized string.
        /// </summary>
        private static string CrownPlacement() =>
            Chainloader.PluginInfos[GamblingPlugin.GUID].Instance.Config["Wearable placement", "mythic_crown"].GetSerializedValue();

        /// <summary>
        /// Runs the local player's code path for an action word; any word not listed is parsed as a
        /// Player.TrickType name, so an unknown word throws from Enum.Parse.
        /// </summary>
        private static void Act(string action)
        {
            Player player = Game.Player;
            switch (action)
            {
                case "jump": player.Jump(); break;
                case "land": player.OnLanded(); break;
                case "die": player.dieAbility.OnStartAbility(); break;
                case "dance": player.danceAbility.OnStartAbility(); break;
                case "wallplant": new WallPlantAbility(player).OnStartAbility(); break;
                // The manual effect is reached by switching to the equipped movestyle and doing a
                // Slide trick named "manual".
                case "Manual":
                    player.SwitchToEquippedMovestyle(true);
                    player.DoTrick(Player.TrickType.Slide, "manual", 0);
                    break;
                default: player.DoTrick(Enum.Parse<Player.TrickType>(action), action, 0); break;
            }
        }
    }
}
