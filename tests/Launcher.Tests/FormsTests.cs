using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Dofus210Launcher.Tests
{
    public class FormsTests
    {
        static GameForm Game(List<string> sent)
        {
            var g = new GameForm(new Config { TicketUrl = "none" });
            g.SendCommand = delegate (int pid, string cmd) { sent.Add(cmd); return true; };
            g.Show();
            g.AddClient(H.SleepingClient(), new Account("", "alice", "secret"));
            return g;
        }

        [Fact]
        public void AccountsAreSavedAndReadBack()
        {
            File.WriteAllLines(H.LauncherIni, new[] { "HerosRelay=0" });
            File.Delete(Path.Combine(Config.DataDir, "comptes.txt"));
            var m = new MainForm();
            m.accounts.Add(new Account("Mon perso", "alice", "p\u00e4ss"));
            m.accounts.Add(new Account("", "bob", "x"));
            m.SaveAccounts();
            var back = new MainForm().accounts;
            Assert.Equal(new[] { "Mon perso", "bob" }, back.Select(a => a.Label));
            Assert.Equal(new[] { "alice", "bob" }, back.Select(a => a.User));
            Assert.Equal("p\u00e4ss", back[0].Password);
            m.Dispose();
        }

        [Fact]
        public void PlayAddsOneTabPerAccount()
        {
            File.WriteAllLines(H.LauncherIni, new[] { "HerosRelay=0", "TicketUrl=none", "ClientExe=" + H.SleepingClient() });
            var m = new MainForm();
            var alice = new Account("", "Alice ", "x");
            Assert.True(m.Play(alice));
            GameForm g = H.Form<GameForm>();
            Assert.False(m.Play(new Account("autre nom", "alice", "y")));
            Assert.Equal(1, g.Count);
            Assert.True(m.Play(null));
            Assert.Equal(2, g.Count);
            g.Close();
            H.Until(() => g.IsDisposed && m.Visible);
            m.Close();
            File.Delete(H.LauncherIni);
        }

        [Fact]
        public void AdminPanelFiltersAndSendsTheSelectedItem()
        {
            var sent = new List<string>();
            GameForm g = Game(sent);
            g.OnLauncherMessage(0, 16020, H.Payload((short)3, "2001\tCoiffe du Bouftou\t10\tChapeau",
                "2002\tCape du Bouftou\t12\tCape", "2003\tMarteau\t15\tMarteau"));
            AdminForm a = H.Form<AdminForm>();
            ListView list = H.All(a).OfType<ListView>().Single();
            Button give = H.All(a).OfType<Button>().First(b => b.Text == "Donner l'objet");
            Assert.Equal(3, list.Items.Count);
            give.PerformClick();
            Assert.Empty(sent);
            Assert.Contains(H.All(a).OfType<Label>(), l => l.Text.StartsWith("Choisis"));
            H.All(a).OfType<TextBox>().First(t => t.Parent == a).Text = "CAPE";
            Assert.Single(list.Items);
            list.Items[0].Selected = true;
            give.PerformClick();
            Assert.Equal(new[] { ".adminpanel item 2002" }, sent);
            g.Close();
        }

        [Fact]
        public void OverlayLabelsShowXpOnlyWhenNotZero()
        {
            var owner = new Form();
            var o = new MonsterOverlay();
            o.ShowGroups(owner, IntPtr.Zero, new List<MonsterOverlay.Group> {
                new MonsterOverlay.Group { Cell = 150, Level = 12, Age = 3, Text = "Bouftou x3" },
                new MonsterOverlay.Group { Cell = 320, Level = 40, Age = 1, Xp = 1200, GroupXp = 3400, Text = "Royal" } });
            string[] texts = o.Controls.Cast<Control>().Select(c => c.Text).ToArray();
            Assert.Equal(2, texts.Length);
            Assert.Contains("Bouftou x3", texts[0]);
            Assert.Contains("12", texts[0]);
            Assert.DoesNotContain("XP", texts[0]);
            Assert.Contains("1200", texts[1]);
            Assert.Contains("3400", texts[1]);
            o.Close(); owner.Close();
        }

        [Fact]
        public void CharacterSheetUpdatesAndSelectsItsRow()
        {
            var g = new GameForm(new Config());
            g.Show();
            g.KeepPanel();
            object[] row1 = { 1, "Chef", (short)100, (byte)8, (byte)0, (byte)1, 500, 500, (byte)0, (short)0, (short)0 };
            object[] row2 = { 2, "Bobette", (short)90, (byte)9, (byte)1, (byte)2, 400, 400, (byte)0, (short)0, (short)0 };
            var fields = new List<object> { (byte)0, (short)2 };
            foreach (object[] r in new[] { row1, row2 }) { fields.AddRange(r); for (int i = 0; i < 6; i++) fields.Add((short)1); }
            g.OnLauncherMessage(0, 16006, H.Payload(fields.ToArray()));
            HeroPanel p = H.Form<HeroPanel>();
            Assert.Contains(H.All(p).OfType<Label>(), l => l.Text.StartsWith("Chef  -  capital a repartir : 0"));
            g.OnLauncherMessage(0, 16007, H.Payload("Bobette", (short)12, (short)4, (short)60, (short)10, (short)10, (short)170, (short)5, (short)90));
            Assert.Contains(H.All(p).OfType<Label>(), l => l.Text.StartsWith("Bobette  -  capital a repartir : 12  -  points de sort : 4"));
            Assert.Contains(H.All(p).OfType<Label>(), l => l.Text == "Intelligence : 170");
            g.Close(); p.Dispose();
        }

        [Fact]
        public void AutoLoginTextBeforeTheWindowExistsIsIgnored()
        {
            var g = new GameForm(new Config());
            MethodInfo set = typeof(GameForm).GetMethod("SetAutoText", BindingFlags.NonPublic | BindingFlags.Instance);
            Exception error = null;
            var t = new Thread(delegate () { try { set.Invoke(g, new object[] { "Connexion automatique : alice..." }); } catch (Exception e) { error = e; } });
            t.Start(); t.Join();
            Assert.Null(error);
            g.Show();
            g.Close();
        }
    }
}
