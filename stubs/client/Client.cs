// Stand-in for the game client that the launcher starts as ClientExe (a plain console program,
// no window). With --ticket=T it logs in through the launcher's relay at 127.0.0.1:15556, as a
// real client's settings would point it: message 4 with the ticket, then, at the address given
// by message 42, message 110 ("fr", T); it prints each message it receives and runs until it is
// killed. Without a ticket it waits for a manual login that never comes.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class Client {
    static void Main(string[] args) {
        string ticket = null;
        foreach (string a in args) if (a.StartsWith("--ticket=")) ticket = a.Substring(9);
        Console.WriteLine("client : lance avec " + string.Join(" ", args));
        if (ticket == null) {
            Console.WriteLine("client : pas de ticket, en attente d'une connexion a la main");
            Thread.Sleep(Timeout.Infinite);
        }
        try {
            string host; int port;
            using (TcpClient auth = new TcpClient("127.0.0.1", 15556)) {
                Stream s = auth.GetStream();
                Write(s, 4, U(ticket));
                while (true) {
                    byte[] d = Read(s, out int id);
                    if (id == 20) { Console.WriteLine("client : ticket refuse"); Thread.Sleep(Timeout.Infinite); }
                    if (id != 42) { Console.WriteLine("client : message " + id); continue; }
                    int p = 2;
                    host = RU(d, ref p);
                    port = (d[p] << 8) | d[p + 1];
                    Console.WriteLine("client : ticket accepte, serveur de jeu " + host + ":" + port);
                    break;
                }
            }
            using (TcpClient world = new TcpClient(host, port)) {
                Stream s = world.GetStream();
                Write(s, 110, Concat(U("fr"), U(ticket)));
                while (true) {
                    byte[] d = Read(s, out int id);
                    string text = "";
                    if (id == 153) { int p = 5; text = " : personnage " + RU(d, ref p) + " niveau " + d[4]; }
                    Console.WriteLine("client : message " + id + " (" + d.Length + " octets)" + text);
                }
            }
        } catch (Exception e) { Console.WriteLine("client : connexion terminee (" + e.Message + ")"); }
        Thread.Sleep(Timeout.Infinite);
    }

    static byte[] U(string s) {
        byte[] t = Encoding.UTF8.GetBytes(s);
        return Concat(new byte[] { (byte)(t.Length >> 8), (byte)t.Length }, t);
    }

    static string RU(byte[] d, ref int p) { int n = (d[p] << 8) | d[p + 1]; string s = Encoding.UTF8.GetString(d, p + 2, n); p += 2 + n; return s; }

    static byte[] Concat(byte[] a, byte[] b) { byte[] r = new byte[a.Length + b.Length]; a.CopyTo(r, 0); b.CopyTo(r, a.Length); return r; }

    static void Write(Stream s, int id, byte[] payload) {
        int n = payload.Length == 0 ? 0 : payload.Length < 0x100 ? 1 : payload.Length < 0x10000 ? 2 : 3;
        MemoryStream m = new MemoryStream();
        m.WriteByte((byte)((id << 2 | n) >> 8)); m.WriteByte((byte)(id << 2 | n));
        for (int i = n - 1; i >= 0; i--) m.WriteByte((byte)(payload.Length >> (8 * i)));
        m.Write(payload, 0, payload.Length);
        s.Write(m.ToArray(), 0, (int)m.Length);
    }

    static byte[] Read(Stream s, out int id) {
        byte[] h = Bytes(s, 2);
        id = ((h[0] << 8) | h[1]) >> 2;
        int len = 0;
        foreach (byte b in Bytes(s, h[1] & 3)) len = (len << 8) | b;
        return Bytes(s, len);
    }

    static byte[] Bytes(Stream s, int n) {
        byte[] b = new byte[n];
        for (int got = 0; got < n; ) {
            int r = s.Read(b, got, n - got);
            if (r <= 0) throw new EndOfStreamException("serveur ferme");
            got += r;
        }
        return b;
    }
}
