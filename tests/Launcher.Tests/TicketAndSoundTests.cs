/*
 * Checks the ticket client against a local HttpListener that acts as the ticket site, and checks
 * that the sound hub relays bytes between game clients and an engine connection. The first test
 * covers success, a rejected password and an unreachable site. The second test covers bytes queued
 * before the engine connects and replies sent to every client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Dofus210Launcher.Tests
{
    public class TicketAndSoundTests
    {
        /// <summary>
        /// Lowercase hex with no separators, e.g. bytes {0xAB, 0x01} give "ab01".
        /// </summary>
        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

        // a ticket site: nonce, then the ticket against sha256(nonce + md5(password))
        static void Site(HttpListener h, string password)
        {
            // A background thread, so it cannot keep the test process alive; once the listener is
            // stopped, GetContext throws and the empty catch ends the loop.
            new Thread(delegate ()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext ctx = h.GetContext();
                        string body = new StreamReader(ctx.Request.InputStream).ReadToEnd(), answer;
                        // A body starting with action=nonce always gets the fixed nonce; every
                        // other body is treated as the ticket request.
                        if (body.StartsWith("action=nonce")) answer = "OK:n0nce";
                        else
                        {
                            string inner = Hex(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(password)));
                            string proof = Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("n0nce" + inner)));
                            // The proof must be the last field of the body and match the SHA-256
                            // of the nonce followed by the MD5 hex of the password.
                            answer = body.EndsWith("&proof=" + proof) ? "OK:tk42" : "ERR:mot de passe incorrect";
                        }
                        byte[] b = Encoding.UTF8.GetBytes(answer);
                        ctx.Response.OutputStream.Write(b, 0, b.Length);
                        ctx.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void TicketComesFromTheSiteOrGivesItsReason()
        {
            var h = new HttpListener();
            h.Prefixes.Add("http://127.0.0.1:28080/");
            h.Start();
            Site(h, "secret");
            var cfg = new Config { TicketUrl = "http://127.0.0.1:28080/ticket.php" };
            string err;
            Assert.Equal("tk42", TicketClient.Get(cfg, new Account("", "alice", "secret"), out err));
            // A rejected password gives null, and err holds the site's text after "ERR:".
            Assert.Null(TicketClient.Get(cfg, new Account("", "alice", "faux"), out err));
            Assert.Equal("mot de passe incorrect", err);
            h.Stop();
            // With the listener stopped, the site cannot be reached, and err must say so.
            Assert.Null(TicketClient.Get(cfg, new Account("", "alice", "secret"), out err));
            Assert.Contains("injoignable", err);
        }

        [Fact]
        public void SoundHubQueuesForTheEngineAndBroadcastsItsAnswers()
        {
            SoundHub.Start(GameForm.RegPort, GameForm.RegClientPort);
            var c1 = new TcpClient("127.0.0.1", GameForm.RegClientPort);
            var c2 = new TcpClient("127.0.0.1", GameForm.RegClientPort);
            c1.GetStream().Write(new byte[] { 1, 2 }, 0, 2);
            // The pause lets the hub queue c1's bytes before the engine connects, so they must be
            // delivered when it does.
            Thread.Sleep(300);
            var engine = new TcpClient("127.0.0.1", GameForm.RegPort);
            Assert.Equal(new byte[] { 1, 2 }, H.Bytes(engine.GetStream(), 2));
            engine.GetStream().Write(new byte[] { 9 }, 0, 1);
            // A single engine byte must reach both clients, not only the one that sent data.
            Assert.Equal(9, c1.GetStream().ReadByte());
            Assert.Equal(9, c2.GetStream().ReadByte());
            c1.Close(); c2.Close(); engine.Close();
        }
    }
}
