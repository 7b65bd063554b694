using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Dofus210Launcher {

  // Session de jeu d'un client : le launcher fait le relais entre le jeu et le serveur, et lit
  // les paquets pour savoir qui joue, quelle carte, la vie, le tour. Grace a ça, le panneau Heros
  // peut envoyer une commande au personnage sans changer d'onglet.
  internal class GameLink {

    /// <summary>
    /// Every live relayed session. Relay threads write it and the panel reads it, so it is always
    /// accessed under a lock on the list itself.
    /// </summary>
    public static readonly List<GameLink> All = new List<GameLink>();

    public string Account, Name = "", Map = "", Info = "";
    public bool Alive = true;
    public System.DateTime Since = System.DateTime.Now;
    // Commande "Heros" interceptee dans le chat : le launcher ouvre son panneau au lieu de la
    // transmettre.
    private static readonly Regex HerosCmd = new Regex(@"^BM[^|]*\|\s*[.!]h[eé]ros\s*\|", RegexOptions.IgnoreCase);
    public int CharId, Level, Hp, HpMax;
    public long Kamas;
    public bool InFight;
    private Stream server;

    // Remplace l'adresse du serveur de jeu donnee dans l'AYK par un relais local : on renvoie
    // « AYK127.0.0.1:<port relais><suite de l'AYK> » et toute la connexion au jeu passe par ici.
    public static string Rewrite(string ayk, string account) {
      try {
        string s = ayk.Substring(3);
        int semi = s.IndexOf(';');
        string addr = semi >= 0 ? s.Substring(0, semi) : s;
        string suffix = semi >= 0 ? s.Substring(semi) : "";
        // The last colon is used, so only the text after it is taken as the port. Any parse
        // failure lands in the outer catch, which returns null.
        int c = addr.LastIndexOf(':');
        string host = addr.Substring(0, c);
        int port = int.Parse(addr.Substring(c + 1));
        // Port 0 lets the system pick a free loopback port, which is read back just below.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start(); int rel = ((IPEndPoint)l.LocalEndpoint).Port;
        new Thread(delegate () {
          try {
            // Le jeu se connecte aussitot apres l'AYK : on ne garde pas le port
            // ouvert indefiniment (une minute au plus).
            if (!l.Server.Poll(60000000, SelectMode.SelectRead)) throw new TimeoutException("le jeu ne s'est pas connecte");
            // The listener stops after the first accept, so each relay serves exactly one game
            // connection.
            TcpClient game = l.AcceptTcpClient(); l.Stop();
            // Zero removes any timeout, so an idle game session is never cut by the relay.
            game.Client.ReceiveTimeout = 0; game.ReceiveTimeout = 0;
            // game : le client du jeu, relaye vers le vrai serveur.
            new GameLink { Account = account }.Run(game, host, port);
          } catch (Exception e) { Log.Write("heros.log", "relais jeu : " + e.Message); try { l.Stop(); } catch { } }
        }) { IsBackground = true }.Start();
        // Le jeu se connecte au relais local au lieu du serveur.
        return "AYK127.0.0.1:" + rel + suffix;
      } catch (Exception e) { Log.Write("heros.log", "AYK illisible : " + e.Message); return null; }
    }

    // Relais de connexion du client Heros : le compte est lu dans son paquet d'identification (le
    // deuxieme), et l'AYK du serveur est remplace par un relais de jeu local (Rewrite).
    public static void StartLoginRelay(Config cfg) {
      TcpListener l;
      try { l = new TcpListener(IPAddress.Loopback, cfg.LoginPort); l.Start(); }
      catch (Exception e) { Log.Write("heros.log", "relais de connexion impossible : " + e.Message); return; }
      new Thread(delegate () {
        while (true) {
          TcpClient c;
          try { c = l.AcceptTcpClient(); } catch { break; }
          new Thread(delegate () { LoginSession(c, cfg.ServerIp, cfg.LoginPort); }) { IsBackground = true }.Start();
        }
      }) { IsBackground = true }.Start();
    }

    static void LoginSession(TcpClient c, string host, int port) {
      string account = null;
      try {
        using (var r = new TcpClient()) {
          r.Connect(host, port);
          Stream cs = c.GetStream(), ss = r.GetStream();
          new Thread(delegate () {
            int count = 0;
            try {
              Packets(cs, delegate (byte[] m) {
                if (++count == 2) { string t = Encoding.UTF8.GetString(m, 0, m.Length - 1); int nl = t.IndexOf('\n'); account = nl >= 0 ? t.Substring(0, nl) : t; }
                ss.Write(m, 0, m.Length);
              });
            } catch { }
            try { r.Close(); c.Close(); } catch { }
          }) { IsBackground = true }.Start();
          Packets(ss, delegate (byte[] m) {
            string t = Encoding.UTF8.GetString(m, 0, m.Length - 1);
            string w = t.StartsWith("AYK") ? Rewrite(t, account) : null;
            if (w != null) m = Encoding.UTF8.GetBytes(w + "\0");
            cs.Write(m, 0, m.Length);
          });
        }
      } catch (Exception e) { Log.Write("heros.log", "relais de connexion : " + e.Message); }
      try { c.Close(); } catch { }
    }

    // Passe un par un les paquets termines par un octet nul, terminateur compris.
    static void Packets(Stream s, Action<byte[]> each) {
      var buf = new byte[16 * 1024]; var line = new List<byte>(); int n;
      while ((n = s.Read(buf, 0, buf.Length)) > 0)
        for (int i = 0; i < n; i++) { line.Add(buf[i]); if (buf[i] == 0) { each(line.ToArray()); line.Clear(); } }
    }

    /// <summary>
    /// The forwarding thread and Send both write to the server stream. The lock keeps one packet
    /// from interleaving with another.
    /// </summary>
    private readonly object writeLock = new object();

    void Run(TcpClient c, string host, int port) {
      var r = new TcpClient(); r.NoDelay = true; c.NoDelay = true;
      try { r.Connect(host, port); } catch { Stop(c, r); throw; }
      server = r.GetStream(); var cs = c.GetStream();
      // The session is listed only once the real server is connected. A failed connect closes both
      // sides and throws into the caller's catch, so the session is never listed.
      lock (All) All.Add(this);
      Log.Write("heros.log", "session de jeu ouverte (" + Account + ")");
      // Ce que le jeu envoie remonte vers le serveur, sauf la commande Heros.
      new Thread(delegate () {
        var buf = new byte[16 * 1024]; var line = new List<byte>();
        try {
          int read;
          while ((read = cs.Read(buf, 0, buf.Length)) > 0) {
            for (int i = 0; i < read; i++) {
              line.Add(buf[i]);
              // Messages end with a zero byte. The whole message, terminator included, is
              // forwarded or intercepted at once, so a Heros command never reaches the server in
              // part.
              if (buf[i] == 0) {
                byte[] msg = line.ToArray(); line.Clear();
                if (IsHerosCommand(msg)) OpenHerosPanel(); else lock (writeLock) { server.Write(msg, 0, msg.Length); server.Flush(); }
              }
            }
          }
        } catch { }
        // Both loops call Stop when their side closes. Running it twice is harmless, since Remove
        // and Close tolerate a repeat.
        Stop(c, r);
      }) { IsBackground = true }.Start();

      var buffer = new byte[16 * 1024]; var pending = new List<byte>();
      try {
        int n;
        while ((n = server.Read(buffer, 0, buffer.Length)) > 0) {
          // Transparent : le jeu recoit exactement ce que le serveur a envoye.
          cs.Write(buffer, 0, n); cs.Flush();
          for (int i = 0; i < n; i++) {
            if (buffer[i] == 0) {
              // A packet that fails to parse is ignored and the relay keeps going.
              try { Observe(Encoding.UTF8.GetString(pending.ToArray()).Trim('\n', '\r')); } catch { }
              pending.Clear();
            } else pending.Add(buffer[i]);
          }
        }
      } catch { }
      Stop(c, r);
    }

    // Commande "Heros" ? Elle est interceptee et ouvre le panneau du launcher, elle n'est
    // pas transmise au serveur.
    // Un message de chat commence par 'BM', puis l'id du canal, puis '|'.
    static bool IsHerosCommand(byte[] m) {
      try {
        // 0x42 and 0x4D are 'B' and 'M', a cheap check before decoding and running the regex.
        return m.Length > 4 && m[0] == 0x42 && m[1] == 0x4D
          && HerosCmd.IsMatch(Encoding.UTF8.GetString(m).TrimEnd(new char[] { '\0', '\n', '\r' }));
      } catch { return false; }
    }

    static void OpenHerosPanel() { NotifyHeros("open"); }

    // Signale un evenement au panneau Heros du launcher (serveur TCP 4441) ; best-effort :
    // panneau ferme -> evenement perdu, rien de plus.
    static void NotifyHeros(string line) {
      try {
        using (var n = new TcpClient()) {
          // One short connection per event, and nothing is retried.
          n.Connect(IPAddress.Loopback, 4441);
          byte[] b = Encoding.UTF8.GetBytes(line + "\n");
          n.GetStream().Write(b, 0, b.Length);
        }
      } catch (Exception ex) { Log.Write("heros.log", "panneau Heros injoignable : " + ex.Message); }
    }

    void Stop(TcpClient a, TcpClient b) {
      Alive = false;
      lock (All) All.Remove(this);
      try { a.Close(); } catch { }
      try { b.Close(); } catch { }
    }

    // Observe un paquet sortant du serveur (lecture seule, jamais modifie).
    void Observe(string m) {
      // "ASK|id|name|level|..." needs at least four fields. A field that fails to parse resets its
      // value to 0.
      if (m.StartsWith("ASK|")) {
        string[] p = m.Split('|');
        if (p.Length > 3) { int.TryParse(p[1], out CharId); Name = p[2]; int.TryParse(p[3], out Level); }
        return;
      }
      if (m.StartsWith("As") && !m.StartsWith("AsK")) {
        // For "As...|1500|a|b|c|120,300", Kamas becomes 1500, Hp 120 and HpMax 300.
        string[] f = m.Substring(2).Split('|');
        if (f.Length > 5) {
          long.TryParse(f[1], out Kamas);
          string[] vie = f[5].Split(',');
          if (vie.Length > 1) { int.TryParse(vie[0], out Hp); int.TryParse(vie[1], out HpMax); }
        }
        return;
      }
      if (m.StartsWith("GDM|")) {
        string[] f = m.Split('|');
        if (f.Length > 1) Map = f[1];
        return;
      }
      if (m.StartsWith("GTS")) {
        // GTS est diffuse a tout le combat : on ne signale au panneau Heros que le tour
        // du personnage de ce client.
        int sep = m.IndexOf('|'); int id;
        // The fighter id sits between "GTS" and the first '|', so "GTS123|..." gives 123. CharId 0
        // means no character is chosen yet, and nothing is sent. The notification runs on the
        // thread pool so the loopback connect never stalls the relay read loop.
        if (CharId != 0 && int.TryParse(sep > 3 ? m.Substring(3, sep - 3) : m.Substring(3), out id) && id == CharId && Account != null) ThreadPool.QueueUserWorkItem(delegate (object o) { NotifyHeros("turn " + Account); });
        return;
      }
      if (m.StartsWith("GJK")) { InFight = true; return; }
      if (m.StartsWith("GE")) { InFight = false; return; }
      if (m.StartsWith("AN")) { int lv; if (int.TryParse(m.Substring(2), out lv)) Level = lv; }
    }

    // Envoie un paquet au serveur, comme si le joueur l'avait tape.
    public bool Send(string packet) {
      // Returns false once the session has stopped or before the server is connected.
      if (!Alive || server == null) return false;
      try {
        // The "\n\0" ending matches the zero-terminated framing the relay splits on.
        byte[] bytes = Encoding.UTF8.GetBytes(packet + "\n\0");
        lock (writeLock) { server.Write(bytes, 0, bytes.Length); server.Flush(); }
        return true;
      } catch { return false; }
    }

    // Commande groupe/esclaves, jouable meme quand l'onglet du perso n'est pas affiche.
    public bool Command(string cmd) { return Send("BM*|" + cmd + "|"); }

    /// <summary>
    /// The copy is taken under the lock so callers can iterate without holding it.
    /// </summary>
    public static GameLink[] Snapshot() { lock (All) return All.ToArray(); }
  }
}
