// Stand-in for the WebView2 runtime, which exists only on Windows: off Windows the build compiles
// this file in place of the Microsoft.Web.WebView2 package, with only the members that Trophist
// calls. The page's side is the terminal: each line read from standard input is a message from
// the page, each message posted to the page is printed as a line on standard output, and each
// navigation prints the file that the host-to-folder mappings give for its address.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2HostResourceAccessKind {
        Deny,
        Allow,
        DenyCors
    }

    public sealed class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs {
    }

    public sealed class CoreWebView2 {
        readonly static JavaScriptSerializer Json = new() { MaxJsonLength = int.MaxValue };
        readonly Dictionary<string, string> _Folders = new(StringComparer.OrdinalIgnoreCase);
        // The address of the page that is shown, which is the source of its messages.
        string _Source = "about:blank";

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
#pragma warning disable CS0067 // There is no browser here, so no new window is asked for and no process fails.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore CS0067

        internal CoreWebView2(Control owner) {
            // Standard input is read on a thread of its own, and each line is raised on the UI
            // thread, where the real control raises the page's messages. Reading stops when the
            // input ends or the window is gone.
            new Thread(() => {
                string line;
                while ((line = Console.ReadLine()) != null) {
                    var json = line;
                    try {
                        owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this,
                            new() { Source = _Source, WebMessageAsJson = json })));
                    } catch (InvalidOperationException) {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            _Folders[hostName] = folderPath;

        public void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
                return;
            _Source = uri;
            var address = new Uri(uri);
            var file = _Folders.TryGetValue(address.Host, out var folder)
                ? Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath.TrimStart('/'))) : null;
            Console.WriteLine("navigate " + uri + " -> "
                + (file == null ? "(no folder)" : File.Exists(file) ? file : file + " (missing)"));
        }

        /// <summary>Throws ArgumentException for text that is not JSON, as the real one does.</summary>
        public void PostWebMessageAsJson(string webMessageAsJson) {
            try {
                Json.DeserializeObject(webMessageAsJson);
            } catch (Exception ex) {
                throw new ArgumentException("The message is not JSON.", nameof(webMessageAsJson), ex);
            }
            Console.WriteLine(webMessageAsJson);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
