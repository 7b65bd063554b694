// Message framing of the game's binary protocol, shared by the two stand-ins (stubs/server and
// stubs/client): u16 header (id << 2 | n), n bytes of length, then the payload.
using System.IO;
using System.Text;

static class Wire {
    public static void Write(Stream s, int id, byte[] payload) {
        int n = payload.Length == 0 ? 0 : payload.Length < 0x100 ? 1 : payload.Length < 0x10000 ? 2 : 3;
        MemoryStream m = new MemoryStream();
        m.WriteByte((byte)((id << 2 | n) >> 8)); m.WriteByte((byte)(id << 2 | n));
        for (int i = n - 1; i >= 0; i--) m.WriteByte((byte)(payload.Length >> (8 * i)));
        m.Write(payload, 0, payload.Length);
        s.Write(m.ToArray(), 0, (int)m.Length);
    }

    public static byte[] Read(Stream s, out int id) {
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
            if (r <= 0) throw new EndOfStreamException("connexion fermee");
            got += r;
        }
        return b;
    }

    public static string RU(byte[] d, ref int p) { int n = (d[p] << 8) | d[p + 1]; string s = Encoding.UTF8.GetString(d, p + 2, n); p += 2 + n; return s; }
}
