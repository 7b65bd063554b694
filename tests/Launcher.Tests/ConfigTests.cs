/*
 * Checks how Config is built and saved. Load layers a user settings file over launcher.ini over
 * built-in defaults, and SaveUserSettings writes values that Load reads back. ApplyClientPatch
 * copies update files into the client folder and keeps a backup of what it replaces. The tests
 * share the real launcher.ini and user file on disk, so each one calls Reset before and after to
 * start with neither file present.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Dofus210Launcher.Tests
{
    public class ConfigTests
    {
        static void Reset()
        {
            // File.Delete does not throw when the file is absent, so Reset also works when nothing
            // was written.
            File.Delete(H.LauncherIni);
            File.Delete(Config.UserFile);
        }

        [Fact]
        public void LoadLayersUserSettingsOverLauncherIniOverDefaults()
        {
            Reset();
            // The ini mixes a comment, spaces around '=', a port that is not a number and a line
            // without '='. Load must tolerate all of them. The MonsterKey set here is later
            // overridden by the user file.
            File.WriteAllLines(H.LauncherIni, new[] { "# commentaire", "ServerIp = 127.0.0.9", "LoginPort=4444",
                "MonsterKey=X", "AuthPort=pas un nombre", "sans egal", "ChooserOk=0.5,0.25", "HerosExe=none" });
            // The data directory may not exist yet, and WriteAllLines does not create it.
            Directory.CreateDirectory(Config.DataDir);
            File.WriteAllLines(Config.UserFile, new[] { "MonsterKey=F2", "NoDeathAnim=true" });
            Config c = Config.Load();
            Assert.Equal("127.0.0.9", c.ServerIp);
            Assert.Equal(4444, c.LoginPort);
            Assert.Equal(Keys.F2, c.MonsterKey);
            Assert.True(c.NoDeathAnim);
            // 5556 is the default, kept because the ini value for AuthPort cannot be parsed.
            Assert.Equal(5556, c.AuthPort);
            Assert.Equal(0.25f, c.ChooserOk.Y);
            // The ini key is HerosExe while the property is HeroesExe, and the value none is
            // expected to become an empty string.
            Assert.Equal("", c.HeroesExe);
            // No file sets AutoSelectServer, so this checks that its default is true.
            Assert.True(c.AutoSelectServer);
            Reset();
        }

        [Fact]
        public void SavedUserSettingsAreReadBack()
        {
            Reset();
            Config c = Config.Load();
            c.MonsterKey = Keys.F3; c.NamesKey = Keys.N; c.NoDeathAnim = true; c.ClientExe = "/jeu/Dofus.exe";
            c.SaveUserSettings();
            Config back = Config.Load();
            Assert.Equal(Keys.F3, back.MonsterKey);
            Assert.Equal(Keys.N, back.NamesKey);
            Assert.True(back.NoDeathAnim);
            Assert.Equal("/jeu/Dofus.exe", back.ClientExe);
            Reset();
        }

        [Fact]
        public void ClientPatchInstallsUpdatesAndKeepsTheFirstOriginal()
        {
            string dofus = H.TempDir(), client = Path.Combine(dofus, "client"), maj = Path.Combine(dofus, "maj_client");
            Directory.CreateDirectory(client); Directory.CreateDirectory(maj);
            // Only ClientExe is set; the maj_client and sauvegarde_client folders are siblings of
            // the client folder.
            var c = new Config { ClientExe = Path.Combine(client, "Dofus.exe") };
            File.WriteAllText(Path.Combine(client, "DofusInvoker.swf"), "original");
            File.WriteAllText(Path.Combine(maj, "DofusInvoker.swf"), "maj 1");
            File.WriteAllText(Path.Combine(client, "log4as.xml"), "pareil");
            File.WriteAllText(Path.Combine(maj, "log4as.xml"), "pareil");
            c.ApplyClientPatch();
            File.WriteAllText(Path.Combine(maj, "DofusInvoker.swf"), "maj 2");
            // The second run brings new content, but the backup must still hold the very first
            // original rather than the first update.
            c.ApplyClientPatch();
            string backup = Path.Combine(dofus, "sauvegarde_client");
            Assert.Equal("maj 2", File.ReadAllText(Path.Combine(client, "DofusInvoker.swf")));
            Assert.Equal("original", File.ReadAllText(Path.Combine(backup, "DofusInvoker.swf")));
            // A file with the same content in both folders is not backed up.
            Assert.False(File.Exists(Path.Combine(backup, "log4as.xml")));
        }
    }
}
