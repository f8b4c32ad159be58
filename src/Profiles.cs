using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace RedlineOperation
{
    public sealed class ServerProfile
    {
        public string Name { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        /// <summary>Colour depth in bits: 16, 24 or 32.</summary>
        public int Quality { get; set; }
        public bool Clipboard { get; set; }
    }

    public static class ProfileStore
    {
        /// <summary>QQ001–QQ008 with their codex accounts, all on the server named in App.config.</summary>
        public static List<ServerProfile> Defaults()
        {
            string host = ConfigurationManager.AppSettings["Host"];
            int port = int.Parse(ConfigurationManager.AppSettings["Port"]);
            List<ServerProfile> list = new List<ServerProfile>();
            for (int i = 1; i <= 8; i++)
                list.Add(new ServerProfile { Name = "QQ" + i.ToString("000"), UserName = "codex" + i.ToString("000"), Domain = "", Host = host, Port = port });
            return list;
        }
    }

    public static class AccountDirectory
    {
        /// <summary>The profile whose name or codex account is the text, ignoring case and surrounding spaces; else null.</summary>
        public static ServerProfile Resolve(string text, List<ServerProfile> profiles)
        {
            string key = text.Trim();
            foreach (ServerProfile profile in profiles)
                if (string.Equals(profile.Name, key, StringComparison.OrdinalIgnoreCase) || string.Equals(profile.UserName, key, StringComparison.OrdinalIgnoreCase)) return profile;
            return null;
        }
    }

    /// <summary>The launcher's choices, kept as key=value lines in RedlineOperation/preferences.ini under the user's application data.</summary>
    public sealed class Preferences
    {
        public string Account = "";
        public bool Remember;
        public int Quality = 32;
        public bool Clipboard = true;

        static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RedlineOperation", "preferences.ini"); } }

        /// <summary>A missing or unreadable file, or a bad value, leaves the default.</summary>
        public static Preferences Load()
        {
            Preferences prefs = new Preferences();
            string[] lines;
            try { lines = File.ReadAllLines(FilePath); }
            catch (IOException) { return prefs; }
            catch (UnauthorizedAccessException) { return prefs; }
            foreach (string line in lines)
            {
                int at = line.IndexOf('=');
                if (at < 0) continue;
                string key = line.Substring(0, at).Trim(), value = line.Substring(at + 1).Trim();
                bool flag; int depth;
                if (key == "Account") prefs.Account = value;
                else if (key == "Remember" && bool.TryParse(value, out flag)) prefs.Remember = flag;
                else if (key == "Clipboard" && bool.TryParse(value, out flag)) prefs.Clipboard = flag;
                else if (key == "Quality" && int.TryParse(value, out depth) && (depth == 16 || depth == 24 || depth == 32)) prefs.Quality = depth;
            }
            return prefs;
        }

        /// <summary>Writes the file, creating its folder; false when it cannot be written.</summary>
        public bool Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, new[] { "Account=" + Account, "Remember=" + Remember, "Quality=" + Quality, "Clipboard=" + Clipboard });
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
