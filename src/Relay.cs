using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Dofus210Launcher {
    // relais entre les clients du jeu et le serveur : l'authentification renvoie le client vers
    // le relais monde, ou le launcher lit ses paquets (16000-16021, perso, tour de jeu) et
    // envoie les commandes des boutons (message 861) au serveur du bon client
    static class Relay {
        // fenetre Mode Heros ouverte (donnee par l'ecran des comptes)
        public static GameForm Game;
        static readonly object sync = new object();
        static readonly List<Session> sessions = new List<Session>();
        static Config cfg;
        static string worldHost;
        static int worldPort;
        static bool started;

        class Session {
            public int Pid, CharId;
            public Stream Server;
            public readonly object WriteLock = new object();
        }

        public static void Start(Config c) {
            lock (sync) { if (started) return; started = true; }
            cfg = c;
            try {
                Accept(c.RelayAuthPort, Auth);
                Accept(c.RelayWorldPort, World);
            } catch (Exception ex) { Log.Write("relais.log", "relais impossible : " + ex.Message); }
        }

        static void Accept(int port, Action<TcpClient> run) {
            TcpListener l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            new Thread(delegate() {
                while (true) {
                    TcpClient c;
                    try { c = l.AcceptTcpClient(); } catch { break; }
                    new Thread(delegate() {
                        try { run(c); } catch (Exception ex) { if (cfg.LogRelay) Log.Write("relais.log", "connexion " + port + " : " + ex.Message); }
                        try { c.Close(); } catch { }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        // authentification : tout passe tel quel, sauf le 42 qui donne l'adresse du serveur monde
        static void Auth(TcpClient client) {
            using (TcpClient server = new TcpClient()) {
                server.Connect(cfg.ServerIp, cfg.AuthPort);
                Stream cs = client.GetStream(), ss = server.GetStream();
                Copy(cs, ss, client, server);
                while (true) {
                    int id; byte[] d;
                    byte[] m = Read(ss, out id, out d);
                    if (id == 42) {
                        int p = 0;
                        int serverId = RS(d, ref p);
                        string host = RU(d, ref p);
                        int port = RS(d, ref p);
                        lock (sync) { worldHost = host; worldPort = port; }
                        MemoryStream b = new MemoryStream();
                        WS(b, serverId); WU(b, "127.0.0.1"); WS(b, cfg.RelayWorldPort);
                        b.Write(d, p, d.Length - p);
                        m = Message(42, b.ToArray());
                    }
                    cs.Write(m, 0, m.Length);
                }
            }
        }

        static void Copy(Stream from, Stream to, TcpClient a, TcpClient b) {
            new Thread(delegate() {
                try { from.CopyTo(to); } catch { }
                try { a.Close(); b.Close(); } catch { }
            }) { IsBackground = true }.Start();
        }

        // monde : une session par client, qui connait le PID du client
        static void World(TcpClient client) {
            string host; int port;
            lock (sync) { host = worldHost; port = worldPort; }
            if (host == null) return;
            Session s = new Session();
            s.Pid = Native.TcpOwner((IPEndPoint)client.Client.RemoteEndPoint, (IPEndPoint)client.Client.LocalEndPoint);
            using (TcpClient server = new TcpClient()) {
                server.Connect(host, port);
                s.Server = server.GetStream();
                Stream cs = client.GetStream();
                lock (sync) sessions.Add(s);
                if (cfg.LogRelay) Log.Write("relais.log", "session ouverte (pid " + s.Pid + ")");
                try {
                    new Thread(delegate() {
                        try {
                            while (true) {
                                int cid; byte[] cd;
                                byte[] m = Read(cs, out cid, out cd);
                                lock (s.WriteLock) s.Server.Write(m, 0, m.Length);
                            }
                        } catch { }
                        try { client.Close(); server.Close(); } catch { }
                    }) { IsBackground = true }.Start();
                    while (true) {
                        int id; byte[] d;
                        byte[] m = Read(s.Server, out id, out d);
                        int p = 0;
                        if (id >= 16000 && id <= 16021) {
                            if (cfg.LogRelay) Log.Write("relais.log", "paquet launcher " + id + " (pid " + s.Pid + ")");
                            ToGame(delegate(GameForm g) { g.OnLauncherMessage(s.Pid, id, d); });
                            continue;
                        }
                        if (id == 153) {
                            s.CharId = RI4(d, ref p);
                            int level = d[p++];
                            string name = RU(d, ref p);
                            ToGame(delegate(GameForm g) { g.SetCharacter(s.Pid, name, level); });
                        } else if (id == 714 && cfg.TurnRelay && RI4(d, ref p) == s.CharId) {
                            ToGame(delegate(GameForm g) { g.ShowProcess(s.Pid, true); });
                        }
                        cs.Write(m, 0, m.Length);
                    }
                } finally {
                    lock (sync) sessions.Remove(s);
                    if (cfg.LogRelay) Log.Write("relais.log", "session fermee (pid " + s.Pid + ")");
                }
            }
        }

        static void ToGame(Action<GameForm> call) {
            GameForm g = Game;
            try {
                if (g != null && !g.IsDisposed && g.IsHandleCreated)
                    g.BeginInvoke((Action)delegate { if (!g.IsDisposed) call(g); });
            } catch { }
        }

        // commande tapee pour le client de ce PID (ou le seul client connecte, si son PID est inconnu)
        public static bool Send(int pid, string command) {
            Session s = null;
            lock (sync) {
                foreach (Session x in sessions) if (x.Pid == pid) s = x;
                if (s == null && sessions.Count == 1 && sessions[0].Pid == 0) s = sessions[0];
            }
            if (s == null) return false;
            try {
                MemoryStream b = new MemoryStream();
                WU(b, command);
                b.WriteByte(0);
                byte[] m = Message(861, b.ToArray());
                lock (s.WriteLock) s.Server.Write(m, 0, m.Length);
                return true;
            } catch { return false; }
        }

        // message : en-tete u16 = (id << 2) | n, puis n octets de longueur, puis le contenu
        static byte[] Read(Stream s, out int id, out byte[] payload) {
            byte[] head = ReadBytes(s, 2);
            int h = (head[0] << 8) | head[1];
            id = h >> 2;
            byte[] size = ReadBytes(s, h & 3);
            int len = 0;
            foreach (byte x in size) len = (len << 8) | x;
            payload = ReadBytes(s, len);
            byte[] m = new byte[2 + size.Length + len];
            head.CopyTo(m, 0); size.CopyTo(m, 2); payload.CopyTo(m, 2 + size.Length);
            return m;
        }

        static byte[] ReadBytes(Stream s, int n) {
            byte[] b = new byte[n];
            for (int got = 0; got < n; ) {
                int r = s.Read(b, got, n - got);
                if (r <= 0) throw new EndOfStreamException();
                got += r;
            }
            return b;
        }

        static byte[] Message(int id, byte[] payload) {
            int len = payload.Length;
            int n = len == 0 ? 0 : len < 0x100 ? 1 : len < 0x10000 ? 2 : 3;
            byte[] m = new byte[2 + n + len];
            int h = (id << 2) | n;
            m[0] = (byte)(h >> 8); m[1] = (byte)h;
            for (int i = 0; i < n; i++) m[2 + i] = (byte)(len >> (8 * (n - 1 - i)));
            payload.CopyTo(m, 2 + n);
            return m;
        }

        static int RS(byte[] d, ref int p) { int v = (d[p] << 8) | d[p + 1]; p += 2; return v; }
        static int RI4(byte[] d, ref int p) { int v = (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3]; p += 4; return v; }
        static string RU(byte[] d, ref int p) { int n = RS(d, ref p); string s = Encoding.UTF8.GetString(d, p, n); p += n; return s; }
        static void WS(Stream b, int v) { b.WriteByte((byte)(v >> 8)); b.WriteByte((byte)v); }
        static void WU(Stream b, string s) { byte[] t = Encoding.UTF8.GetBytes(s); WS(b, t.Length); b.Write(t, 0, t.Length); }
    }
}
