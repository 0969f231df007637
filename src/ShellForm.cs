/*
 * Hosts a local web page in a frameless WinForms window and acts as its native side. The page is
 * served from a virtual host mapped to a folder. It talks to this form only through JSON web
 * messages, and every reply goes back through Post. Library, detail, timings and backup data come
 * from one-shot runs of the worker executable. Library and detail results are written as script
 * files into a live folder that the page loads from a second virtual host. Per-game worker
 * processes are kept in a map keyed by app id. Steam folder watchers and a polling timer trigger
 * quiet library refreshes. Any library-ready message that arrives before the page reports "ready"
 * is held and sent later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Trophist {
    sealed class ShellForm : Form {
        /// <summary>
        /// The only origin whose navigations and web messages are accepted; the page's own files
        /// are served under it.
        /// </summary>
        const string Host = "app.trophist.local";
        /// <summary>
        /// The length limit is lifted so large library payloads and incoming messages are not
        /// rejected by the serializer's default maximum.
        /// </summary>
        readonly static System.Web.Script.Serialization.JavaScriptSerializer Json =
            new() { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Output folder for library.js and the detail scripts; it is mapped to data.trophist.local
        /// so the page can load them.
        /// </summary>
        readonly static string LiveFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trophist", "live");

        /// <summary>
        /// The background matches the form's BackColor, so the area drawn before the page paints
        /// keeps the same dark color.
        /// </summary>
        readonly WebView2 _View = new() {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.FromArgb(14, 15, 18)
        };
        /// <summary>
        /// One running game worker per app id; its event handlers compare against this entry to
        /// ignore a process that was removed or replaced.
        /// </summary>
        readonly Dictionary<long, GameProcess> _Games = [];
        /// <summary>
        /// App ids with a detail run in flight; a second request for the same id is dropped while
        /// the first runs.
        /// </summary>
        readonly HashSet<long> _DetailRuns = [];
        readonly List<FileSystemWatcher> _SteamWatchers = [];
        /// <summary>
        /// Debounce timer: every file event restarts it, so a refresh only runs after 4 seconds
        /// without Steam file changes.
        /// </summary>
        readonly System.Windows.Forms.Timer _SteamChanged = new() { Interval = 4000 };
        /// <summary>
        /// Polls the signed-in Steam account every 3 seconds; a change starts a short series of
        /// refresh attempts.
        /// </summary>
        readonly System.Windows.Forms.Timer _SteamUserCheck = new() { Interval = 3000 };
        /// <summary>
        /// When set, OnFormClosing lets the close through without asking the page.
        /// </summary>
        bool _CloseConfirmed;
        /// <summary>
        /// Set by the page's "ready" message and cleared on navigation and renderer failure; it
        /// decides whether library-ready is posted or held, and whether closing asks the page
        /// first.
        /// </summary>
        bool _PageReady;
        readonly string _DesignFolder;
        bool _JustUpdated;
        Updater.Release _Latest;
        /// <summary>
        /// Path returned by a finished download; non-null enables "update-restart" and skips
        /// updater cleanup on "ready".
        /// </summary>
        string _StagedUpdate;
        NotifyIcon _Tray;
        bool _Downloading;
        /// <summary>
        /// The library run in progress, or null; all RefreshLibrary callers share it instead of
        /// starting a second worker.
        /// </summary>
        Task<string> _LibraryRun;
        string _LibraryError;
        /// <summary>
        /// Last library-ready message produced while no page was ready; it is posted on the next
        /// "ready".
        /// </summary>
        Dictionary<string, object> _LibraryReadyMissed;

        public ShellForm(string designFolder = null, bool justUpdated = false) {
            _DesignFolder = designFolder;
            _JustUpdated = justUpdated;
            Text = "Trophist";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Color.FromArgb(14, 15, 18);
            ClientSize = new Size(1280, 800);
            MinimumSize = new Size(900, 560);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(_View);
            // InitializeView is awaited here so that any failure closes the window;
            // _CloseConfirmed is set first so OnFormClosing does not hand the close to a page that
            // never loaded.
            Load += async (_, _) => {
                try {
                    await InitializeView();
                } catch (Exception ex) {
                    MessageBox.Show(this, Texts.Get("window-failed", ex.Message),
                        "Trophist", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    _CloseConfirmed = true;
                    Close();
                }
            };
            // Tells the page, on every resize, whether the window is now maximized.
            Resize += (_, _) => Post(new Dictionary<string, object> {
                ["type"] = "window", ["maximized"] = WindowState == FormWindowState.Maximized
            });
        }

        async Task InitializeView() {
            Directory.CreateDirectory(LiveFolder);
            // Checked before RefreshLibrary, because that run creates library.js.
            var firstStart = !File.Exists(Path.Combine(LiveFolder, "library.js"));
            // The library worker starts before WebView2 is set up, so both proceed in parallel.
            // The task is captured because RefreshLibrary sets _LibraryRun back to null when the
            // run ends.
            RefreshLibrary(quiet: false);
            var libraryRun = _LibraryRun;
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Trophist", "WebView2");
            // Browser data lives under LocalApplicationData\Trophist\WebView2; a null browser
            // folder selects the installed WebView2 runtime.
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            await _View.EnsureCoreWebView2Async(environment);
            var core = _View.CoreWebView2;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            // Developer tools are on only when a design folder is given.
            core.Settings.AreDevToolsEnabled = _DesignFolder != null;
            core.SetVirtualHostNameToFolderMapping(Host,
                _DesignFolder ?? Path.Combine(Application.StartupPath, "web"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            string steamPath;
#pragma warning disable CA1416 // Platform compatibility
            // GetValue returns null when the Steam key or value is absent; steamPath then stays
            // null, and neither the cache mapping nor the watchers are set up.
            steamPath = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
#pragma warning restore CA1416
            var steamCache = steamPath == null ? null : Path.Combine(steamPath, "appcache", "librarycache");
            // Serves Steam's library cache images to the page under a separate host, only if that
            // folder exists.
            if (steamCache != null && Directory.Exists(steamCache))
                core.SetVirtualHostNameToFolderMapping(
                    "steam.trophist.local", steamCache, CoreWebView2HostResourceAccessKind.Allow);
            core.WebMessageReceived += OnWebMessage;
            // Blocks every navigation outside Host except about:blank. An allowed navigation marks
            // the page not ready and stops all games; StopAllGames empties _Games, so output from
            // those processes no longer reaches the new page.
            core.NavigationStarting += (_, e) => {
                var target = e.Uri ?? "";
                if (!target.StartsWith("https://" + Host + "/", StringComparison.Ordinal) && target != "about:blank") {
                    e.Cancel = true;
                    return;
                }
                _PageReady = false;
                StopAllGames();
            };
            // Marking the request handled without supplying a window means no new window opens.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            // After a renderer crash the page is treated as not ready, so library-ready messages
            // are held until it reports "ready" again.
            core.ProcessFailed += (_, _) => _PageReady = false;
            core.SetVirtualHostNameToFolderMapping(
                "data.trophist.local", LiveFolder, CoreWebView2HostResourceAccessKind.Allow);
            WatchSteam(steamPath);
            // On first start the launch page is shown until the initial library run ends, whatever
            // its outcome. Any library-ready held for the launch page is then dropped before the
            // app page loads.
            if (firstStart) {
                core.Navigate("https://" + Host + "/launch.html");
                try {
                    await libraryRun;
                } catch (Exception) {
                }
                _LibraryReadyMissed = null;
            }
            core.Navigate("https://" + Host + "/app.html#library");
        }

        async Task<string> WriteLibrary(bool quick = false) {
            // The quick flag only adds "--quick" to the worker arguments. The result is an error
            // code, or null on success.
            var json = await RunWorkerOnce(quick ? "--library --quick" : "--library");
            var target = Path.Combine(LiveFolder, "library.js");
            try {
                return WriteLibraryFile(json, target);
            } catch (Exception) {
                return "library-failed";
            }
        }

        static string WriteLibraryFile(string json, string path) {
            string error = null;
            // Output counts as a library only if it contains the library event. Otherwise the
            // error is "steam-not-running" when the output mentions it, else "library-failed".
            if (json == null || !json.Contains("\"event\":\"library\"")) {
                error = json != null && json.Contains("steam-not-running")
                    ? "steam-not-running" : "library-failed";
                // An existing file is left in place, so the page keeps the last good library and
                // only receives the error code.
                if (File.Exists(path))
                    return error;
                // With no file yet, the worker's own JSON (or a fatal stub when there was no
                // output) is still written, so the page always has a file to load.
                json ??= "{\"event\":\"fatal\",\"error\":\"library-failed\"}";
            }
            // Wrapping the JSON in an assignment means loading the file as a script sets
            // window.TROPHIST_DATA.
            WriteAtomic(path, "window.TROPHIST_DATA = " + json + ";\n");
            return error;
        }

        /// <summary>Writes the file through a temp file and a replace, so it changes in one step: the
        /// page re-reads the file while it runs, and could read a file written in place half written.</summary>
        static void WriteAtomic(string path, string text) {
            // The temp name is unique per call and sits beside the target in the same folder, so
            // Replace and Move stay on one volume and concurrent writers do not collide.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // UTF-8 without a byte order mark.
            File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
            try {
                // Up to 5 attempts, 100 ms apart, covering a target briefly locked by a reader.
                // The filter lets the fifth IOException propagate to the caller.
                for (var attempt = 1; ; attempt++) {
                    try {
                        if (File.Exists(path))
                            File.Replace(temp, path, null);
                        else
                            File.Move(temp, path);
                        break;
                    } catch (IOException) when (attempt < 5) {
                        System.Threading.Thread.Sleep(100);
                    }
                }
            } finally {
                // Removes the temp file if Replace or Move failed and left it behind.
                if (File.Exists(temp))
                    File.Delete(temp);
            }
        }

        async void WriteDetail(long appId, string language) {
            // A duplicate request returns without posting anything; the reply to the first request
            // answers both.
            if (!_DetailRuns.Add(appId))
                return;
            var ok = false;
            try {
                var id = appId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The language reaches this point already limited to lowercase letters by
                // HandleWebMessage, because it becomes part of the worker command line.
                var json = await RunWorkerOnce("--detail " + id + " " + language);
                if (json != null && json.Contains("\"event\":\"detail\"")) {
                    Directory.CreateDirectory(Path.Combine(LiveFolder, "detail"));
                    // Each app gets its own file, and every file adds its entry to one shared
                    // TROPHIST_DETAIL object keyed by app id, so loading several files fills the
                    // same map.
                    WriteAtomic(Path.Combine(LiveFolder, "detail", id + ".js"),
                        "(window.TROPHIST_DETAIL = window.TROPHIST_DETAIL || {})[" + id + "] = " + json + ";\n");
                    ok = true;
                }
            } catch (Exception) {
            } finally {
                _DetailRuns.Remove(appId);
            }
            // detail-ready is posted on success and on every failure alike; ok is true only when
            // the file was written.
            Post(new Dictionary<string, object> { ["type"] = "detail-ready", ["appId"] = appId, ["ok"] = ok });
        }

        static Task<string> RunWorkerOnce(string arguments) {
            return Task.Run(() => {
                try {
                    // Output is read as UTF-8 from a hidden worker started in the application
                    // folder.
                    var info = new ProcessStartInfo {
                        FileName = Path.Combine(Application.StartupPath, "Trophist.Worker.exe"),
                        Arguments = arguments,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        StandardOutputEncoding = new System.Text.UTF8Encoding(false),
                        WorkingDirectory = Application.StartupPath
                    };
                    using var process = Process.Start(info);
                    Native.KeepWithApp(process);
                    // stdout is drained asynchronously before waiting, so a worker that fills the
                    // pipe buffer cannot block while this side waits for it to exit.
                    var read = process.StandardOutput.ReadToEndAsync();
                    // A worker still running after 90 seconds is killed, and the run returns null.
                    if (!process.WaitForExit(90000)) {
                        process.Kill();
                        return null;
                    }
                    // The whole output, trimmed, is taken as one JSON value; anything not starting
                    // with "{" counts as no result.
                    var line = read.Result.Trim();
                    return line.StartsWith("{", StringComparison.Ordinal) ? line : null;
                } catch (Exception) {
                    return null;
                }
            });
        }

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            // Messages from frames or pages of other origins are ignored.
            if (!e.Source.StartsWith("https://" + Host + "/", StringComparison.Ordinal))
                return;
            try {
                // Bad JSON and exceptions from any handler are swallowed, so one message cannot
                // crash the form.
                HandleWebMessage(Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson));
            } catch (Exception) {
            }
        }

        void HandleWebMessage(Dictionary<string, object> message) {
            if (message == null)
                return;
            var type = message.TryGetValue("type", out object rawType) ? rawType as string : null;
            // JavaScriptSerializer yields int or long for whole numbers, so 440 becomes 440L. A
            // string "440" or a fractional number gives 0, which the handlers that check it treat
            // as no app.
            var appId = message.TryGetValue("appId", out object rawId) && rawId is int or long ? Convert.ToInt64(rawId) : 0;
            switch (type) {
                case "ready":
                    // The page is told the version, the update options and whether a library run
                    // is still busy. _JustUpdated is reset so "updated" is reported once.
                    _PageReady = true;
                    Post(new Dictionary<string, object> {
                        ["type"] = "app-info", ["version"] = Updater.CurrentText,
                        ["updates"] = Updater.Enabled, ["canReplace"] = Updater.CanReplace(_DesignFolder != null),
                        ["updated"] = _JustUpdated, ["libraryBusy"] = _LibraryRun != null
                    });
                    _JustUpdated = false;
                    if (_LibraryReadyMissed != null) {
                        Post(_LibraryReadyMissed);
                        _LibraryReadyMissed = null;
                    }
                    // Updater leftovers are cleaned up only when no downloaded update is waiting
                    // to be applied.
                    if (_StagedUpdate == null)
                        Updater.CleanUp();
                    break;
                case "update-check":
                    CheckForUpdate();
                    break;
                case "update-download":
                    DownloadUpdate();
                    break;
                case "update-restart":
                    // Does nothing without a staged update. If StartApply throws, the failure is
                    // reported as "apply-failed" on the update-downloaded channel and the window
                    // stays open.
                    if (_StagedUpdate != null) {
                        try {
                            Updater.StartApply(_StagedUpdate);
                            _CloseConfirmed = true;
                            Close();
                        } catch (Exception) {
                            Post(new Dictionary<string, object> {
                                ["type"] = "update-downloaded", ["ok"] = false, ["error"] = "apply-failed"
                            });
                        }
                    }
                    break;
                case "open-site":
                    var sitePath = message.TryGetValue("path", out object rawSitePath) ? rawSitePath as string ?? "" : "";
                    // Only lowercase letters, digits, "/", "_" and "-", plus an optional
                    // "#fragment", may follow the site URL: "guides/start#steps" passes,
                    // "../x?y=1" does not.
                    if (System.Text.RegularExpressions.Regex.IsMatch(sitePath, "\\A[a-z0-9/_-]*(#[a-z0-9_-]+)?\\z"))
                        Process.Start(new ProcessStartInfo(Updater.SiteUrl + sitePath) { UseShellExecute = true });
                    break;
                case "win":
                    OnWindowCommand(message.TryGetValue("action", out object rawAction) ? rawAction as string : null);
                    break;
                case "start":
                    StartGame(appId);
                    break;
                case "send":
                    // The page's request goes to the running game as JSON. If no game runs and the
                    // request carries an id, a not-running reply is posted in the same worker
                    // envelope, so the page's pending request is still answered.
                    if (message.TryGetValue("msg", out object rawMessage) && rawMessage is Dictionary<string, object>) {
                        if (_Games.TryGetValue(appId, out var running)) {
                            running.Send(Json.Serialize(rawMessage));
                        } else if (rawMessage is Dictionary<string, object> request
                            && request.TryGetValue("id", out var requestId)) {
                            Post(new Dictionary<string, object> {
                                ["type"] = "worker", ["appId"] = appId,
                                ["msg"] = new Dictionary<string, object> {
                                    ["id"] = requestId, ["ok"] = false, ["error"] = "not-running"
                                }
                            });
                        }
                    }
                    break;
                case "stop":
                    // The entry is removed before stopping, so later events from that process fail
                    // the identity check in StartGame. Stop runs on the thread pool so the UI
                    // thread does not wait for it.
                    if (_Games.TryGetValue(appId, out var playing)) {
                        _Games.Remove(appId);
                        Task.Run(() => playing.Stop());
                    }
                    break;
                case "detail":
                    var language = message.TryGetValue("language", out object rawLanguage) ? rawLanguage as string : null;
                    // Anything other than 2 to 20 lowercase letters falls back to "english",
                    // because the value goes onto the worker command line.
                    WriteDetail(appId, language != null && System.Text.RegularExpressions.Regex.IsMatch(language, "^[a-z]{2,20}$") ? language : "english");
                    break;
                case "library-refresh":
                    RefreshLibrary(quiet: false);
                    break;
                case "start-steam":
                    Process.Start("steam://open/main");
                    break;
                case "steam-open":
                    var page = message.TryGetValue("page", out object rawPage) ? rawPage as string : null;
                    // Unknown or missing pages open the game's library details; nothing opens
                    // without a positive app id.
                    if (appId > 0)
                        Process.Start(page switch {
                            "store" => "steam://store/" + appId,
                            "guides" => "steam://openurl/https://steamcommunity.com/app/" + appId + "/guides/",
                            "achievements" => "steam://openurl/https://steamcommunity.com/stats/" + appId + "/achievements/",
                            _ => "steam://nav/games/details/" + appId
                        });
                    break;
                case "timings":
                    var timingsProfile = message.TryGetValue("profile", out object rawProfile) ? rawProfile as string : null;
                    // The profile must be 2 to 64 letters, digits, "_" or "-", since it is passed
                    // to the worker as a command-line argument.
                    if (appId > 0 && timingsProfile != null && System.Text.RegularExpressions.Regex.IsMatch(
                        timingsProfile, "\\A[A-Za-z0-9_-]{2,64}\\z"))
                        RunForPage("--timings " + appId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + " " + timingsProfile, "timings", appId);
                    break;
                case "backup-all":
                    // Backup is not tied to a game, so its reply carries app id 0.
                    RunForPage("--backup", "backup", 0);
                    break;
                case "save-file":
                    SaveFile(message);
                    break;
                case "open-file":
                    OpenFile(message);
                    break;
                case "tray":
                    SetTray(message);
                    break;
                case "notify":
                    Notify(message);
                    break;
                case "close-confirmed":
                    _CloseConfirmed = true;
                    Close();
                    break;
            }
        }

        async void RunForPage(string arguments, string type, long appId) {
            var json = await RunWorkerOnce(arguments);
            // The worker output is inserted without parsing. For "timings", app 440 and output
            // {"a":1}, this posts {"type":"timings","appId":440,"msg":{"a":1}}; a failed run gives
            // "msg":null.
            PostRaw("{\"type\":\"" + type + "\",\"appId\":"
                + appId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"msg\":"
                + (json ?? "null") + "}");
        }

        void SaveFile(Dictionary<string, object> message) {
            var fileName = message.TryGetValue("name", out object rawName) ? rawName as string : null;
            var text = message.TryGetValue("text", out object rawText) ? rawText as string : null;
            if (string.IsNullOrEmpty(fileName) || text == null)
                return;
            // Only .csv and .json names are saved; any other extension returns without a reply to
            // the page.
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            if (extension != ".csv" && extension != ".json")
                return;
            using var dialog = new SaveFileDialog {
                FileName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars())),
                Filter = extension == ".csv" ? "CSV (*.csv)|*.csv" : "JSON (*.json)|*.json",
                OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) {
                Post(new Dictionary<string, object> { ["type"] = "file-saved", ["ok"] = false, ["cancelled"] = true });
                return;
            }
            try {
                // CSV is written with a UTF-8 byte order mark and JSON without one.
                File.WriteAllText(dialog.FileName, text, new System.Text.UTF8Encoding(extension == ".csv"));
                Post(new Dictionary<string, object> { ["type"] = "file-saved", ["ok"] = true });
            } catch (Exception) {
                Post(new Dictionary<string, object> { ["type"] = "file-saved", ["ok"] = false });
            }
        }

        void OpenFile(Dictionary<string, object> message) {
            using var dialog = new OpenFileDialog {
                Filter = "JSON (*.json)|*.json",
                CheckFileExists = true
            };
            string text = null;
            if (dialog.ShowDialog(this) == DialogResult.OK) {
                try {
                    // Files over 4 MiB (4194304 bytes), read errors and a cancelled dialog all
                    // reply with null text; the page's "purpose" is echoed so it can route the
                    // reply.
                    text = new FileInfo(dialog.FileName).Length <= 4194304
                        ? File.ReadAllText(dialog.FileName) : null;
                } catch (Exception) {
                    text = null;
                }
            }
            Post(new Dictionary<string, object> {
                ["type"] = "file-opened", ["text"] = text,
                ["purpose"] = message.TryGetValue("purpose", out object rawPurpose) ? rawPurpose as string : null
            });
        }

        void SetTray(Dictionary<string, object> message) {
            // Only a boolean true keeps the tray icon; a missing, false or non-boolean "on"
            // removes it.
            if (!message.TryGetValue("on", out object raw) || raw is not true) {
                _Tray?.Dispose();
                _Tray = null;
                return;
            }
            // The icon is created once and reused. The menu is rebuilt on every call, with labels
            // from the message or English fallbacks, and the old menu is disposed.
            if (_Tray == null) {
                _Tray = new NotifyIcon { Icon = Icon, Text = "Trophist", Visible = true };
                _Tray.DoubleClick += (_, _) => ShowFromTray();
                _Tray.BalloonTipClicked += (_, _) => ShowFromTray();
            }
            _Tray.ContextMenuStrip?.Dispose();

            string label (string key, string fallback)
                => message.TryGetValue(key, out object v) && v is string s && s.Length > 0 ? s : fallback;
            var menu = new ContextMenuStrip();
            menu.Items.Add(label("open", "Open Trophist"), null, (_, _) => ShowFromTray());
            // The window is restored before Close, so it is on screen if OnFormClosing hands the
            // close to the page for confirmation.
            menu.Items.Add(label("quit", "Close Trophist"), null, (_, _) => {
                ShowFromTray();
                Close();
            });
            _Tray.ContextMenuStrip = menu;
        }

        void ShowFromTray() {
            // Only a minimized window is restored; a maximized one keeps its state.
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
        }

        void Notify(Dictionary<string, object> message) {
            // Balloons show only while the tray icon exists and this window is not the active
            // form.
            if (_Tray == null || ActiveForm == this)
                return;
            var title = message.TryGetValue("title", out object rawTitle) ? rawTitle as string : null;
            var text = message.TryGetValue("text", out object rawText) ? rawText as string : null;
            if (!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(text))
                _Tray.ShowBalloonTip(6000, title.Length > 63 ? title.Substring(0, 63) : title,
                    text.Length > 255 ? text.Substring(0, 255) : text, ToolTipIcon.None);
        }

        async void CheckForUpdate() {
            try {
                var latest = await Updater.FetchLatest();
                // The release is kept for DownloadUpdate, which refuses to run without it.
                _Latest = latest;
                Post(new Dictionary<string, object> {
                    ["type"] = "update-info", ["ok"] = true, ["current"] = Updater.CurrentText,
                    ["latest"] = latest.VersionText, ["available"] = latest.Version > Updater.Current,
                    ["notes"] = latest.Notes, ["date"] = latest.Date
                });
            } catch (Exception ex) {
                Post(new Dictionary<string, object> {
                    ["type"] = "update-info", ["ok"] = false,
                    ["error"] = ex is InvalidOperationException ? ex.Message : "failed"
                });
            }
        }

        async void DownloadUpdate() {
            // A request made while a download runs is ignored, without a reply.
            if (_Downloading)
                return;
            // Downloading needs a previously checked release that is newer than the running
            // version, and an install that can be replaced.
            if (_Latest == null || _Latest.Version <= Updater.Current
                || !Updater.CanReplace(_DesignFolder != null)) {
                Post(new Dictionary<string, object> {
                    ["type"] = "update-downloaded", ["ok"] = false, ["error"] = "no-update"
                });
                return;
            }
            _Downloading = true;
            try {
                // Progress is marshalled through OnUiThread, so Post always runs on the UI thread,
                // whichever thread reports the percentage.
                _StagedUpdate = await Updater.Download(_Latest, pct => OnUiThread(() =>
                    Post(new Dictionary<string, object> { ["type"] = "update-progress", ["pct"] = pct })));
                Post(new Dictionary<string, object> {
                    ["type"] = "update-downloaded", ["ok"] = true, ["version"] = _Latest.VersionText
                });
            } catch (Exception ex) {
                Post(new Dictionary<string, object> {
                    ["type"] = "update-downloaded", ["ok"] = false,
                    ["error"] = ex is InvalidOperationException ? ex.Message : "failed"
                });
            } finally {
                _Downloading = false;
            }
        }

        /// <summary>The account the Steam folders belong to, 0 when signed out (the key is gone).</summary>
        static int SteamUser() {
#pragma warning disable CA1416 // Platform compatibility
            // A missing key yields null and a value of another type falls through as well, so both
            // give 0.
            return Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess", "ActiveUser", 0) is int user ? user : 0;
#pragma warning restore CA1416
        }

        void WatchSteam(string steamPath) {
            if (steamPath == null)
                return;
            // Starts from the account signed in now; the tick handler below keeps user, tries and
            // asked across ticks.
            var user = SteamUser();
            var tries = 0;
            var asked = false;
            _SteamUserCheck.Tick += (_, _) => {
                var now = SteamUser();
                // An account change allows up to 10 quick, quiet refresh attempts. Ticks are
                // skipped while any library run is in progress.
                if (now != user) {
                    user = now;
                    tries = 10;
                    asked = false;
                }
                if (tries == 0 || _LibraryRun != null)
                    return;
                // After an attempt, polling stops once the last refresh succeeded or no one is
                // signed in. For a switch to an account while Steam is still starting, each
                // "steam-not-running" result leads to another attempt about 3 seconds later, until
                // 10 attempts are used.
                if (asked && (_LibraryError == null || user == 0)) {
                    tries = 0;
                    return;
                }
                tries--;
                asked = true;
                RefreshLibrary(quiet: true, quick: true);
            };
            _SteamUserCheck.Start();
            // While a run is in progress the timer keeps running, so the check repeats every 4
            // seconds. Once a refresh starts, the timer stops until the next file event.
            _SteamChanged.Tick += (_, _) => {
                if (_LibraryRun != null)
                    return;
                _SteamChanged.Stop();
                RefreshLibrary(quiet: true, quick: true);
            };
            // Every event kind, errors included, restarts the debounce timer on the UI thread. A
            // missing folder is skipped, and a watcher that fails to set up is disposed and
            // dropped.
            void watch(string dir, string filter, NotifyFilters notify, bool subdirectories = false) {
                if (!Directory.Exists(dir))
                    return;
                FileSystemWatcher watcher = null;
                try {
                    watcher = new FileSystemWatcher(dir, filter) {
                        NotifyFilter = notify,
                        IncludeSubdirectories = subdirectories
                    };
                    watcher.Changed += (_, _) => OnUiThread(() => {
                        _SteamChanged.Stop();
                        _SteamChanged.Start();
                    });
                    watcher.Created += (_, _) => OnUiThread(() => {
                        _SteamChanged.Stop();
                        _SteamChanged.Start();
                    });
                    watcher.Deleted += (_, _) => OnUiThread(() => {
                        _SteamChanged.Stop();
                        _SteamChanged.Start();
                    });
                    watcher.Renamed += (_, _) => OnUiThread(() => {
                        _SteamChanged.Stop();
                        _SteamChanged.Start();
                    });
                    watcher.Error += (_, _) => OnUiThread(() => {
                        _SteamChanged.Stop();
                        _SteamChanged.Start();
                    });
                    watcher.EnableRaisingEvents = true;
                    _SteamWatchers.Add(watcher);
                } catch (Exception) {
                    watcher?.Dispose();
                }
            }
            // Watches stats files, the library image cache (recursively) and each library's app
            // manifests.
            watch(Path.Combine(steamPath, "appcache", "stats"), "*.bin",
                NotifyFilters.FileName | NotifyFilters.LastWrite);
            watch(Path.Combine(steamPath, "appcache", "librarycache"), "*",
                NotifyFilters.FileName | NotifyFilters.DirectoryName, subdirectories: true);
            foreach (var folder in SteamLibraryFolders(steamPath)) {
                watch(Path.Combine(folder, "steamapps"), "appmanifest_*.acf",
                    NotifyFilters.FileName | NotifyFilters.LastWrite);
            }
        }

        static IEnumerable<string> SteamLibraryFolders(string steamPath) {
            // The Steam folder always comes first, even when the VDF file is missing.
            var libraries = new List<string> { steamPath };
            try {
                var content = File.ReadAllText(Path.Combine(steamPath, "steamapps", "libraryfolders.vdf"));
                foreach (System.Text.RegularExpressions.Match match in
                    System.Text.RegularExpressions.Regex.Matches(content, "\"path\"\\s*\"((?:[^\"\\\\]|\\\\.)*)\"")) {
                    // Escaped backslashes are collapsed: D:\\SteamLibrary in the file becomes
                    // D:\SteamLibrary.
                    var path = match.Groups[1].Value.Replace(@"\\", @"\");
                    // Duplicates are compared by full path, ignoring case and a trailing
                    // backslash. An unreadable file, or a path GetFullPath rejects, ends the scan
                    // with the folders found so far.
                    if (!libraries.Exists(folder => string.Equals(
                        Path.GetFullPath(folder).TrimEnd('\\'), Path.GetFullPath(path).TrimEnd('\\'),
                        StringComparison.OrdinalIgnoreCase)))
                        libraries.Add(path);
                }
            } catch (Exception) {
            }
            return libraries;
        }

        async void RefreshLibrary(bool quiet = false, bool quick = false) {
            // A caller that arrives during a run joins it instead of starting another, so its
            // quick flag is ignored.
            if (_LibraryRun == null)
                _LibraryRun = WriteLibrary(quick);
            string error;
            try {
                error = await _LibraryRun;
            } catch (Exception) {
                error = "library-failed";
            }
            // Every caller clears the shared run and records its error for the account polling,
            // then sends its own library-ready with its own quiet flag.
            _LibraryRun = null;
            _LibraryError = error;
            var message = new Dictionary<string, object> {
                ["type"] = "library-ready", ["error"] = error, ["quiet"] = quiet
            };
            // Without a ready page only the latest message is held, replacing any earlier one.
            if (_PageReady)
                Post(message);
            else
                _LibraryReadyMissed = message;
        }

        void StartGame(long appId) {
            // Ids of 0 or below, and games already running, are ignored.
            if (appId <= 0 || _Games.ContainsKey(appId))
                return;
            var game = new GameProcess(appId, Path.Combine(Application.StartupPath, "Trophist.Worker.exe"));
            // Handlers are attached before Start so no early output is missed. Each one acts only
            // while this exact process is still the map entry, so a stopped or replaced worker
            // cannot post to the page or remove a newer entry.
            game.Message += line => OnUiThread(() => {
                if (_Games.TryGetValue(appId, out var current) && current == game)
                    PostRaw("{\"type\":\"worker\",\"appId\":" + appId + ",\"msg\":" + line + "}");
            });
            game.Exited += code => OnUiThread(() => {
                if (_Games.TryGetValue(appId, out var current) && current == game) {
                    _Games.Remove(appId);
                    Post(new Dictionary<string, object> { ["type"] = "exited", ["appId"] = appId, ["code"] = code });
                }
            });
            _Games[appId] = game;
            try {
                game.Start();
            } catch (Exception ex) {
                // A worker that fails to start is removed at once and reported as exited with code
                // -1 and the error message.
                _Games.Remove(appId);
                Post(new Dictionary<string, object> {
                    ["type"] = "exited", ["appId"] = appId, ["code"] = -1, ["error"] = ex.Message
                });
            }
        }

        void OnUiThread(Action action) {
            try {
                // The action is dropped when the form is disposed or has no handle; a race with
                // handle destruction raises InvalidOperationException, which is ignored.
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke(action);
            } catch (InvalidOperationException) {
            }
        }

        void Post(Dictionary<string, object> message) => PostRaw(Json.Serialize(message));

        void PostRaw(string json) {
            // Messages are dropped when WebView2 is not initialized. ArgumentException, which
            // PostWebMessageAsJson raises for invalid JSON, is swallowed.
            if (!IsDisposed && _View.CoreWebView2 != null) {
                try { _View.CoreWebView2.PostWebMessageAsJson(json); } catch (ArgumentException) { }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Unless already confirmed, a close with a ready page is cancelled and turned into a
            // close-request. The page answers with "close-confirmed", which sets the flag and
            // closes again. A Windows shutdown is never held up this way.
            if (!_CloseConfirmed && _PageReady && _View.CoreWebView2 != null
                && e.CloseReason != CloseReason.WindowsShutDown) {
                e.Cancel = true;
                Post(new Dictionary<string, object> { ["type"] = "close-request" });
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            _SteamWatchers.ForEach(w => w.Dispose());
            _SteamChanged.Dispose();
            _SteamUserCheck.Dispose();
            _Tray?.Dispose();
            // All games stop in parallel, and the UI thread blocks until every Stop call returns
            // before the form finishes closing.
            var stopping = new List<GameProcess>(_Games.Values).ConvertAll(game => Task.Run(game.Stop));
            Task.WaitAll([.. stopping]);
            _Games.Clear();
            base.OnFormClosed(e);
        }

        void StopAllGames() {
            // The map is emptied first, so events from the stopping processes fail the identity
            // check; the stops themselves are not awaited.
            var games = new List<GameProcess>(_Games.Values);
            _Games.Clear();
            foreach (var game in games)
                Task.Run(() => game.Stop());
        }

        void OnWindowCommand(string action) {
            switch (action) {
                case "min":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "max":
                    WindowState = WindowState == FormWindowState.Maximized
                        ? FormWindowState.Normal : FormWindowState.Maximized;
                    break;
                case "close":
                    Close();
                    break;
                case "drag":
                    // Releasing capture and sending a non-client button press with a caption or
                    // top-edge hit-test code makes Windows run its own move or resize loop for the
                    // page-drawn title bar.
                    Native.ReleaseCapture();
                    Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero);
                    break;
                case "resize-top":
                    Native.ReleaseCapture();
                    Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTTOP, IntPtr.Zero);
                    break;
                case "menu":
                    var menu = Native.GetSystemMenu(Handle, false);
                    var point = Cursor.Position;
                    // TPM_RETURNCMD makes the menu return the chosen command instead of sending
                    // it; the command is then posted as WM_SYSCOMMAND, and 0 means nothing was
                    // chosen.
                    var command = Native.TrackPopupMenu(menu, Native.TPM_RETURNCMD,
                        point.X, point.Y, 0, Handle, IntPtr.Zero);
                    if (command != 0)
                        Native.PostMessage(Handle, Native.WM_SYSCOMMAND, (IntPtr)command, IntPtr.Zero);
                    break;
            }
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            var dark = 1;
            // Requests dark window chrome from DWM.
            Native.DwmSetWindowAttribute(Handle, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            // A frame change is forced so the frameless non-client size set in WndProc takes effect.
            Native.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                0x0001 | 0x0002 | 0x0004 | 0x0020); // SWP_NOSIZE|NOMOVE|NOZORDER|FRAMECHANGED
        }

        protected override void WndProc(ref Message m) {
            // Frameless: the page fills the whole window. Maximised, the window extends past the
            // screen by the resize border, so the top is inset by the non-client height; otherwise
            // the page's own close buttons would sit off-screen.
            if (m.Msg == Native.WM_NCCALCSIZE && m.WParam != IntPtr.Zero) {
                // The rectangle is read before and after the default handling. Restoring the
                // original top removes the caption and top border while keeping the default side
                // and bottom insets.
                var before = Marshal.PtrToStructure<Native.NCCALCSIZE_PARAMS>(m.LParam);
                base.WndProc(ref m);
                var after = Marshal.PtrToStructure<Native.NCCALCSIZE_PARAMS>(m.LParam);
                after.rgrc0.Top = before.rgrc0.Top;
                // With SM_CYFRAME at 4 and SM_CXPADDEDBORDER at 4, for example, the client top
                // moves down by 8 pixels.
                if (WindowState == FormWindowState.Maximized)
                    after.rgrc0.Top += Native.GetSystemMetrics(Native.SM_CYFRAME)
                        + Native.GetSystemMetrics(Native.SM_CXPADDEDBORDER);
                Marshal.StructureToPtr(after, m.LParam, false);
                // The adjusted rectangle is written back and the message is marked handled,
                // without passing it to the default procedure again.
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }
    }
}
