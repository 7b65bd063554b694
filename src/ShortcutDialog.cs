using System.Drawing;
using System.Windows.Forms;

namespace Dofus210Launcher {
    /// <summary>Dialog for the game key settings and the monster death animation option.</summary>
    static class ShortcutDialog {
        /// <summary>
        /// Shows the dialog modally. cfg is changed, saved and applied only when the player clicks
        /// OK, and only then does it return true.
        /// </summary>
        public static bool Edit(IWin32Window owner, Config cfg) {
            var f = new Form();
            // Layout is given in 96-DPI units and scaled with the display. For example, at 144 DPI
            // the 380-pixel width becomes 570.
            f.AutoScaleDimensions = new SizeF(96f, 96f);
            f.AutoScaleMode = AutoScaleMode.Dpi;
            f.Text = "Reglages du jeu";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(380, 250);
            f.Font = new Font("Segoe UI", 9.5f);
            f.KeyPreview = true;

            var t = new TextBox(); t.ReadOnly = true; t.Text = cfg.SwitchKey.ToString();
            var lbl = new Label(); lbl.Text = "Touche (a maintenir) pour afficher les monstres de la map :";
            lbl.AutoSize = true; lbl.Location = new Point(12, 14); f.Controls.Add(lbl);

            var t2 = new TextBox(); t2.ReadOnly = true; t2.Text = cfg.MonsterKey.ToString();
            t2.Location = new Point(12, 40); t2.Width = 200; t2.TextAlign = HorizontalAlignment.Center; f.Controls.Add(t2);

            var lbl3 = new Label(); lbl3.Text = "Touche du jeu \"afficher les noms\" (maintenir = afficher) :";
            lbl3.AutoSize = true; lbl3.Location = new Point(12, 72); f.Controls.Add(lbl3);
            var t3 = new TextBox(); t3.ReadOnly = true; t3.Text = cfg.NamesKey.ToString();
            t3.Location = new Point(12, 98); t3.Width = 200; t3.TextAlign = HorizontalAlignment.Center; f.Controls.Add(t3);
            var lbl2 = new Label(); lbl2.Text = "Clique dans une case puis appuie sur la touche voulue.";
            lbl2.AutoSize = true; lbl2.ForeColor = Color.Gray; lbl2.Location = new Point(12, 130); f.Controls.Add(lbl2);

            // Picks are held in locals, so Cancel or closing the window leaves cfg unchanged.
            Keys chosen = cfg.SwitchKey, chosen2 = cfg.MonsterKey, chosen3 = cfg.NamesKey;
            t3.KeyDown += delegate(object s3, KeyEventArgs e) {
                // Modifiers, Enter and Escape are never recorded. Escape is left unhandled so it
                // can still reach the cancel button.
                if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu || e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) return;
                // KeyCode has no modifier bits, so Ctrl+M stores M. SuppressKeyPress keeps the
                // typed character out of the box, which shows the Keys name instead, such as "F1".
                chosen3 = e.KeyCode; t3.Text = e.KeyCode.ToString(); e.SuppressKeyPress = true; e.Handled = true;
            };
            t2.KeyDown += delegate(object s2, KeyEventArgs e) {
                if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu || e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) return;
                chosen2 = e.KeyCode; t2.Text = e.KeyCode.ToString(); e.SuppressKeyPress = true; e.Handled = true;
            };
            t.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu || e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) return;
                chosen = e.KeyCode; t.Text = e.KeyCode.ToString(); e.SuppressKeyPress = true; e.Handled = true;
            };
            var chk = new CheckBox(); chk.Text = "Desactiver les animations de mort des monstres"; chk.AutoSize = true;
            chk.Location = new Point(12, 162); chk.Checked = cfg.NoDeathAnim; f.Controls.Add(chk);

            var ok = new Button(); ok.Text = "Enregistrer"; ok.DialogResult = DialogResult.OK;
            ok.Location = new Point(184, 208); ok.Size = new Size(90, 28);
            var c = new Button(); c.Text = "Annuler"; c.DialogResult = DialogResult.Cancel;
            c.Location = new Point(280, 208); c.Size = new Size(90, 28);
            f.Controls.Add(ok); f.Controls.Add(c); f.CancelButton = c;

            if (f.ShowDialog(owner) != DialogResult.OK) { f.Dispose(); return false; }
            cfg.SwitchKey = chosen;
            cfg.MonsterKey = chosen2;
            cfg.NamesKey = chosen3;
            cfg.NoDeathAnim = chk.Checked;
            f.Dispose();
            // Saving and applying run only after OK, with the stored settings written before the
            // client options.
            cfg.SaveUserSettings();
            cfg.ApplyClientOptions();
            return true;
        }
    }
}
