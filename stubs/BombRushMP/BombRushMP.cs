// Stand-in for the BombRushMP multiplayer mod (besides its client, in ClientController.cs): the
// plug-in itself, its chat and text prompt, its game modes (a graffiti race), the lobby state the
// server keeps, and the packet types the plug-in names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BombRushMP.Common;
using BombRushMP.Common.Packets;
using BombRushMP.Mono.Runtime;

namespace BombRushMP.Plugin
{
    [BepInPlugin("BombRushMP.Plugin", "BombRushMP", "1.0.0")]
    public class BombRushMPPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ChatUI.Instance = new ChatUI();
            TextInput.Instance = new TextInput();
            ClientController.Connect(gameObject);
        }
    }

    public class ChatUI
    {
        public static ChatUI Instance;

        public static event Action<string> MessageAdded;

        public List<string> Messages { get; } = new List<string>();

        public void AddMessage(string message)
        {
            Messages.Add(message);
            MessageAdded?.Invoke(message);
        }
    }

    public class ClientLobbyManager
    {
        public Lobby CurrentLobby;
    }
}

namespace BombRushMP.Plugin.Gamemodes
{
    public class Gamemode
    {
        public bool TeamBased;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnStart()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEnd(bool cancelled)
        {
        }
    }

    public class GraffitiRace : Gamemode
    {
        public List<int> Spots { get; } = new List<int>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnReceive_GraffitiRaceData(ClientGraffitiRaceGSpots packet) => Spots.AddRange(packet.GraffitiSpots);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnd(bool cancelled) => base.OnEnd(cancelled);

        /// <summary>
        /// Runs a race as the mod does: its start, the spots from the server, the lobby's players,
        /// teams and scores (when connected), then its end. Team-based when any team is given.
        /// </summary>
        public static void Run(int tags, Dictionary<ushort, float> scores, Dictionary<ushort, byte> teams)
        {
            GraffitiRace race = new GraffitiRace { TeamBased = teams.Count > 0 };
            race.OnStart();
            race.OnReceive_GraffitiRaceData(new ClientGraffitiRaceGSpots { GraffitiSpots = Enumerable.Range(0, tags).ToList() });
            if (ClientController.Instance != null)
            {
                Lobby lobby = new Lobby();
                foreach (ushort id in scores.Keys.Union(teams.Keys))
                    lobby.LobbyState.Players[id] = new LobbyPlayer
                    {
                        Score = scores.TryGetValue(id, out float score) ? score : 0f,
                        Team = teams.TryGetValue(id, out byte team) ? team : (byte)0
                    };
                ClientController.Instance.ClientLobbyManager.CurrentLobby = lobby;
            }
            race.OnEnd(false);
        }
    }
}

namespace BombRushMP.Common
{
    public class Lobby
    {
        public LobbyState LobbyState = new LobbyState();
    }

    public class LobbyState
    {
        public Dictionary<ushort, LobbyPlayer> Players = new Dictionary<ushort, LobbyPlayer>();

        public float GetScoreForTeam(byte team) => Players.Values.Where(p => p.Team == team).Sum(p => p.Score);
    }

    public class LobbyPlayer
    {
        public byte Team;
        public float Score;
    }
}

namespace BombRushMP.Common.Networking
{
    public interface IMessage
    {
        public enum SendModes
        {
            Unreliable,
            Reliable
        }
    }
}

namespace BombRushMP.Common.Packets
{
    public class ClientGraffitiRaceGSpots
    {
        public List<int> GraffitiSpots = new List<int>();
    }
}

namespace BombRushMP.Mono.Runtime
{
    /// <summary>A text prompt with OK and Cancel that stays open until the player answers.</summary>
    public class TextInput
    {
        public static TextInput Instance;

        public static event Action<string> Opened;

        private Action<string> onOk;
        private Action<string> onCancel;
        private Func<string, bool> validator;

        public bool IsOpen { get; private set; }
        public string Prompt { get; private set; }
        public int MaxLength { get; private set; }
        public string Placeholder { get; private set; }
        public string Text { get; private set; }

        public void ShowOkCancel(Action<string> onOk, Action<string> onCancel, Func<string, bool> validator, string prompt, int maxLength, string placeholder, string text)
        {
            this.onOk = onOk;
            this.onCancel = onCancel;
            this.validator = validator;
            Prompt = prompt;
            MaxLength = maxLength;
            Placeholder = placeholder;
            Text = text;
            IsOpen = true;
            Opened?.Invoke(prompt);
        }

        /// <summary>Types the text and presses OK: taken only when it fits and the validator accepts it.</summary>
        public bool Submit(string text)
        {
            if (!IsOpen || text.Length > MaxLength || validator != null && !validator(text)) return false;
            IsOpen = false;
            onOk?.Invoke(text);
            return true;
        }

        public void Cancel()
        {
            if (!IsOpen) return;
            IsOpen = false;
            onCancel?.Invoke(Text);
        }
    }
}
