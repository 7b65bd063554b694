/*
 * Shows the leader's characters as cards and turns each button into a ".heros" chat command sent
 * through GameForm.RunCommand. Binary snapshots come in through Fill (the whole group) and
 * FillFiche (one character sheet). Both parse into the shared rows list and call Build, which
 * recreates the cards and refreshes the stat editor through ShowDetail. Stat points are staged
 * locally in pending and only sent when Valider calls ApplyStats. After most commands, and every
 * 2.5 seconds while the form is visible, the form sends ".heros panel" again. Closing the window
 * by the user only hides it, so its state survives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Dofus210Launcher
{
    // The leader's hero group: cards, one-click management and stat requests.
    internal class HeroPanel : Form
    {
        static readonly Color Bg = Color.FromArgb(46, 43, 40);
        static readonly Color Head = Color.FromArgb(36, 33, 31);
        static readonly Color CardC = Color.FromArgb(69, 64, 59);
        static readonly Color CardSel = Color.FromArgb(92, 82, 70);
        static readonly Color CardRes = Color.FromArgb(58, 54, 50);
        static readonly Color Border = Color.FromArgb(110, 100, 88);
        static readonly Color Gold = Color.FromArgb(232, 195, 106);
        static readonly Color TextC = Color.FromArgb(230, 220, 203);
        static readonly Color Sub = Color.FromArgb(181, 169, 149);
        static readonly Color HpC = Color.FromArgb(208, 69, 53);
        static readonly Color XpC = Color.FromArgb(63, 155, 216);
        static readonly Color Accent = Color.FromArgb(224, 123, 34);
        static readonly Color BtnC = Color.FromArgb(91, 82, 74);
        static readonly Color Green = Color.FromArgb(70, 150, 60);

        /// <summary>
        /// Index 0 is empty so a breed number indexes the name directly; the creation combo lists
        /// entries from index 1, so its SelectedIndex plus one is the breed number.
        /// </summary>
        static readonly string[] Classes = { "", "Feca", "Osamodas", "Enutrof", "Sram", "Xelor", "Ecaflip",
            "Eniripsa", "Iop", "Cra", "Sadida", "Sacrieur", "Pandawa", "Roublard", "Zobal", "Steamer" };

        /// <summary>
        /// One character parsed from a snapshot. The cards treat State 1 as the chief, 2 as a hero
        /// and anything else as reserve, and St holds the six stats in StatNames order.
        /// </summary>
        class Row
        {
            public int Id; public string Name;
            public int Level, Breed, Sex, State;
            public int Hp, HpMax, Xp;
            public int StatsPts, SpellPts;
            public int[] St = new int[6];
        }

        readonly GameForm game;
        readonly DPanel header, detail, charsPage;
        readonly Label title, managed, detailTitle;
        readonly Button tabGroup, tabChars;
        readonly FlowLayoutPanel cards, reserve;
        readonly Label[] statLbl = new Label[6];
        readonly Label[] pendLbl = new Label[6];
        /// <summary>
        /// Points staged per stat and not yet sent; cleared whenever the selection changes or the
        /// stats are applied.
        /// </summary>
        readonly int[] pending = new int[6];
        readonly Button dropBtn;
        readonly TextBox newName;
        readonly ComboBox newClass, newSex;
        readonly Timer refresh;
        /// <summary>
        /// Keyed by breed and sex; a null is stored for a missing or unreadable file, so the disk
        /// is not probed again for it.
        /// </summary>
        readonly Dictionary<string, Image> heads = new Dictionary<string, Image>();
        List<Row> rows = new List<Row>();
        string selected;
        string managedName;
        bool dropOn;
        bool showChars;
        /// <summary>
        /// The previous snapshot; Fill returns early on an identical one, so the periodic poll does
        /// not dispose and rebuild every card when nothing changed.
        /// </summary>
        byte[] last;

        public HeroPanel(GameForm g)
        {
            game = g;
            Text = "Groupe de heros";
            BackColor = Bg; ForeColor = TextC;
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(912, 720);
            ShowInTaskbar = false;
            DoubleBuffered = true;

            header = new DPanel(); header.SetBounds(0, 0, 912, 58); header.BackColor = Head; Controls.Add(header);
            title = new Label { Text = "Groupe de heros", Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = Gold };
            title.SetBounds(14, 10, 260, 36); header.Controls.Add(title);
            managed = new Label { ForeColor = Sub }; managed.SetBounds(270, 20, 230, 20); header.Controls.Add(managed);
            Btn(header, "Revenir a moi", 500, 14, 110, BtnC, (s, e) => { game.RunCommand(".heros moi", false, true); Soon(); });
            Btn(header, "Heros suivant (F6)", 616, 14, 140, BtnC, (s, e) => { game.RunCommand(".heros suivant", false, true); Soon(); });
            // The button text and colour come from dropOn in Build, so they only change after the
            // next snapshot arrives.
            dropBtn = Btn(header, "Drop au chef", 762, 14, 138, BtnC, (s, e) => Cmd(".heros drop"));

            tabGroup = Btn(this, "Groupe", 14, 66, 140, Accent, (s, e) => { showChars = false; Build(); });
            tabChars = Btn(this, "Personnages", 160, 66, 140, BtnC, (s, e) => { showChars = true; Build(); });

            cards = new FlowLayoutPanel { AutoScroll = true, BackColor = Bg };
            cards.SetBounds(10, 102, 892, 420);
            Controls.Add(cards);

            detail = new DPanel(); detail.SetBounds(10, 530, 892, 180); detail.BackColor = Head; Controls.Add(detail);
            detail.Paint += (o, e) => { using (var p = new Pen(Border)) e.Graphics.DrawRectangle(p, 0, 0, detail.Width - 1, detail.Height - 1); };
            detailTitle = new Label { Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = Gold };
            detailTitle.SetBounds(12, 8, 860, 22);
            detail.Controls.Add(detailTitle);
            for (int i = 0; i < 6; i++)
            {
                // Three columns by two rows; for i = 4, col 1 and row 1 give x = 304 and y = 80.
                int col = i % 3, row = i / 3;
                int x = 12 + col * 292, y = 40 + row * 40;
                statLbl[i] = new Label(); statLbl[i].SetBounds(x, y + 6, 130, 20); statLbl[i].ForeColor = TextC; detail.Controls.Add(statLbl[i]);
                pendLbl[i] = new Label(); pendLbl[i].SetBounds(x + 130, y + 6, 46, 20); pendLbl[i].ForeColor = Green;
                pendLbl[i].Font = new Font("Segoe UI", 9F, FontStyle.Bold); detail.Controls.Add(pendLbl[i]);
                int idx = i;
                Btn(detail, "+1", x + 178, y, 44, BtnC, (s, e) => AddPts(idx, 1));
                Btn(detail, "+10", x + 226, y, 48, BtnC, (s, e) => AddPts(idx, 10));
            }
            Btn(detail, "Valider", 12, 130, 110, Accent, (s, e) => ApplyStats());
            // Only discards the staged points; nothing is sent.
            Btn(detail, "Annuler", 128, 130, 100, BtnC, (s, e) => { for (int i = 0; i < 6; i++) pending[i] = 0; ShowDetail(); });
            Btn(detail, "Reset carac", 470, 130, 120, BtnC, (s, e) =>
            {
                if (selected != null && Confirm("Remettre a zero les caracteristiques de " + selected + " ?")) Cmd(".heros resetcarac " + selected);
            });
            Btn(detail, "Reset sorts", 596, 130, 120, BtnC, (s, e) =>
            {
                if (selected != null && Confirm("Oublier les sorts de " + selected + " (points rendus) ?")) Cmd(".heros resetsorts " + selected);
            });
            var inv = new Label { Text = "Inventaire, sorts : bouton Gerer puis I / S en jeu", ForeColor = Sub };
            inv.SetBounds(722, 136, 168, 34); detail.Controls.Add(inv);

            charsPage = new DPanel(); charsPage.SetBounds(10, 102, 892, 608); charsPage.BackColor = Bg; charsPage.Visible = false; Controls.Add(charsPage);
            reserve = new FlowLayoutPanel { AutoScroll = true, BackColor = Bg };
            reserve.SetBounds(0, 40, 892, 470);
            charsPage.Controls.Add(reserve);
            Btn(charsPage, "Tout ajouter a l'equipe", 0, 4, 190, Accent, (s, e) => Cmd(".heros tous"));

            var create = new DPanel(); create.SetBounds(0, 520, 892, 84); create.BackColor = Head; charsPage.Controls.Add(create);
            var cl = new Label { Text = "Creer un personnage", ForeColor = Gold, Font = new Font("Segoe UI", 10.5F, FontStyle.Bold) };
            cl.SetBounds(10, 6, 300, 22); create.Controls.Add(cl);
            newName = new TextBox { BackColor = CardC, ForeColor = TextC, BorderStyle = BorderStyle.FixedSingle };
            newName.SetBounds(10, 40, 200, 24);
            create.Controls.Add(newName);
            newClass = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = CardC, ForeColor = TextC, FlatStyle = FlatStyle.Flat };
            newClass.SetBounds(220, 40, 160, 24);
            for (int i = 1; i < Classes.Length; i++) newClass.Items.Add(Classes[i]);
            // Item 7 is Iop, which the Creer button sends as breed 8.
            newClass.SelectedIndex = 7; create.Controls.Add(newClass);
            newSex = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = CardC, ForeColor = TextC, FlatStyle = FlatStyle.Flat };
            newSex.SetBounds(390, 40, 100, 24);
            newSex.Items.Add("Homme"); newSex.Items.Add("Femme"); newSex.SelectedIndex = 0; create.Controls.Add(newSex);
            Btn(create, "Creer", 500, 38, 110, Accent, (s, e) =>
            {
                string n = newName.Text.Trim();
                // The name is trimmed first, so anything under two characters after trimming is
                // refused without sending.
                if (n.Length < 2) { MessageBox.Show(this, "Choisis un nom.", "Heros"); return; }
                // For example "Bob" with Iop and Femme sends ".heros creer Bob 8 f".
                Cmd(".heros creer " + n + " " + (newClass.SelectedIndex + 1) + " " + (newSex.SelectedIndex == 1 ? "f" : "m"));
                newName.Text = "";
            });

            // Polls only while the form is visible; VisibleChanged also stops the timer when
            // hidden, and the Tick checks again.
            refresh = new Timer { Interval = 2500 };
            refresh.Tick += (s, e) => { if (Visible) game.RunCommand(".heros panel", false, false); };
            refresh.Start();
            VisibleChanged += (s, e) => { if (Visible) refresh.Start(); else refresh.Stop(); };
            // A user close is cancelled and the form hidden, so rows, selection and pending points
            // are kept; other close reasons let the form close.
            FormClosing += (o, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
            // Makes the form topmost only while the game is not minimized and the foreground
            // window belongs to it, so it does not float over other programs; any exception is
            // swallowed.
            keepTop.Interval = 300;
            keepTop.Tick += (s, e) =>
            {
                try
                {
                    if (!Visible) return;
                    bool on = game.WindowState != FormWindowState.Minimized && game.IsOurWindow(Native.GetForegroundWindow());
                    if (TopMost != on) TopMost = on;
                }
                catch { }
            };
            keepTop.Start();
        }
        /// <summary>
        /// A field initializer, so it runs before the constructor body that sets it up.
        /// </summary>
        readonly Timer keepTop = new Timer();

        /// <summary>
        /// Every button is flat, 30 pixels high and added to its parent; it is returned so callers
        /// can change its text, font or size later.
        /// </summary>
        static Button Btn(Control parent, string t, int x, int y, int w, Color back, EventHandler h)
        {
            var b = new Button
            {
                Text = t, FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold), Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(130, 115, 95);
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(120, 105, 90);
            b.SetBounds(x, y, w, 30);
            b.Click += h;
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// The key and file name join breed and sex as text, so breed 8 and sex 1 give "81" and
        /// SmallHead_81.png. The image is copied into a new Bitmap and the loaded one disposed, so
        /// GDI+ releases its lock on the file.
        /// </summary>
        Image HeadOf(int breed, int sex)
        {
            string key = breed + "" + sex;
            Image img;
            if (heads.TryGetValue(key, out img)) return img;
            img = null;
            try
            {
                string path = Path.Combine(game.ClientDir, Path.Combine("content", Path.Combine("gfx",
                    Path.Combine("heads", "SmallHead_" + breed + sex + ".png"))));
                if (File.Exists(path)) using (var src = Image.FromFile(path)) img = new Bitmap(src);
            }
            catch { }
            heads[key] = img;
            return img;
        }

        bool Confirm(string q)
        {
            return MessageBox.Show(this, q, "Heros", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Sends the command, then schedules a refresh so the cards reflect its effect.
        /// </summary>
        void Cmd(string c)
        {
            game.RunCommand(c, true, false);
            Soon();
        }

        /// <summary>
        /// One-shot timer that stops and disposes itself on its first tick after 400 ms. It then
        /// requests a fresh panel and reactivates the form, only if the form is still visible.
        /// </summary>
        void Soon()
        {
            var t = new Timer { Interval = 400 };
            t.Tick += (s, e) =>
            {
                t.Stop(); t.Dispose();
                if (Visible)
                {
                    game.RunCommand(".heros panel", false, false);
                    Activate();
                }
            };
            t.Start();
        }

        /// <summary>
        /// Clamps to the capital still free: with 15 points and 10 staged, +10 adds min(10, 5) = 5.
        /// If the staged total already exceeds the capital, Max(0, …) adds nothing.
        /// </summary>
        void AddPts(int i, int n)
        {
            var r = rows.Find(x => x.Name == selected);
            if (r == null) return;
            int used = 0;
            for (int k = 0; k < 6; k++) used += pending[k];
            pending[i] += Math.Max(0, Math.Min(n, r.StatsPts - used));
            ShowDetail();
        }

        /// <summary>
        /// Sends ".heros stats Name" followed by the six staged values in StatNames order, for
        /// example ".heros stats Bob 5 0 0 0 0 0". Pending is cleared before sending, and nothing
        /// is sent when all six are zero.
        /// </summary>
        void ApplyStats()
        {
            if (selected == null) return;
            var sb = new StringBuilder(".heros stats " + selected);
            int used = 0;
            for (int i = 0; i < 6; i++) { sb.Append(' ').Append(pending[i]); used += pending[i]; }
            if (used == 0) return;
            for (int i = 0; i < 6; i++) pending[i] = 0;
            Cmd(sb.ToString());
        }

        /// <summary>
        /// Big-endian unsigned 16-bit read; RI reads a big-endian 32-bit signed value. Each
        /// advances p past what it read.
        /// </summary>
        static int RS(byte[] d, ref int p) { int v = (d[p] << 8) | d[p + 1]; p += 2; return v; }
        static int RI(byte[] d, ref int p) { int v = (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3]; p += 4; return v; }
        /// <summary>
        /// A u16 byte length followed by that many UTF-8 bytes.
        /// </summary>
        static string RU(byte[] d, ref int p)
        {
            int n = RS(d, ref p);
            string s = Encoding.UTF8.GetString(d, p, n); p += n; return s;
        }

        /// <summary>
        /// Snapshot layout: a drop flag byte, a u16 row count, then per row an i32 id, name string,
        /// u16 level, breed, sex and state bytes, i32 hp and max hp, an xp byte, u16 stat and spell
        /// points and six u16 stats. An optional managed-name string may follow.
        /// </summary>
        public void Fill(byte[] d)
        {
            // Byte-by-byte comparison with the previous snapshot; only an identical one is
            // skipped.
            if (last != null && d.Length == last.Length)
            {
                bool same = true;
                for (int i = 0; i < d.Length && same; i++) same = d[i] == last[i];
                if (same) return;
            }
            last = d;
            int p = 0;
            dropOn = d[p++] != 0;
            int n = RS(d, ref p);
            var list = new List<Row>();
            for (int i = 0; i < n; i++)
            {
                var r = new Row();
                r.Id = RI(d, ref p); r.Name = RU(d, ref p);
                r.Level = RS(d, ref p); r.Breed = d[p++]; r.Sex = d[p++]; r.State = d[p++];
                r.Hp = RI(d, ref p); r.HpMax = RI(d, ref p); r.Xp = d[p++];
                r.StatsPts = RS(d, ref p); r.SpellPts = RS(d, ref p);
                for (int k = 0; k < 6; k++) r.St[k] = RS(d, ref p);
                list.Add(r);
            }
            // Read only if at least the two length bytes remain; otherwise null, and Build falls
            // back to the chief's name.
            managedName = p + 2 <= d.Length ? RU(d, ref p) : null;
            rows = list;
            var ch = rows.Find(x => x.State == 1);
            // The selection survives only if a non-reserve row still has that name. Otherwise it
            // moves to the chief, or to null if there is none, and the staged points are dropped.
            if (selected == null || !rows.Exists(x => x.Name == selected && x.State != 0))
            {
                selected = ch != null ? ch.Name : null;
                for (int i = 0; i < 6; i++) pending[i] = 0;
            }
            Build();
        }

        /// <summary>
        /// Character sheet (answer to ".heros voir"): UTF-8 name, u16 stat and spell points, six
        /// u16 stats. The row of that name is updated and selected, as a click on its card does.
        /// </summary>
        public void FillFiche(byte[] d)
        {
            int p = 0;
            string name = RU(d, ref p);
            var r = rows.Find(x => x.Name == name);
            // A sheet for a name not in the current rows is ignored.
            if (r == null) return;
            r.StatsPts = RS(d, ref p); r.SpellPts = RS(d, ref p);
            for (int k = 0; k < 6; k++) r.St[k] = RS(d, ref p);
            selected = r.Name;
            for (int i = 0; i < 6; i++) pending[i] = 0;
            Build();
        }

        /// <summary>
        /// Updates the header and tab colours, then rebuilds only the container of the visible tab.
        /// The old controls are collected, then cleared, then disposed, because Clear removes them
        /// without disposing them.
        /// </summary>
        void Build()
        {
            SuspendLayout();
            var chief = rows.Find(x => x.State == 1);
            title.Text = "Groupe de heros";
            managed.Text = "Tu geres : " + (string.IsNullOrEmpty(managedName) ? (chief != null ? chief.Name : "?") : managedName);
            dropBtn.Text = dropOn ? "Drop au chef : ON" : "Drop au chef : OFF";
            dropBtn.BackColor = dropOn ? Green : BtnC;
            tabGroup.BackColor = showChars ? BtnC : Accent;
            tabChars.BackColor = showChars ? Accent : BtnC;
            // ShowDetail then hides the detail panel again if nothing is selected.
            cards.Visible = detail.Visible = !showChars;
            charsPage.Visible = showChars;

            var target = showChars ? reserve : cards;
            target.SuspendLayout();
            var old = new List<Control>();
            foreach (Control c in target.Controls) old.Add(c);
            target.Controls.Clear();
            foreach (var c in old) c.Dispose();

            // Heroes are numbered in row order. For rows chief, hero, reserve, hero, the cards
            // read "Heros 1" and "Heros 2".
            int muleIdx = 0;
            foreach (var r in rows)
            {
                // The group tab shows chief and heroes; the characters tab shows only reserve
                // rows.
                if (showChars ? r.State != 0 : r.State == 0) continue;
                target.Controls.Add(MakeCard(r, r.State == 2 ? ++muleIdx : 0));
            }
            if (showChars && target.Controls.Count == 0)
            {
                var none = new Label { Text = "Tous tes personnages sont deja dans l'equipe.", ForeColor = Sub, AutoSize = true, Margin = new Padding(8, 12, 0, 0) };
                target.Controls.Add(none);
            }
            target.ResumeLayout();
            ShowDetail();
            ResumeLayout();
        }

        /// <summary>
        /// The Paint handler and buttons capture r, sel and head at creation, so a card never
        /// updates itself; Build recreates it to show new data.
        /// </summary>
        Control MakeCard(Row r, int muleIndex)
        {
            bool sel = !showChars && r.Name == selected;
            var panel = new DPanel();
            panel.Size = new Size(210, 262); panel.Margin = new Padding(6);
            panel.BackColor = r.State == 0 ? CardRes : sel ? CardSel : CardC;
            panel.Cursor = Cursors.Hand;
            Image head = HeadOf(r.Breed, r.Sex);
            panel.Paint += (o, e) =>
            {
                var gr = e.Graphics;
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(sel ? Gold : Border, sel ? 3 : 1)) gr.DrawRectangle(pen, 1, 1, panel.Width - 3, panel.Height - 3);
                var ring = new Rectangle(55, 44, 100, 100);
                using (var b = new SolidBrush(Color.FromArgb(40, 37, 34))) gr.FillEllipse(b, ring);
                using (var pen = new Pen(r.State == 1 ? Gold : Border, 2)) gr.DrawEllipse(pen, ring);
                // Without a head image, the first letter of the class name is drawn, or "?" for a
                // breed outside the table.
                if (head != null) gr.DrawImage(head, new Rectangle(ring.X + 10, ring.Y + 10, 80, 80));
                else using (var f = new Font("Segoe UI", 28F, FontStyle.Bold))
                    using (var b = new SolidBrush(Sub))
                        gr.DrawString(r.Breed > 0 && r.Breed < Classes.Length ? Classes[r.Breed].Substring(0, 1) : "?",
                            f, b, ring.X + 32, ring.Y + 24);
                if (r.State == 1)
                    using (var f = new Font("Segoe UI Symbol", 14F))
                        using (var b = new SolidBrush(Gold)) gr.DrawString("♛", f, b, 8, 6);
                if (r.State != 0)
                {
                    Bar(gr, 12, 172, panel.Width - 24, 12, r.HpMax > 0 ? (float)r.Hp / r.HpMax : 0, HpC, r.Hp + " / " + r.HpMax);
                    // The xp byte is taken as a percentage, so 100 fills the bar; Bar clamps
                    // anything above.
                    Bar(gr, 12, 190, panel.Width - 24, 8, r.Xp / 100f, XpC, null);
                }
            };
            // Attached to the panel and to each label, because a label over the panel receives its
            // own clicks. Reserve cards cannot be selected.
            EventHandler pick = (s, e) =>
            {
                if (r.State == 0) return;
                selected = r.Name;
                for (int i = 0; i < 6; i++) pending[i] = 0;
                Build();
            };
            panel.Click += pick;

            var nameL = new Label { Text = r.Name, Font = new Font("Segoe UI", 11.5F, FontStyle.Bold), ForeColor = TextC, BackColor = Color.Transparent };
            nameL.SetBounds(34, 8, 140, 24); nameL.TextAlign = ContentAlignment.MiddleCenter; nameL.Click += pick;
            panel.Controls.Add(nameL);
            var lvl = new Label { Text = "Niv. " + r.Level, ForeColor = Gold, BackColor = Color.Transparent };
            lvl.SetBounds(150, 12, 56, 18); lvl.TextAlign = ContentAlignment.MiddleRight; lvl.Click += pick; panel.Controls.Add(lvl);
            string cls = r.Breed > 0 && r.Breed < Classes.Length ? Classes[r.Breed] : "?";
            var info = new Label { ForeColor = Sub, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter };
            info.SetBounds(8, 146, 194, 20);
            info.Text = cls + (r.Sex == 1 ? " (F)" : "") + "  -  " + (r.State == 1 ? "Chef" : r.State == 2 ? "Heros " + muleIndex : "Reserve");
            info.Click += pick; panel.Controls.Add(info);
            if (r.State != 0)
            {
                var pts = new Label { BackColor = Color.Transparent, ForeColor = r.StatsPts > 0 || r.SpellPts > 0 ? Gold : Sub, TextAlign = ContentAlignment.MiddleCenter };
                pts.SetBounds(8, 200, 194, 18); pts.Text = "Capital " + r.StatsPts + "   -   Sorts " + r.SpellPts;
                pts.Click += pick; panel.Controls.Add(pts);
            }
            if (r.State == 1)
            {
                Btn(panel, "Gerer", 12, 224, 186, Accent, (s, e) => { game.RunCommand(".heros moi", false, true); Soon(); });
            }
            else if (r.State == 2)
            {
                Btn(panel, "Gerer", 12, 224, 64, Accent,
                    (s, e) => { game.KeepPanel(); game.RunCommand(".heros voir " + r.Name, false, false); });
                Btn(panel, "Coffre", 80, 224, 58, BtnC, (s, e) => game.RunCommand(".heros coffre " + r.Name, false, true));
                Button up = Btn(panel, "▲", 142, 224, 26, BtnC, (s, e) => Cmd(".heros monter " + r.Name));
                Button dn = Btn(panel, "▼", 170, 224, 26, BtnC, (s, e) => Cmd(".heros descendre " + r.Name));
                up.Font = dn.Font = new Font("Segoe UI Symbol", 8F);
                Button x = Btn(panel, "✕", 178, 6, 26, Color.FromArgb(120, 50, 40), (s, e) =>
                {
                    if (Confirm("Retirer " + r.Name + " de l'equipe ?")) Cmd(".heros retirer " + r.Name);
                });
                x.Font = new Font("Segoe UI Symbol", 8F); x.Height = 24;
                // Moves the level label left to make room for the remove button at x 178.
                lvl.Left = 120;
            }
            else
            {
                Btn(panel, "Ajouter a l'equipe", 12, 224, 186, Accent, (s, e) => Cmd(".heros ajouter " + r.Name));
            }
            return panel;
        }

        /// <summary>
        /// The value is clamped to 0–1 and the fill width truncated. With 50 of 200 hp and w = 186,
        /// the fill is (int)(186 × 0.25) = 46 pixels, and the text is centred over the bar.
        /// </summary>
        static void Bar(Graphics gr, int x, int y, int w, int h, float v, Color col, string text)
        {
            if (v < 0) v = 0; if (v > 1) v = 1;
            using (var b = new SolidBrush(Color.FromArgb(30, 28, 26))) gr.FillRectangle(b, x, y, w, h);
            using (var b = new SolidBrush(col)) gr.FillRectangle(b, x, y, (int)(w * v), h);
            using (var pen = new Pen(Color.FromArgb(20, 18, 16))) gr.DrawRectangle(pen, x, y, w - 1, h - 1);
            if (text != null)
                using (var f = new Font("Segoe UI", 7.5F, FontStyle.Bold))
                {
                    var sz = gr.MeasureString(text, f);
                    gr.DrawString(text, f, Brushes.White, x + (w - sz.Width) / 2, y + (h - sz.Height) / 2 + 1);
                }
        }

        /// <summary>
        /// Free capital is StatsPts minus the staged total: 20 points with 7 staged shows 13 and
        /// "(7 en attente)". The panel is hidden on the characters tab or when no row matches the
        /// selection.
        /// </summary>
        void ShowDetail()
        {
            var r = rows.Find(x => x.Name == selected);
            detail.Visible = !showChars && r != null;
            if (r == null) return;
            int used = 0;
            for (int i = 0; i < 6; i++) used += pending[i];
            detailTitle.Text = r.Name + "  -  capital a repartir : " + (r.StatsPts - used) + (used > 0 ? "  (" + used + " en attente)" : "") +
                "  -  points de sort : " + r.SpellPts;
            for (int i = 0; i < 6; i++)
            {
                statLbl[i].Text = StatNames[i] + " : " + r.St[i];
                pendLbl[i].Text = pending[i] > 0 ? "+" + pending[i] : "";
            }
        }

        /// <summary>
        /// Same order as Row.St, pending and the values sent by ApplyStats.
        /// </summary>
        static readonly string[] StatNames = { "Vitalite", "Sagesse", "Force", "Intelligence", "Chance", "Agilite" };

        /// <summary>
        /// Double buffering reduces flicker when the custom-drawn cards and detail border are
        /// repainted.
        /// </summary>
        class DPanel : Panel { public DPanel() { DoubleBuffered = true; } }
    }
}
