using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Dofus210Launcher.Tests
{
    public class GameLinkTests
    {
        [Fact]
        public void LoginRelayHandsTheGameToGameLinkAndChatHerosOpensTheWindow()
        {
            var login = new TcpListener(IPAddress.Parse("127.0.0.2"), 24444); login.Start();
            var game = new TcpListener(IPAddress.Parse("127.0.0.2"), 24445); game.Start();
            GameLink.StartLoginRelay(new Config { ServerIp = "127.0.0.2", LoginPort = 24444 });
            var g = new GameForm(new Config());
            g.Show();

            NetworkStream c = new TcpClient("127.0.0.1", 24444).GetStream();
            H.Packet(c, "1.29.1\n");
            H.Packet(c, "bob\n#1hash\n");
            NetworkStream s = login.AcceptTcpClient().GetStream();
            Assert.Equal("1.29.1\n", H.Packet(s));
            Assert.Equal("bob\n#1hash\n", H.Packet(s));
            H.Packet(s, "AYK127.0.0.2:24445;tk");
            string ayk = H.Packet(c);
            Assert.StartsWith("AYK127.0.0.1:", ayk);
            Assert.EndsWith(";tk", ayk);

            NetworkStream cg = new TcpClient("127.0.0.1", int.Parse(ayk.Substring(13, ayk.IndexOf(';') - 13))).GetStream();
            NetworkStream sg = game.AcceptTcpClient().GetStream();
            H.Packet(sg, "ASK|5|Bobby|42|1|0");
            Assert.Equal("ASK|5|Bobby|42|1|0", H.Packet(cg));
            // Snapshot pairs the account name from the login packets with the name and level from
            // ASK.
            H.Until(() => GameLink.Snapshot().Any(l => l.Account == "bob" && l.Name == "Bobby" && l.Level == 42));

            H.Packet(cg, "BM*|.heros|\n");
            H.Packet(cg, "BA.suite\n");
            H.Until(() => H.Form<HeroesForm>() != null);
            // The next packet the server sees is BA.suite, which shows the relay kept the .heros
            // chat line.
            Assert.Equal("BA.suite\n", H.Packet(sg));
            H.Form<HeroesForm>().Close();
            g.Close();
        }
    }
}
