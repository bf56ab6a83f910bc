/*
 * Exercises the gambling save through the Game harness. Each test builds a Game from save JSON,
 * drives the phone menu by pressing row labels, and checks the rendered rows and GamblingSaveData
 * fields. The tests cover equip limits and selling, REP bookkeeping, reloading from the same
 * directory, and recovery from unreadable JSON.
 */
using System.Text.Json;
using BombRushMP.Mono.Runtime;
using BRCGambling;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SaveDataTests
    {
        /// <summary>Save JSON written with ' for ".</summary>
        internal static string Json(string text) => text.Replace('\'', '"');

        const string Six = "'common_jump_dust','common_land_puff','common_spray_sparkle','common_grind_sparks','rare_manual_glow','rare_slide_trail'";
        /// <summary>
        /// Four is the first four entries of Six, all commons; equipping it fills four of the five
        /// regular slots and leaves one free.
        /// </summary>
        const string Four = "'common_jump_dust','common_land_puff','common_spray_sparkle','common_grind_sparks'";

        [Fact]
        public void InventoryEquipsUnequipsAndSells()
        {
            using (Game game = new Game(Json("{'OwnedEffectIds':[" + Six + ",'mythic_crown','special_glasses'],'EquippedEffectIds':[" + Four + "]}")))
            {
                game.Open();
                Game.Press("Inventory");
                Assert.Contains("Equipped: 4/5   Mythics: 0/3", Game.Rows);
                Assert.Contains("[Special] — 1 item", Game.Rows);
                Assert.Contains("[Common] — 4 items (4 equipped)", Game.Rows);
                Game.Press("[Rare]");
                Game.Press("Manual Glow");
                // Manual Glow takes the fifth regular slot, so 4/5 becomes 5/5.
                Game.Press("Equip");
                Assert.Contains("Equipped: 5/5   Mythics: 0/3", Game.Rows);

                Game.Press("[Rare]");
                Game.Press("Slide Trail");
                Assert.Contains("You need to unequip an effect first.", Game.Rows);
                // With all five slots full, an unequipped item shows the block message and no
                // Equip row.
                Assert.DoesNotContain("Equip", Game.Rows);
                Game.Press("Sell for 60 REP");
                Assert.Equal("Sell Slide Trail for 60 REP? This cannot be undone.", TextInput.Instance.Prompt);
                TextInput.Instance.Cancel();
                Assert.Contains("rare_slide_trail", Game.Save.OwnedEffectIds);
                Game.Press("Sell for 60 REP");
                // Typing an empty answer confirms the sale: Rep is absent from the JSON, so it
                // goes from 0 to the 60 offered.
                Game.Type("");
                Assert.Equal(60, Game.Save.Rep);
                Assert.DoesNotContain("rare_slide_trail", Game.Save.OwnedEffectIds);
                Assert.Contains("[Rare] — 1 item (1 equipped)", Game.Rows);

                // Passives don't count toward the five; Mythic and Special never sell.
                Game.Press("[Mythic]");
                Game.Press("Mythic Crown");
                Assert.Contains("This item cannot be sold.", Game.Rows);
                Game.Press("Equip");
                Assert.Contains("Equipped: 5/5   Mythics: 1/3", Game.Rows);
                Game.Press("[Mythic]");
                Game.Press("Mythic Crown");
                Game.Press("Unequip");
                Assert.Contains("Equipped: 5/5   Mythics: 0/3", Game.Rows);
                Game.Press("[Special]");
                Game.Press("Glasses");
                Assert.Contains("This item cannot be sold.", Game.Rows);
                Assert.DoesNotContain(Game.Rows, r => r.StartsWith("Sell"));
            }
        }

        [Fact]
        public void MythicsStopAtThreeAndRemovingFreesASlot()
        {
            // The registry holds three Mythics; a fourth lets the limit be reached.
            EffectRegistry.All["test_mythic"] = new EffectDefinition("test_mythic", "Test Mythic", "MythicCrown",
                RewardTier.Mythic, EffectPosition.AboveHead, EffectTrigger.Looping).Wear(WearAnchor.Head, Vector3.zero, Vector3.zero);
            try
            {
                // Five regular effects (four commons plus Manual Glow) and two Mythics are
                // equipped, so the regular slots are full and one Mythic slot is open.
                using (Game game = new Game(Json("{'OwnedEffectIds':[" + Six + ",'mythic_crown','mythic_pumpkin','mythic_skull','test_mythic'],"
                    + "'EquippedEffectIds':[" + Four + ",'rare_manual_glow','mythic_crown','mythic_pumpkin']}")))
                {
                    GamblingSaveData save = Game.Save;
                    Assert.Null(save.EquipBlockReason("mythic_skull"));
                    Assert.True(save.TryEquip("mythic_skull"));
                    // Mythics are counted apart: after Skull, Mythics reach 3 while the regular
                    // count stays at 5.
                    Assert.Equal(3, save.EquippedMythicCount);
                    Assert.Equal(5, save.EquippedEffectCount);
                    Assert.NotNull(save.EquipBlockReason("test_mythic"));
                    // test_mythic is refused by the three-Mythic limit, and rare_slide_trail is
                    // refused because all five regular slots are full.
                    Assert.False(save.TryEquip("test_mythic"));
                    Assert.False(save.TryEquip("rare_slide_trail"));
                    // Removing Skull drops the Mythic count to 2, which is what lets test_mythic
                    // equip.
                    save.RemoveEffect("mythic_skull");
                    Assert.True(save.TryEquip("test_mythic"));
                }
            }
            finally
            {
                // This runs even if an assertion fails, so the shared static registry loses the
                // added entry before other tests use it.
                EffectRegistry.All.Remove("test_mythic");
            }
        }

        [Fact]
        public void RepChangesAddToTheTotalsAndTheRepLine()
        {
            using (Game game = new Game(Json("{'Rep':100,'TotalRepEarned':10,'TotalRepSpent':5}")))
            {
                game.Open();
                // Start 100 + 150 = 250, and TotalRepEarned 10 + 150 = 160; the REP row at index 0
                // updates without pressing anything.
                GamblingManager.Rep += 150;
                Assert.Equal("REP: 250 (2 cases)", Game.Rows[0]);
                // 250 − 70 = 180, and TotalRepSpent 5 + 70 = 75; the case count falls from 2 to 1.
                GamblingManager.Rep -= 70;
                Assert.Equal("REP: 180 (1 cases)", Game.Rows[0]);
                Assert.Equal(160, Game.Save.TotalRepEarned);
                Assert.Equal(75, Game.Save.TotalRepSpent);
            }
        }

        [Fact]
        public void SaveComesBackAfterARestart()
        {
            string dir, before;
            using (Game game = new Game(Json("{'Rep':500,'OwnedEffectIds':['mythic_crown','epic_death_ghost']}")))
            {
                dir = game.Dir;
                Game.Save.TryEquip("mythic_crown");
                Game.Save.TotalCasesOpened = 3;
                Game.Save.RarestItemRank = 6;
                Game.Save.RarestItemRarity = "Mythic";
                Game.Save.RarestItemName = "Mythic Crown";
                Game.Save.BlackjackNetRep = -40;
                // Rep 500 becomes 400, and TotalRepSpent goes from 0 to 100, which the Stats
                // screen later reports.
                GamblingManager.Rep -= 100;
                // IncludeFields makes the snapshot cover public fields as well as properties, so
                // the reloaded save is compared in full.
                before = JsonSerializer.Serialize(Game.Save, new JsonSerializerOptions { IncludeFields = true });
            }
            // No JSON this time: the Game reuses the first run's directory, so the save must come
            // from the file written there.
            using (Game game = new Game(dir: dir))
            {
                Assert.Equal(before, JsonSerializer.Serialize(Game.Save, new JsonSerializerOptions { IncludeFields = true }));
                game.Open();
                Game.Press("Stats");
                Assert.Contains("Total cases opened: 3", Game.Rows);
                Assert.Contains("Rarest roll: [Mythic] Mythic Crown", Game.Rows);
                Assert.Contains("Total REP spent: 100", Game.Rows);
                Assert.Contains("Net REP from blackjack: -40", Game.Rows);
            }
        }

        [Fact]
        public void AnUnreadableSaveStartsFresh()
        {
            using (Game game = new Game("{ not json"))
            {
                game.Open();
                Assert.Equal("REP: 0 (0 cases)", Game.Rows[0]);
                GamblingManager.Rep += 5;
                // The first REP change writes the save back to disk, replacing the unreadable text
                // with JSON holding the new Rep.
                Assert.Contains("\"Rep\": 5", System.IO.File.ReadAllText(game.SavePath));
            }
        }
    }
}
