using System;
using System.IO;
using System.Windows.Forms;

namespace Trophist {
    static class Program {
        /// <summary>
        /// Trophist.exe [--design &lt;folder&gt;] [--updated], or --apply &lt;folder&gt; &lt;pid&gt;
        /// when a downloaded update replaces the program in that folder.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            string designFolder = null;
            var justUpdated = false;
            for (var i = 0; i < args.Length; i++) {
                switch (args[i]) {
                    case "--apply" when i + 2 < args.Length:
                        Updater.Apply(args[i + 1], int.Parse(args[i + 2]));
                        return;
                    case "--design" when i + 1 < args.Length:
                        // The page host maps to a full path, so a relative folder is resolved now.
                        designFolder = Path.GetFullPath(args[++i]);
                        break;
                    case "--updated":
                        justUpdated = true;
                        break;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ShellForm(designFolder, justUpdated));
        }
    }
}
