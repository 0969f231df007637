using System.Collections.Generic;
using System.Globalization;

namespace Trophist {
    /// <summary>The texts that the window shows itself; everything else is on the page.</summary>
    static class Texts {
        readonly static Dictionary<string, string> English = new() {
            ["window-failed"] = "Trophist's window could not be opened: {0}"
        };

        /// <summary>The English text of a key, formatted with the args; an unknown key is shown as it is.</summary>
        public static string Get(string key, params object[] args) =>
            English.TryGetValue(key, out var text) ? string.Format(CultureInfo.CurrentCulture, text, args) : key;
    }
}
