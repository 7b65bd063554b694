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
            using (TcpClient auth = Connect("127.0.0.1", 15556)) {
                Stream s = auth.GetStream();
                Wire.Write(s, 4, U(ticket));
                while (true) {
                    byte[] d = Wire.Read(s, out int id);
                    if (id == 20) { Console.WriteLine("client : ticket refuse"); Thread.Sleep(Timeout.Infinite); }
                    if (id != 42) { Console.WriteLine("client : message " + id); continue; }
                    int p = 2;
                    host = Wire.RU(d, ref p);
                    port = (d[p] << 8) | d[p + 1];
                    Console.WriteLine("client : ticket accepte, serveur de jeu " + host + ":" + port);
                    break;
                }
            }
            using (TcpClient world = Connect(host, port)) {
                Stream s = world.GetStream();
                Wire.Write(s, 110, Concat(U("fr"), U(ticket)));
                while (true) {
                    byte[] d = Wire.Read(s, out int id);
                    string text = "";
                    if (id == 153) { int p = 5; text = " : personnage " + Wire.RU(d, ref p) + " niveau " + d[4]; }
                    Console.WriteLine("client : message " + id + " (" + d.Length + " octets)" + text);
                }
            }
        } catch (Exception e) { Console.WriteLine("client : connexion terminee (" + e.Message + ")"); }
        Thread.Sleep(Timeout.Infinite);
    }

    // IPv4, comme un vrai client : le launcher retrouve son PID dans la table TCP IPv4
    static TcpClient Connect(string host, int port) {
        TcpClient c = new TcpClient(AddressFamily.InterNetwork);
        c.Connect(host, port);
        return c;
    }

    static byte[] U(string s) {
        byte[] t = Encoding.UTF8.GetBytes(s);
        return Concat(new byte[] { (byte)(t.Length >> 8), (byte)t.Length }, t);
    }

    static byte[] Concat(byte[] a, byte[] b) { byte[] r = new byte[a.Length + b.Length]; a.CopyTo(r, 0); b.CopyTo(r, a.Length); return r; }
}
