// Stand-in for a Siemens S7 PLC: answers S7 over ISO-on-TCP (connect, setup communication, read
// var, write var, DB block info) from areas I, Q, M, T, C and the configured DBs held in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using S7.Net;

namespace PlcSim
{
    public class PlcServer
    {
        readonly IPAddress address;
        TcpListener listener;
        readonly Dictionary<int, byte[]> blocks = new Dictionary<int, byte[]>();
        readonly List<TcpClient> clients = new List<TcpClient>();
        public readonly Dictionary<int, byte[]> Areas = new Dictionary<int, byte[]>
        {
            { (int)DataType.Input, new byte[256] }, { (int)DataType.Output, new byte[256] }, { (int)DataType.Memory, new byte[256] },
            { (int)DataType.Timer, new byte[512] }, { (int)DataType.Counter, new byte[512] },
        };

        public PlcServer(IPAddress address, IDictionary<int, int> dbSizes)
        {
            foreach (var db in dbSizes) blocks[db.Key] = new byte[db.Value];
            this.address = address;
        }

        public byte[] DB(int number) => blocks[number];

        public void Start()
        {
            listener = new TcpListener(address, S7Wire.Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() =>
            {
                try { for (;;) { TcpClient c = listener.AcceptTcpClient(); lock (clients) clients.Add(c); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients) { foreach (var c in clients) c.Close(); clients.Clear(); }
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream s = client.GetStream();
                    for (byte[] f; (f = S7Wire.Receive(s)) != null;)
                    {
                        if (f[1] == 0xE0) { S7Wire.Send(s, S7Wire.Cotp(0xD0, (f[13] << 8) | f[14])); continue; }
                        S7Wire.Split(f, out byte[] param, out byte[] data);
                        S7Wire.Send(s, f[4] == 7 ? BlockInfo(data) : Job(param, data));
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        byte[] Job(byte[] p, byte[] data)
        {
            // Setup communication is answered by echoing the request's parameters, so any PDU size
            // asked for is granted; a real S7 CPU may answer with a smaller one.
            if (p[0] == 0xF0) return S7Wire.Pdu(3, p, new byte[0]);
            if ((p[0] != 4 && p[0] != 5) || p.Length < 14) return S7Wire.Pdu(3, new byte[0], new byte[0], 0x8104);
            // Only the first item of a request is served, and the reply always carries one item; a
            // real CPU handles several items in one read or write request.
            int count = S7Wire.Word(p, 6), db = S7Wire.Word(p, 8), area = p[10];
            int start = ((p[11] << 16) | (p[12] << 8) | p[13]) / 8;
            bool write = p[0] == 5;
            Console.WriteLine("{0} {1} {2} start {3} length {4}", write ? "write" : "read", (DataType)area, db, start, count);
            byte[] mem = area == (int)DataType.DataBlock ? (blocks.TryGetValue(db, out var b) ? b : null) : (Areas.TryGetValue(area, out var a) ? a : null);
            byte code = mem == null ? (byte)10 : start + count > mem.Length ? (byte)5 : (byte)0xFF;
            byte[] reply = { p[0], 1 };
            if (code != 0xFF) return S7Wire.Pdu(3, reply, write ? new[] { code } : new byte[] { code, 0, 0, 0 });
            lock (mem)
            {
                if (write) { Array.Copy(data, 4, mem, start, count); return S7Wire.Pdu(3, reply, new[] { code }); }
                return S7Wire.Pdu(3, reply, S7Wire.DataItem(code, mem, start, count));
            }
        }

        // Userdata block info: only DBs ('A', 0x41) are known; MC7 size is the DB's size.
        byte[] BlockInfo(byte[] d)
        {
            int number = int.Parse(System.Text.Encoding.ASCII.GetString(d, 6, 5));
            Console.WriteLine("blockinfo {0:X2} {1}", d[5], number);
            byte[] param = { 0, 1, 0x12, 8, 0x12, 0x83, 3, 1, 0, 0, 0, 0 };
            if (d[5] != 0x41 || !blocks.TryGetValue(number, out byte[] mem)) return S7Wire.Pdu(7, param, new byte[] { 10, 0, 0, 0 });
            int size = mem.Length;
            byte[] info = { 0x41, 5, 1, (byte)(number >> 8), (byte)number, 0, 0, (byte)((size + 36) >> 8), (byte)(size + 36),
                (byte)(size >> 8), (byte)size, 0, 0, 0, 0, 0, 0, 1 };
            byte[] r = new byte[info.Length + 4];
            r[0] = 0xFF; r[1] = 9; r[3] = (byte)info.Length;
            info.CopyTo(r, 4);
            return S7Wire.Pdu(7, param, r);
        }
    }
}
