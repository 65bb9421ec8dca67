// Stand-in: the S7 over ISO-on-TCP framing (TPKT, COTP, S7 PDUs) shared by the S7.Net and Sharp7
// replacements and by the PLC stand-in in PlcSim. Written for this project; not the libraries' code.
using System;
using System.IO;
using System.Net.Sockets;

namespace S7.Net
{
    internal static class S7Wire
    {
        public const int Port = 102;
        public const int MaxChunk = 900;   // payload per request within the negotiated 960-byte PDU

        public static void Send(Stream s, byte[] cotpAndPdu)
        {
            byte[] f = new byte[cotpAndPdu.Length + 4];
            f[0] = 3; f[2] = (byte)(f.Length >> 8); f[3] = (byte)f.Length;
            cotpAndPdu.CopyTo(f, 4);
            s.Write(f, 0, f.Length);
        }

        // Returns the COTP header and what follows it; null when the peer closed the connection.
        public static byte[] Receive(Stream s)
        {
            byte[] h = new byte[4];
            if (!Fill(s, h)) return null;
            byte[] b = new byte[((h[2] << 8) | h[3]) - 4];
            return Fill(s, b) ? b : null;
        }

        static bool Fill(Stream s, byte[] b)
        {
            for (int n = 0, r; n < b.Length; n += r)
                if ((r = s.Read(b, n, b.Length - n)) <= 0) return false;
            return true;
        }

        // COTP connection request (0xE0) or confirm (0xD0) with the TSAPs and a 1024-byte TPDU.
        public static byte[] Cotp(byte code, int remoteTsap) =>
            new byte[] { 17, code, 0, 0, 0, 1, 0, 0xC1, 2, 1, 0, 0xC2, 2, (byte)(remoteTsap >> 8), (byte)remoteTsap, 0xC0, 1, 10 };

        // COTP data header plus an S7 PDU: job (1), ack-data (3, with error class and code) or userdata (7).
        public static byte[] Pdu(byte rosctr, byte[] param, byte[] data, int error = 0)
        {
            int h = rosctr == 3 ? 12 : 10;
            byte[] p = new byte[3 + h + param.Length + data.Length];
            p[0] = 2; p[1] = 0xF0; p[2] = 0x80;
            p[3] = 0x32; p[4] = rosctr;
            p[8] = 1;
            p[9] = (byte)(param.Length >> 8); p[10] = (byte)param.Length;
            p[11] = (byte)(data.Length >> 8); p[12] = (byte)data.Length;
            if (h == 12) { p[13] = (byte)(error >> 8); p[14] = (byte)error; }
            param.CopyTo(p, 3 + h);
            data.CopyTo(p, 3 + h + param.Length);
            return p;
        }

        // Splits a received frame into parameter and data parts; the S7 header starts at offset 3.
        public static void Split(byte[] f, out byte[] param, out byte[] data)
        {
            int h = f[4] == 3 || f[4] == 2 ? 12 : 10;
            int pl = (f[9] << 8) | f[10], dl = (f[11] << 8) | f[12];
            param = new byte[pl]; data = new byte[dl];
            Array.Copy(f, 3 + h, param, 0, pl);
            Array.Copy(f, 3 + h + pl, data, 0, dl);
        }

        // One read or write var item: area, DB, byte start (sent as a bit address), byte count.
        public static byte[] Item(byte function, int area, int db, int start, int count)
        {
            int bit = start * 8;
            return new byte[] { function, 1, 0x12, 10, 0x10, 2, (byte)(count >> 8), (byte)count,
                (byte)(db >> 8), (byte)db, (byte)area, (byte)(bit >> 16), (byte)(bit >> 8), (byte)bit };
        }

        public static TcpClient Connect(string ip, int rack, int slot)
        {
            TcpClient c = new TcpClient();
            try
            {
                if (!c.ConnectAsync(ip, Port).Wait(3000)) throw new IOException("No answer from " + ip + ":" + Port);
            }
            catch (AggregateException e)
            {
                c.Close();
                throw new IOException("No PLC at " + ip + ":" + Port + ": " + e.InnerException.Message);
            }
            NetworkStream s = c.GetStream();
            s.ReadTimeout = 5000;
            Send(s, Cotp(0xE0, 0x0100 | (rack * 0x20 + slot)));
            byte[] cc = Receive(s);
            if (cc == null || cc[1] != 0xD0) { c.Close(); throw new IOException("ISO connection refused"); }
            byte[] r = Exchange(c, Pdu(1, new byte[] { 0xF0, 0, 0, 1, 0, 1, 3, 0xC0 }, new byte[0]));
            if (r[13] != 0 || r[14] != 0) { c.Close(); throw new IOException("PDU negotiation refused"); }
            return c;
        }

        // One request and its answer; the lock lets both clients share one connection.
        public static byte[] Exchange(TcpClient c, byte[] frame)
        {
            lock (c)
            {
                try
                {
                    Stream s = c.GetStream();
                    Send(s, frame);
                    byte[] r = Receive(s);
                    if (r == null) throw new IOException("Connection closed by the PLC");
                    return r;
                }
                catch { c.Close(); throw; }
            }
        }

        // Reads or writes count bytes in chunks; returns 0 or the PLC's item return code.
        public static int Transfer(TcpClient c, bool write, int area, int db, int start, byte[] buffer, int count)
        {
            for (int done = 0; done < count;)
            {
                int n = Math.Min(MaxChunk, count - done);
                byte[] data = write ? DataItem(0, buffer, done, n) : new byte[0];
                byte[] r = Exchange(c, Pdu(1, Item(write ? (byte)5 : (byte)4, area, db, start + done, n), data));
                Split(r, out _, out byte[] rd);
                if (rd.Length == 0) return 0x8000 | r[14];
                if (rd[0] != 0xFF) return rd[0];
                if (!write) Array.Copy(rd, 4, buffer, done, n);
                done += n;
            }
            return 0;
        }

        // Block info through a userdata request (function group 3, subfunction 3); the answer's
        // data carry type, language, flags, number, load size, MC7 size, local data, SBB length,
        // checksum and version.
        public static int BlockInfo(TcpClient c, int type, int number, out byte[] info)
        {
            info = null;
            string n = number.ToString("00000");
            byte[] d = { 0xFF, 9, 0, 8, 0x30, (byte)type, (byte)n[0], (byte)n[1], (byte)n[2], (byte)n[3], (byte)n[4], 0x41 };
            byte[] r = Exchange(c, Pdu(7, new byte[] { 0, 1, 0x12, 4, 0x11, 0x43, 3, 0 }, d));
            Split(r, out _, out byte[] rd);
            if (rd.Length < 4 || rd[0] != 0xFF) return rd.Length > 0 ? rd[0] : 0x8000;
            info = new byte[rd.Length - 4];
            Array.Copy(rd, 4, info, 0, info.Length);
            return 0;
        }

        // A data item: return code, transport size 4 (length in bits), length, then the bytes.
        public static byte[] DataItem(byte code, byte[] source, int offset, int count)
        {
            byte[] d = new byte[count + 4];
            d[0] = code; d[1] = 4; d[2] = (byte)((count * 8) >> 8); d[3] = (byte)(count * 8);
            Array.Copy(source, offset, d, 4, count);
            return d;
        }

        public static int Word(byte[] b, int i) => (b[i] << 8) | b[i + 1];
    }
}
