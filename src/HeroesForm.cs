/*
 * Shows every live game session in a list rebuilt each second and sends group commands through the
 * chosen session. Each row's Tag holds its GameLink, so buttons and double-clicks act on that
 * object directly. The caller's showAccount callback receives that session's Account to bring its
 * tab forward. Commands travel through GameLink.Command as chat packets written to the server.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Dofus210Launcher {
  // Panneau Heros : tous les personnages connectes via le launcher, a jour en direct, avec les
  // commandes de groupes / multiactivite / drops synchronises.
  internal class HeroesForm : Form {

    private readonly ListView list;
    private readonly Timer timer;
    private readonly Label status;
    private readonly Action<string> showAccount;

    public HeroesForm(Action<string> showAccount) {
      this.showAccount = showAccount;
      Text = "Dofus 2.10 - Heros (equipe)"; Size = new Size(760, 420);
      StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5F);

      list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
      foreach (string h in new string[] { "Personnage", "Niv.", "Vie", "Kamas", "Carte", "Etat", "Compte" })
        list.Columns.Add(h, h == "Personnage" ? 150 : h == "Compte" ? 110 : 80);
      list.DoubleClick += delegate (object sender, EventArgs e) {
        GameLink s = Selected(); if (s != null) showAccount(s.Account);
      };
      Controls.Add(list);

      var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 92, Padding = new Padding(6) };
      Add(bar, "Grouper l'equipe", ".groupe", "Le personnage selectionne (maitre) invite les autres personnages dans son groupe.");
      Add(bar, "Suivre le maitre", ".maitre", "Les membres du groupe deviennent les esclaves du maitre selectionne.");
      Add(bar, "Teleporter l'equipe", ".tp", "Teleporte l'equipe sur la carte du maitre.");
      Add(bar, "Liberer l'equipe", ".resetmaitre", "Le maitre relache ses esclaves.");
      Add(bar, "Tours auto esclaves", ".slavepass", "Active / desactive le passage de tour automatique des esclaves.");
      Add(bar, "Drops au maitre", ".ipdrop", "Les kamas et objets des esclaves reviennent au maitre.");
      var show = new Button { Text = "Afficher l'onglet", AutoSize = true };
      show.Click += delegate (object sender, EventArgs e) {
        GameLink s = Selected(); if (s != null) showAccount(s.Account);
      };
      bar.Controls.Add(show);
      Controls.Add(bar);

      status = new Label { Dock = DockStyle.Top, Height = 22, Text = "Selectionne le personnage maitre puis choisis une action." };
      Controls.Add(status);

      // The timer is stopped on FormClosing, so no refresh starts once closing begins.
      timer = new Timer { Interval = 1000 };
      timer.Tick += delegate (object sender, EventArgs e) { RefreshList(); };
      timer.Start();
      FormClosing += delegate (object sender, FormClosingEventArgs e) { timer.Stop(); };
      RefreshList();
    }

    private void Add(FlowLayoutPanel bar, string label, string cmd, string tip) {
      var b = new Button { Text = label, AutoSize = true };
      new ToolTip().SetToolTip(b, tip + "  (commande " + cmd + ")");
      // The handler reads the selection at click time, not when the button was built.
      b.Click += delegate (object sender, EventArgs e) {
        GameLink gl = Selected();
        if (gl == null) { status.Text = "Selectionne d'abord le personnage maitre dans la liste."; return; }
        // A fight blocks every command except .slavepass. Command returns false when the session
        // has ended or the write throws, and that is reported as a closed session.
        if (gl.InFight && cmd != ".slavepass") { status.Text = gl.Name + " est en combat : action impossible."; return; }
        status.Text = gl.Command(cmd) ? gl.Name + " : " + cmd + " envoye." : "Envoi impossible (session fermee).";
      };
      bar.Controls.Add(b);
    }

    private GameLink Selected() {
      // With no row selected, the first row is used, so a button still acts on the first listed
      // character. The result is null only when the list is empty.
      return list.SelectedItems.Count == 0 ? (list.Items.Count > 0 ? (GameLink)list.Items[0].Tag : null) : (GameLink)list.SelectedItems[0].Tag;
    }

    // Recharge la liste sans faire clignoter et en gardant la selection.
    private void RefreshList() {
      // The selection is kept by object reference: the same GameLink is reselected after the
      // rebuild. A session that ended has left Snapshot, so its row and selection vanish.
      GameLink sel = list.SelectedItems.Count > 0 ? (GameLink)list.SelectedItems[0].Tag : null;
      GameLink[] all = GameLink.Snapshot();
      list.BeginUpdate();
      list.Items.Clear();
      foreach (GameLink g in all) {
        // Name stays empty until an ASK packet has been observed, hence the placeholder.
        var it = new ListViewItem(g.Name.Length > 0 ? g.Name : "(choix du personnage)");
        // Level and HpMax are zero until their packets arrive, which leaves these cells blank.
        it.SubItems.Add(g.Level > 0 ? g.Level.ToString() : "");
        it.SubItems.Add(g.HpMax > 0 ? g.Hp + " / " + g.HpMax : "");
        // N0 adds group separators by the current culture, e.g. 1234567 gives "1,234,567" in
        // English.
        it.SubItems.Add(g.Kamas.ToString("N0"));
        it.SubItems.Add(g.Map);
        it.SubItems.Add(g.InFight ? "Combat" : "Libre");
        it.SubItems.Add(g.Account ?? "");
        it.Tag = g;
        list.Items.Add(it);
        if (g == sel) it.Selected = true;
      }
      list.EndUpdate();
      // Status is only overwritten when the list is empty, so an action's message survives later
      // refreshes.
      if (all.Length == 0) status.Text = "Aucun personnage connecte via le launcher pour le moment.";
    }
  }
}
