/*
 * Holds the server address and last user name in memory and persists them as key=value lines in a
 * file beside the executable. Any read or write error is swallowed, keeping the current values.
 */
using System;
using System.IO;
using System.Text;

namespace SpareClient {
    internal static class Cfg {
        private static string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.ini");
        public static string Server = "http://192.168.43.4:8787";
        public static string LastUser = "";

        public static void Load() {
            try {
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++) {
                    string s = lines[i];
                    int p = s.IndexOf('=');
                    // Lines with no "=" or an empty key are skipped. Splitting at the first "="
                    // lets values contain "=", and a later duplicate key overwrites an earlier
                    // one.
                    if (p <= 0) continue;
                    string k = s.Substring(0, p).Trim();
                    string v = s.Substring(p + 1).Trim();
                    if (k == "Server") Server = v;
                    if (k == "LastUser") LastUser = v;
                }
            } catch { }
        }
        public static void Save() {
            try {
                File.WriteAllText(path, "Server=" + Server + "\r\nLastUser=" + LastUser + "\r\n", new UTF8Encoding(true));
            } catch { }
        }
    }
}
