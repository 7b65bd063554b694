using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Dofus210Launcher {
    // Groupes de monstres de la map, affiches par-dessus la fenetre du jeu
    // (reponse a .monstres_ui, paquet 16000).
    internal class MonsterOverlay : Form {
        public class Group {
            public int Cell, Level, Age, Xp, GroupXp;
            public string Text;
        }

        private static readonly Color Key = Color.FromArgb(1, 2, 3);

        public MonsterOverlay() {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Key;
            TransparencyKey = Key;
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        }

        public void ShowGroups(Form owner, IntPtr hwnd, List<MonsterOverlay.Group> groups) {
            Native.RECT r;
            Native.GetClientRect(hwnd, out r);
            Native.POINT pt = new Native.POINT();
            Native.ClientToScreen(hwnd, ref pt);
            int width = r.Right - r.Left;
            Bounds = new Rectangle(pt.X, pt.Y, width, r.Bottom - r.Top);
            SuspendLayout();
            while (Controls.Count > 0) Controls[0].Dispose();
            // La map fait 14 cellules de large et 40 demi-lignes de haut ; les lignes impaires
            // sont decalees d'une demi-cellule.
            float w = width / 14.5f, h = w / 2;
            foreach (Group g in groups) {
                int row = g.Cell / 14, col = g.Cell % 14;
                float x = col * w + (row % 2 == 1 ? w / 2 : 0) + w / 2;
                float y = row * h / 2 + h / 2;
                Label l = new Label {
                    AutoSize = true, BackColor = Color.FromArgb(40, 30, 20), ForeColor = Color.FromArgb(255, 220, 150),
                    Text = g.Text + "\nNiv. " + g.Level + "  -  age " + g.Age
                        + (g.Xp != 0 ? "\nXP " + g.Xp : "") + (g.GroupXp != 0 ? "\nXP groupe " + g.GroupXp : "")
                };
                l.Location = new Point((int)x, (int)y);
                Controls.Add(l);
            }
            ResumeLayout();
            if (!Visible) Show(owner);
            BringToFront();
        }
    }
}
