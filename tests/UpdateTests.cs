/*
 * Runs the update flow against a local Site that serves an update feed and a release archive. A
 * download before any check fails with no-update, and a check then reports the newer version. The
 * download lands in the data folder, and update-restart replaces the program folder and starts it
 * again. A second test checks that a feed without a version and an unreachable site each fail the
 * check, with different errors.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Trophist.Tests {
    public class UpdateTests {
        [Fact]
        public void NewerReleaseIsDownloadedAndReplacesTheProgram() {
            var home = App.NewHome();
            // The running copy, and a release that is the same program with one more file.
            var program = Path.Combine(home, "program");
            var release = Path.Combine(home, "release");
            foreach (var folder in new[] { program, release }) {
                foreach (var file in Directory.GetFiles(App.BuiltFolder, "*", SearchOption.AllDirectories)) {
                    // Substring keeps each file's path relative to BuiltFolder, so both copies
                    // mirror its layout.
                    var target = folder + file.Substring(App.BuiltFolder.Length);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
            }
            // This extra file marks the release; finding it in the program folder after the
            // restart shows the folder was replaced.
            File.WriteAllText(Path.Combine(release, "web", "release.txt"), "1.1.0");
            ZipFile.CreateFromDirectory(release, Path.Combine(home, "release.zip"));
            using var site = new Site();
            // The feed's url is relative, and the archive is stored under that same key so the
            // site serves it for the download.
            site.Files["update.json"] = Encoding.UTF8.GetBytes(
                "{\"version\":\"1.1.0\",\"date\":\"2026-12-01\",\"notes\":\"Faster library\",\"url\":\"files/Trophist-1.1.0.zip\"}");
            site.Files["files/Trophist-1.1.0.zip"] = File.ReadAllBytes(Path.Combine(home, "release.zip"));
            using var app = new App(home, site: site.Url, folder: program);
            app.Ready();
            app.Send("{\"type\":\"update-download\"}");
            // Downloading before any check fails, because the program has not yet learned of a
            // release.
            app.Expect("{\"type\":\"update-downloaded\",\"ok\":false,\"error\":\"no-update\"}");
            app.Send("{\"type\":\"update-check\"}");
            Assert.Contains("\"ok\":true,\"current\":\"1.0.0\",\"latest\":\"1.1.0\",\"available\":true,\"notes\":\"Faster library\",\"date\":\"2026-12-01\"",
                app.Expect("{\"type\":\"update-info\""));
            app.Send("{\"type\":\"update-download\"}");
            app.Expect("{\"type\":\"update-downloaded\",\"ok\":true,\"version\":\"1.1.0\"}");
            // The archive is saved under the data folder, named as in the feed's url.
            Assert.True(File.Exists(Path.Combine(app.Home, "data", "Trophist", "update", "Trophist-1.1.0.zip")));
            app.Send("{\"type\":\"update-restart\"}");
            // The program that starts again writes to the same output and reads the same input.
            Assert.Contains("\"updated\":true", app.Ready());
            Assert.True(File.Exists(Path.Combine(program, "web", "release.txt")));
            // Mono may deliver the progress, marshalled to the UI thread, after the end.
            Assert.Contains(app.Seen, line => line.StartsWith("{\"type\":\"update-progress\",\"pct\":"));
            app.Close();
        }

        [Fact]
        public void FeedWithoutAVersionOrNoSiteFailsTheCheck() {
            using var site = new Site();
            site.Files["update.json"] = Encoding.UTF8.GetBytes("{\"notes\":\"no version\"}");
            using var app = new App(site: site.Url);
            app.Ready();
            app.Send("{\"type\":\"update-check\"}");
            app.Expect("{\"type\":\"update-info\",\"ok\":false,\"error\":\"bad-release\"}");
            // With the site disposed the request itself fails, which gives failed rather than the
            // bad-release of a feed that was read.
            site.Dispose();
            app.Send("{\"type\":\"update-check\"}");
            app.Expect("{\"type\":\"update-info\",\"ok\":false,\"error\":\"failed\"}");
        }
    }
}
