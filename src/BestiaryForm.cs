/*
 * Shows a monster bestiary in a Windows Forms window, built only from binary replies to
 * ".bestiaire_ui" commands sent through GameForm.RunCommand. FillList caches the whole monster
 * list, rebuilds the family filter and calls Refill, which filters that cache locally by name and
 * family. In item mode, typing instead restarts a timer that sends an item query, and FillItems
 * lists the monsters that drop matching items. Selecting a row stores its id in shown and requests
 * the detail sheet, which FillDetail applies only when the reply carries that same id. Each reply
 * starts with big-endian 16-bit values followed by length-prefixed UTF-8 records whose fields are
 * separated by tabs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Dofus210Launcher {
    // Encyclopédie des monstres du jeu.
    // Les données viennent du serveur : liste + fiche détaillée,
    // le tout en binaire en réponse à la commande .bestiaire_ui.
    internal class BestiaryForm : Form {
        private static readonly Color Bg = Color.FromArgb(239, 228, 200);
        private static readonly Color Card = Color.FromArgb(226, 212, 178);
        private static readonly Color Brown = Color.FromArgb(120, 84, 46);

        /// <summary>
        /// Every request leaves through this form, and the public Fill methods receive the replies.
        /// </summary>
        private readonly GameForm game;
        private readonly TextBox search = new TextBox();
        private readonly ComboBox raceBox = new ComboBox();
        private readonly ComboBox modeBox = new ComboBox();
        private readonly ListView list = new ListView();
        private readonly System.Windows.Forms.Timer searchTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Mirrors modeBox index 1. It decides whether typing filters locally or queries the
        /// server, and it makes FillItems or Refill return early when the other mode is active.
        /// </summary>
        private bool itemMode;

        /// <summary>
        /// One list row. In item mode only Id and Name are set, which is all the selection handler
        /// needs to request a detail sheet.
        /// </summary>
        private class Mob {
            public int Id, Min, Max;
            public string Name, Race;
            public bool Boss, HasZone;
        }

        private List<Mob> mobs = new List<Mob>();

        private readonly Label head = new Label();
        private readonly ListView grades = new ListView();
        private readonly ListView drops = new ListView();
        private readonly ListView zonesList = new ListView();
        /// <summary>
        /// Id of the last requested detail sheet. It starts at -1, which RS can never return, so no
        /// detail reply is accepted before a selection.
        /// </summary>
        private int shown = -1;

        public BestiaryForm(GameForm g) {
            game = g;
            Text = "Bestiaire";
            BackColor = Bg;
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1060, 700);
            MinimumSize = new Size(800, 500);
            ShowInTaskbar = false;

            // Panneau gauche : recherche + famille + liste
            Panel left = new Panel { Dock = DockStyle.Left, Width = 340, Padding = new Padding(8) };
            Label searchLabel = new Label { Text = "Rechercher :", Dock = DockStyle.Top, Height = 20, ForeColor = Brown };
            modeBox.Dock = DockStyle.Top; modeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            modeBox.Items.Add("Par monstre"); modeBox.Items.Add("Par objet (qui le laisse tomber ?)");
            modeBox.SelectedIndex = 0;
            search.Dock = DockStyle.Top;
            raceBox.Dock = DockStyle.Top; raceBox.DropDownStyle = ComboBoxStyle.DropDownList;
            list.Dock = DockStyle.Fill; list.View = View.Details; list.FullRowSelect = true;
            list.HideSelection = false; list.MultiSelect = false;
            list.Columns.Add("Monstre", 190); list.Columns.Add("Niveaux", 70); list.Columns.Add("", 40);
            // Docked controls lay out from the last one added, so searchLabel ends up on top,
            // followed by modeBox, search and raceBox, and list, added first, fills the space
            // left.
            left.Controls.Add(list); left.Controls.Add(raceBox); left.Controls.Add(search);
            left.Controls.Add(modeBox); left.Controls.Add(searchLabel);

            // Panneau droit : fiche du monstre
            Panel right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            head.Dock = DockStyle.Top; head.Height = 48; head.Font = new Font("Segoe UI", 12f, FontStyle.Bold); head.ForeColor = Brown;
            head.Text = "Choisis un monstre dans la liste.";
            // Fixed 22-pixel title rows alternate with three rows that share the remaining height
            // 30/45/25.
            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            Func<string, Label> sectionTitle = delegate(string x) { return new Label { Text = x, Dock = DockStyle.Fill, ForeColor = Brown, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) }; };
            foreach (ListView lv in new[] { grades, drops, zonesList }) {
                lv.Dock = DockStyle.Fill; lv.View = View.Details; lv.FullRowSelect = true; lv.BackColor = Card;
            }
            string[] gcols = { "Niv.", "PV", "PA", "PM", "XP", "Neutre", "Terre", "Feu", "Eau", "Air", "Sagesse", "Esq. PA", "Esq. PM" };
            foreach (string c in gcols) grades.Columns.Add(c, c == "XP" ? 70 : 55);
            drops.Columns.Add("Objet", 260);
            drops.Columns.Add("Grade 1", 62); drops.Columns.Add("Grade 2", 62); drops.Columns.Add("Grade 3", 62);
            drops.Columns.Add("Grade 4", 62); drops.Columns.Add("Grade 5", 62);
            drops.Columns.Add("Prospection", 80); drops.Columns.Add("Max", 45);
            zonesList.Columns.Add("Zone", 600);
            body.Controls.Add(sectionTitle("Caracteristiques par grade"), 0, 0);
            body.Controls.Add(grades, 0, 1);
            body.Controls.Add(sectionTitle("Butin (chance en %)"), 0, 2);
            body.Controls.Add(drops, 0, 3);
            body.Controls.Add(sectionTitle("Localisation"), 0, 4);
            body.Controls.Add(zonesList, 0, 5);
            right.Controls.Add(body);
            right.Controls.Add(head);

            // Same docking rule: right is added first so it fills what left, docked at 340 pixels,
            // leaves over.
            Controls.Add(right);
            Controls.Add(left);

            searchTimer.Interval = 500;
            // Fires once per pause. Queries under two characters are ignored, so typing "ep" and
            // waiting 500 ms sends ".bestiaire_ui objet ep".
            searchTimer.Tick += delegate { searchTimer.Stop(); string s = search.Text.Trim(); if (s.Length >= 2) game.RunCommand(".bestiaire_ui objet " + s, false, false); };
            // Stopping and restarting on every keystroke means only the pause after the last
            // keystroke sends a request.
            search.TextChanged += delegate { if (itemMode) { searchTimer.Stop(); searchTimer.Start(); } else Refill(); };
            modeBox.SelectedIndexChanged += delegate {
                itemMode = modeBox.SelectedIndex == 1;
                raceBox.Visible = !itemMode;
                // Column sets differ by mode. Item mode clears the rows and waits for FillItems,
                // while monster mode rebuilds at once from the cached mobs.
                list.Columns.Clear();
                if (itemMode) { list.Columns.Add("Objet", 150); list.Columns.Add("Monstre", 120); list.Columns.Add("%", 50);
                    list.Items.Clear(); if (search.Text.Trim().Length >= 2) { searchTimer.Stop(); searchTimer.Start(); } }
                else { list.Columns.Add("Monstre", 190); list.Columns.Add("Niveaux", 70); list.Columns.Add("", 40); Refill(); }
            };
            raceBox.SelectedIndexChanged += delegate { Refill(); };
            list.SelectedIndexChanged += delegate {
                // Placeholder rows such as "Aucun monstre..." carry no Tag, so selecting them does
                // nothing.
                if (list.SelectedItems.Count == 0) return;
                Mob m = list.SelectedItems[0].Tag as Mob;
                if (m == null) return;
                // Set before sending so that this reply passes FillDetail's id check and replies
                // to earlier selections are dropped.
                shown = m.Id;
                head.Text = m.Name + "  (chargement...)";
                game.RunCommand(".bestiaire_ui " + m.Id, false, false);
            };
        }

        /// <summary>
        /// Reads an unsigned big-endian 16-bit value and advances p by 2. For example, bytes 0x01
        /// 0x2C give 300, and the range is 0 to 65535.
        /// </summary>
        private static int RS(byte[] d, ref int p) { int v = (d[p] << 8) | d[p + 1]; p += 2; return v; }
        /// <summary>
        /// The prefix counts UTF-8 bytes, not characters, and p advances past exactly that many
        /// bytes.
        /// </summary>
        private static string RU(byte[] d, ref int p) { int l = RS(d, ref p); string s = Encoding.UTF8.GetString(d, p, l); p += l; return s; }

        // Liste de tous les monstres.
        public void FillList(byte[] d) {
            int p = 0;
            int n = RS(d, ref p);
            // Replaces the cache wholesale, so a reload never keeps monsters from an earlier list.
            mobs = new List<Mob>();
            for (int i = 0; i < n; i++) {
                string[] f = RU(d, ref p).Split('\t');
                // The expected fields are id, name, min level, max level, family, boss flag and
                // zone flag. Shorter records are skipped silently.
                if (f.Length < 7) continue;
                Mob m = new Mob();
                m.Id = int.Parse(f[0]); m.Name = f[1]; m.Min = int.Parse(f[2]); m.Max = int.Parse(f[3]);
                m.Race = f[4]; m.Boss = f[5] == "1"; m.HasZone = f[6] == "1";
                mobs.Add(m);
            }
            // Keeps the chosen family across reloads and falls back to "Toutes les familles" when
            // it no longer exists.
            string keep = raceBox.SelectedItem as string;
            raceBox.Items.Clear();
            raceBox.Items.Add("Toutes les familles");
            List<string> races = new List<string>();
            // Collects distinct family names with an exact, case-sensitive comparison, then sorts
            // them ignoring case.
            foreach (Mob m in mobs) if (!races.Contains(m.Race)) races.Add(m.Race);
            races.Sort(StringComparer.CurrentCultureIgnoreCase);
            foreach (string r in races) raceBox.Items.Add(r);
            raceBox.SelectedItem = keep != null && raceBox.Items.Contains(keep) ? keep : (object)"Toutes les familles";
            Refill();
        }

        // Mode "par objet" : les monstres qui laissent tomber l'objet cherche.
        public void FillItems(byte[] d) {
            // Item replies that arrive after switching back to monster mode are discarded.
            if (!itemMode) return;
            int p = 0;
            int n = RS(d, ref p);
            list.BeginUpdate();
            list.Items.Clear();
            for (int i = 0; i < n; i++) {
                string[] f = RU(d, ref p).Split('\t');
                // Fields are monster id, monster name, item name, minimum % and maximum %, and
                // records with fewer than six fields are skipped.
                if (f.Length < 6) continue;
                Mob m = new Mob();
                m.Id = int.Parse(f[0]); m.Name = f[1];
                ListViewItem it = new ListViewItem(f[2]);  // l'objet en premier
                it.SubItems.Add(f[1]);
                // A range collapses when both ends are equal: "5" and "10" give "5-10", while "5"
                // and "5" give "5".
                it.SubItems.Add(f[3] == f[4] ? f[3] : f[3] + "-" + f[4]);
                it.Tag = m;
                list.Items.Add(it);
            }
            // Only shown when the reply count is zero, not when every record was skipped.
            if (n == 0) list.Items.Add(new ListViewItem("Aucun monstre ne laisse tomber cet objet"));
            list.EndUpdate();
        }

        private void Refill() {
            if (itemMode) return;
            // Case-insensitive substring match, and an empty query keeps every monster.
            string q = search.Text.Trim().ToLowerInvariant();
            // Index 0 is the "all families" entry, and null disables the family filter.
            string race = raceBox.SelectedIndex > 0 ? raceBox.SelectedItem as string : null;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (Mob m in mobs) {
                if (q.Length > 0 && !m.Name.ToLowerInvariant().Contains(q)) continue;
                if (race != null && m.Race != race) continue;
                ListViewItem it = new ListViewItem(m.Name);
                it.SubItems.Add(m.Min == m.Max ? m.Min.ToString() : m.Min + "-" + m.Max);
                // Shows "Boss" for bosses, blank for monsters with a zone, and "-" for those
                // without one.
                it.SubItems.Add(m.Boss ? "Boss" : (m.HasZone ? "" : "-"));
                it.Tag = m;
                if (m.Boss) it.ForeColor = Color.FromArgb(170, 30, 30);
                list.Items.Add(it);
            }
            list.EndUpdate();
        }

        // Fiche détaillée du monstre sélectionné.
        public void FillDetail(byte[] d) {
            int p = 0;
            int id = RS(d, ref p);
            int n = RS(d, ref p);
            // Both header values are read first, and a reply for a monster other than the last
            // selected one leaves the sheet untouched.
            if (id != shown) return; // réponse périmée
            grades.Items.Clear(); drops.Items.Clear(); zonesList.Items.Clear();
            string name = "", race = "", kam = "";
            bool boss = false;
            for (int i = 0; i < n; i++) {
                string[] f = RU(d, ref p).Split('\t');
                // The first field tags the record: H is name, family and boss flag; K is the kamas
                // range; G is a grade row; D is a drop; Z is a zone. Any other tag is ignored.
                if (f[0] == "H") { name = f[1]; race = f[2]; boss = f[3] == "1"; }
                else if (f[0] == "K") kam = f[1] == f[2] ? f[1] : f[1] + " - " + f[2];
                else if (f[0] == "G") {
                    ListViewItem it = new ListViewItem(f[1]);
                    // Grade values are copied in order after the level and must line up with the
                    // thirteen grade columns.
                    for (int j = 2; j < f.Length; j++) it.SubItems.Add(f[j]);
                    grades.Items.Add(it);
                } else if (f[0] == "D") {
                    ListViewItem it = new ListViewItem(f[1]);
                    // f[2] is skipped, f[3] to f[7] are the five grade chances, f[8] is
                    // prospection and f[9] is the maximum, each shown as "-" when it is "0".
                    for (int j = 3; j <= 7; j++) it.SubItems.Add(f[j]);
                    it.SubItems.Add(f[8] == "0" ? "-" : f[8]);
                    it.SubItems.Add(f[9] == "0" ? "-" : f[9]);
                    drops.Items.Add(it);
                } else if (f[0] == "Z") zonesList.Items.Add(new ListViewItem(f[1]));
            }
            // Placeholders keep the empty sections readable. They have no Tag and are cleared by
            // the next reply.
            if (drops.Items.Count == 0) drops.Items.Add(new ListViewItem("Ce monstre ne laisse rien tomber"));
            if (zonesList.Items.Count == 0) zonesList.Items.Add(new ListViewItem("Aucune zone de repop (invocation, quete ou monstre special)"));
            // Without an H or K record, the name, family and kamas stay empty strings in this
            // two-line header.
            head.Text = name + (boss ? "  [Boss]" : "") + "\n" + race + "   -   Kamas : " + kam;
        }
    }
}
