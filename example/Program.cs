// The host's part: loads the plug-ins as BepInEx would, makes the world with the player, runs
// the frames and reads typed commands (the game's input) from standard input, one a line,
// printing what the player would see.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BombRushMP.Common.Packets;
using BombRushMP.Mono.Runtime;
using BombRushMP.Plugin;
using BombRushMP.Plugin.Gamemodes;
using BRCGambling;
using CommonAPI;
using CommonAPI.Phone;
using Reptile;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Example
{
    /// <summary>
    /// Runs the plug-ins in one console process: all state is the world and plug-ins set up in
    /// Main, and each command is followed by one frame so its effects show before the next command
    /// is read.
    /// </summary>
    public static class Program
    {
        private const string AppTitle = "Gambling!";

        public static void Main(string[] args)
        {
            // The environment variable is the default name; a later --name argument overrides it,
            // and an empty or missing name becomes "Player" when the world is created.
            string name = Environment.GetEnvironmentVariable("BRC_PLAYER_NAME");
            bool skinSearch = false;
            for (int i = 0; i < args.Length; i++)
            {
                // --name takes the following argument and skips past it, so "--name --skinsearch"
                // uses "--skinsearch" as the name and does not enable the plug-in; a trailing
                // --name with no value is ignored.
                if (args[i] == "--skinsearch") skinSearch = true;
                else if (args[i] == "--name" && i + 1 < args.Length) name = args[++i];
            }

            // Hooked before the world and plug-ins exist, so messages and prompts raised while
            // loading are printed too.
            ChatUI.MessageAdded += message => Console.WriteLine("[chat] " + Plain(message));
            TextInput.Opened += prompt => Console.WriteLine($"[prompt] {Plain(prompt)} (up to {TextInput.Instance.MaxLength} characters; type TEXT or cancel)");

            WorldHandler.Create(string.IsNullOrEmpty(name) ? "Player" : name);
            // The multiplayer plug-in is loaded first and the gambling plug-in last, with skin
            // search between them when requested.
            List<Type> plugins = new List<Type> { typeof(BombRushMPPlugin) };
            if (skinSearch) plugins.Add(typeof(SkinSearch.SkinSearchPlugin));
            plugins.Add(typeof(GamblingPlugin));
            Chainloader.LoadPlugins(plugins.ToArray());
            // One frame runs before the first command so the plug-ins' first frame has already
            // happened when input starts.
            PlayerLoop.RunFrame();
            Console.WriteLine("Ready. Commands: open, close, show, select N, confirm [N], type TEXT, cancel, wait SECONDS, key NAME, click LABEL [K], set N VALUE, config SECTION KEY VALUE, jump, land, trick TYPE, die, dance, wallplant, race TAGS [ID=SCORE ...] [team ID=TEAM ...], quit");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                if (line.Trim() == "quit") break;
                try
                {
                    // Run returns false for an unknown word or a known word whose guard fails,
                    // such as select with no app open; both print the same message.
                    if (!Run(Words(line))) Console.WriteLine("Can't read: " + line);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    Console.WriteLine("Can't read: " + line + " (" + e.Message + ")");
                }
                // A frame also runs after an unreadable line, so time advances once per line read.
                PlayerLoop.RunFrame();
            }
            PlayerLoop.Shutdown();
        }

        private static bool Run(List<string> w)
        {
            Player player = WorldHandler.instance.GetCurrentPlayer();
            PhoneScrollView phone = PhoneAPI.CurrentApp?.ScrollView;
            // The when guards fall through to return false when they fail, for example "wait" with
            // no number or "trick" with two words.
            switch (w[0])
            {
                case "open":
                    PhoneAPI.OpenApp(AppTitle);
                    return true;
                case "close":
                    PhoneAPI.CloseApp();
                    return true;
                case "show":
                    Show(player);
                    return true;
                case "select" when w.Count == 2 && phone != null:
                    phone.Select(int.Parse(w[1]));
                    return true;
                case "confirm" when phone != null:
                    // "confirm 3" selects row 3 before confirming; plain "confirm" confirms the
                    // current selection.
                    if (w.Count > 1) phone.Select(int.Parse(w[1]));
                    phone.Confirm();
                    return true;
                case "type":
                    if (TextInput.Instance == null || !TextInput.Instance.IsOpen) Console.WriteLine("No prompt is open.");
                    else if (!TextInput.Instance.Submit(string.Join(" ", w.Skip(1)))) Console.WriteLine("[prompt] Not accepted; type again or cancel.");
                    return true;
                case "cancel":
                    TextInput.Instance?.Cancel();
                    return true;
                case "wait" when w.Count == 2:
                    // In real time, as the game runs, so web replies and other players' packets arrive meanwhile.
                    for (float t = 0f; t < float.Parse(w[1], CultureInfo.InvariantCulture); t += PlayerLoop.FrameTime)
                    {
                        PlayerLoop.RunFrame();
                        System.Threading.Thread.Sleep((int)(PlayerLoop.FrameTime * 1000));
                    }
                    return true;
                case "key" when w.Count == 2:
                    // Case-insensitive; an unknown key name throws ArgumentException, which Main
                    // reports as unreadable.
                    Input.PressKey(Enum.Parse<KeyCode>(w[1], true));
                    return true;
                case "click" when w.Count >= 2:
                    // A trailing number counts as K only when there is at least one label word
                    // before it: "click Buy Case 2" gives label "Buy Case" and K 2, but "click 5"
                    // gives label "5" and K 1.
                    bool counted = w.Count > 2 && int.TryParse(w[w.Count - 1], out _);
                    int k = counted ? int.Parse(w[w.Count - 1]) : 1;
                    string label = string.Join(" ", w.Skip(1).Take(counted ? w.Count - 2 : w.Count - 1));
                    // The EventSystem fallback is tried only when GUIHost finds nothing, and it
                    // does not use K.
                    if (!GUIHost.Click(label, k) && !EventSystem.Click(label)) Console.WriteLine("No button labelled " + label);
                    return true;
                case "set" when w.Count >= 2:
                    // "set 3" with no value sets an empty string.
                    if (!GUIHost.Set(int.Parse(w[1]), string.Join(" ", w.Skip(2)))) Console.WriteLine("Control " + w[1] + " takes no value.");
                    return true;
                case "config" when w.Count == 4:
                    // Section and key come from separate words, so a name containing spaces must
                    // be quoted.
                    ConfigEntryBase entry = Chainloader.PluginInfos[GamblingPlugin.GUID].Instance.Config[w[1], w[2]];
                    if (entry == null) Console.WriteLine("No setting " + w[1] + " / " + w[2]);
                    else entry.SetSerializedValue(w[3]);
                    return true;
                case "jump":
                    player.Jump();
                    return true;
                case "land":
                    player.OnLanded();
                    return true;
                case "trick" when w.Count == 2:
                    // The typed word is parsed case-insensitively for the enum and also passed as
                    // the trick's name exactly as typed.
                    player.DoTrick(Enum.Parse<Player.TrickType>(w[1], true), w[1], 0);
                    return true;
                case "die":
                    player.dieAbility.OnStartAbility();
                    return true;
                case "dance":
                    player.danceAbility.OnStartAbility();
                    return true;
                case "wallplant":
                    // A fresh ability object is made for each command.
                    new WallPlant.WallPlantAbility(player).OnStartAbility();
                    return true;
                case "race" when w.Count >= 2:
                    Race(w);
                    return true;
            }
            return false;
        }

        /// <summary>race TAGS [ID=SCORE ...] [team ID=TEAM ...]</summary>
        private static void Race(List<string> w)
        {
            // Words after the tag count are ID=SCORE until "team", then ID=TEAM. A repeated ID
            // keeps its last value. For example, "race 3 1=120 2=80 team 1=0 2=1" gives two scores
            // and two teams.
            Dictionary<ushort, float> scores = new Dictionary<ushort, float>();
            Dictionary<ushort, byte> teams = new Dictionary<ushort, byte>();
            bool team = false;
            foreach (string word in w.Skip(2))
            {
                if (word == "team")
                {
                    team = true;
                    continue;
                }
                string[] pair = word.Split('=');
                // A FormatException here, or an overflow from an ID above 65535 or a team above
                // 255, is caught by Main and the whole line is rejected.
                if (pair.Length != 2) throw new FormatException("expected ID=VALUE, got " + word);
                if (team) teams[ushort.Parse(pair[0])] = byte.Parse(pair[1]);
                else scores[ushort.Parse(pair[0])] = float.Parse(pair[1], CultureInfo.InvariantCulture);
            }
            if (ClientController.Instance == null) Console.WriteLine("Not connected: the race runs with no lobby.");
            // The race still runs without a connection; the warning above is the only difference.
            GraffitiRace.Run(int.Parse(w[1]), scores, teams);
        }

        private static void Show(Player player)
        {
            CustomApp app = PhoneAPI.CurrentApp;
            if (app == null)
            {
                Console.WriteLine("Phone: closed");
            }
            else
            {
                Console.WriteLine("Phone: " + app.TitleBarText);
                for (int i = 0; i < app.ScrollView.Buttons.Count; i++)
                {
                    // Rows without a text child print as empty.
                    string text = app.ScrollView.Buttons[i].GetComponentInChildren<TextMeshProUGUI>()?.text ?? "";
                    // The selected row is marked with ">" and the index is padded to two
                    // characters, so the columns line up up to 99.
                    Console.WriteLine($"{(i == app.ScrollView.SelectedIndex ? ">" : " ")} {i,2}  {Plain(text)}");
                }
            }
            if (TextInput.Instance != null && TextInput.Instance.IsOpen) Console.WriteLine("Prompt open: " + Plain(TextInput.Instance.Prompt));

            foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>())
            {
                // Only active, non-blank texts are listed, with tags stripped; a canvas with none
                // still prints an empty Overlay line.
                string[] texts = canvas.GetComponentsInChildren<TextMeshProUGUI>()
                    .Where(t => t.gameObject.activeInHierarchy && Plain(t.text).Trim().Length > 0)
                    .Select(t => Plain(t.text)).ToArray();
                Console.WriteLine("Overlay " + canvas.name + ": " + string.Join(" | ", texts));
            }

            for (int i = 0; i < GUIHost.Controls.Count; i++)
            {
                GUIControl c = GUIHost.Controls[i];
                // Newlines are shown as " / " to keep each control on one line, and " = value"
                // appears only when the value is non-empty.
                Console.WriteLine($"  gui {i,2}  {c.Kind} {Plain(c.Text).Replace("\n", " / ")}{(c.Value.Length > 0 ? " = " + c.Value : "")}");
            }

            Rewired.Player input = Core.Instance.GameInput.rewiredMappingHandler.GetRewiredPlayer();
            Console.WriteLine($"Input: mouse {(input.controllers.Mouse.enabled ? "on" : "off")}, keyboard {(input.controllers.Keyboard.enabled ? "on" : "off")}, cursor {(Cursor.visible ? "free" : "hidden")}");

            Console.WriteLine("Under " + player.name + ":");
            Tree(player.transform, 1);
            if (ClientController.Instance != null)
                foreach (MPPlayer other in ClientController.Instance.Players.Values)
                {
                    Console.WriteLine($"Player {other.ClientId} ({other.Name}):");
                    if (other.Player != null) Tree(other.Player.transform, 1);
                }
        }

        /// <summary>
        /// Depth-first walk that indents two spaces per level, printing each child before its own
        /// children.
        /// </summary>
        private static void Tree(Transform parent, int depth)
        {
            foreach (Transform child in parent)
            {
                Vector3 p = child.position;
                // Size appears only when the scale differs from one, and only its x component is
                // shown.
                string size = child.localScale == Vector3.one ? "" : " size " + child.localScale.x.ToString("0.##", CultureInfo.InvariantCulture);
                Console.WriteLine($"{new string(' ', depth * 2)}{child.name} at {p}{size}");
                Tree(child, depth + 1);
            }
        }

        /// <summary>
        /// Removes every &lt;...&gt; span, which strips TextMeshPro rich-text tags; a null input
        /// gives an empty string.
        /// </summary>
        private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

        /// <summary>Splits on spaces; "double quotes" keep spaces inside one word.</summary>
        private static List<string> Words(string line) =>
            Regex.Matches(line.Trim(), "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
    }
}
