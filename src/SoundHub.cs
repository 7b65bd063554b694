/*
 * Opens two loopback-only listeners; a connection on enginePort becomes the single Reg socket and
 * every connection on clientPort joins the client list. Each accepted socket gets its own
 * background Pump thread. The lock sync guards reg, clients, pending and started.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Dofus210Launcher {
    // relais de son local : ce que les clients envoient part vers le Reg
    // (mis en attente tant qu'il n'est pas connecte), ce que le Reg dit part vers tous les clients
    static class SoundHub {
        static readonly object sync = new object();
        static readonly List<Socket> clients = new List<Socket>();
        /// <summary>
        /// Client data waits here while no Reg is connected. It is capped at 2000 chunks, and
        /// anything past that is dropped.
        /// </summary>
        static readonly List<byte[]> pending = new List<byte[]>();
        static Socket reg;
        static bool started;
        public static void Start(int enginePort, int clientPort) {
            // Setting started under the lock lets only one of several concurrent Start calls go
            // on.
            lock (sync) { if (started) return; started = true; }
            TcpListener engine = null;
            try {
                // The engine listener is kept so it can be stopped if the client port then fails.
                engine = Accept(enginePort, true);
                Accept(clientPort, false);
                Log.Write("connexion.log", "son : hub actif (" + enginePort + "/" + clientPort + ")");
            } catch (Exception ex) {
                // un port pris : rien ne reste ouvert, le prochain Start reessaie
                if (engine != null) engine.Stop();
                lock (sync) started = false;
                Log.Write("connexion.log", "son : hub impossible : " + ex.Message);
            }
        }
        /// <summary>
        /// Returns the started listener at once. The accept thread loops until AcceptSocket throws,
        /// for example once the listener is stopped.
        /// </summary>
        static TcpListener Accept(int port, bool isReg) {
            TcpListener l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            new Thread(delegate() {
                while (true) {
                    Socket s;
                    try { s = l.AcceptSocket(); } catch { break; }
                    // un pair qui ne lit plus fait echouer l'envoi au bout de 2 s et il est lache,
                    // au lieu de bloquer le hub entier sous le verrou
                    s.SendTimeout = 2000;
                    lock (sync) {
                        if (isReg) {
                            // A new Reg replaces the old one; closing the old socket makes its
                            // Pump end.
                            try { if (reg != null) reg.Close(); } catch { }
                            reg = s;
                            // Queued chunks are flushed in arrival order. The queue is cleared
                            // even if a send fails partway.
                            try { foreach (byte[] b in pending) s.Send(b); } catch { }
                            pending.Clear();
                        } else clients.Add(s);
                    }
                    Log.Write("connexion.log", "son : " + (isReg ? "Reg" : "client") + " connecte");
                    new Thread(delegate() { Pump(s, isReg); }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return l;
        }
        /// <summary>
        /// Copies each received chunk so buf can be reused. Reg data goes to every client, and
        /// client data goes to Reg or into pending. The loop ends on a zero-byte read or an error,
        /// and then the socket removes itself.
        /// </summary>
        static void Pump(Socket from, bool isReg) {
            byte[] buf = new byte[65536];
            try {
                while (true) {
                    int n = from.Receive(buf);
                    if (n <= 0) break;
                    byte[] copy = new byte[n];
                    Buffer.BlockCopy(buf, 0, copy, 0, n);
                    lock (sync) {
                        if (isReg) {
                            // Iterating a snapshot allows failed clients to be removed inside the
                            // loop.
                            foreach (Socket c in clients.ToArray()) { try { c.Send(copy); } catch { clients.Remove(c); } }
                        } else if (reg != null && reg.Connected) {
                            try { reg.Send(copy); } catch { reg.Close(); reg = null; }
                        } else if (pending.Count < 2000) {
                            pending.Add(copy);
                        }
                    }
                }
            } catch { }
            lock (sync) {
                // reg is cleared only if it is still this socket, because a newer Reg may already
                // have replaced it.
                if (isReg) { if (reg == from) reg = null; } else clients.Remove(from);
            }
            try { from.Close(); } catch { }
        }
    }
}
