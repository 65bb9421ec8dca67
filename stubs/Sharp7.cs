// Stand-in for the Sharp7 library, which no registry serves here: the client and the S7 buffer
// helpers that the control calls, written from its callers. It talks S7 through S7.Net.S7Wire.
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using S7.Net;

namespace Sharp7
{
    public class S7Client
    {
        public struct S7BlockInfo
        {
            public int BlkType, BlkNumber, BlkLang, BlkFlags, MC7Size, LoadSize, LocalData, SBBLength, CheckSum, Version;
            public string CodeDate, IntfDate, Author, Family, Header;
        }

        public const int Block_DB = 0x41;

        public const int errTCPConnectionFailed = 0x00010000;
        public const int errTCPNotConnected = 0x00090000;
        public const int errCliAddressOutOfRange = 0x00900000;
        public const int errCliItemNotAvailable = 0x00A00000;
        public const int errCliFunctionRefused = 0x02100000;

        TcpClient link;

        public S7Client() { }

        // Works over a connection that is already open and negotiated (Plc.Open).
        public S7Client(TcpClient client) { link = client; }

        public int ExecutionTime { get; private set; }

        public bool Connected => link?.Client != null && link.Client.Connected;

        public int ConnectTo(string address, int rack, int slot) =>
            Timed(() => { link = S7Wire.Connect(address, rack, slot); return 0; }, errTCPConnectionFailed);

        public int Disconnect()
        {
            link?.Close();
            return 0;
        }

        /// <summary>
        /// The whole size goes out in one request; Sharp7's DBRead splits larger areas into
        /// PDU-sized requests.
        /// </summary>
        public int DBRead(int dbNumber, int start, int size, byte[] buffer) =>
            Timed(() => Code(S7Wire.Transfer(link, false, (int)DataType.DataBlock, dbNumber, start, buffer, size)), errTCPNotConnected);

        public int GetAgBlockInfo(int blockType, int blockNum, ref S7BlockInfo info)
        {
            byte[] b = null;
            int r = Timed(() => Code(S7Wire.BlockInfo(link, blockType, blockNum, out b)), errTCPNotConnected);
            if (r != 0) return r;
            info.BlkType = b[0]; info.BlkLang = b[1]; info.BlkFlags = b[2];
            info.BlkNumber = S7Wire.Word(b, 3);
            info.LoadSize = S7.GetDIntAt(b, 5);
            info.MC7Size = S7Wire.Word(b, 9);
            info.LocalData = S7Wire.Word(b, 11);
            info.SBBLength = S7Wire.Word(b, 13);
            info.CheckSum = S7Wire.Word(b, 15);
            info.Version = b[17];
            // CodeDate and IntfDate are today's date and Author, Family and Header are empty here,
            // whereas Sharp7 fills them from the block header the CPU returns.
            info.CodeDate = info.IntfDate = DateTime.Today.ToString("yyyy/MM/dd");
            info.Author = info.Family = info.Header = "";
            return 0;
        }

        public string ErrorText(int error)
        {
            switch (error)
            {
                case 0: return "OK";
                case errTCPConnectionFailed: return "TCP : Connection failed";
                case errTCPNotConnected: return "TCP : Not connected";
                case errCliAddressOutOfRange: return "CPU : Address out of range";
                case errCliItemNotAvailable: return "CPU : Item not available";
                case errCliFunctionRefused: return "CPU : Function refused by CPU";
                default: return "CPU : Unknown error (0x" + error.ToString("X") + ")";
            }
        }

        int Timed(Func<int> action, int failure)
        {
            Stopwatch w = Stopwatch.StartNew();
            int r;
            try { r = Connected || link == null ? action() : failure; }
            catch (Exception) { r = failure; }
            ExecutionTime = (int)w.ElapsedMilliseconds;
            return r;
        }

        // PLC item return codes: 5 address out of range, 10 object does not exist.
        static int Code(int plc) => plc == 0 ? 0 : plc == 5 ? errCliAddressOutOfRange : plc == 10 ? errCliItemNotAvailable : errCliFunctionRefused;
    }

    // Buffer helpers; multi-byte values in S7's big-endian order.
    public static class S7
    {
        /// <summary>
        /// A bit number above 7 moves on into the following bytes here, so bit 9 tests bit 1 of
        /// buffer[pos + 1]; Sharp7 clamps the bit number to 0–7.
        /// </summary>
        public static bool GetBitAt(byte[] buffer, int pos, int bit) => (buffer[pos + bit / 8] & (1 << (bit % 8))) != 0;

        public static void SetBitAt(ref byte[] buffer, int pos, int bit, bool value)
        {
            byte mask = (byte)(1 << bit);
            buffer[pos] = (byte)(value ? buffer[pos] | mask : buffer[pos] & ~mask);
        }

        public static void SetUSIntAt(byte[] buffer, int pos, byte value) => buffer[pos] = value;

        public static short GetIntAt(byte[] buffer, int pos) => (short)GetUIntAt(buffer, pos);
        public static void SetIntAt(byte[] buffer, int pos, short value) => SetUIntAt(buffer, pos, (ushort)value);
        public static ushort GetUIntAt(byte[] buffer, int pos) => (ushort)((buffer[pos] << 8) | buffer[pos + 1]);

        public static void SetUIntAt(byte[] buffer, int pos, ushort value)
        {
            buffer[pos] = (byte)(value >> 8);
            buffer[pos + 1] = (byte)value;
        }

        public static int GetDIntAt(byte[] buffer, int pos) => (int)GetUDIntAt(buffer, pos);
        public static void SetDIntAt(byte[] buffer, int pos, int value) => SetUDIntAt(buffer, pos, (uint)value);
        public static uint GetUDIntAt(byte[] buffer, int pos) => ((uint)GetUIntAt(buffer, pos) << 16) | GetUIntAt(buffer, pos + 2);

        public static void SetUDIntAt(byte[] buffer, int pos, uint value)
        {
            SetUIntAt(buffer, pos, (ushort)(value >> 16));
            SetUIntAt(buffer, pos + 2, (ushort)value);
        }

        public static float GetRealAt(byte[] buffer, int pos) => BitConverter.ToSingle(BitConverter.GetBytes(GetUDIntAt(buffer, pos)), 0);
        public static void SetRealAt(byte[] buffer, int pos, float value) => SetUDIntAt(buffer, pos, BitConverter.ToUInt32(BitConverter.GetBytes(value), 0));

        // S7 string: maximum length, current length, then the characters.
        public static string GetStringAt(byte[] buffer, int pos, int size) =>
            Encoding.ASCII.GetString(buffer, pos + 2, Math.Min(Math.Min(buffer[pos + 1], size), buffer.Length - pos - 2));

        public static void SetStringAt(byte[] buffer, int pos, int maxLen, string value)
        {
            int n = Math.Min(value.Length, Math.Min(maxLen, buffer.Length - pos - 2));
            buffer[pos] = (byte)maxLen;
            buffer[pos + 1] = (byte)n;
            Encoding.ASCII.GetBytes(value, 0, n, buffer, pos + 2);
        }
    }
}
