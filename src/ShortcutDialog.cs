/*
 * Builds a modal WinForms dialog in code where the user picks game keys by pressing them in
 * read-only text boxes and can toggle the monster death animation option. Each KeyDown handler
 * stores its key in a local variable it shares with this method. Only when the dialog closes with
 * OK are those values copied into the Config, which is then saved and applied. Any other close
 * leaves the Config unchanged.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Dofus210Launcher {
    /// <summary>Dialog for the game key settings and the monster death animation option.</summary>
    static class ShortcutDialog {
        /// <summary>
        /// Returns true only after the user confirms with OK, once cfg has been updated, saved and
        /// applied. Otherwise it returns false and cfg is not modified.
        /// </summary>
        public static bool Edit(IWin32Window owner, Config cfg) {
            var f = new Form();
            f.AutoScaleDimensions = new SizeF(96f, 96f);
            // Positions and sizes below are written for 96 DPI and scaled by the real DPI. At 144
            // DPI, for example, the 380x250 client area becomes 570x375.
            f.AutoScaleMode = AutoScaleMode.Dpi;
            f.Text = "Reglages du jeu";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(380, 250);
            f.Font = new Font("Segoe UI", 9.5f);
            // With KeyPreview on, the form receives key events before the focused control does.
            f.KeyPreview = true;

            var switchBox = new TextBox(); switchBox.ReadOnly = true; switchBox.Text = cfg.SwitchKey.ToString();
            var monsterLabel = new Label(); monsterLabel.Text = "Touche (a maintenir) pour afficher les monstres de la map :";
            monsterLabel.AutoSize = true; monsterLabel.Location = new Point(12, 14); f.Controls.Add(monsterLabel);

            // The box is read-only, so typing inserts no text. The KeyDown handler replaces the
            // text with the key name instead.
            var monsterBox = new TextBox(); monsterBox.ReadOnly = true; monsterBox.Text = cfg.MonsterKey.ToString();
            monsterBox.Location = new Point(12, 40); monsterBox.Width = 200; monsterBox.TextAlign = HorizontalAlignment.Center; f.Controls.Add(monsterBox);

            var namesLabel = new Label(); namesLabel.Text = "Touche du jeu \"afficher les noms\" (maintenir = afficher) :";
            namesLabel.AutoSize = true; namesLabel.Location = new Point(12, 72); f.Controls.Add(namesLabel);
            var namesBox = new TextBox(); namesBox.ReadOnly = true; namesBox.Text = cfg.NamesKey.ToString();
            namesBox.Location = new Point(12, 98); namesBox.Width = 200; namesBox.TextAlign = HorizontalAlignment.Center; f.Controls.Add(namesBox);
            var hintLabel = new Label(); hintLabel.Text = "Clique dans une case puis appuie sur la touche voulue.";
            hintLabel.AutoSize = true; hintLabel.ForeColor = Color.Gray; hintLabel.Location = new Point(12, 130); f.Controls.Add(hintLabel);

            // These locals hold the pending choices so that cancelling discards them. The KeyDown
            // handlers below capture and overwrite them.
            Keys switchKey = cfg.SwitchKey, monsterKey = cfg.MonsterKey, namesKey = cfg.NamesKey;
            namesBox.KeyDown += delegate(object sender, KeyEventArgs e) {
                // A lone Ctrl, Shift or Alt, Enter and Escape are ignored, so none of them can be
                // bound. They are left unhandled, so Escape still reaches the cancel button.
                if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu || e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) return;
                // Only KeyCode is stored, without modifiers, so Ctrl+F stores F. SuppressKeyPress
                // stops the key from producing a character.
                namesKey = e.KeyCode; namesBox.Text = e.KeyCode.ToString(); e.SuppressKeyPress = true; e.Handled = true;
            };
            monsterBox.KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu || e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) return;
                monsterKey = e.KeyCode; monsterBox.Text = e.KeyCode.ToString(); e.SuppressKeyPress = true; e.Handled = true;
            };
            switchBox.KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu || e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) return;
                switchKey = e.KeyCode; switchBox.Text = e.KeyCode.ToString(); e.SuppressKeyPress = true; e.Handled = true;
            };
            var chk = new CheckBox(); chk.Text = "Desactiver les animations de mort des monstres"; chk.AutoSize = true;
            chk.Location = new Point(12, 162); chk.Checked = cfg.NoDeathAnim; f.Controls.Add(chk);

            // Because DialogResult is set on the button, clicking it closes the modal dialog with
            // that result.
            var ok = new Button(); ok.Text = "Enregistrer"; ok.DialogResult = DialogResult.OK;
            ok.Location = new Point(184, 208); ok.Size = new Size(90, 28);
            var cancel = new Button(); cancel.Text = "Annuler"; cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = new Point(280, 208); cancel.Size = new Size(90, 28);
            f.Controls.Add(ok); f.Controls.Add(cancel); f.CancelButton = cancel;

            // Any result other than OK, including closing from the title bar, disposes the form
            // and returns false.
            if (f.ShowDialog(owner) != DialogResult.OK) { f.Dispose(); return false; }
            cfg.SwitchKey = switchKey;
            cfg.MonsterKey = monsterKey;
            cfg.NamesKey = namesKey;
            // The checkbox state is read before the form is disposed.
            cfg.NoDeathAnim = chk.Checked;
            f.Dispose();
            // The new values are persisted first and then applied to the client options.
            cfg.SaveUserSettings();
            cfg.ApplyClientOptions();
            return true;
        }
    }
}
