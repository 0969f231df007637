// Stand-in for Trophist.Worker.exe, Trophist's Steam reader, whose code is not in this repository.
// It reads none of Steam's own data formats. It finds Steam in the registry as Trophist does; the
// games are the "appid" and "name" of each steamapps/appmanifest_*.acf in the Steam folder and in
// each library folder that steamapps/libraryfolders.vdf lists. Each mode prints one JSON line,
// except --game, which then answers each request line until its input ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Trophist.Worker {
    static class Program {
        readonly static JavaScriptSerializer Json = new() { MaxJsonLength = int.MaxValue };

        static int Main(string[] args) {
            // Trophist reads and writes these lines as UTF-8.
            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);
            var appId = args.Length > 1 && long.TryParse(args[1], out var id) ? id : 0;
            switch (args.FirstOrDefault()) {
                case "--library":
                    // Steam runs while an account is signed in.
                    var user = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess", "ActiveUser", 0) is int active ? active : 0;
                    Print(user == 0 ? Fatal("steam-not-running") : new() { ["event"] = "library", ["user"] = user, ["games"] = Games() });
                    return 0;
                case "--detail":
                    var game = Games().Find(g => (long)g["appId"] == appId);
                    Print(game == null ? Fatal("no-game")
                        : new() { ["event"] = "detail", ["appId"] = appId, ["language"] = args[2], ["name"] = game["name"] });
                    return 0;
                case "--timings":
                    Print(new() { ["event"] = "timings", ["appId"] = appId, ["profile"] = args[2] });
                    return 0;
                case "--backup":
                    Print(new() { ["event"] = "backup", ["games"] = Games().Count });
                    return 0;
                case "--game":
                    Print(new() { ["event"] = "started", ["appId"] = appId });
                    string line;
                    while ((line = Console.ReadLine()) != null) {
                        if (Parse(line) is Dictionary<string, object> request && request.TryGetValue("id", out var requestId))
                            Print(new() { ["id"] = requestId, ["ok"] = true, ["request"] = request });
                    }
                    return 0;
                default:
                    return 2;
            }
        }

        static Dictionary<string, object> Fatal(string error) => new() { ["event"] = "fatal", ["error"] = error };

        static void Print(Dictionary<string, object> message) => Console.WriteLine(Json.Serialize(message));

        static object Parse(string line) {
            try {
                return Json.DeserializeObject(line);
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>Each game once, from the Steam folder first, then from the other library folders.</summary>
        static List<Dictionary<string, object>> Games() {
            var games = new List<Dictionary<string, object>>();
            if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is not string steamPath)
                return games;
            var libraries = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            var folders = new[] { steamPath }.Concat(File.Exists(libraries) ? Values(File.ReadAllText(libraries), "path") : []);
            foreach (var folder in folders) {
                var apps = Path.Combine(folder, "steamapps");
                if (!Directory.Exists(apps))
                    continue;
                foreach (var manifest in Directory.GetFiles(apps, "appmanifest_*.acf")) {
                    var text = File.ReadAllText(manifest);
                    if (long.TryParse(Values(text, "appid").FirstOrDefault(), out var gameId) && !games.Exists(g => (long)g["appId"] == gameId))
                        games.Add(new() { ["appId"] = gameId, ["name"] = Values(text, "name").FirstOrDefault() });
                }
            }
            return games;
        }

        /// <summary>The values of a key in Steam's text files ("key" "value"), with doubled backslashes undone.</summary>
        static IEnumerable<string> Values(string text, string key) =>
            Regex.Matches(text, "\"" + key + "\"\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase)
                .Cast<Match>().Select(match => match.Groups[1].Value.Replace(@"\\", @"\"));
    }
}
