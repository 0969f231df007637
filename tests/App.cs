using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Each test starts Trophist under Mono; run one at a time, they do not compete for the two cores.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Trophist.Tests {
    /// <summary>
    /// The built Trophist.exe, started as a user starts it, with a home folder of its own: through
    /// the WebView2 stand-in, its standard input is the page's messages and its output the window's.
    /// </summary>
    sealed class App : IDisposable {
        public static readonly string BuiltFolder = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src", "bin", "Debug", "net48"));
        readonly BlockingCollection<string> _Lines = new();
        readonly Process _Process;

        public string Home { get; }
        public string Live => Path.Combine(Home, "data", "Trophist", "live");
        public List<string> Seen { get; } = [];

        public App(string home = null, string arguments = "", string site = "http://127.0.0.1:9/", string folder = null) {
            Home = home ?? NewHome();
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(folder ?? BuiltFolder, "Trophist.exe") + "\" " + arguments) {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Mono keeps the registry under HOME and LocalApplicationData under XDG_DATA_HOME.
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, "data");
            info.EnvironmentVariables["TROPHIST_SITE"] = site;
            _Process = Process.Start(info);
            new Thread(() => {
                string line;
                while ((line = _Process.StandardOutput.ReadLine()) != null)
                    _Lines.Add(line);
                _Lines.CompleteAdding();
            }) { IsBackground = true }.Start();
        }

        public static string NewHome() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "trophist-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Send(string json) => _Process.StandardInput.WriteLine(json);

        /// <summary>Reads the output up to the first line that holds the text, and returns that line.</summary>
        public string Expect(string text) {
            while (_Lines.TryTake(out var line, 30000)) {
                Seen.Add(line);
                if (line.Contains(text))
                    return line;
            }
            throw new Xunit.Sdk.XunitException("No line with " + text + " after:\n" + string.Join("\n", Seen));
        }

        /// <summary>Sends ready once the app page is shown, and returns the app-info answer.</summary>
        public string Ready() {
            Expect("navigate https://app.trophist.local/app.html#library");
            Send("{\"type\":\"ready\"}");
            return Expect("{\"type\":\"app-info\"");
        }

        /// <summary>Closes the window and waits until every program writing to the output has ended.</summary>
        public void Close() {
            Send("{\"type\":\"close-confirmed\"}");
            while (_Lines.TryTake(out var line, 30000))
                Seen.Add(line);
            Assert.True(_Lines.IsCompleted, "Trophist did not end");
        }

        public void Dispose() {
            // The program may end between the check and the kill, which then throws.
            try {
                if (!_Process.HasExited)
                    _Process.Kill();
            } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) {
            }
            try {
                Directory.Delete(Home, true);
            } catch (IOException) {
            }
        }

        /// <summary>A Steam folder with Spacewar (480), a library folder with Portal 2 (620), and the
        /// registry that names them, signed in as account 42.</summary>
        public static string WithSteam(string home) {
            var steam = Path.Combine(home, "steam");
            WriteGame(steam, 480, "Spacewar");
            WriteGame(Path.Combine(home, "library"), 620, "Portal 2");
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + Path.Combine(home, "library") + "\"\n\t}\n}\n");
            var key = Directory.CreateDirectory(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "valve", "steam")).FullName;
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"SteamPath\" type=\"string\">" + steam + "</value></values>");
            SignIn(home, 42);
            return home;
        }

        public static void WriteGame(string folder, int appId, string name) {
            Directory.CreateDirectory(Path.Combine(folder, "steamapps"));
            File.WriteAllText(Path.Combine(folder, "steamapps", "appmanifest_" + appId + ".acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"" + appId + "\"\n\t\"name\"\t\t\"" + name + "\"\n}\n");
        }

        public static void SignIn(string home, int user) {
            var key = Directory.CreateDirectory(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "valve", "steam", "activeprocess")).FullName;
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"ActiveUser\" type=\"int\">" + user + "</value></values>");
        }
    }

    /// <summary>The update site: an HttpListener on 127.0.0.1 serving the files it is given.</summary>
    sealed class Site : IDisposable {
        readonly HttpListener _Listener = new();

        public Dictionary<string, byte[]> Files { get; } = [];
        public string Url { get; }

        public Site() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _Listener.Prefixes.Add(Url);
            _Listener.Start();
            new Thread(() => {
                // Requests are answered until the listener is closed, which ends GetContext with an exception.
                try {
                    while (true) {
                        var context = _Listener.GetContext();
                        if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body)) {
                            context.Response.ContentLength64 = body.Length;
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        } else {
                            context.Response.StatusCode = 404;
                        }
                        context.Response.Close();
                    }
                } catch (Exception) {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _Listener.Close();
    }
}
