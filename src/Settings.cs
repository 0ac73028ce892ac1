/*
 * Holds all user preferences as public fields and persists them to settings.json inside the static
 * Dir. Load reads the file into a dictionary and copies each known key with Convert. Keys that are
 * missing keep their field initializers, except contentDirs and excludes, which fall back to
 * defaults. It then creates any missing id, name or six-character pin and calls Save once so they
 * persist. Save writes every field under the same key names to a temporary file and moves it into
 * place. DefaultContentDirs, DefaultName and NewPin supply the first-run values.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Management;

namespace Garrario {
    internal sealed class Settings {
        /// <summary>
        /// Null until Load reads them or generates defaults.
        /// </summary>
        public string id, name, pin;
        public int port = 7979;
        public int listZoom = 34, gridZoom = 170;
        public int paneWidth = 360;
        public bool paneOn = true;
        public bool usbDrives = true, netDrives = false;
        public string theme = "auto";          // auto | light | dark
        public bool contentOn = true, publicBlock = true, relayOn = false, autoUpdate = true;
        public List<string> contentDirs = new List<string>();
        public string relayId, relaySecret;
        public List<string> remoteKeys = new List<string>();
        public List<string> peerRelays = new List<string>();
        public List<string> trustedNets = new List<string>();
        public int hotMods = 3, hotKey = 0x46; // Ctrl+Alt+F
        public bool showHidden = false;
        public bool firstRunDone = false;
        public List<string> history = new List<string>();
        public List<string> saved = new List<string>();
        public bool web = true, autostart = true, hotkey = true;
        public List<string> excludes = new List<string>();
        /// <summary>
        /// Copied into excludes when the file has no excludes key, or when reading the file throws.
        /// </summary>
        public static readonly string[] DefaultExcludes = {
            "$Recycle.Bin", "System Volume Information", "node_modules", ".git",
            @"C:\Windows", @"C:\$WinREAgent", @"C:\Config.Msi" };
        public List<string> manualPeers = new List<string>();
        /// <summary>
        /// Must be assigned before Load or Save, because FilePath combines it with the file name.
        /// </summary>
        public static string Dir;
        static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }

        public static Settings Load() {
            var s = new Settings();
            try {
                if (File.Exists(FilePath)) {
                    var ser = new JavaScriptSerializer();
                    // Arrays come back as ArrayList, which the casts below rely on. A value of the
                    // wrong type throws and goes to the catch.
                    var d = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath, Encoding.UTF8));
                    object v;
                    if (d.TryGetValue("id", out v)) s.id = Convert.ToString(v);
                    if (d.TryGetValue("name", out v)) s.name = Convert.ToString(v);
                    if (d.TryGetValue("pin", out v)) s.pin = Convert.ToString(v);
                    if (d.TryGetValue("port", out v)) s.port = Convert.ToInt32(v);
                    if (d.TryGetValue("web", out v)) s.web = Convert.ToBoolean(v);
                    if (d.TryGetValue("autostart", out v)) s.autostart = Convert.ToBoolean(v);
                    if (d.TryGetValue("hotkey", out v)) s.hotkey = Convert.ToBoolean(v);
                    if (d.TryGetValue("showHidden", out v)) s.showHidden = Convert.ToBoolean(v);
                    if (d.TryGetValue("firstRunDone", out v)) s.firstRunDone = Convert.ToBoolean(v);
                    if (d.TryGetValue("listZoom", out v)) s.listZoom = Convert.ToInt32(v);
                    if (d.TryGetValue("gridZoom", out v)) s.gridZoom = Convert.ToInt32(v);
                    if (d.TryGetValue("paneWidth", out v)) s.paneWidth = Convert.ToInt32(v);
                    if (d.TryGetValue("paneOn", out v)) s.paneOn = Convert.ToBoolean(v);
                    if (d.TryGetValue("usbDrives", out v)) s.usbDrives = Convert.ToBoolean(v);
                    if (d.TryGetValue("netDrives", out v)) s.netDrives = Convert.ToBoolean(v);
                    if (d.TryGetValue("theme", out v)) s.theme = Convert.ToString(v);
                    if (d.TryGetValue("contentOn", out v)) s.contentOn = Convert.ToBoolean(v);
                    if (d.TryGetValue("publicBlock", out v)) s.publicBlock = Convert.ToBoolean(v);
                    if (d.TryGetValue("relayOn", out v)) s.relayOn = Convert.ToBoolean(v);
                    if (d.TryGetValue("autoUpdate", out v)) s.autoUpdate = Convert.ToBoolean(v);
                    if (d.TryGetValue("relayId", out v)) s.relayId = Convert.ToString(v);
                    if (d.TryGetValue("relaySecret", out v)) s.relaySecret = Convert.ToString(v);
                    // A key that is present with an empty array leaves the list empty, and
                    // defaults are added only when the key is absent.
                    if (d.TryGetValue("contentDirs", out v))
                        foreach (var x in (ArrayList)v) s.contentDirs.Add(Convert.ToString(x));
                    else
                        s.contentDirs.AddRange(DefaultContentDirs());
                    if (d.TryGetValue("remoteKeys", out v))
                        foreach (var x in (ArrayList)v) s.remoteKeys.Add(Convert.ToString(x));
                    if (d.TryGetValue("peerRelays", out v))
                        foreach (var x in (ArrayList)v) s.peerRelays.Add(Convert.ToString(x));
                    if (d.TryGetValue("trustedNets", out v))
                        foreach (var x in (ArrayList)v) s.trustedNets.Add(Convert.ToString(x));
                    if (d.TryGetValue("hotMods", out v)) s.hotMods = Convert.ToInt32(v);
                    if (d.TryGetValue("hotKey", out v)) s.hotKey = Convert.ToInt32(v);
                    if (d.TryGetValue("history", out v))
                        foreach (var x in (ArrayList)v) s.history.Add(Convert.ToString(x));
                    if (d.TryGetValue("saved", out v))
                        foreach (var x in (ArrayList)v) s.saved.Add(Convert.ToString(x));
                    // A present key, even an empty one, replaces the defaults entirely.
                    if (d.TryGetValue("excludes", out v))
                    { s.excludes.Clear(); foreach (var x in (ArrayList)v) s.excludes.Add(Convert.ToString(x)); }
                    else s.excludes.AddRange(DefaultExcludes);
                    if (d.TryGetValue("manualPeers", out v))
                        foreach (var x in (ArrayList)v) s.manualPeers.Add(Convert.ToString(x));
                } else {
                    s.excludes.AddRange(DefaultExcludes);
                    s.contentDirs.AddRange(DefaultContentDirs());
                }
            } catch { s.excludes.Clear(); s.excludes.AddRange(DefaultExcludes);
                // A file that cannot be read is kept as settings.json.bad, so the Save that follows
                // does not lose what it held.
                try { File.Copy(FilePath, FilePath + ".bad", true); } catch { } }
            // Adds defaults only when no settings file exists, so a saved empty list stays empty.
            if (s.contentDirs.Count == 0 && !File.Exists(FilePath)) s.contentDirs.AddRange(DefaultContentDirs());
            bool fresh = false;
            // The "N" format is 32 hex digits without hyphens, and the first 16 become the id.
            if (string.IsNullOrEmpty(s.id)) { s.id = Guid.NewGuid().ToString("N").Substring(0, 16); fresh = true; }
            if (string.IsNullOrEmpty(s.name)) { s.name = DefaultName(); fresh = true; }
            // A pin whose length is not exactly six is replaced.
            if (string.IsNullOrEmpty(s.pin) || s.pin.Length != 6) { s.pin = NewPin(); fresh = true; }
            // Save runs outside the try, so a write failure here propagates out of Load.
            if (fresh) s.Save();
            return s;
        }

        // 처음 켜진 PC: 내 문서·바탕 화면·다운로드를 바로 올린다.
        public static List<string> DefaultContentDirs() {
            // Adds Documents, Desktop and Downloads in that order, skipping empty paths, folders
            // that don't exist and duplicates.
            var r = new List<string>();
            foreach (var c in new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") })
                if (!string.IsNullOrEmpty(c) && Directory.Exists(c) && !r.Contains(c)) r.Add(c);
            return r;
        }
        /// <summary>
        /// Returns the laptop label if any chassis type reported through WMI matches the listed
        /// values. Otherwise, or if the WMI query throws, it returns the desktop label.
        /// </summary>
        static string DefaultName() {
            try {
                using (var ss = new ManagementObjectSearcher("select ChassisTypes from Win32_SystemEnclosure"))
                using (var all = ss.Get())
                foreach (ManagementObject mo in all)
                    foreach (ushort t in (ushort[])mo["ChassisTypes"])
                        if (t == 8 || t == 9 || t == 10 || t == 14 || t == 30 || t == 31 || t == 32)
                            return "노트북 (" + Environment.MachineName + ")";
            } catch { }
            return "데스크톱 (" + Environment.MachineName + ")";
        }
        public static string NewPin() {
            const string alpha = "23456789"; // 0,O,1,I 제외
            // Six bytes from the cryptographic generator, one per pin character.
            var b = new byte[6]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            var sb = new StringBuilder();
            // Because 256 is divisible by 8, each digit is equally likely. For example, byte 13
            // gives 13 % 8 = 5, which is '7'.
            foreach (var x in b) sb.Append(alpha[x % alpha.Length]);
            return sb.ToString();
        }
        /// <summary>
        /// Lists are stored by reference and serialized as JSON arrays. The key names must match
        /// the ones Load reads.
        /// </summary>
        public void Save() {
            var d = new Dictionary<string, object>();
            d["id"] = id; d["name"] = name; d["pin"] = pin; d["port"] = port;
            d["web"] = web; d["autostart"] = autostart; d["hotkey"] = hotkey; d["showHidden"] = showHidden; d["firstRunDone"] = firstRunDone;
            d["listZoom"] = listZoom; d["gridZoom"] = gridZoom; d["paneWidth"] = paneWidth; d["paneOn"] = paneOn;
            d["usbDrives"] = usbDrives; d["netDrives"] = netDrives; d["theme"] = theme;
            d["hotMods"] = hotMods; d["hotKey"] = hotKey;
            d["history"] = history; d["saved"] = saved;
            d["contentOn"] = contentOn; d["publicBlock"] = publicBlock; d["relayOn"] = relayOn; d["autoUpdate"] = autoUpdate;
            d["contentDirs"] = contentDirs; d["relayId"] = relayId; d["relaySecret"] = relaySecret;
            d["remoteKeys"] = remoteKeys; d["peerRelays"] = peerRelays; d["trustedNets"] = trustedNets;
            d["excludes"] = excludes; d["manualPeers"] = manualPeers;
            Directory.CreateDirectory(Dir);
            var tmp = FilePath + ".tmp";
            // The full text goes to the .tmp file first, so a failed write leaves the existing
            // settings.json untouched.
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(d), Encoding.UTF8);
            // File.Move fails if the destination exists, so the old file is deleted first.
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        }
    }
}
