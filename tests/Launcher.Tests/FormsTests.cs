/*
 * Drives the launcher windows directly. MainForm keeps accounts and opens GameForm tabs, and
 * GameForm reacts to binary launcher messages built with H.Payload by opening or updating the
 * admin, bestiary, hero and team views. GameForm.SendCommand is replaced by a delegate that
 * records each command the views send, and game clients are shell scripts from H.Script. Forms are
 * found through Application.OpenForms and their controls through H.All, so some tests pick
 * controls by order or by text. Each test closes what it showed, because OpenForms is shared
 * across tests.
 */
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
        static GameForm Game(List<string> sent, string client = null)
        {
            var g = new GameForm(new Config { TicketUrl = "none" });
            // The delegate stands in for the real sender: every command is appended to sent and
            // reported as delivered.
            g.SendCommand = delegate (int pid, string cmd) { sent.Add(cmd); return true; };
            g.Show();
            // The account has an empty label, and the script sleeps for a minute so the client
            // stays alive for the whole test.
            g.AddClient(client ?? H.SleepingClient(), new Account("", "alice", "secret"));
            return g;
        }

        [Fact]
        public void AccountsAreSavedAndReadBack()
        {
            File.WriteAllLines(H.LauncherIni, new[] { "HerosRelay=0" });
            // A new MainForm loads the saved accounts, so the old file is removed before the first
            // MainForm is built.
            File.Delete(Path.Combine(Config.DataDir, "comptes.txt"));
            var m = new MainForm();
            m.accounts.Add(new Account("Mon perso", "alice", "p\u00e4ss"));
            m.accounts.Add(new Account("", "bob", "x"));
            m.SaveAccounts();
            var back = new MainForm().accounts;
            // The second account had an empty label and reads back with its user name as the
            // label.
            Assert.Equal(new[] { "Mon perso", "bob" }, back.Select(a => a.Label));
            Assert.Equal(new[] { "alice", "bob" }, back.Select(a => a.User));
            // A non-ASCII password checks that the text encoding survives the round trip.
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
            // This is the same user as the first account apart from case and a trailing space, so
            // Play refuses it and no tab is added.
            Assert.False(m.Play(new Account("autre nom", "alice", "y")));
            Assert.Equal(1, g.Count);
            // Play with no account still opens a tab, giving two.
            Assert.True(m.Play(null));
            Assert.Equal(2, g.Count);
            g.Close();
            // Closing the game window is expected to dispose it and show MainForm again; Until
            // pumps events while that happens.
            H.Until(() => g.IsDisposed && m.Visible);
            m.Close();
            File.Delete(H.LauncherIni);
        }

        [Fact]
        public void AdminPanelFiltersAndSendsTheSelectedItem()
        {
            var sent = new List<string>();
            GameForm g = Game(sent);
            // The payload is a short count followed by one tab-separated line per item: id, name,
            // level and type.
            g.OnLauncherMessage(0, 16020, H.Payload((short)3, "2001\tCoiffe du Bouftou\t10\tChapeau",
                "2002\tCape du Bouftou\t12\tCape", "2003\tMarteau\t15\tMarteau"));
            AdminForm a = H.Form<AdminForm>();
            ListView list = H.All(a).OfType<ListView>().Single();
            Button give = H.All(a).OfType<Button>().First(b => b.Text == "Donner l'objet");
            Assert.Equal(3, list.Items.Count);
            // With no row selected, the button sends nothing and shows a prompt label instead.
            give.PerformClick();
            Assert.Empty(sent);
            Assert.Contains(H.All(a).OfType<Label>(), l => l.Text.StartsWith("Choisis"));
            // The filter box is the TextBox placed directly on the form. The filter ignores case,
            // so CAPE leaves only item 2002.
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
            // The first group leaves Xp and GroupXp at zero, so its label must show the level but
            // no XP text.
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
            // The 16006 payload starts with a byte and a row count of 2. Each row is eleven fields
            // followed by six shorts.
            var fields = new List<object> { (byte)0, (short)2 };
            foreach (object[] r in new[] { row1, row2 }) { fields.AddRange(r); for (int i = 0; i < 6; i++) fields.Add((short)1); }
            g.OnLauncherMessage(0, 16006, H.Payload(fields.ToArray()));
            HeroPanel p = H.Form<HeroPanel>();
            Assert.Contains(H.All(p).OfType<Label>(), l => l.Text.StartsWith("Chef  -  capital a repartir : 0"));
            // The 16007 message updates the row it names: 12 capital points, 4 spell points, and
            // 170 shown as Intelligence.
            g.OnLauncherMessage(0, 16007, H.Payload("Bobette", (short)12, (short)4, (short)60, (short)10, (short)10, (short)170, (short)5, (short)90));
            Assert.Contains(H.All(p).OfType<Label>(), l => l.Text.StartsWith("Bobette  -  capital a repartir : 12  -  points de sort : 4"));
            Assert.Contains(H.All(p).OfType<Label>(), l => l.Text == "Intelligence : 170");
            g.Close(); p.Dispose();
        }

        [Fact]
        public void BestiaryFiltersOpensSheetsAndSearchesItems()
        {
            var sent = new List<string>();
            GameForm g = Game(sent);
            g.OnLauncherMessage(0, 16009, H.Payload((short)3, "101\tBouftou\t1\t5\tBouftous\t0\t1",
                "103\tBouftou Royal\t40\t40\tBouftous\t1\t1", "201\tTofu\t1\t5\tTofus\t0\t0"));
            BestiaryForm b = H.Form<BestiaryForm>();
            ListView[] views = H.All(b).OfType<ListView>().ToArray();
            // The fourth ListView is the monster list; the first three are filled later by a
            // monster sheet.
            ListView list = views[3];
            ComboBox race = H.All(b).OfType<ComboBox>().First(), mode = H.All(b).OfType<ComboBox>().Last();
            TextBox search = H.All(b).OfType<TextBox>().Single();
            Assert.Equal(3, list.Items.Count);
            // Choosing a race leaves only its monsters, and index 0 removes the filter again.
            race.SelectedItem = "Tofus";
            Assert.Equal(new[] { "Tofu" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
            race.SelectedIndex = 0;
            // Search ignores case, and the one remaining row shows Boss in its third column.
            search.Text = "ROYAL";
            Assert.Equal("Boss", list.Items.Cast<ListViewItem>().Single().SubItems[2].Text);
            search.Text = "";
            // Selecting a row asks the server for that monster's sheet.
            list.Items[0].Selected = true;
            Assert.Equal(".bestiaire_ui 101", sent.Last());
            // a late sheet of another monster is dropped
            g.OnLauncherMessage(0, 16010, H.Payload((short)103, (short)1, "H\tBouftou Royal\tBouftous\t1"));
            Assert.EndsWith("(chargement...)", H.All(b).OfType<Label>().First(l => l.Text.StartsWith("Bouftou")).Text);
            // The sheet has five lines: a header, the kamas range, a line for the first view, a
            // drop row and a zone.
            g.OnLauncherMessage(0, 16010, H.Payload((short)101, (short)5, "H\tBouftou\tBouftous\t0", "K\t10\t30",
                "G\t1\t30\t5\t3\t10", "D\tLaine\t1\t10\t12\t14\t16\t18\t100\t0", "Z\tChamps d'Astrub"));
            Assert.Contains(H.All(b).OfType<Label>(), l => l.Text == "Bouftou\nBouftous   -   Kamas : 10 - 30");
            Assert.Single(views[0].Items);
            // The trailing 0 of the drop line is shown as a dash.
            Assert.Equal(new[] { "Laine", "10", "12", "14", "16", "18", "100", "-" }, views[1].Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text));
            Assert.Equal("Champs d'Astrub", views[2].Items[0].Text);
            // Mode 1 switches the search box to item search. The command is sent after a delay,
            // hence the Until.
            mode.SelectedIndex = 1;
            search.Text = "laine";
            H.Until(() => sent.Last() == ".bestiaire_ui objet laine");
            g.OnLauncherMessage(0, 16011, H.Payload((short)1, "101\tBouftou\tLaine\t10\t18\tx"));
            // Item results replace the list rows with the item, the monster and a min-max range.
            Assert.Equal(new[] { "Laine", "Bouftou", "10-18" }, list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text));
            g.Close();
        }

        [Fact]
        public void TeamButtonsSwitchTheCharacterAndItsClientRestarts()
        {
            var sent = new List<string>();
            string pids = Path.Combine(H.TempDir(), "pids");
            // Each launch of this client appends its PID to a file, and exec keeps that PID for
            // the sleep process.
            GameForm g = Game(sent, H.Script("#!/bin/sh\necho $$ >> " + pids + "\nexec sleep 60\n"));
            // The payload holds two team members, each a name and a level.
            g.OnLauncherMessage(0, 16001, H.Payload((short)2, "Bobette", (short)110, "Carlo", (short)95));
            Button[] team = H.All(g).OfType<Button>().Where(b => b.Text.StartsWith("\u21c4")).ToArray();
            Assert.Equal(new[] { "\u21c4 Bobette (110)", "\u21c4 Carlo (95)" }, team.Select(b => b.Text));
            team[1].PerformClick();
            Assert.Equal(new[] { ".heros jouer Carlo" }, sent);
            // Clicking alone changes nothing; this confirmation renames the tab, removes the team
            // buttons and restarts the client.
            g.OnLauncherMessage(0, 16002, H.Payload("Carlo"));
            Assert.Contains(H.All(g).OfType<Button>(), b => b.Text == "1. Carlo");
            Assert.DoesNotContain(H.All(g).OfType<Button>(), b => b.Text.StartsWith("\u21c4"));
            // Two PIDs mean the client was launched twice. The first process must then exit while
            // the tab count stays at one.
            H.Until(() => File.Exists(pids) && File.ReadAllLines(pids).Length == 2);
            int first = int.Parse(File.ReadAllLines(pids)[0]);
            H.Until(() => !System.Diagnostics.Process.GetProcesses().Any(x => x.Id == first));
            Assert.Equal(1, g.Count);
            g.Close();
        }

        [Fact]
        public void ServerDeathAnimationSettingIsSavedAndDrivesTheOptionFile()
        {
            string dir = H.TempDir(), option = Path.Combine(dir, "bellezo_noanim.txt");
            var g = new GameForm(new Config { ClientExe = Path.Combine(dir, "Dofus.exe") });
            // Payload 1 saves NoDeathAnim in the user file and creates the option file beside the
            // client exe; payload 0 undoes both.
            g.OnLauncherMessage(0, 16008, new byte[] { 1 });
            Assert.True(Config.Load().NoDeathAnim);
            Assert.True(File.Exists(option));
            g.OnLauncherMessage(0, 16008, new byte[] { 0 });
            Assert.False(Config.Load().NoDeathAnim);
            Assert.False(File.Exists(option));
            // Removes the user file written above so later Config.Load calls start again from
            // defaults.
            File.Delete(Config.UserFile);
            g.Show();
            g.Close();
        }

        [Fact]
        public void AutoLoginTextBeforeTheWindowExistsIsIgnored()
        {
            var g = new GameForm(new Config());
            // SetAutoText is private, so it is reached by reflection and called from a worker
            // thread before the form has a window handle.
            MethodInfo set = typeof(GameForm).GetMethod("SetAutoText", BindingFlags.NonPublic | BindingFlags.Instance);
            Exception error = null;
            // An exception thrown on the worker thread would not fail the test, so it is caught
            // there and checked afterwards.
            var t = new Thread(delegate () { try { set.Invoke(g, new object[] { "Connexion automatique : alice..." }); } catch (Exception e) { error = e; } });
            t.Start(); t.Join();
            Assert.Null(error);
            g.Show();
            g.Close();
        }
    }
}
