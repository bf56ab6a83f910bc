/*
 * Checks that a Game started without save data opens on the main menu, with zero REP and the
 * selection on the row after the REP line.
 */
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void AppOpensOnTheMainMenu()
        {
            using (Game game = new Game())
            {
                game.Open();
                Assert.Equal(new List<string> { "REP: 0 (0 cases)", "Open Spray Case", "Inventory", "Blackjack", "Wager Race", "Redeem Code", "Stats" }, Game.Rows);
                Assert.Equal(1, Game.Phone.SelectedIndex);
            }
        }
    }
}
