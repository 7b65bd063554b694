/*
 * Runs Relay between fake auth and world servers and real clients, on both relay ports. On the
 * auth side, messages pass through, but the world address in message 42 is replaced by the relay's
 * own world port. On the world side, each client connection is tied to a process, so a command
 * sent for a PID reaches only that client's server connection. One server message is kept by the
 * launcher rather than forwarded.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Dofus210Launcher.Tests
{
    public class RelayTests
    {
        [Fact]
        public void RelayRewritesTheWorldAddressAndRoutesPacketsByClient()
        {
            // The config holds no world server address; the relay takes it from message 42.
            var cfg = new Config { ServerIp = "127.0.0.1", AuthPort = 25555, RelayAuthPort = 25556, RelayWorldPort = 25557, TicketUrl = "none" };
            var auth = new TcpListener(IPAddress.Loopback, 25555); auth.Start();
            var world = new TcpListener(IPAddress.Parse("127.0.0.3"), 25560); world.Start();
            Relay.Start(cfg);

            // auth: 4 goes through, the 42 that comes back names the relay instead of the world server
            var a = new TcpClient("127.0.0.1", 25556);
            a.GetStream().Write(H.Msg(4, "T"), 0, H.Msg(4, "T").Length);
            TcpClient sa = auth.AcceptTcpClient();
            int id;
            Assert.Equal(H.Payload("T"), H.Read(sa.GetStream(), out id));
            byte[] m42 = H.Msg(42, (short)1, "127.0.0.3", (short)25560, (byte)1, "T");
            sa.GetStream().Write(m42, 0, m42.Length);
            Assert.Equal(H.Payload((short)1, "127.0.0.1", (short)25557, (byte)1, "T"), H.Read(a.GetStream(), out id));
            Assert.Equal(42, id);

            // world: a client started by the launcher, and this process as a second client
            var g = new GameForm(cfg);
            Relay.Game = g;
            g.SendCommand = Relay.Send;
            g.Show();
            string dir = H.TempDir();
            // The Python client connects to the relay world port and sends header bytes 1, 0xB8
            // (id 110, no length bytes). It then writes everything it receives to a file.
            g.AddClient(H.Script("#!/usr/bin/env python3\nimport socket, sys\ns = socket.create_connection(('127.0.0.1', 25557))\n"
                + "s.sendall(bytes([1, 0xb8]))\nwith open('" + dir + "/recu', 'wb') as f:\n    while True:\n"
                + "        b = s.recv(65536)\n        if not b: break\n        f.write(b); f.flush()\n"), new Account("", "alice", "x"));
            Stream child = world.AcceptTcpClient().GetStream();
            H.Read(child, out id);
            Assert.Equal(110, id);
            // the lone session's PID is known: a command for another PID does not reach it
            Assert.False(Relay.Send(Process.GetCurrentProcess().Id, ".banque"));
            var own = new TcpClient("127.0.0.1", 25557);
            Stream mine = world.AcceptTcpClient().GetStream();

            // Msg(16021, (byte)1) is 4 bytes: 2 header bytes, 1 length byte and 1 payload byte.
            byte[] toChild = H.Msg(16021, (byte)1).Concat(H.Msg(153, 77, (byte)50, "H\u00e9ro", (short)0)).Concat(H.Msg(714, 77, 30000)).ToArray();
            child.Write(toChild, 0, toChild.Length);
            Button hero = null;
            H.Until(() => (hero = H.All(g).OfType<Button>().FirstOrDefault(b => b.Text.StartsWith("1. "))) != null && hero.Text == "1. \u2694 H\u00e9ro (50)");
            Assert.True(H.All(g).OfType<Button>().Single(b => b.Text == "Admin").Visible);
            string recu = Path.Combine(dir, "recu");
            H.Until(() => File.Exists(recu) && new FileInfo(recu).Length == toChild.Length - 4);
            // The child receives everything but those first 4 bytes, so the 16021 message stays
            // with the launcher while 153 and 714 pass through.
            Assert.Equal(toChild.Skip(4).ToArray(), File.ReadAllBytes(recu));

            // This process now has its own connection, so the command goes there as message 861:
            // the text followed by a zero byte.
            Assert.True(Relay.Send(Process.GetCurrentProcess().Id, ".banque"));
            Assert.Equal(H.Payload(".banque", (byte)0), H.Read(mine, out id));
            Assert.Equal(861, id);
            // RunCommand reaches the launched client's connection, also as message 861.
            g.RunCommand(".heros tous");
            Assert.Equal(H.Payload(".heros tous", (byte)0), H.Read(child, out id));
            Assert.Equal(861, id);
            own.Close();
            g.Close();
            // Relay.Game is static, so it is cleared for later tests.
            Relay.Game = null;
        }
    }
}
