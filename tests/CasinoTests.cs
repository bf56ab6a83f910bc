/*
 * Checks the casino's blackjack scoring and rules over thousands of seeded deals, its payouts, and
 * the prices and duplicate sales of spray cases. The menu tests drive a Game harness: they press
 * buttons by label, type a bet and wait, then read the shown rows and the save. Each outcome rests
 * on seeding UnityEngine.Random just before the action that draws, so any change to the draw order
 * changes which seed gives which result.
 */
using System.Collections.Generic;
using System.Linq;
using BombRushMP.Mono.Runtime;
using BRCGambling;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CasinoTests
    {
        [Theory]
        [InlineData("A K", 21)]
        [InlineData("A A", 12)]
        [InlineData("A A 9", 21)]
        [InlineData("A 5 K", 16)]
        [InlineData("A A K Q", 22)]
        [InlineData("K Q 2", 22)]
        public void AcesCountElevenOrOne(string ranks, int total)
        {
            // Builds (value, rank, suit) tuples. An ace is given 11, a single letter such as K
            // counts 10, and a number is parsed. For "A A K Q", 11+11+10+10 = 42, and even with
            // both aces dropped to 1 the hand is 22, a bust.
            var hand = ranks.Split(' ').Select(r => (r == "A" ? 11 : r.Length == 1 && char.IsLetter(r[0]) ? 10 : int.Parse(r), r, "S")).ToList();
            Assert.Equal(total, BlackjackGame.CalculateHand(hand));
        }

        [Fact]
        public void HandsEndOnNaturalsBustsAndTheDealersSeventeen()
        {
            var seen = new HashSet<BlackjackResult>();
            var naturals = new HashSet<BlackjackResult>();
            for (int seed = 0; seed < 5000; seed++)
            {
                UnityEngine.Random.InitState(seed);
                BlackjackGame game = new BlackjackGame();
                game.StartGame(60);
                int player = BlackjackGame.CalculateHand(game.PlayerHand);
                int dealer = BlackjackGame.CalculateHand(game.DealerHand);
                // The expected result from the first two cards alone: both at 21 is a push, and
                // otherwise a 21 on either side decides the hand.
                BlackjackResult natural = player == 21 ? (dealer == 21 ? BlackjackResult.Push : BlackjackResult.PlayerBlackjack)
                    : dealer == 21 ? BlackjackResult.DealerWin : BlackjackResult.None;
                Assert.Equal(natural, game.Result);
                Assert.Equal(2, game.PlayerHand.Count);
                Assert.Equal(2, game.DealerHand.Count);
                if (natural != BlackjackResult.None) naturals.Add(natural);
                // Even seeds hit until the hand ends and odd seeds stand, so both paths run over
                // the seed range. The loop asserts that hitting only ends the hand by a bust, so
                // reaching 21 by hitting must not end it.
                if (natural == BlackjackResult.None && seed % 2 == 0)
                {
                    while (game.Result == BlackjackResult.None)
                    {
                        Assert.True(BlackjackGame.CalculateHand(game.PlayerHand) <= 21);
                        game.Hit();
                    }
                    Assert.Equal(BlackjackResult.PlayerBust, game.Result);
                    Assert.True(BlackjackGame.CalculateHand(game.PlayerHand) > 21);
                }
                else if (natural == BlackjackResult.None)
                {
                    game.Stand();
                    dealer = BlackjackGame.CalculateHand(game.DealerHand);
                    Assert.True(dealer >= 17);
                    // The dealer drew only while under 17. Either no card was drawn, or the hand
                    // without its last card was below 17.
                    Assert.True(game.DealerHand.Count == 2 || BlackjackGame.CalculateHand(game.DealerHand.Take(game.DealerHand.Count - 1).ToList()) < 17);
                    Assert.Equal(dealer > 21 ? BlackjackResult.DealerBust : player > dealer ? BlackjackResult.PlayerWin
                        : dealer > player ? BlackjackResult.DealerWin : BlackjackResult.Push, game.Result);
                }
                var cards = game.PlayerHand.Concat(game.DealerHand).ToList();
                // No card tuple repeats between the hands, as with dealing from a single deck.
                Assert.Equal(cards.Count, cards.Distinct().Count());
                seen.Add(game.Result);
            }
            // All three natural outcomes must occur. The six results seen are those three plus
            // player bust, dealer bust and player win.
            Assert.Equal(3, naturals.Count);
            Assert.Equal(6, seen.Count);
        }

        /// <summary>A seed whose deal, stood on at once, ends in the result.</summary>
        static int SeedFor(BlackjackResult result)
        {
            // Loops without a bound until a seed's deal, stood on at once, gives the result. It
            // uses the same 61 bet as the menu test.
            for (int seed = 0; ; seed++)
            {
                UnityEngine.Random.InitState(seed);
                BlackjackGame trial = new BlackjackGame();
                trial.StartGame(61);
                if (trial.Result == BlackjackResult.None) trial.Stand();
                if (trial.Result == result) return seed;
            }
        }

        [Theory]
        [InlineData(BlackjackResult.PlayerBlackjack, 153, "+92")]
        [InlineData(BlackjackResult.PlayerWin, 122, "+61")]
        [InlineData(BlackjackResult.Push, 61, "+0")]
        [InlineData(BlackjackResult.DealerWin, 0, "-61")]
        public void BlackjackPaysByTheResult(BlackjackResult result, int rep, string net)
        {
            // Rep equals the bet, so every REP shown afterwards is only the payout. Blackjack pays
            // 61 + 92, where the 3:2 bonus of 91.5 shows as 92. A win pays 2×61 = 122, a push
            // returns 61 and a loss returns nothing.
            using (Game game = new Game(SaveDataTests.Json("{'Rep':61}")))
            {
                game.Open();
                Game.Press("Blackjack");
                Game.Press("Enter custom bet");
                Assert.False(TextInput.Instance.Submit("59"));
                Game.Type("61");
                // Seeded just before DEAL, so the menu deal matches SeedFor's trial deal.
                UnityEngine.Random.InitState(SeedFor(result));
                Game.Press("DEAL");
                // The bet is taken when the cards are dealt.
                Assert.Equal(0, Game.Save.Rep);
                Game.Wait(3);
                // A Stand button appears only when the deal was not a natural.
                if (Game.Rows.Contains("Stand")) Game.Press("Stand");
                Game.Wait(5);
                Assert.Contains("Your REP: " + rep, Game.Rows);
                Assert.Empty(Object.FindObjectsOfType<Canvas>());
                Game.Press("Back");
                Game.Press("Stats");
                Assert.Contains("Net REP from blackjack: " + net, Game.Rows);
            }
        }

        [Fact]
        public void ACaseCosts100AndADuplicateSells()
        {
            using (Game game = new Game(SaveDataTests.Json("{'Rep':250}")))
            {
                game.Open();
                Game.Press("Open Spray Case");
                // The same seed before both openings draws the same effect twice, so the second
                // opening is a duplicate.
                UnityEngine.Random.InitState(7);
                Game.Press("Open Case");
                Assert.Equal(150, Game.Save.Rep);
                Game.Wait(5);
                EffectDefinition def = EffectRegistry.Get(Assert.Single(Game.Save.OwnedEffectIds));
                Assert.Contains(Game.Rows, r => r.StartsWith("NEW! ") && r.EndsWith(def.DisplayName));
                Assert.Equal(def.DisplayName, Game.Save.RarestItemName);
                Assert.Empty(Object.FindObjectsOfType<Canvas>());

                UnityEngine.Random.InitState(7);
                Game.Press("Open again");
                Game.Wait(5);
                int value = GamblingManager.GetSellValue(def.Rarity);
                // 250 - 100 - 100 = 50, plus the duplicate's sell value.
                Assert.Equal(50 + value, Game.Save.Rep);
                Assert.Contains(Game.Rows, r => r.EndsWith(def.DisplayName + " duplicate, sold for +" + value + " REP"));
                Assert.Equal(2, Game.Save.TotalCasesOpened);
            }
        }

        [Fact]
        public void TenCasesCost1000()
        {
            using (Game game = new Game(SaveDataTests.Json("{'Rep':1000}")))
            {
                game.Open();
                Game.Press("Open Spray Case");
                UnityEngine.Random.InitState(1);
                Game.Press("Open x10");
                // Ten cases at 100 each use all 1000 REP, so the Rep left afterwards is only what
                // the sold duplicates brought.
                Assert.Equal(0, Game.Save.Rep);
                Game.Wait(15);
                // The test counts every case that did not add an owned effect as a sold duplicate.
                int sold = 10 - Game.Save.OwnedEffectIds.Count;
                Assert.Equal(Game.Save.OwnedEffectIds.Count, Game.Rows.Count(r => r.StartsWith("NEW! ")));
                Assert.Contains(sold + " duplicates sold for +" + Game.Save.Rep + " REP", Game.Rows);
                Assert.Equal(10, Game.Save.TotalCasesOpened);
            }
        }
    }
}
