/*
 * Runs the program on a home prepared by App.WithSteam and checks the library, game detail,
 * per-game helper, timings and backup messages. Each check sends a message as the page would and
 * waits for the matching reply line.
 */
using System.IO;
using Xunit;

namespace Trophist.Tests {
    public class SteamTests {
        [Fact]
        public void LibraryIsRebuiltWhenSteamChangesAndKeptWhenSteamStops() {
            using var app = new App(App.WithSteam(App.NewHome()));
            app.Ready();
            var library = Path.Combine(app.Live, "library.js");
            // The library lists the two games prepared by WithSteam, in this order.
            Assert.Contains("\"games\":[{\"appId\":480,\"name\":\"Spacewar\"},{\"appId\":620,\"name\":\"Portal 2\"}]", File.ReadAllText(library));
            // No message is sent here; writing a game into the steam folder alone causes a
            // rebuild, whose ready message carries quiet true, unlike the requested refresh below.
            App.WriteGame(Path.Combine(app.Home, "steam"), 70, "Half-Life");
            app.Expect("{\"type\":\"library-ready\",\"error\":null,\"quiet\":true}");
            Assert.Contains("Half-Life", File.ReadAllText(library));
            // After SignIn with 0 the refresh reports steam-not-running, yet the library file
            // keeps the game added above instead of being replaced by the error.
            App.SignIn(app.Home, 0);
            app.Send("{\"type\":\"library-refresh\"}");
            app.Expect("{\"type\":\"library-ready\",\"error\":\"steam-not-running\",\"quiet\":false}");
            Assert.Contains("Half-Life", File.ReadAllText(library));
        }

        [Fact]
        public void DetailIsWrittenForAGameWithALanguageSafeForTheCommandLine() {
            using var app = new App(App.WithSteam(App.NewHome()));
            app.Ready();
            // The language EN! is not used as given: the written detail records english. The file
            // assigns into a shared window object keyed by app id, so several detail files can
            // load into one page.
            app.Send("{\"type\":\"detail\",\"appId\":620,\"language\":\"EN!\"}");
            app.Expect("{\"type\":\"detail-ready\",\"appId\":620,\"ok\":true}");
            Assert.Equal("(window.TROPHIST_DETAIL = window.TROPHIST_DETAIL || {})[620] = "
                + "{\"event\":\"detail\",\"appId\":620,\"language\":\"english\",\"name\":\"Portal 2\"};\n",
                File.ReadAllText(Path.Combine(app.Live, "detail", "620.js")));
            // App id 999 is not among the prepared games, so no detail is written and ok is false.
            app.Send("{\"type\":\"detail\",\"appId\":999,\"language\":\"french\"}");
            app.Expect("{\"type\":\"detail-ready\",\"appId\":999,\"ok\":false}");
        }

        [Fact]
        public void GameHelperAnswersRequestsUntilItIsStopped() {
            using var app = new App(App.WithSteam(App.NewHome()));
            app.Ready();
            app.Send("{\"type\":\"start\",\"appId\":480}");
            // Helper output reaches the page wrapped in a worker message carrying the app id, with
            // the helper's own message under msg.
            app.Expect("{\"type\":\"worker\",\"appId\":480,\"msg\":{\"event\":\"started\",\"appId\":480}}");
            app.Send("{\"type\":\"send\",\"appId\":480,\"msg\":{\"id\":7,\"get\":\"stats\"}}");
            // The reply echoes the request and its id, so the page can match replies to requests.
            app.Expect("{\"type\":\"worker\",\"appId\":480,\"msg\":{\"id\":7,\"ok\":true,\"request\":{\"id\":7,\"get\":\"stats\"}}}");
            app.Send("{\"type\":\"stop\",\"appId\":480}");
            // After stop, a send to the same app is still answered, with not-running and the
            // request's id 8.
            app.Send("{\"type\":\"send\",\"appId\":480,\"msg\":{\"id\":8}}");
            app.Expect("{\"type\":\"worker\",\"appId\":480,\"msg\":{\"id\":8,\"ok\":false,\"error\":\"not-running\"}}");
        }

        [Fact]
        public void TimingsTakeOnlyASafeProfileAndBackupCoversEveryGame() {
            using var app = new App(App.WithSteam(App.NewHome()));
            app.Ready();
            // A profile with a space gets no reply at all; Assert.Single below confirms only the
            // main_1 request produced a timings message.
            app.Send("{\"type\":\"timings\",\"appId\":480,\"profile\":\"a b\"}");
            app.Send("{\"type\":\"timings\",\"appId\":480,\"profile\":\"main_1\"}");
            app.Expect("{\"type\":\"timings\",\"appId\":480,\"msg\":{\"event\":\"timings\",\"appId\":480,\"profile\":\"main_1\"}}");
            Assert.Single(app.Seen, line => line.Contains("\"type\":\"timings\""));
            app.Send("{\"type\":\"backup-all\"}");
            // backup-all replies under app id 0 because it is not for one game, and the count
            // covers both prepared games.
            app.Expect("{\"type\":\"backup\",\"appId\":0,\"msg\":{\"event\":\"backup\",\"games\":2}}");
        }
    }
}
