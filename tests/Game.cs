/*
 * Sets up one game for a test: it points the data and config folders at a fresh temporary folder,
 * can write a save file there first, resets the plug-in's static state, creates the world, loads
 * the plug-ins and runs one frame. Static helpers then drive the current phone app by row text,
 * answer text prompts and let game time pass. Dispose shuts the loop down and closes the app.
 * Environment variables and statics are shared by the whole process, which is why the assembly
 * attribute turns off parallel tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BombRushMP.Mono.Runtime;
using BombRushMP.Plugin;
using BRCGambling;
using CommonAPI;
using CommonAPI.Phone;
using Reptile;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One game as the example starts it: its own data and config folders, the world with the
    /// player, BombRushMP (and SkinSearch when asked) and the plug-in loaded as BepInEx would.
    /// </summary>
    public sealed class Game : IDisposable
    {
        public readonly string Dir;

        public Game(string saveJson = null, bool skinSearch = false, string dir = null)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each game gets its own
            // folder. Passing an earlier game's Dir makes the new game reuse its data.
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "brc-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("BRC_PERSISTENT_DATA", Path.Combine(Dir, "data"));
            Environment.SetEnvironmentVariable("BRC_CONFIG_PATH", Path.Combine(Dir, "config"));
            // The save is written before any plug-in loads, so the file already exists when they
            // start.
            if (saveJson != null)
            {
                Directory.CreateDirectory(Path.Combine(Dir, "data", "BRCGambling"));
                File.WriteAllText(SavePath, saveJson);
            }
            // This runs before loading, so state left by an earlier Game in the same process does
            // not carry over.
            ResetStatics();
            WorldHandler.Create("Tester");
            // The plug-ins load in this order: BombRushMP, then SkinSearch if asked for, then the
            // gambling plug-in last.
            List<Type> plugins = new List<Type> { typeof(BombRushMPPlugin) };
            if (skinSearch) plugins.Add(typeof(SkinSearch.SkinSearchPlugin));
            plugins.Add(typeof(GamblingPlugin));
            Chainloader.LoadPlugins(plugins.ToArray());
            PlayerLoop.RunFrame();
        }

        public string SavePath => Path.Combine(Dir, "data", "BRCGambling", "save.json");

        public static GamblingSaveData Save => GamblingSaveData.Instance;

        public static Player Player => WorldHandler.instance.GetCurrentPlayer();

        public static PhoneScrollView Phone => PhoneAPI.CurrentApp.ScrollView;

        public void Open() => PhoneAPI.OpenApp("Gambling!");

        /// <summary>The phone's rows, rich-text tags left out.</summary>
        public static List<string> Rows => Phone.Buttons.Select(b => Plain(b.GetComponentInChildren<TextMeshProUGUI>().text)).ToList();

        /// <summary>Selects the first row starting with the text and confirms it, then runs a frame.</summary>
        public static void Press(string row)
        {
            // Matching uses ordinal prefixes on the plain text and takes the first hit. For
            // example, Press("Bet 10") would select a "Bet 100" row if that row came first.
            int index = Rows.FindIndex(r => r.StartsWith(row, StringComparison.Ordinal));
            Assert.True(index >= 0, "no row " + row + " in: " + string.Join(" | ", Rows));
            Phone.Select(index);
            Phone.Confirm();
            PlayerLoop.RunFrame();
        }

        public static void Type(string text)
        {
            // If the prompt refuses the text, the test fails and no frame is run.
            Assert.True(TextInput.Instance.Submit(text), "prompt refused " + text);
            PlayerLoop.RunFrame();
        }

        public static void Wait(float seconds) => PlayerLoop.Run(seconds);

        /// <summary>Names of the objects hanging under the local player (bones left out).</summary>
        public static List<string> Worn => Player.GetComponentsInChildren<Transform>().Select(t => t.name).Where(n => n.Contains("(Clone)")).ToList();

        /// <summary>
        /// Removes everything from "&lt;" to the next "&gt;", so "&lt;b&gt;Spin&lt;/b&gt;" becomes
        /// "Spin"; null gives "".
        /// </summary>
        public static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

        /// <summary>The plug-in keeps some state in statics across starts of one process; a new game starts clean.</summary>
        private static void ResetStatics()
        {
            WagerLobbyManager.Reset();
            // The set is emptied in place, so the plug-in keeps the same HashSet instance.
            Clear(typeof(InventoryPanel), "favorites");
            Set(typeof(InventoryPanel), "tab", 0);
            Set(typeof(InventoryPanel), "query", "");
            Set(typeof(InventoryPanel), "adjusting", null);
            Set(typeof(InventoryUI), "lookedForSkinSearch", false);
            Set(typeof(InventoryUI), "skinSearchToggle", null);
            Set(typeof(RedeemClaims), "paid", null);
            Set(typeof(AppGambling), "redeemInProgress", false);
            GamblingManager.ConsecutiveLosses = 0;
            GamblingManager.MaxPossibleScore = 0;
        }

        /// <summary>
        /// If the field name is not found, GetField returns null and the call throws.
        /// </summary>
        private static void Set(Type type, string field, object value) =>
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);

        private static void Clear(Type type, string field) =>
            ((HashSet<string>)type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();

        public void Dispose()
        {
            // The temporary folder is not deleted here.
            PlayerLoop.Shutdown();
            PhoneAPI.CloseApp();
        }
    }
}
