using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Dofus210Launcher {
    // Panneau du compte MJ : tous les equipements du serveur avec recherche,
    // niveau 200 et kamas (reponse a .adminpanel ui, paquet 16020).
    internal class AdminForm : Form {
        private static readonly Color Bg = Color.FromArgb(239, 228, 200);
        private static readonly Color Brown = Color.FromArgb(120, 84, 46);

        private readonly GameForm game;
        private readonly TextBox search = new TextBox();
        private readonly ListView list = new ListView();
        private readonly NumericUpDown kamas = new NumericUpDown();
        private readonly Label status = new Label();
        private List<string[]> items = new List<string[]>();

        public AdminForm(GameForm g) {
            game = g;
            Text = "Admin";
            BackColor = Bg;
            Font = new Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(620, 560);
            ShowInTaskbar = false;

            Label searchLabel = new Label { Text = "Rechercher un equipement :", Dock = DockStyle.Top, Height = 20, ForeColor = Brown };
            search.Dock = DockStyle.Top;
            list.Dock = DockStyle.Fill; list.View = View.Details; list.FullRowSelect = true;
            list.HideSelection = false; list.MultiSelect = false;
            list.Columns.Add("Objet", 300); list.Columns.Add("Niveau", 70); list.Columns.Add("Type", 160); list.Columns.Add("Id", 60);

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(4) };
            Button give = new Button { Text = "Donner l'objet", AutoSize = true };
            give.Click += delegate {
                if (list.SelectedItems.Count == 0) { status.Text = "Choisis d'abord un objet dans la liste."; return; }
                game.RunCommand(".adminpanel item " + ((string[])list.SelectedItems[0].Tag)[0]);
            };
            Button level = new Button { Text = "Niveau 200", AutoSize = true };
            level.Click += delegate { game.RunCommand(".adminpanel niveau 200"); };
            kamas.Maximum = 2000000000; kamas.Width = 110; kamas.ThousandsSeparator = true;
            Button giveKamas = new Button { Text = "Kamas", AutoSize = true };
            giveKamas.Click += delegate { game.RunCommand(".adminpanel kamas " + (long)kamas.Value); };
            bar.Controls.Add(give); bar.Controls.Add(level); bar.Controls.Add(kamas); bar.Controls.Add(giveKamas);
            status.Dock = DockStyle.Bottom; status.Height = 22; status.ForeColor = Brown;

            // Comme dans le bestiaire : la liste (Fill) d'abord, le titre en dernier, tout en haut.
            Controls.Add(list); Controls.Add(search); Controls.Add(searchLabel);
            Controls.Add(status); Controls.Add(bar);

            // Le filtre par nom tourne sur la liste deja recue, a chaque touche.
            search.TextChanged += delegate { Refill(); };
        }

        private static int RS(byte[] d, ref int p) { int v = (d[p] << 8) | d[p + 1]; p += 2; return v; }
        private static string RU(byte[] d, ref int p) { int l = RS(d, ref p); string s = Encoding.UTF8.GetString(d, p, l); p += l; return s; }

        // Tous les objets : "id\tnom\tniveau\ttype".
        public void Fill(byte[] d) {
            int p = 0;
            int n = RS(d, ref p);
            items = new List<string[]>();
            for (int i = 0; i < n; i++) {
                string[] f = RU(d, ref p).Split('\t');
                if (f.Length < 4) continue;
                items.Add(f);
            }
            Refill();
        }

        private void Refill() {
            string q = search.Text.Trim().ToLowerInvariant();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (string[] f in items) {
                if (q.Length > 0 && !f[1].ToLowerInvariant().Contains(q)) continue;
                ListViewItem it = new ListViewItem(f[1]);
                it.SubItems.Add(f[2]); it.SubItems.Add(f[3]); it.SubItems.Add(f[0]);
                it.Tag = f;
                list.Items.Add(it);
            }
            list.EndUpdate();
            status.Text = list.Items.Count + " objet(s)";
        }
    }
}
