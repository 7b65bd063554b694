// Stand-in for the game's server, a plain console program: the ticket site (HTTP), the auth and
// world sides (binary protocol) and the heroes client's login and game sides (text protocol),
// all on the address of the data file's "ecoute" line. It prints every command and packet it
// gets; each line typed on its standard input is pushed to the open sessions:
// "<login or *> <message id> <field>..." (binary) or "texte <packet>" (text).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// Main reads the tab-separated data file before starting any listener, so the accounts, answers
/// and texts tables are complete first and are only read after that. It then opens the five ports
/// it uses: the HTTP side handles requests one at a time on a single background thread, and each of
/// the other four gets a background accept thread with a new thread per connection. The HTTP side
/// issues a ticket only after a one-time nonce and a matching SHA-256 proof, and the auth and world
/// sides accept a ticket by looking it up in the shared tickets table. The nonces, tickets and
/// sessions collections are guarded by one lock, while writes to each stream take a lock on that
/// stream, so console pushes and replies send whole frames or packets. World sessions carry a login
/// and text game sessions carry none, which is how Push picks its targets.
/// </summary>
static class Server {
    class Account { public string Login, Password, Name; public int Id, Level; }
    class Session { public string Login; public Stream Stream; }

    static string address;
    static int worldPort, gamePort;
    static readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
    static readonly List<string[]> answers = new List<string[]>();   // login, prefix, id, fields...
    static readonly List<string[]> texts = new List<string[]>();     // prefix, packets...
    static readonly Dictionary<string, string> nonces = new Dictionary<string, string>();
    static readonly Dictionary<string, string> tickets = new Dictionary<string, string>();
    static readonly List<Session> sessions = new List<Session>();
    static readonly object sync = new object();

    static void Main(string[] args) {
        int[] ports = null;
        foreach (string raw in File.ReadAllLines(args.Length > 0 ? args[0] : "exemple.txt")) {
            if (raw.Trim().Length == 0 || raw.StartsWith("#")) continue;
            string[] f = raw.Split('\t');
            if (f[0] == "ecoute") { address = f[1]; ports = f.Skip(2).Select(int.Parse).ToArray(); }
            else if (f[0] == "compte") accounts[f[1]] = new Account { Login = f[1], Password = f[2], Id = int.Parse(f[3]), Level = int.Parse(f[4]), Name = f[5] };
            else if (f[0] == "reponse") answers.Add(f.Skip(1).ToArray());
            else if (f[0] == "texte") texts.Add(f.Skip(1).ToArray());
        }
        Tickets(ports[0]);
        Listen(ports[1], Auth);
        worldPort = ports[2];
        Listen(ports[2], World);
        Listen(ports[3], Login);
        gamePort = ports[4];
        Listen(ports[4], Game);
        Console.WriteLine("serveur : " + address + " tickets " + ports[0] + ", auth " + ports[1] + ", monde " + ports[2]
            + ", connexion " + ports[3] + ", jeu " + ports[4]);
        string line;
        while ((line = Console.ReadLine()) != null) Push(line);
        Thread.Sleep(Timeout.Infinite);
    }

