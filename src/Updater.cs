using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Trophist {
    /// <summary>
    /// Finds, downloads and applies new releases. The site's update.json describes the newest
    /// release, whose download is a zip of the whole program folder.
    /// </summary>
    static class Updater {
        // HttpClient's failures are not InvalidOperationExceptions, whose messages are the
        // page's error keys, so a failed download or check reaches the page as "failed".
        readonly static HttpClient Client = new();
        readonly static string UpdateFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trophist", "update");

        /// <summary>The product's site, ending in "/"; the setting TROPHIST_SITE replaces it, and an
        /// empty setting turns updates off.</summary>
        public static string SiteUrl { get; } = WithSlash(Environment.GetEnvironmentVariable("TROPHIST_SITE") ?? "https://trophist.app/");

        public static bool Enabled => SiteUrl.Length > 0;

        public static Version Current { get; } = typeof(Updater).Assembly.GetName().Version;

        public static string CurrentText => Current.ToString(3);

        public sealed class Release {
            public Version Version { get; set; }
            public string VersionText { get; set; }
            public string Notes { get; set; }
            public string Date { get; set; }
            public Uri Url { get; set; }
        }

        static string WithSlash(string address) =>
            address.Length == 0 || address.EndsWith("/", StringComparison.Ordinal) ? address : address + "/";

        /// <summary>
        /// Reads the site's update.json. A feed without a valid version throws
        /// InvalidOperationException("bad-release"), whose message the page gets as its error key.
        /// </summary>
        public static async Task<Release> FetchLatest() {
            var feed = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(
                await Client.GetStringAsync(SiteUrl + "update.json")) as Dictionary<string, object> ?? [];
            var versionText = feed.TryGetValue("version", out var rawVersion) ? rawVersion as string : null;
            if (!Version.TryParse(versionText, out var version))
                throw new InvalidOperationException("bad-release");
            return new Release {
                Version = version,
                VersionText = versionText,
                Notes = feed.TryGetValue("notes", out var notes) ? notes as string : null,
                Date = feed.TryGetValue("date", out var date) ? date as string : null,
                // The download's address may be given relative to the site.
                Url = new Uri(new Uri(SiteUrl), feed.TryGetValue("url", out var url) ? url as string : null)
            };
        }

        /// <summary>Downloads the release's zip into the update folder and returns its path.</summary>
        public static async Task<string> Download(Release release, Action<int> progress) {
            Directory.CreateDirectory(UpdateFolder);
            var zip = Path.Combine(UpdateFolder, "Trophist-" + release.VersionText + ".zip");
            // The download runs off the UI thread, and so does each call of progress.
            using var response = await Client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var size = response.Content.Headers.ContentLength ?? 0;
            using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var output = File.Create(zip);
            var buffer = new byte[81920];
            long done = 0;
            int read, reported = -1;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0) {
                await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                done += read;
                // Many chunks give the same percentage, so each percentage is reported once.
                var percent = size > 0 ? (int)(done * 100 / size) : 0;
                if (percent != reported)
                    progress(reported = percent);
            }
            return zip;
        }

        /// <summary>The program replaces itself only outside design mode and where its folder can be written.</summary>
        public static bool CanReplace(bool design) {
            if (design)
                return false;
            try {
                var probe = Path.Combine(Application.StartupPath, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Unpacks the downloaded program into update/new and starts it to apply itself; the
        /// caller closes right after. Throws when the update cannot be started.
        /// </summary>
        public static void StartApply(string zip) {
            var folder = Path.Combine(UpdateFolder, "new");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            ZipFile.ExtractToDirectory(zip, folder);
            Process.Start(new ProcessStartInfo(Path.Combine(folder, "Trophist.exe"),
                "--apply \"" + Application.StartupPath + "\" " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
        }

        /// <summary>
        /// Run from update/new: waits for the old program to end, copies this folder's files over
        /// its folder, and starts it again with --updated.
        /// </summary>
        public static void Apply(string folder, int processId) {
            // The old program ends right after starting this one. Its end is polled, as Mono's
            // WaitForExit returns at once for a process that it did not start; after 30 seconds
            // the copy goes ahead all the same.
            try {
                using var old = Process.GetProcessById(processId);
                for (var waited = 0; waited < 300 && !old.HasExited; waited++)
                    Thread.Sleep(100);
            } catch (ArgumentException) {
                // The old program has ended already.
            }
            var source = Application.StartupPath;
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
                var target = Path.Combine(folder, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            Process.Start(new ProcessStartInfo(Path.Combine(folder, "Trophist.exe"), "--updated") { UseShellExecute = false });
        }

        /// <summary>Deletes the update folder; what cannot be deleted now is left for a later start.</summary>
        public static void CleanUp() {
            try {
                Directory.Delete(UpdateFolder, true);
            } catch (Exception) {
            }
        }
    }
}
