using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Dofus210Launcher
{
    /// <summary>
    /// Ecran des comptes : liste des comptes du joueur, et lancement d'un client
    /// par compte dans la fenetre Mode Heros.
    /// </summary>
    class MainForm : Form
    {
        readonly Config cfg = Config.Load();
        internal readonly List<Account> accounts = new List<Account>();
        readonly ListBox list = new ListBox();
        GameForm game;

        static string AccountsFile
        {
            get { return Path.Combine(Config.DataDir, "comptes.txt"); }
        }

        public MainForm()
        {
            Text = "Dofus 2.10 - Comptes";
            ClientSize = new Size(420, 320);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.5F);

            list.Dock = DockStyle.Fill;
            list.DoubleClick += delegate { PlaySelected(); };
            Controls.Add(list);
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Right;
            buttons.Width = 130;
            buttons.FlowDirection = FlowDirection.TopDown;
            Controls.Add(buttons);
            AddButton(buttons, "Ajouter...", delegate
            {
                Account a = Edit(null);
                if (a != null) { accounts.Add(a); SaveAccounts(); }
            });
            AddButton(buttons, "Modifier...", delegate
            {
                int i = list.SelectedIndex;
                if (i < 0) return;
                // l'onglet ouvert garde ce meme objet : on change ses champs
                Account a = Edit(accounts[i]);
                if (a != null) { accounts[i].Label = a.Label; accounts[i].User = a.User; accounts[i].Password = a.Password; SaveAccounts(); }
            });
            AddButton(buttons, "Retirer", delegate
            {
                int i = list.SelectedIndex;
                if (i < 0) return;
                accounts.RemoveAt(i);
                SaveAccounts();
            });
            AddButton(buttons, "Jouer", delegate { PlaySelected(); });

            LoadAccounts();
            if (cfg.UseRelay) Relay.Start(cfg);
            if (cfg.HeroesRelay) GameLink.StartLoginRelay(cfg);

            FormClosing += delegate
            {
                if (game != null && !game.IsDisposed) game.CloseAllClients();
                GameForm.StopReg();
            };
        }

        void AddButton(FlowLayoutPanel parent, string text, EventHandler click)
        {
            Button b = new Button { Text = text, Width = 115, Height = 30 };
            b.Click += click;
            parent.Controls.Add(b);
        }

        // une ligne par compte : nom affiche, login et mot de passe separes par des tabulations
        void LoadAccounts()
        {
            accounts.Clear();
            try
            {
                if (File.Exists(AccountsFile))
                    foreach (string line in File.ReadAllLines(AccountsFile, Encoding.UTF8))
                    {
                        string[] f = line.Split('\t');
                        if (f.Length >= 3) accounts.Add(new Account(f[0], f[1], f[2]));
                    }
            }
            catch (Exception ex) { Log.Write("connexion.log", "comptes illisibles : " + ex.Message); }
            RefreshList();
        }

        internal void SaveAccounts()
        {
            try
            {
                Directory.CreateDirectory(Config.DataDir);
                List<string> lines = new List<string>();
                foreach (Account a in accounts) lines.Add(a.Label + "\t" + a.User + "\t" + a.Password);
                File.WriteAllLines(AccountsFile, lines.ToArray(), Encoding.UTF8);
            }
            catch (Exception ex) { MessageBox.Show(this, "Comptes non enregistres : " + ex.Message, "Dofus 2.10"); }
            RefreshList();
        }

        void RefreshList()
        {
            list.Items.Clear();
            foreach (Account a in accounts) list.Items.Add(a.Label);
        }

        void PlaySelected()
        {
            Account a = list.SelectedIndex >= 0 ? accounts[list.SelectedIndex] : null;
            if (!Play(a))
                MessageBox.Show(this, a.Label + " est deja lance dans la fenetre Mode Heros.", "Dofus 2.10");
        }

        /// <summary>Ajoute un client pour ce compte (null : connexion a la main) ; false si ce compte tourne deja.</summary>
        internal bool Play(Account a)
        {
            if (a != null && game != null && !game.IsDisposed && game.HasAccount(a.User.Trim().ToLowerInvariant()))
                return false;
            if (game == null || game.IsDisposed)
            {
                game = new GameForm(cfg);
                game.ShowLauncher = delegate { Show(); Activate(); };
                game.SendCommand = Relay.Send;
                Relay.Game = game;
                game.FormClosed += delegate { if (!IsDisposed) { Show(); Activate(); } };
            }
            game.Show();
            Hide();
            game.AddClient(Path.Combine(Config.BaseDir, cfg.ClientExe), a);
            return true;
        }

        /// <summary>Petite fenetre nom / login / mot de passe ; null si annulee.</summary>
        Account Edit(Account a)
        {
            Form f = new Form();
            f.Text = a == null ? "Ajouter un compte" : "Modifier le compte";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(320, 170);
            f.Font = Font;
            TextBox label = Field(f, "Nom affiche :", 12, a != null ? a.Label : "");
            TextBox user = Field(f, "Login :", 46, a != null ? a.User : "");
            TextBox pass = Field(f, "Mot de passe :", 80, a != null ? a.Password : "");
            pass.UseSystemPasswordChar = true;
            Button ok = new Button { Text = "Enregistrer", Location = new Point(124, 126), Size = new Size(90, 28) };
            Button cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, Location = new Point(220, 126), Size = new Size(90, 28) };
            ok.Click += delegate
            {
                if (user.Text.Trim().Length == 0) { MessageBox.Show(f, "Le login ne peut pas etre vide.", "Dofus 2.10"); return; }
                f.DialogResult = DialogResult.OK;
            };
            f.Controls.Add(ok); f.Controls.Add(cancel);
            f.AcceptButton = ok; f.CancelButton = cancel;
            if (f.ShowDialog(this) != DialogResult.OK) { f.Dispose(); return null; }
            Account r = new Account(label.Text.Trim(), user.Text.Trim(), pass.Text);
            f.Dispose();
            return r;
        }

        static TextBox Field(Form f, string text, int y, string value)
        {
            f.Controls.Add(new Label { Text = text, Location = new Point(12, y + 3), AutoSize = true });
            TextBox t = new TextBox { Text = value, Location = new Point(120, y), Width = 188 };
            f.Controls.Add(t);
            return t;
        }
    }
}
