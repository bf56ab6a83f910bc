/*
 * Runs the phone's Redeem Code flow against an HttpListener service whose reply each test chooses.
 * It checks the screen text, the REP and items in the save, the query strings sent and the claim
 * file. Service points BRC_WEB_BASE and BRC_DEVICE_ID at itself and clears them on Dispose, so it
 * is created before the Game in each using chain. Redeem walks the menu, and RunUntil runs frames
 * while the request completes on other threads. The network failure test sets the variables
 * itself, to a port with nothing listening.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BombRushMP.Plugin;
using CommonAPI;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class RedeemTests
    {
        /// <summary>
        /// The support line added to delivery and network failures; ABCD1234 is the first eight
        /// characters of the device id that Service sets, in upper case.
        /// </summary>
        const string Hint = "Never got your reward? Send Bramblefox the code and your Support ID: ABCD1234";

        /// <summary>A redeem service on loopback that answers each request with what the test says; BRC_WEB_BASE points at it.</summary>
        sealed class Service : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly List<string> Queries = new List<string>();

            public Service(Func<HttpListenerRequest, string> answer)
            {
                // The test process takes a free port and serves on loopback only.
                int port = FreePort();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                Environment.SetEnvironmentVariable("BRC_WEB_BASE", "http://127.0.0.1:" + port);
                Environment.SetEnvironmentVariable("BRC_DEVICE_ID", "abcd1234efgh");
                Task.Run(() =>
                {
                    // Accepts requests until the listener is closed; GetContext then throws and
                    // the loop ends.
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = listener.GetContext(); }
                        catch (Exception) { return; }
                        // Each query is logged before it is answered, so tests can check what was
                        // sent.
                        lock (Queries) Queries.Add(context.Request.Url.Query);
                        // Each request is answered on its own task, so an answer that blocks on an
                        // event does not hold up the next request.
                        Task.Run(() =>
                        {
                            byte[] body = Encoding.UTF8.GetBytes(answer(context.Request));
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        });
                    }
                });
            }

            public void Dispose()
            {
                listener.Close();
                Environment.SetEnvironmentVariable("BRC_WEB_BASE", null);
                Environment.SetEnvironmentVariable("BRC_DEVICE_ID", null);
            }
        }

        /// <summary>
        /// Binds port 0 to learn a free port, then releases it for the caller.
        /// </summary>
        static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static void RunUntil(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Gives up after 30 seconds, then the assertion fails with "timed out".
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(5);
            }
            Assert.True(done(), "timed out");
        }

        /// <summary>Goes back to the menu, presses Redeem Code and types the code; with wait, runs frames until the answer shows.</summary>
        static string Redeem(string code, bool wait = true)
        {
            // A first row of Back means an earlier screen is still open, so it returns to the menu
            // first.
            if (Game.Rows[0] == "Back") Game.Press("Back");
            Game.Press("Redeem Code");
            Game.Type(code);
            // Without wait, the screen is read while the request is still out.
            if (wait) RunUntil(() => !Game.Rows.Contains("Redeeming..."));
            return Screen;
        }

        /// <summary>The redeem screen's lines under Back and the header.</summary>
        static string Screen => string.Join("\n", Game.Rows.Skip(2));

        [Theory]
        [InlineData("{\"success\":true,\"purpose\":\"rep_200\"}", null, "Code redeemed! +200 REP!", 200, null)]
        [InlineData("{\"success\":true,\"purpose\":\"special_badge\"}", null, "[Special] ELREVAN Badge added to inventory!", 0, "special_badge")]
        [InlineData("{\"success\":true,\"purpose\":\"special_badge\"}", "special_badge", "You already have the badge! +5000 REP instead.", 5000, "special_badge")]
        [InlineData("{\"success\":true,\"purpose\":\"item:rare_slide_trail\"}", null, "[Rare] Slide Trail added to inventory!", 0, "rare_slide_trail")]
        [InlineData("{\"success\":true,\"purpose\":\"rep:1000000000\"}", null, "Code redeemed! +1,000,000,000 REP!", 1000000000, null)]
        [InlineData("{\"success\":true,\"purpose\":\"rep:1000000001\"}", null, "This code needs the latest version of the mod. Update it and redeem it again.", 0, null)]
        [InlineData("{\"success\":true,\"purpose\":\"free_lunch\"}", null, "This code needs the latest version of the mod. Update it and redeem it again.", 0, null)]
        [InlineData("{\"success\":false,\"error\":\"already_redeemed\"}", null, "This code has already been used.", 0, null)]
        [InlineData("{\"success\":false,\"error\":\"needs_support\"}", null, "This reward couldn't be delivered automatically.\n" + Hint, 0, null)]
        [InlineData("{\"success\":false,\"error\":\"update_required\"}", null, "This code needs the latest version of the mod. Update it and try again.", 0, null)]
        [InlineData("{\"success\":false,\"error\":\"invalid_key\"}", null, "Invalid code.", 0, null)]
        public void ServiceReplyShowsItsMessageAndGrantsItsReward(string reply, string owned, string message, int rep, string item)
        {
            // Rows give the reply, an item already owned or null, the expected text, REP and
            // items; rep:1000000000 is granted, while rep:1000000001 and an unknown purpose both
            // ask for an update.
            string save = owned == null ? null : "{\"OwnedEffectIds\":[\"" + owned + "\"]}";
            using (Service service = new Service(request => reply))
            using (Game game = new Game(save))
            {
                game.Open();
                // The code GIFT CODE&1 is sent in the query as GIFT+CODE%261, with the space and
                // the & escaped.
                Assert.Equal(message, Redeem("GIFT CODE&1"));
                Assert.Equal(rep, Game.Save.Rep);
                Assert.Equal(item == null ? new List<string>() : new List<string> { item }, Game.Save.OwnedEffectIds);
                Assert.Contains("?key=GIFT+CODE%261&machineId=abcd1234efgh&v=3", service.Queries);
            }
        }

        [Fact]
        public void ClaimIsAppliedOnceAndConfirmed()
        {
            ManualResetEventSlim confirm = new ManualResetEventSlim();
            using (Service service = new Service(request =>
            {
                // A redeem is answered with claim c1, while confirm requests block until the test
                // releases them, so the claim stays unconfirmed meanwhile.
                if (request.QueryString["action"] != "confirm") return "{\"success\":true,\"purpose\":\"rep_200\",\"claimId\":\"c1\"}";
                confirm.Wait();
                return "{\"success\":true}";
            }))
            using (Game game = new Game())
            {
                string claims = Path.Combine(game.Dir, "data", "BRCGambling", "unconfirmed_claims.txt");
                game.Open();
                Assert.Equal("Code redeemed! +200 REP!", Redeem("CODE"));
                // The unconfirmed claim id is kept on disk.
                Assert.Equal(new[] { "c1" }, File.ReadAllLines(claims));
                // Redeeming again while c1 is unconfirmed is refused, and REP stays at 200.
                Assert.Equal("You already received this reward.", Redeem("CODE"));
                Assert.Equal(200, Game.Save.Rep);
                confirm.Set();
                // Once the confirm answer arrives, the claim file is emptied.
                RunUntil(() => File.ReadAllLines(claims).Length == 0);
                Assert.Contains("?action=confirm&v=2&claimId=c1&machineId=abcd1234efgh", service.Queries);
            }
        }

        [Fact]
        public void NetworkFailureShowsTheSupportId()
        {
            // Nothing listens on this free port, so the request fails.
            Environment.SetEnvironmentVariable("BRC_WEB_BASE", "http://127.0.0.1:" + FreePort());
            Environment.SetEnvironmentVariable("BRC_DEVICE_ID", "abcd1234efgh");
            try
            {
                using (Game game = new Game())
                {
                    game.Open();
                    Assert.Equal("Network error or timeout. Try again later.\n" + Hint, Redeem("CODE"));
                }
            }
            finally
            {
                // Cleared in finally so a failed assertion does not leave them set for other
                // tests.
                Environment.SetEnvironmentVariable("BRC_WEB_BASE", null);
                Environment.SetEnvironmentVariable("BRC_DEVICE_ID", null);
            }
        }

        [Fact]
        public void SecondRedeemWaitsAndAClosedPhoneGetsTheAnswerInChat()
        {
            ManualResetEventSlim reply = new ManualResetEventSlim();
            using (Service service = new Service(request =>
            {
                // Every answer waits until released, keeping the first redeem pending.
                reply.Wait();
                return "{\"success\":true,\"purpose\":\"rep_200\"}";
            }))
            using (Game game = new Game())
            {
                game.Open();
                Assert.Equal("Redeeming...\nYou can close the phone, the reward is still applied.", Redeem("ONE", false));
                // A second code is turned away while the first is pending.
                Assert.Equal("Already redeeming a code, hang on...", Redeem("TWO", false));
                // Closing the phone before the answer arrives sends the result to chat instead.
                PhoneAPI.CloseApp();
                reply.Set();
                RunUntil(() => ChatUI.Instance.Messages.Count > 0);
                Assert.Equal(new List<string> { "Code redeemed! +200 REP!" }, ChatUI.Instance.Messages.Select(Game.Plain).ToList());
                Assert.Equal(200, Game.Save.Rep);
                // Only the first code reached the service.
                Assert.Single(service.Queries);
            }
        }
    }
}
