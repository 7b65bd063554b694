/*
 * Holds the launcher's settings, starting from built-in defaults and overlaid by two key=value
 * files: launcher.ini beside the executable, then parametres.txt in the user's application data
 * folder. Load runs Read on each file in that order, so a key in the user file wins.
 * SaveUserSettings writes back a small subset of keys to the user file. ApplyClientPatch copies
 * replacement files from maj_client into the client folder and keeps a one-time backup of each
 * original. ApplyClientOptions creates or deletes a marker file in the client folder to match
 * NoDeathAnim. All file work swallows its errors.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Dofus210Launcher
{
    class Config
    {
        public string ServerIp = "203.0.113.10";
        public int LoginPort = 444;
        public string UpdateUrl = "http://203.0.113.10/d210/launcher";
        /// <summary>
        /// Relative to BaseDir unless rooted, because Path.Combine(BaseDir, ClientExe) returns
        /// ClientExe unchanged when it is rooted.
        /// </summary>
        public string ClientExe = @"Dofus 2.10\Dofus.exe";
        public bool UseRelay = false;
        public int LoginDelay = 25;
        public bool LoginByDelay = false;
        public bool TurnRelay = true;
        public int RelayAuthPort = 15556;
        public int RelayWorldPort = 13467;
        public int AuthPort = 5556;
        public string TicketUrl = "http://203.0.113.10/d210/ticket.php";
        public int AutoLoginTimeout = 90;
        public bool ChooserEnabled = false;
        /// <summary>
        /// Each point is read from an "x,y" pair through P, with a dot as decimal separator.
        /// </summary>
        public PointF ChooserConf = new PointF(0.784f, 0.105f);
        public PointF ChooserServer = new PointF(0.93f, 0.105f);
        public PointF ChooserOk = new PointF(0.93f, 0.31f);
        public PointF LoginUser = new PointF(0.5f, 0.397f);
        public PointF LoginPass = new PointF(0.5f, 0.47f);
        public PointF LoginOk   = new PointF(0.5f, 0.624f);
        public float ClientAspect = 1.25f;
        public bool AutoSelectServer = true;
        public bool DirectLogin = true;
        public bool LogRelay = true;
        public bool HeroesRelay = true;
        // chemin complet, vide = recherche auto depuis ClientExe, "none" = pas de switch
        public string HeroesExe = "none";
        /// <summary>
        /// Read parses these by Keys name, ignoring case, and SaveUserSettings writes them back
        /// with the same name.
        /// </summary>
        public Keys SwitchKey = Keys.W;
        public Keys MonsterKey = Keys.Z;
        public Keys NamesKey = Keys.P;
        public bool NoDeathAnim = false;

        /// <summary>
        /// launcher.ini and a relative ClientExe are both resolved against this folder.
        /// </summary>
        public static string BaseDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        // reglages perso, couche au-dessus du launcher.ini
        public static string DataDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Dofus210Launcher");
            }
        }
        /// <summary>
        /// Read last by Load, so its values override launcher.ini; SaveUserSettings rewrites it.
        /// </summary>
        public static string UserFile
        {
            get { return Path.Combine(DataDir, "parametres.txt"); }
        }

        /// <summary>
        /// Order matters: with SwitchKey=F1 in launcher.ini and SwitchKey=F2 in parametres.txt, the
        /// second Read overwrites the field and the result is F2.
        /// </summary>
        public static Config Load()
        {
            Config c = new Config();
            Read(c, Path.Combine(BaseDir, "launcher.ini"));
            Read(c, UserFile);
            // sans chemin explicite, on retombe sur le client Heroes a cote du client
            // si il est la, sinon le switch est simplement inactif
            if (string.IsNullOrEmpty(c.HeroesExe))
            {
                // GetDirectoryName and Combine can throw on bad path characters; the catch leaves
                // HeroesExe empty, so the switch stays off.
                try
                {
                    // For a ClientExe of "Game\Client.exe" this gives "Game", and the lookup path
                    // becomes BaseDir\Game\heroes\runtime\ plus the executable name.
                    string clientDir = Path.GetDirectoryName(c.ClientExe) ?? "";
                    string heroesExe = Path.Combine(Path.Combine(BaseDir, clientDir),
                        @"heroes\runtime\Dofus Retro.exe");
                    if (File.Exists(heroesExe)) c.HeroesExe = heroesExe;
                }
                catch { }
            }
            else if (c.HeroesExe.Equals("none", StringComparison.OrdinalIgnoreCase))
                c.HeroesExe = "";
            // A HeroesExe in use forces AutoSelectServer off, whatever either file set.
            if (!string.IsNullOrEmpty(c.HeroesExe)) c.AutoSelectServer = false;
            return c;
        }

        /// <summary>
        /// Overlays one file onto c. Only keys that appear change a field, and unknown keys are
        /// ignored.
        /// </summary>
        static void Read(Config c, string path)
        {
            // A missing file is not an error and leaves the current values untouched.
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Lines starting with # or ; are comments.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                int eq = line.IndexOf('=');
                // A line with no '=' or an empty key is skipped.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                // The split happens at the first '=', so a value may contain '=' itself.
                string val = line.Substring(eq + 1).Trim();
                // A bad value fails only its own line: "LoginPort=abc" makes int.Parse throw, the
                // catch drops it, and LoginPort keeps its earlier value.
                try
                {
                    switch (key)
                    {
                        case "serverip": c.ServerIp = val; break;
                        case "loginport": c.LoginPort = int.Parse(val); break;
                        // Trailing slashes are trimmed, so "…/launcher/" and "…/launcher" give the
                        // same value.
                        case "updateurl": c.UpdateUrl = val.TrimEnd('/'); break;
                        case "clientexe": c.ClientExe = val; break;
                        case "userelay": c.UseRelay = B(val); break;
                        case "logindelay": c.LoginDelay = int.Parse(val); break;
                        case "loginbydelay": c.LoginByDelay = B(val); break;
                        case "turnrelay": c.TurnRelay = B(val); break;
                        case "relayauthport": c.RelayAuthPort = int.Parse(val); break;
                        case "relayworldport": c.RelayWorldPort = int.Parse(val); break;
                        case "authport": c.AuthPort = int.Parse(val); break;
                        case "ticketurl": c.TicketUrl = val; break;
                        case "autologintimeout": c.AutoLoginTimeout = int.Parse(val); break;
                        case "chooserenabled": c.ChooserEnabled = B(val); break;
                        case "chooserconf": c.ChooserConf = P(val); break;
                        case "chooserserver": c.ChooserServer = P(val); break;
                        case "chooserok": c.ChooserOk = P(val); break;
                        case "loginuser": c.LoginUser = P(val); break;
                        case "loginpass": c.LoginPass = P(val); break;
                        case "loginok": c.LoginOk = P(val); break;
                        case "clientaspect": c.ClientAspect = F(val); break;
                        case "autoselectserver": c.AutoSelectServer = B(val); break;
                        case "directlogin": c.DirectLogin = B(val); break;
                        case "logrelay": c.LogRelay = B(val); break;
                        case "herosrelay": c.HeroesRelay = B(val); break;
                        case "herosexe": c.HeroesExe = val; break;
                        // Enum.Parse with ignoreCase accepts "f5" as well as "F5"; an unknown name
                        // throws and the key keeps its value.
                        case "switchkey": c.SwitchKey = (Keys)Enum.Parse(typeof(Keys), val, true); break;
                        case "monsterkey": c.MonsterKey = (Keys)Enum.Parse(typeof(Keys), val, true); break;
                        case "nameskey": c.NamesKey = (Keys)Enum.Parse(typeof(Keys), val, true); break;
                        case "nodeathanim": c.NoDeathAnim = B(val); break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Replaces the whole user file, so only the keys written here remain in it afterwards.
        /// Failures such as an unwritable folder are swallowed.
        /// </summary>
        public void SaveUserSettings()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                var lines = new System.Collections.Generic.List<string>
                {
                    "# Reglages personnels du launcher Dofus 2.10",
                    "SwitchKey=" + SwitchKey,
                    "MonsterKey=" + MonsterKey,
                    "NamesKey=" + NamesKey,
                    "NoDeathAnim=" + (NoDeathAnim ? "1" : "0")
                };
                // A relative ClientExe is not written, so the launcher.ini value goes on applying
                // to it.
                if (Path.IsPathRooted(ClientExe)) lines.Add("ClientExe=" + ClientExe);
                File.WriteAllLines(UserFile, lines.ToArray());
            }
            catch { }
        }

        // remet les fichiers de maj_client dans le client, en sauvegardant
        // une fois les originaux dans sauvegarde_client
        public void ApplyClientPatch()
        {
            try
            {
                // Example: with BaseDir C:\L\ and ClientExe "Game\Client.exe", clientDir is
                // C:\L\Game and dofusDir is C:\L, which holds maj_client and sauvegarde_client.
                string clientDir = Path.GetDirectoryName(Path.Combine(BaseDir, ClientExe));
                string dofusDir = Path.GetDirectoryName(clientDir);
                string majDir = Path.Combine(dofusDir, "maj_client");
                if (!Directory.Exists(majDir)) return;
                // client verrouille pendant que Dofus tourne
                if (Process.GetProcessesByName("Dofus").Length > 0) return;
                string backup = Path.Combine(dofusDir, "sauvegarde_client");

                // Each entry is a file name and its subfolder under the client folder; "" means
                // the client root. Backups are flat and keyed by file name only.
                string[][] fichiers = new string[][]
                {
                    new string[]{ "DofusInvoker.swf", "" },
                    new string[]{ "log4as.xml", "" },
                    new string[]{ "Items.d2o", @"data\common" },
                    new string[]{ "Breeds.d2o", @"data\common" },
                    new string[]{ "ItemTypes.d2o", @"data\common" },
                    new string[]{ "Titles.d2o", @"data\common" },
                    new string[]{ "Ornaments.d2o", @"data\common" },
                    new string[]{ "i18n_fr.d2i", @"data\i18n" },
                    new string[]{ "bitmap1_1.d2p", @"content\gfx\items" },
                    new string[]{ "bitmap1_2.d2p", @"content\gfx\items" },
                };
                foreach (string[] f in fichiers)
                {
                    // Each file has its own try, so one failure is logged and the rest are still
                    // installed.
                    try
                    {
                        string src = Path.Combine(majDir, f[0]);
                        if (!File.Exists(src)) continue;
                        string dst = Path.Combine(Path.Combine(clientDir, f[1]), f[0]);
                        // A file with identical content is skipped, so a repeat run copies and
                        // logs nothing.
                        if (File.Exists(dst) && SameBytes(src, dst)) continue;
                        Directory.CreateDirectory(backup);
                        string back = Path.Combine(backup, f[0]);
                        // The backup is taken only when none exists yet. The first original is
                        // kept, and a later run never replaces it with an already patched copy.
                        if (File.Exists(dst) && !File.Exists(back)) File.Copy(dst, back);
                        // Overwrite is allowed because the destination may already exist.
                        File.Copy(src, dst, true);
                        Log.Write("maj_client.log", "installe : " + f[0]);
                    }
                    catch (Exception ex) { Log.Write("maj_client.log", f[0] + " : " + ex.Message); }
                }

                // arborescence frigost3 copiee telle quelle a la racine du client
                string frigostDir = Path.Combine(majDir, "frigost3");
                if (Directory.Exists(frigostDir))
                    foreach (string src in Directory.GetFiles(frigostDir, "*", SearchOption.AllDirectories))
                    {
                        // Example: for frigostDir …\frigost3 and src …\frigost3\data\x.d2o, rel is
                        // data\x.d2o, which is installed as clientDir\data\x.d2o.
                        string rel = src.Substring(frigostDir.Length).TrimStart('\\', '/');
                        try
                        {
                            string root = Path.Combine(clientDir, rel);
                            if (File.Exists(root) && SameBytes(src, root)) continue;
                            // Backups of this tree keep the same relative layout under
                            // sauvegarde_client\frigost3.
                            string fb = Path.Combine(Path.Combine(backup, "frigost3"), rel);
                            if (File.Exists(root) && !File.Exists(fb))
                            { Directory.CreateDirectory(Path.GetDirectoryName(fb)); File.Copy(root, fb); }
                            Directory.CreateDirectory(Path.GetDirectoryName(root));
                            File.Copy(src, root, true);
                            Log.Write("maj_client.log", "installe : " + rel);
                        }
                        catch (Exception ex) { Log.Write("maj_client.log", rel + " : " + ex.Message); }
                    }
            }
            catch { }
        }

        /// <summary>
        /// Compares lengths first and returns early on a mismatch, then reads both files fully into
        /// memory and compares them byte by byte. Both files must exist.
        /// </summary>
        static bool SameBytes(string a, string b)
        {
            FileInfo fa = new FileInfo(a), fb = new FileInfo(b);
            if (fa.Length != fb.Length) return false;
            byte[] ba = File.ReadAllBytes(a), bb = File.ReadAllBytes(b);
            for (int i = 0; i < ba.Length; i++) if (ba[i] != bb[i]) return false;
            return true;
        }

        // pose ou retire le fichier qui desactive les animations de mort des monstres
        public void ApplyClientOptions()
        {
            try
            {
                string clientDir = Path.GetDirectoryName(Path.Combine(BaseDir, ClientExe));
                // No marker is ever written when the client folder is missing.
                if (string.IsNullOrEmpty(clientDir) || !Directory.Exists(clientDir)) return;
                string noAnimFile = Path.Combine(clientDir, "bellezo_noanim.txt");
                // The file is created only when absent and deleted only when present, so after
                // each call its presence matches NoDeathAnim.
                if (NoDeathAnim)
                {
                    if (!File.Exists(noAnimFile)) File.WriteAllText(noAnimFile,
                        "animations de mort des monstres desactivees\r\n");
                }
                else if (File.Exists(noAnimFile)) File.Delete(noAnimFile);
            }
            catch { }
        }

        /// <summary>
        /// Only "1" or "true" in any case gives true; "yes", "on" or "0" all give false, and
        /// nothing here throws.
        /// </summary>
        static bool B(string v)
        {
            return v == "1" || v.ToLowerInvariant() == "true";
        }

        static float F(string s)
        {
            // toujours le point, peu importe la locale
            return float.Parse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "0.5,0.397" gives (0.5, 0.397). Extra parts are ignored; a value without a comma throws
        /// IndexOutOfRange, and Read catches it.
        /// </summary>
        static PointF P(string s)
        {
            string[] a = s.Split(',');
            return new PointF(F(a[0]), F(a[1]));
        }
    }
}