    static void Listen(int port, Action<TcpClient> run) {
        TcpListener l = new TcpListener(IPAddress.Parse(address), port);
        l.Start();
        new Thread(() => {
            while (true) {
                TcpClient c = l.AcceptTcpClient();
                new Thread(() => {
                    try { run(c); } catch (Exception e) { Console.WriteLine("serveur : connexion " + port + " fermee (" + e.Message + ")"); }
                    c.Close();
                }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    // site des tickets : action=nonce puis action=ticket avec la preuve sha256(nonce + md5(mot de passe))
    static void Tickets(int port) {
        HttpListener h = new HttpListener();
        h.Prefixes.Add("http://" + address + ":" + port + "/");
        h.Start();
        new Thread(() => {
            while (true) {
                HttpListenerContext ctx = h.GetContext();
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                Dictionary<string, string> form = body.Split('&').Select(kv => kv.Split(new[] { '=' }, 2))
                    .ToDictionary(kv => kv[0], kv => kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "");
                string answer = Ticket(form);
                Console.WriteLine("tickets : " + body.Split('&')[0] + " " + (form.ContainsKey("login") ? form["login"] : "") + " -> " + answer);
                byte[] b = Encoding.UTF8.GetBytes(answer);
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    static string Ticket(Dictionary<string, string> form) {
        string action, login;
        form.TryGetValue("action", out action);
        if (!form.TryGetValue("login", out login) || !accounts.ContainsKey(login)) return "ERR:compte inconnu";
        lock (sync) {
            if (action == "nonce") return "OK:" + (nonces[login] = Hex(RandomNumberGenerator.GetBytes(16)));
            if (action != "ticket") return "ERR:action inconnue";
            string nonce, proof;
            if (!nonces.TryGetValue(login, out nonce) || !form.TryGetValue("nonce", out string sent) || sent != nonce)
                return "ERR:nonce invalide";
            nonces.Remove(login);
            string inner = Hex(MD5.HashData(Encoding.UTF8.GetBytes(accounts[login].Password)));
            if (!form.TryGetValue("proof", out proof) || proof != Hex(SHA256.HashData(Encoding.UTF8.GetBytes(nonce + inner))))
                return "ERR:mot de passe incorrect";
            string ticket = Hex(RandomNumberGenerator.GetBytes(16));
            tickets[ticket] = login;
            return "OK:" + ticket;
        }
    }

    static string Hex(byte[] b) { return Convert.ToHexString(b).ToLowerInvariant(); }

    // auth : 4 (ticket) -> 42 (serveur monde) pour un ticket donne par le site, sinon 20 ; puis ferme
    static void Auth(TcpClient c) {
        Stream s = c.GetStream();
        byte[] d = Wire.Read(s, out int id);
        int p = 0;
        string ticket = id == 4 ? Wire.RU(d, ref p) : null;
        bool known;
        lock (sync) known = ticket != null && tickets.ContainsKey(ticket);
        Console.WriteLine("auth : message " + id + (known ? ", ticket accepte" : ", ticket refuse"));
        if (known) Wire.Write(s, 42, Fields(new[] { "h:1", "s:" + address, "h:" + worldPort, "b:1", "s:" + ticket }, ""));
        else Wire.Write(s, 20, new byte[0]);
    }

    // monde : 110 (langue, ticket) -> 153 (personnage du compte), les reponses @select, puis
    // une reponse a chaque commande 861
    static void World(TcpClient c) {
        Stream s = c.GetStream();
        byte[] d = Wire.Read(s, out int id);
        int p = 0;
        string login = null;
        if (id == 110) { Wire.RU(d, ref p); lock (sync) tickets.TryGetValue(Wire.RU(d, ref p), out login); }
        if (login == null) { Console.WriteLine("monde : connexion refusee (message " + id + ")"); return; }
        Account a = accounts[login];
        Session session = new Session { Login = login, Stream = s };
        Console.WriteLine("monde : " + login + " connecte avec " + a.Name);
        Send(session, 153, Fields(new[] { "i:" + a.Id, "b:" + a.Level, "s:" + a.Name }, ""));
        Answer(session, "@select");
        lock (sync) sessions.Add(session);
        try {
            while (true) {
                d = Wire.Read(s, out id);
                p = 0;
                if (id != 861) { Console.WriteLine("monde : " + login + " message " + id); continue; }
                string command = Wire.RU(d, ref p);
                Console.WriteLine("monde : " + login + " commande " + command);
                Answer(session, command);
            }
        } finally { lock (sync) sessions.Remove(session); }
    }

    // la reponse dont le prefixe est le plus long, pour ce compte ou pour tous (*)
    static void Answer(Session session, string command) {
        string[] best = answers.Where(r => (r[0] == "*" || r[0] == session.Login) && command.StartsWith(r[1]))
            .OrderByDescending(r => r[1].Length).FirstOrDefault();
        if (best == null) return;
        Send(session, int.Parse(best[2]), Fields(best.Skip(3), command.Substring(best[1].Length)));
    }

    // connexion (texte) : apres le deuxieme paquet du client, l'adresse du serveur de jeu
    static void Login(TcpClient c) {
        Stream s = c.GetStream();
        int count = 0;
        Packets(s, packet => {
            Console.WriteLine("connexion : " + packet.Replace("\n", "\\n"));
            if (++count == 2) WriteText(s, "AYK" + address + ":" + gamePort + ";" + Hex(RandomNumberGenerator.GetBytes(8)));
        });
    }

    // jeu (texte) : les reponses "texte" au paquet dont le prefixe est le plus long
    static void Game(TcpClient c) {
        Session session = new Session { Stream = c.GetStream() };
        lock (sync) sessions.Add(session);
        try {
            Packets(session.Stream, packet => {
                Console.WriteLine("jeu : " + packet.Replace("\n", "\\n"));
                string[] best = texts.Where(t => packet.StartsWith(t[0])).OrderByDescending(t => t[0].Length).FirstOrDefault();
                if (best != null)
                    foreach (string reply in best.Skip(1)) WriteText(session.Stream, reply.Replace("$1", packet.Substring(best[0].Length).TrimEnd('\n')));
            });
        } finally { lock (sync) sessions.Remove(session); }
    }

    static void Packets(Stream s, Action<string> each) {
        List<byte> line = new List<byte>();
        int b;
        while ((b = s.ReadByte()) >= 0) {
            if (b != 0) { line.Add((byte)b); continue; }
            each(Encoding.UTF8.GetString(line.ToArray()));
            line.Clear();
        }
    }

    static void WriteText(Stream s, string packet) {
        byte[] b = Encoding.UTF8.GetBytes(packet + "\0");
        lock (s) s.Write(b, 0, b.Length);
    }

    // console : "<login ou *> <id> <champ>..." vers les sessions monde, "texte <paquet>" vers les sessions de jeu
    static void Push(string line) {
        if (line.StartsWith("texte ")) {
            lock (sync) foreach (Session x in sessions) if (x.Login == null) WriteText(x.Stream, line.Substring(6));
            return;
        }
        string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length < 2) return;
        byte[] payload = Fields(f.Skip(2), "");
        int n = 0;
        lock (sync)
            foreach (Session x in sessions.Where(x => x.Login != null && (f[0] == "*" || f[0] == x.Login)).ToArray()) {
                try { Send(x, int.Parse(f[1]), payload); n++; } catch { }
            }
        Console.WriteLine("console : message " + f[1] + " envoye a " + n + " session(s)");
    }

    static void Send(Session s, int id, byte[] payload) { lock (s.Stream) Wire.Write(s.Stream, id, payload); }

    // champs b:N u8, h:N u16, i:N i32, s:TEXTE chaine UTF ; $1 est la suite de la commande, \t une tabulation
    static byte[] Fields(IEnumerable<string> fields, string rest) {
        MemoryStream m = new MemoryStream();
        foreach (string raw in fields) {
            string v = raw.Substring(2).Replace("$1", rest).Replace("\\t", "\t");
            switch (raw[0]) {
                case 'b': m.WriteByte(byte.Parse(v)); break;
                case 'h': int h = int.Parse(v); m.WriteByte((byte)(h >> 8)); m.WriteByte((byte)h); break;
                case 'i': int i = int.Parse(v); m.Write(new[] { (byte)(i >> 24), (byte)(i >> 16), (byte)(i >> 8), (byte)i }, 0, 4); break;
                case 's': byte[] t = Encoding.UTF8.GetBytes(v); m.WriteByte((byte)(t.Length >> 8)); m.WriteByte((byte)t.Length); m.Write(t, 0, t.Length); break;
            }
        }
        return m.ToArray();
    }
}
