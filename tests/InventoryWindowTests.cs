/*
 * Opens the plug-in's inventory window in a running game and drives it through GUIHost, which
 * exposes the drawn controls as one flat list in draw order. Tests find rows by their text and
 * click or set controls by index. One frame runs after each input, so the window redraws before
 * the next read. Items, Texts and Index read that list. Press turns an item name and a button
 * label into the matching button of that row, and Setting reads a serialized value back from the
 * plug-in's config.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BRCGambling;
using Reptile;
using SkinSearch;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class InventoryWindowTests
    {
        [Fact]
        public void TabSearchAndFavouritesGiveTheList()
        {
            // The save owns five items and has only the boost flames equipped.
            using (Game game = new Game("{\"OwnedEffectIds\":[\"common_land_puff\",\"common_jump_dust\",\"rare_slide_trail\",\"mythic_crown\",\"epic_boost_flames\"],\"EquippedEffectIds\":[\"epic_boost_flames\"]}"))
            {
                game.Open();
                Game.Press("Inventory");
                Game.Press("Open inventory window");
                // The equipped item comes first, then the rest from mythic down through rare to
                // common.
                Assert.Equal(new List<string> { "Boost Flames", "Mythic Crown", "Slide Trail", "Jump Dust", "Landing Puff" }, Items());
                // Each tab shows its count: Common 2 for the jump dust and landing puff, and 0 for
                // Special and Legendary, since none is owned.
                Assert.Equal("All  5|Equipped  1|Mythic  1|Special  0|Legendary  0|Epic  1|Rare  1|Common  2",
                    string.Join("|", Texts(GUIControlKind.Tab)));

                Click("Common");
                Assert.Equal(new List<string> { "Jump Dust", "Landing Puff" }, Items());
                Click("All");
                // The search field is found by its kind rather than its text; "PUFF" matching
                // "Landing Puff" shows that the search ignores case.
                Set(GUIHost.Controls.ToList().FindIndex(c => c.Kind == GUIControlKind.TextField), "PUFF");
                Assert.Equal(new List<string> { "Landing Puff" }, Items());
                // The x button clears the search, as the full list seen next depends on.
                Click("x");

                // Starring Jump Dust moves it ahead of even the equipped item and stores its id in
                // the Favorites setting.
                Press("Jump Dust", "☆");
                Assert.Equal(new List<string> { "Jump Dust", "Boost Flames", "Mythic Crown", "Slide Trail", "Landing Puff" }, Items());
                Assert.Equal("common_jump_dust", Setting("Inventory", "Favorites"));
            }
        }

        [Fact]
        public void EquipFromTheWindowUntilFullSaysWhy()
        {
            // Four effects are already equipped; equipping Boost Flames makes five, after which
            // the Ghost Out row offers only a Full button, and pressing it explains why.
            using (new Game("{\"OwnedEffectIds\":[\"epic_boost_flames\",\"epic_death_ghost\"],\"EquippedEffectIds\":[\"common_jump_dust\",\"common_land_puff\",\"common_grind_sparks\",\"rare_slide_trail\"]}"))
            {
                Key(InventoryUI.Key.Value);
                Press("Boost Flames", "Equip");
                Assert.True(Game.Save.IsEquipped("epic_boost_flames"));
                Press("Ghost Out", "Full");
                Assert.False(Game.Save.IsEquipped("epic_death_ghost"));
                Assert.Contains("You need to unequip an effect first.", Texts(GUIControlKind.Label));
            }
        }

        [Fact]
        public void AdjustMovesTheWornItemWithinRangeAndDoneSavesIt()
        {
            using (Game game = new Game("{\"OwnedEffectIds\":[\"mythic_crown\"],\"EquippedEffectIds\":[\"mythic_crown\"]}"))
            {
                Key(InventoryUI.Key.Value);
                Press("Mythic Crown", "Adjust");
                // The text field comes right after its label, so its index is the label's index
                // plus one; the value readout checked below sits three controls past the field.
                int up = Index("Up / down") + 1;
                Set(up, "2.5");
                // After 2.5 is set, pressing + must still show 2.50, so the offset does not go
                // past 2.5; the crown rises to y 4.30.
                Click("+");
                PlayerLoop.RunFrame();
                Assert.Equal("2.50", GUIHost.Controls[up + 3].Text);
                Assert.Equal("(0.00, 4.30, 0.00)", Game.Player.transform.Find("MythicCrown(Clone)").position.ToString());
                // Adjusting moves the worn item live but saves nothing until Done.
                Assert.Equal("", Setting("Wearable placement", "mythic_crown"));

                Click("Done");
                // Done writes the placement to the config file, with 2.5 as the second value of
                // its first group.
                Assert.Contains("mythic_crown = 0,2.5,0|0,0,0|1", File.ReadAllText(Path.Combine(game.Dir, "config", GamblingPlugin.GUID + ".cfg")));
                // After Done the window is back at the item list, where Adjust is offered again.
                Assert.Contains("Adjust", Texts(GUIControlKind.Button));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GameInputIsOffWhileOpenOnlyWhenBlocking(bool block)
        {
            using (new Game())
            {
                // The setting is flipped through the config before opening, so both cases run the
                // same steps.
                Chainloader.PluginInfos[GamblingPlugin.GUID].Instance.Config["Inventory", "BlockGameInput"].SetSerializedValue(block ? "true" : "false");
                Rewired.Player.ControllerHelper input = Core.Instance.GameInput.rewiredMappingHandler.GetRewiredPlayer().controllers;
                Cursor.visible = false;
                Key(InventoryUI.Key.Value);
                // The mouse is turned back on by hand after opening, so the next frame must turn
                // it off again whenever input is blocked.
                input.Mouse.enabled = true;
                PlayerLoop.RunFrame();
                Assert.Equal(!block, input.Mouse.enabled);
                Assert.Equal(!block, input.Keyboard.enabled);
                Assert.True(Cursor.visible);

                // Escape closes the window, which re-enables both devices, hides the cursor and
                // draws no controls.
                Key(KeyCode.Escape);
                Assert.True(input.Mouse.enabled && input.Keyboard.enabled);
                Assert.False(Cursor.visible);
                Assert.Empty(GUIHost.Controls);
            }
        }

        [Fact]
        public void KeyOpensSkinSearchsEffectsTabWhenItIsLoaded()
        {
            using (new Game(skinSearch: true))
            {
                // With SkinSearch loaded, the key opens its Effects tab instead of this window,
                // and a second press hides it.
                Key(InventoryUI.Key.Value);
                Assert.Equal("Effects", SkinSearchPlugin.CurrentTab);
                Assert.Equal(new List<string> { "SkinSearch" }, Texts(GUIControlKind.Window));
                Assert.Contains("No items yet - open some cases!", Texts(GUIControlKind.Label));
                Key(InventoryUI.Key.Value);
                Assert.False(SkinSearchPlugin.Shown);
            }
        }

        /// <summary>The names of the listed items, each row starting with its star.</summary>
        private static List<string> Items()
        {
            IReadOnlyList<GUIControl> c = GUIHost.Controls;
            // Starts at 1 because an item label is recognised by the star button drawn just before
            // it; only the label's first line is kept, without the equipped mark.
            return Enumerable.Range(1, c.Count - 1)
                .Where(i => c[i].Kind == GUIControlKind.Label && (c[i - 1].Text == "☆" || c[i - 1].Text == "★"))
                .Select(i => Game.Plain(c[i].Text).Split('\n')[0].Replace("  (Equipped)", ""))
                .ToList();
        }

        private static List<string> Texts(GUIControlKind kind) =>
            GUIHost.Controls.Where(c => c.Kind == kind).Select(c => Game.Plain(c.Text)).ToList();

        /// <summary>
        /// Gives the index of the first control whose plain text starts with the text, or -1 if
        /// none does.
        /// </summary>
        private static int Index(string text) => GUIHost.Controls.ToList().FindIndex(c => Game.Plain(c.Text).StartsWith(text));

        /// <summary>Clicks the button of that label in the item's row.</summary>
        private static void Press(string item, string button)
        {
            // The row's star button sits just before the item label, so counting same-label
            // buttons before it gives the occurrence to click; with one earlier Equip button, the
            // item's own is the second.
            int row = Index(item) - 1;
            Click(button, GUIHost.Controls.Take(row).Count(c => c.Kind == GUIControlKind.Button && c.Text == button) + 1);
        }

        private static void Click(string label, int k = 1)
        {
            // Fails with the label when GUIHost finds no such control; the frame that follows lets
            // the click take effect.
            Assert.True(GUIHost.Click(label, k), "no " + label);
            PlayerLoop.RunFrame();
        }

        private static void Set(int index, string value)
        {
            Assert.True(GUIHost.Set(index, value));
            PlayerLoop.RunFrame();
        }

        private static void Key(KeyCode key)
        {
            Input.PressKey(key);
            PlayerLoop.RunFrame();
        }

        /// <summary>
        /// Reads a config entry of the loaded plug-in as its serialized string.
        /// </summary>
        private static string Setting(string section, string key) =>
            Chainloader.PluginInfos[GamblingPlugin.GUID].Instance.Config[section, key].GetSerializedValue();
    }
}
