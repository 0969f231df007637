/*
 * Starts the program three ways and checks the first page it navigates to, the info from its ready
 * reply and the messages it exchanges with the page. The three ways are a fresh home, a home that
 * already holds a library file, and design mode pointed at another folder.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace Trophist.Tests {
    public class StartTests {
        [Fact]
        public void FirstStartShowsTheLaunchPageUntilTheLibraryIsBuilt() {
            using var app = new App();
            // A fresh home has no library file yet, so the first page is the launch page and not
            // the library view opened in the next test.
            Assert.EndsWith("web/launch.html", app.Expect("navigate "));
            var info = app.Ready();
            Assert.Contains("\"version\":\"1.0.0\"", info);
            // A normal start without the updated argument may replace itself, which design mode
            // below reverses on both flags.
            Assert.Contains("\"canReplace\":true,\"updated\":false", info);
            // Without Steam the first build still writes a library file, holding the error.
            Assert.Contains("\"error\":\"steam-not-running\"", File.ReadAllText(Path.Combine(app.Live, "library.js")));
            app.Close();
        }

        [Fact]
        public void LaterStartDeliversTheMissedLibraryReadyAndHandsClosingToThePage() {
            var home = App.NewHome();
            Directory.CreateDirectory(Path.Combine(home, "data", "Trophist", "live"));
            // A library file this small is enough for the program to open the library view
            // directly.
            File.WriteAllText(Path.Combine(home, "data", "Trophist", "live", "library.js"), "window.TROPHIST_DATA = {};\n");
            using var app = new App(home);
            Assert.Contains("app.html#library", app.Expect("navigate "));
            // The build ends before the page is ready, and its result waits for the page.
            Thread.Sleep(4000);
            app.Send("{\"type\":\"ready\"}");
            app.Expect("{\"type\":\"library-ready\",\"error\":\"steam-not-running\",\"quiet\":false}");
            app.Send("{\"type\":\"win\",\"action\":\"close\"}");
            // The close action is passed back to the page as a close-request, not carried out by
            // the program itself.
            app.Expect("{\"type\":\"close-request\"}");
            app.Close();
        }

        [Fact]
        public void DesignModeServesTheGivenFolderAndNeverReplacesItself() {
            var design = App.NewHome();
            // The design path is quoted so a folder with spaces stays one argument.
            using var app = new App(arguments: "--design \"" + design + "\" --updated");
            Assert.Contains(Path.Combine(design, "launch.html"), app.Expect("navigate "));
            Assert.Contains("\"canReplace\":false,\"updated\":true", app.Ready());
            app.Close();
            Directory.Delete(design, true);
        }
    }
}
