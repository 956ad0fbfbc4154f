using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BrasaVo.Core
{
    public static class Texts
    {
        private static readonly Dictionary<string, string> Loaded = new Dictionary<string, string>();

        /// <summary>
        /// Reads the embedded resource whose name ends in name: one "key = text" a line, blank
        /// lines and # lines skipped.
        /// </summary>
        public static void Load(Assembly assembly, string name)
        {
            string resource = assembly.GetManifestResourceNames().First(n => n.EndsWith(name));
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#") || eq < 0) continue;
                    Loaded[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        // An unknown key comes back as itself, so a missing text still shows something.
        public static string Get(string key, params string[] args)
        {
            return Loaded.TryGetValue(key, out string text) ? string.Format(text, args) : key;
        }
    }
}
