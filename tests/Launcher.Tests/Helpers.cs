/*
 * Shared test helpers: temporary folders, shell-script clients, a UI pump with a timeout, and
 * lookup of forms and controls. They also encode and decode the two wire formats, length-prefixed
 * launcher messages and NUL-terminated text packets. Test parallelization is turned off for the
 * assembly, because tests share launcher.ini, the user settings file, fixed ports and
 * Application.OpenForms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dofus210Launcher.Tests
{
    static class H
    {
        /// <summary>
        /// This is the same launcher.ini that Config.Load layers under the user settings.
        /// </summary>
        public static string LauncherIni { get { return Path.Combine(Config.BaseDir, "launcher.ini"); } }

        public static string TempDir()
        {
            // A GUID in N format makes each folder name unique.
            string d = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // an executable script standing for the game client
        public static string Script(string body)
        {
            string path = Path.Combine(TempDir(), "client");
            File.WriteAllText(path, body);
            // chmod makes the script runnable, so these helpers need a Unix-like system with chmod
            // on the path.
            System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        public static string SleepingClient() { return Script("#!/bin/sh\nexec sleep 60\n"); }

        // pumps the UI thread until the condition holds
        public static void Until(Func<bool> cond)
        {
            // Fails after ten seconds. DoEvents lets queued UI messages and timers run between
            // checks.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!cond())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static IEnumerable<Control> All(Control c)
        {
            // Depth-first: each control is yielded before its children.
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (Control y in All(x)) yield return y;
            }
        }

        /// <summary>
        /// Returns the most recently opened form of that type, or null if none is open.
        /// </summary>
        public static T Form<T>() where T : Form { return Application.OpenForms.OfType<T>().LastOrDefault(); }

        // launcher message: u16 (id << 2 | n), n length bytes, payload
        public static byte[] Msg(int id, params object[] fields)
        {
            var b = new MemoryStream();
            // A string is a u16 byte length plus UTF-8 bytes, a byte is one byte, and a short is
            // two. An int is two big-endian shorts, high half first.
            foreach (object f in fields)
            {
                if (f is string) { byte[] t = Encoding.UTF8.GetBytes((string)f); U16(b, t.Length); b.Write(t, 0, t.Length); }
                else if (f is byte) b.WriteByte((byte)f);
                else if (f is short) U16(b, (short)f);
                else { int i = (int)f; U16(b, i >> 16); U16(b, i); }
            }
            byte[] p = b.ToArray();
            // A negative id returns only the payload; Payload relies on this.
            if (id < 0) return p;
            var m = new MemoryStream();
            // n is the number of length bytes after the header: none for an empty payload, one
            // below 256, two otherwise. For example, Msg(4, "T") has payload 00 01 54 and header
            // 4<<2|1 = 0x0011, giving 00 11 03 00 01 54.
            int n = p.Length == 0 ? 0 : p.Length < 256 ? 1 : 2;
            U16(m, id << 2 | n);
            if (n == 2) m.WriteByte((byte)(p.Length >> 8));
            if (n > 0) m.WriteByte((byte)p.Length);
            m.Write(p, 0, p.Length);
            return m.ToArray();
        }

        static void U16(Stream s, int v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        public static byte[] Payload(params object[] fields) { return Msg(-1, fields); }

        public static byte[] Read(Stream s, out int id)
        {
            byte[] h = Bytes(s, 2);
            // The low two bits of the header count the length bytes that follow, and the rest is
            // the id.
            id = (h[0] << 8 | h[1]) >> 2;
            int len = 0;
            foreach (byte x in Bytes(s, h[1] & 3)) len = len << 8 | x;
            return Bytes(s, len);
        }

        public static byte[] Bytes(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0; got < n; )
            {
                int r = s.Read(b, got, n - got);
                // A stream that closes early raises EndOfStreamException instead of returning a
                // short array.
                if (r <= 0) throw new EndOfStreamException();
                got += r;
            }
            return b;
        }

        public static string Packet(Stream s)
        {
            var b = new List<byte>();
            int x;
            while ((x = s.ReadByte()) > 0) b.Add((byte)x);
            return Encoding.UTF8.GetString(b.ToArray());
        }

        public static void Packet(Stream s, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text + "\0");
            s.Write(b, 0, b.Length);
        }
    }
}
