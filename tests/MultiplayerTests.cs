/*
 * Runs the plug-in against a RelayServer on a port the OS picks, with Peer objects acting as other
 * players. Each Peer opens a TCP connection, sends packets in the relay's line format and collects
 * the packets it is sent. The constructor exports the port through BRC_MP_PORT before any Game
 * starts, and xUnit builds a new instance for each test, so every test gets its own server. Tests
 * drive the plug-in's menu with Game.Press and Game.Type and drive the peers with Send and Expect.
 * They wait on the game with Until, which keeps running frames, because packets arrive in real
 * time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BombRushMP.Mono.Runtime;
using BombRushMP.Plugin;
using BombRushMP.Plugin.Gamemodes;
using BRCGambling;
using MultiplayerServer;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The plug-in against raw players that speak the server's line protocol.</summary>
    public class MultiplayerTests : IDisposable
    {
        /// <summary>
        /// Wager is the packet id of the lobby messages, Passive that of the PH, PS and PP
        /// messages, and Rep200 a save that starts with 200 REP.
        /// </summary>
        private const string Wager = "com.example.brcgambling.wager";
        private const string Passive = "com.examplemods.brcgambling.passive";
        private const string Rep200 = "{\"Rep\":200}";

        private readonly RelayServer server = new RelayServer();

        public MultiplayerTests()
        {
            // Port 0 lets the server take any free port; the environment variable tells the game
            // which one it got.
            server.Start(0);
            Environment.SetEnvironmentVariable("BRC_MP_PORT", server.Port.ToString());
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BRC_MP_PORT", null);
            server.Stop();
        }

        /// <summary>
        /// The local player's id as assigned by the server.
        /// </summary>
        private static ushort Me => ClientController.Instance.LocalID;

        private static List<string> Chat => ChatUI.Instance.Messages.Select(Game.Plain).ToList();

        /// <summary>Runs frames until the condition holds (packets arrive in real time).</summary>
        private static void Until(Func<bool> condition)
        {
            // Fails after 5 seconds; the short sleep between frames gives the socket threads time
            // to deliver.
            DateTime end = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                PlayerLoop.RunFrame();
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void HostLocksKicksAndWinsTheWagerRace()
        {
            using (Game game = new Game(Rep200))
            using (Peer bob = new Peer(server.Port, "Bob"))
            using (Peer carol = new Peer(server.Port, "Carol"))
            using (Peer dave = new Peer(server.Port, "Dave"))
            {
                game.Open();
                Game.Press("Wager Race");
                Game.Press("Host Public Lobby");
                // Hosting broadcasts WC:1 with the host's id, so every peer sees it.
                Assert.Equal("WC:1:" + Me, bob.Expect(Wager, "WC:"));
                // One joiner joins, sets a 50 REP wager and readies in one burst, while the
                // other's name holds the separator characters , ; and |.
                bob.Send(Me, Wager, "WJR:Bob", "WWS:50", "WRD:1");
                carol.Send(Me, Wager, "WJR:Ca,r;ol|");
                Assert.Equal("WJO:" + Me, bob.Expect(Wager, "WJO:"));
                carol.Expect(Wager, "WJO:");
                string update;
                // Updates can come before the second joiner is listed, so they are read until one
                // holds its entry; the name arrives percent-encoded as Ca%2Cr%3Bol%7C, with wager
                // 0 and not ready.
                while (!(update = bob.Expect(Wager, "WLU:")).Contains(";" + carol.Id + ",")) { }
                Assert.Contains(";" + carol.Id + ",Ca%2Cr%3Bol%7C,0,0,0", update);
                Until(() => Game.Rows.Contains("Bob — 50 REP [READY]") && Game.Rows.Contains("Kick Ca,r;ol|"));
                Game.Press("Kick Ca,r;ol|");
                carol.Expect(Wager, "WKK:");
                Assert.DoesNotContain(Game.Rows, r => r.Contains("Ca,r;ol|"));

                // Dave readies and leaves; another lobby opening leaves this one alone.
                dave.Send(Me, Wager, "WJR:Dave", "WWS:30", "WRD:1", "WLV:", "WC:1:" + dave.Id);
                // Sync makes sure the plug-in has handled all five packets, including a lobby of
                // its own, before the rows are checked.
                dave.Sync(Me);
                Assert.DoesNotContain(Game.Rows, r => r.Contains("Dave"));
                Assert.Equal(Me, WagerLobbyManager.HostId);

                Game.Press("Set Wager");
                // 201 is refused because it is more than the host's 200 REP.
                Assert.False(TextInput.Instance.Submit("201"));
                Game.Type("100");
                Game.Press("Ready Up");
                Game.Press("Lock Lobby & Start Wager Race");
                // Locking is broadcast to the lobby as WLK.
                bob.Expect(Wager, "WLK:");
                Assert.Equal("── Wager Lobby — Locked — Public ──", Game.Rows[1]);
                Assert.Equal("Wager race locked! Tester (100 REP), Bob (50 REP) — no one can lose more than their own wager. Start a grace through the multiplayer menu!", Chat.Last());

                // A grace that Bob is not in wins REP but leaves the wager locked.
                GraffitiRace.Run(10, new Dictionary<ushort, float> { [Me] = 10 }, new Dictionary<ushort, byte>());
                Assert.Equal("Wager not resolved — not all wager players were in the grace.", Chat.Last());
                Assert.Equal(WagerLobbyState.Locked, WagerLobbyManager.State);

                GraffitiRace.Run(10, new Dictionary<ushort, float> { [Me] = 10, [bob.Id] = 4 }, new Dictionary<ushort, byte>());
                // WRV carries the winner's id, the winner's wager of 100 and the winner's name.
                Assert.Equal("WRV:" + Me + ":100:Tester", bob.Expect(Wager, "WRV:"));
                // 200, +25 for the grace alone, +50 for the grace with two players, +50 matched from Bob.
                Assert.Equal(325, GamblingManager.Rep);
                Assert.Equal(1, Game.Save.WagerWins);
                // The largest win is the matched 50, held to the other player's smaller wager.
                Assert.Equal(50, Game.Save.BiggestWagerWon);
                Assert.Equal("Wager resolved! Tester wins 50 REP!", Chat.Last());
                Assert.Equal("You won the wager race! +50 REP", Game.Rows[1]);
            }
        }

        [Fact]
        public void MemberJoinsReadiesAndPaysTheMatchedLoss()
        {
            using (Game game = new Game(Rep200))
            using (Peer alice = new Peer(server.Port, "Alice"))
            using (Peer bob = new Peer(server.Port, "Bob"))
            {
                game.Open();
                Game.Press("Wager Race");
                // The host's lobby entry holds the id, the escaped name, a wager of 100, ready 1
                // and a last field that is 1 only for the host in these messages.
                string a = alice.Id + ",Al%3Ai%2Cc%3Be%7C,100,1,1";
                alice.Send(0, Wager, "WC:1:" + alice.Id, "WLU:1|1|" + alice.Id + "|" + a);
                Until(() => Game.Rows.Contains("Join Available Public Lobby"));
                Game.Press("Join Available Public Lobby");
                // Joining sends the local player's name to the host.
                Assert.Equal("WJR:Tester", alice.Expect(Wager, "WJR:"));
                string me = ";" + Me + ",Tester,";
                alice.Send(Me, Wager, "WJO:" + alice.Id);
                // The host confirms with WJO, then sends an update that lists the member with
                // wager 0, not ready.
                alice.Send(0, Wager, "WLU:1|1|" + alice.Id + "|" + a + me + "0,0,0");
                // The row shows the name decoded, with the host and ready marks.
                Until(() => Game.Rows.Contains("Al:i,c;e| [HOST] — 100 REP [READY]"));
                // Bob opens a lobby of his own: the member stays in Alice's.
                bob.Send(0, Wager, "WC:1:" + bob.Id, "WLU:1|1|" + bob.Id + "|" + bob.Id + ",Bob,10,1,1");
                // Another host's lobby opening must not pull the member out of the one it is in.
                bob.Sync(Me);
                Assert.Equal(alice.Id, WagerLobbyManager.HostId);

                Game.Press("Set Wager");
                Assert.False(TextInput.Instance.Submit("201"));
                Game.Type("50");
                Assert.Equal("WWS:50", alice.Expect(Wager, "WWS:"));
                Game.Press("Ready Up");
                Assert.Equal("WRD:1", alice.Expect(Wager, "WRD:"));
                // The lock comes with an update listing the member at wager 50 and ready.
                alice.Send(0, Wager, "WLK:", "WLU:1|2|" + alice.Id + "|" + a + me + "50,1,0");
                Until(() => Game.Rows.Contains("Your max risk: 50 REP — Lobby Locked!"));

                // The winner's name in WRV holds colons, yet the loss message shows it whole.
                alice.Send(0, Wager, "WRV:" + alice.Id + ":100:Al:i,c;e|");
                Until(() => GamblingManager.Rep != 200);
                // The member loses its own 50 and not the host's 100: 200 - 50 = 150.
                Assert.Equal(150, GamblingManager.Rep);
                Assert.Equal(1, Game.Save.WagerLosses);
                Assert.Equal("Al:i,c;e| won the wager race! -50 REP", Game.Rows[1]);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MemberLeavesThenIsPutOutByAKickOrTheHostLeaving(bool kick)
        {
            using (Game game = new Game())
            using (Peer alice = new Peer(server.Port, "Alice"))
            {
                game.Open();
                Game.Press("Wager Race");
                alice.Send(0, Wager, "WC:1:" + alice.Id);
                Until(() => Game.Rows.Contains("Join Available Public Lobby"));
                Game.Press("Join Available Public Lobby");
                string both = "WLU:1|1|" + alice.Id + "|" + alice.Id + ",Alice,0,0,1;" + Me + ",Tester,0,0,0";
                alice.Send(Me, Wager, "WJO:" + alice.Id, both);
                Until(() => WagerLobbyManager.Players.Count == 2);

                // Back asks for a confirmation, which is answered with y.
                Game.Press("Back");
                Game.Type("y");
                // Leaving tells the host, whose update offers the lobby again.
                Assert.Equal("WLV:", alice.Expect(Wager, "WLV:"));
                alice.Send(0, Wager, "WLU:1|1|" + alice.Id + "|" + alice.Id + ",Alice,0,0,1");
                Until(() => Game.Rows.Contains("Join Available Public Lobby"));
                Game.Press("Join Available Public Lobby");
                alice.Send(Me, Wager, "WJO:" + alice.Id, both);
                Until(() => WagerLobbyManager.Players.Count == 2);

                // A kick is a WKK sent to the member, while disposing the peer closes its socket,
                // which the plug-in treats as the host leaving.
                if (kick) alice.Send(Me, Wager, "WKK:");
                else alice.Dispose();
                Until(() => WagerLobbyManager.State == WagerLobbyState.Idle);
                if (kick) Assert.Equal("You were kicked from the wager lobby.", Game.Rows[2]);
                else Assert.Equal("Wager lobby host disconnected. Lobby closed.", Chat.Last());
            }
        }

        [Fact]
        public void BystanderIsUntouchedByAnotherLobby()
        {
            using (Game game = new Game(Rep200))
            using (Peer alice = new Peer(server.Port, "Alice"))
            using (Peer bob = new Peer(server.Port, "Bob"))
            {
                game.Open();
                Game.Press("Wager Race");
                // The host runs a whole lobby with the other peer, opened, locked and resolved,
                // all broadcast, without the plug-in joining.
                string lobby = alice.Id + "|" + alice.Id + ",Alice,100,1,1;" + bob.Id + ",Bob,50,1,0";
                alice.Send(0, Wager, "WC:1:" + alice.Id, "WLU:1|1|" + lobby, "WLK:", "WLU:1|2|" + lobby, "WRV:" + alice.Id + ":100:Alice");
                // Waits until the plug-in has handled every packet before the checks.
                alice.Sync(Me);
                Assert.Contains("Join Available Public Lobby", Game.Rows);
                Assert.Equal(200, GamblingManager.Rep);
                Assert.Equal(0, Game.Save.WagerLosses);
            }
        }

        /// <summary>Races with the plug-in as player 1; scores and teams as "ID=VALUE,...".</summary>
        [Theory]
        [InlineData(10, "1=10,2=3", "", 0, 50, "+50 REP for gracing with 2 players!")]
        [InlineData(10, "1=10,2=3,3=1", "", 0, 75, "+75 REP for gracing with 3 players!")]
        [InlineData(10, "1=10,2=3,3=1,4=0", "", 0, 100, "+100 REP for gracing with 4 players!")]
        [InlineData(10, "1=10", "", 0, 25, "+25 REP for winning a GRACE!")]
        [InlineData(4, "1=4,2=1", "", 0, 5, "+5 REP, Really? 4 tag(s)? Boss up!")]
        [InlineData(10, "1=6,2=4,3=0", "1=1,2=1,3=2", 0, 75, "+75 REP for gracing with 3 players!")]
        [InlineData(10, "1=6,2=4,3=0", "1=1,2=1,3=1", 0, 5, "+5 REP for winning a GRACE!")]
        [InlineData(10, "1=9,2=10", "", 5, 0, null)]
        [InlineData(10, "1=5,2=10", "", 6, 15, "[Pity] +15 REP for 5 tags after 7 losses!")]
        [InlineData(10, "1=6,2=10", "", 6, 25, "[Pity] +25 REP for 6 tags after 7 losses!")]
        [InlineData(10, "1=8,2=10", "", 8, 40, "[Pity] +40 REP for 8 tags after 9 losses!")]
        public void GraceRaceRepAndPity(int tags, string scores, string teams, int lossesBefore, int gain, string chat)
        {
            // Example rows: 1=10 alone gives +25 for winning; 1=10,2=3 gives +50 for two players;
            // with teams 1=1,2=1,3=2, players 1 and 2 share a team and win 10 to 0 for +75, while
            // one shared team gives +5.
            using (Game game = new Game())
            {
                // The lone game's local id is 1, which is why the rows use 1 for the plug-in.
                Assert.Equal(1, Me);
                GamblingManager.ConsecutiveLosses = lossesBefore;
                GraffitiRace.Run(tags, Pairs(scores, float.Parse), Pairs(teams, byte.Parse));
                Assert.Equal(gain, GamblingManager.Rep);
                Assert.Equal(lossesBefore == 0 ? 1 : 0, Game.Save.GraceWins);
                // A win resets the loss streak to 0 and a loss adds one, so 6 before becomes 7,
                // the count the pity message names.
                Assert.Equal(lossesBefore == 0 ? 0 : lossesBefore + 1, GamblingManager.ConsecutiveLosses);
                if (chat == null) Assert.Empty(Chat);
                else Assert.StartsWith(chat, Chat.Single());
            }
        }

        /// <summary>
        /// Parses "1=10,2=3" into {1: 10, 2: 3}; an empty string gives an empty map.
        /// </summary>
        private static Dictionary<ushort, T> Pairs<T>(string text, Func<string, T> parse) =>
            text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('='))
                .ToDictionary(p => ushort.Parse(p[0]), p => parse(p[1]));

        [Fact]
        public void WornItemOfAnotherPlayerFollowsTheirPackets()
        {
            using (Game game = new Game())
            using (Peer bob = new Peer(server.Port, "Bob"))
            {
                // Waits for the plug-in's PH greeting before looking up the peer's character.
                bob.Expect(Passive, "PH:");
                Transform character = ClientController.Instance.Players[bob.Id].Player.transform;
                Func<Transform> crown = () => character.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "MythicCrown(Clone)");
                // PS names the worn item and PP its placement, with offset 0.5 up, scale 2 and a
                // red color, which puts the crown at y 2.3.
                bob.Send(0, Passive, "PS:mythic_crown", "PP:mythic_crown=0,0.5,0|0,0,0|2|#FF0000");
                // Polls until the placement has applied, not just until the crown exists.
                Until(() => crown() != null && crown().position.y > 2.2f);
                Assert.Equal(2.3f, crown().position.y, 3);
                Assert.Equal(2f, crown().localScale.x, 3);
                Assert.Equal(Color.red, crown().GetComponent<Renderer>().materials[0].color);

                ConfigEntryBase show = Chainloader.PluginInfos[GamblingPlugin.GUID].Instance.Config["General", "ShowOtherPlayerCrowns"];
                // Hiding other players' crowns removes the peer's crown on the next frame.
                show.SetSerializedValue("false");
                PlayerLoop.RunFrame();
                Assert.Null(crown());
                show.SetSerializedValue("true");
                // Turning the setting back on makes the plug-in send PH again; a PS sent only to
                // it restores the crown, and the earlier placement still applies.
                bob.Expect(Passive, "PH:");
                bob.Send(Me, Passive, "PS:mythic_crown");
                Until(() => crown() != null);
                Assert.Equal(2.3f, crown().position.y, 3);

                // An empty PS broadcast removes the worn item.
                bob.Send(0, Passive, "PS:");
                Until(() => crown() == null);
            }
        }

        /// <summary>A raw player on the server: sends the other plug-in's packets, reads what it is sent.</summary>
        private sealed class Peer : IDisposable
        {
            public readonly ushort Id;
            private readonly TcpClient tcp = new TcpClient();
            private readonly StreamWriter writer;
            /// <summary>
            /// Filled by the reader thread and drained by Expect.
            /// </summary>
            private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

            public Peer(int port, string name)
            {
                // Handshake: HELLO with the name, then lines are skipped until WELCOME, whose rest
                // is this peer's id.
                tcp.Connect(IPAddress.Loopback, port);
                StreamReader reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
                // AutoFlush sends each line at once, ended by "\n" and without a byte-order mark.
                writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                writer.WriteLine("HELLO " + name);
                string line;
                while (!(line = reader.ReadLine()).StartsWith("WELCOME ")) { }
                Id = ushort.Parse(line.Substring(8));
                // Reads all later lines on a background thread so Expect can wait with a timeout;
                // the thread ends quietly once the socket is closed.
                new Thread(() =>
                {
                    try
                    {
                        while ((line = reader.ReadLine()) != null) lines.Add(line);
                    }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
                }) { IsBackground = true }.Start();
            }

            /// <summary>To one player, or to all with 0.</summary>
            public void Send(ushort to, string packetId, params string[] messages)
            {
                foreach (string msg in messages)
                {
                    // BinaryWriter writes the string length-prefixed in UTF-8, matching
                    // BinaryReader.ReadString on the receiving side, and Base64 keeps the bytes on
                    // one line.
                    MemoryStream ms = new MemoryStream();
                    new BinaryWriter(ms).Write(msg);
                    string data = Convert.ToBase64String(ms.ToArray());
                    writer.WriteLine(to == 0 ? "BCAST " + packetId + " " + data : "TO " + to + " " + packetId + " " + data);
                }
            }

            /// <summary>Runs frames until a packet of that id starting with the prefix comes; its text.</summary>
            public string Expect(string packetId, string prefix)
            {
                DateTime end = DateTime.UtcNow.AddSeconds(5);
                while (DateTime.UtcNow < end)
                {
                    // Runs frames while waiting, so the plug-in gets to send.
                    PlayerLoop.RunFrame();
                    string line;
                    while (lines.TryTake(out line, 5))
                    {
                        string[] w = line.Split(' ');
                        // Only PKT lines whose third word is the packet id count, with the Base64
                        // payload as the fourth; any other packet is dropped, so a later Expect
                        // cannot see it.
                        if (w[0] != "PKT" || w[2] != packetId) continue;
                        string msg = new BinaryReader(new MemoryStream(Convert.FromBase64String(w[3]))).ReadString();
                        if (msg.StartsWith(prefix, StringComparison.Ordinal)) return msg;
                    }
                }
                throw new TimeoutException("no " + prefix);
            }

            /// <summary>The plug-in answers a hello at once, so all sent before it has been taken.</summary>
            public void Sync(ushort plugin)
            {
                // The PS reply to this PH marks the point the plug-in has read up to.
                Send(plugin, Passive, "PH:");
                Expect(Passive, "PS:");
            }

            public void Dispose() => tcp.Close();
        }
    }
}
