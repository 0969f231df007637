using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Trophist {
    /// <summary>
    /// One started game's helper: the worker run with --game &lt;appId&gt;, which takes requests as
    /// JSON lines on its input and answers with JSON lines on its output.
    /// </summary>
    sealed class GameProcess {
        readonly static System.Web.Script.Serialization.JavaScriptSerializer Json =
            new() { MaxJsonLength = int.MaxValue };
        readonly long _AppId;
        readonly string _WorkerPath;
        Process _Process;
        StreamWriter _Input;

        /// <summary>Raised off the UI thread with each output line that is a JSON object.</summary>
        public event Action<string> Message;
        /// <summary>Raised off the UI thread once, with the exit code, after the last output line.</summary>
        public event Action<int> Exited;

        public GameProcess(long appId, string workerPath) {
            _AppId = appId;
            _WorkerPath = workerPath;
        }

        /// <summary>Starts the helper; throws when the worker cannot be started.</summary>
        public void Start() {
            var process = Process.Start(new ProcessStartInfo {
                FileName = _WorkerPath,
                Arguments = "--game " + _AppId.ToString(CultureInfo.InvariantCulture),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                WorkingDirectory = Path.GetDirectoryName(_WorkerPath)
            });
            _Process = process;
            Native.KeepWithApp(process);
            // Requests are written as UTF-8, the same as the answers are read.
            _Input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            // The output is read off the UI thread until it ends, so the exit is raised after the
            // last message.
            Task.Run(() => {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null) {
                    if (IsJsonObject(line))
                        Message?.Invoke(line);
                }
                process.WaitForExit();
                Exited?.Invoke(process.ExitCode);
            });
        }

        static bool IsJsonObject(string line) {
            try {
                return Json.DeserializeObject(line) is Dictionary<string, object>;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>Writes one request line to the helper's input.</summary>
        public void Send(string json) => _Input.WriteLine(json);

        /// <summary>
        /// Closing the input asks the helper to end; one still running three seconds later is
        /// killed. A helper that has ended is left alone.
        /// </summary>
        public void Stop() {
            if (_Process == null || _Process.HasExited)
                return;
            // The helper may end between any two of these steps, which makes the step throw; it
            // has ended then, which is all that is wanted.
            try {
                _Input.Close();
                if (!_Process.WaitForExit(3000))
                    _Process.Kill();
            } catch (Exception) {
            }
        }
    }
}
