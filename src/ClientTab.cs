using System;
using System.IO.Compression;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Diagnostics;

namespace Dofus210Launcher {
  // Un client affiche : l'application cliente native (.exe), hebergee en onglet
  // -- plusieurs comptes = plusieurs instances isolees, et le launcher driver le choix du perso.
  internal class ClientTab {
    public TabPage Page;
    public Panel Host;
    public Process Proc;
    public Account Account;
    /// <summary>
    /// IntPtr.Zero means no window handle is known yet.
    /// </summary>
    public IntPtr Hwnd = IntPtr.Zero;
    public Label Info;
    /// <summary>
    /// Starts false for each new tab. CharName and CharLevel describe the character the automatic
    /// choice picked.
    /// </summary>
    public bool ChooserDone;
    public string Exe;        // client original, pour (re)lancer l'instance isolee du bon compte
    public DateTime EmbeddedAt; // debut de l'auto-choix perso (onglet pas encore integre)
    public string CharName;   // personnage pour lequel l'auto-choix a reussi, pour le survol courant
    public int CharLevel;

    public bool Turn;          // ce compte joue actuellement
    public Button HeroButton;  // bouton Heros, pour marquer visuellement qui joue
  }
}
