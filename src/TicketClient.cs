/*
 * Gets a login ticket from TicketUrl in two form POSTs. The first asks for a nonce for the login.
 * The second sends a proof built from that nonce and a hash of the password, and the reply carries
 * the ticket.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Dofus210Launcher
{
    // demande un ticket de connexion au serveur
    static class TicketClient
    {
        static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder();
            // Lowercase, two hex digits per byte.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        static string Post(string url, string data)
        {
            using (WebClient w = new WebClient())
            {
                w.Encoding = Encoding.UTF8;
                w.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                return w.UploadString(url, data);
            }
        }

        /// <summary>
        /// Returns the ticket, or null with err set. The server's error text or the exception
        /// message ends up in err.
        /// </summary>
        public static string Get(Config cfg, Account a, out string err)
        {
            err = null;
            try
            {
                string login = Uri.EscapeDataString(a.User);
                string resp = Post(cfg.TicketUrl, "action=nonce&login=" + login);
                // Success replies start with "OK:"; otherwise err takes the reply from its fifth
                // character on, or the whole reply if it has four characters or fewer.
                if (!resp.StartsWith("OK:"))
                {
                    err = resp.Length > 4 ? resp.Substring(4) : resp;
                    return null;
                }
                string nonce = resp.Substring(3).Trim();
                string inner;
                using (MD5 md5 = MD5.Create())
                    inner = Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(a.Password)));
                string proof;
                using (SHA256 sh = SHA256.Create())
                    proof = Hex(sh.ComputeHash(Encoding.UTF8.GetBytes(nonce + inner)));
                resp = Post(cfg.TicketUrl, "action=ticket&login=" + login + "&nonce=" + nonce +
                    "&proof=" + proof);
                if (!resp.StartsWith("OK:"))
                {
                    err = resp.Length > 4 ? resp.Substring(4) : resp;
                    return null;
                }
                return resp.Substring(3).Trim();
            }
            catch (Exception ex)
            {
                // Any exception from either request, including an HTTP error status, ends up here.
                err = "site de connexion injoignable (" + ex.Message + ")";
                return null;
            }
        }
    }
}
