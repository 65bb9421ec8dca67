// Stand-in for the S7.Net library (S7netplus), which no registry serves here: the members the
// control calls, written from its callers. It talks S7 to a PLC (or to stubs/PlcSim) through S7Wire.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace S7.Net
{
    public enum CpuType { S7200 = 0, Logo0BA8 = 1, S7300 = 10, S7400 = 20, S71200 = 30, S71500 = 40 }

    // Values are the S7 area codes.
    public enum DataType { Input = 0x81, Output = 0x82, Memory = 0x83, DataBlock = 0x84, Timer = 0x1D, Counter = 0x1C }

    public enum VarType { Bit, Byte, Word, DWord, Int, DInt, Real, String, StringEx, Timer, Counter }

    public class Plc
    {
        public CpuType CPU { get; }
        public string IP { get; }
        public short Rack { get; }
        public short Slot { get; }
        public TcpClient TcpClient { get; private set; }

        public Plc(CpuType cpu, string ip, short rack, short slot)
        {
            CPU = cpu; IP = ip; Rack = rack; Slot = slot;
        }

        public void Open() => TcpClient = S7Wire.Connect(IP, Rack, Slot);

        public void Close() => TcpClient?.Close();

        public bool IsConnected => TcpClient?.Client != null && TcpClient.Client.Connected;

        /// <summary>
        /// The whole range goes out in one request, and a refusal throws IOException; S7.Net splits
        /// long reads into PDU-sized requests and reports failures as PlcException.
        /// </summary>
        public byte[] ReadBytes(DataType dataType, int db, int startByteAdr, int count)
        {
            byte[] b = new byte[count];
            Check(S7Wire.Transfer(Link(), false, (int)dataType, db, startByteAdr, b, count), dataType, db, startByteAdr, count);
            return b;
        }

        public void WriteBytes(DataType dataType, int db, int startByteAdr, byte[] value) =>
            Check(S7Wire.Transfer(Link(), true, (int)dataType, db, startByteAdr, value, value.Length), dataType, db, startByteAdr, value.Length);

        TcpClient Link() => IsConnected ? TcpClient : throw new IOException("Not connected to " + IP);

        static void Check(int code, DataType dt, int db, int start, int count)
        {
            if (code != 0)
                throw new IOException(string.Format("PLC refused {0} {1} from {2}, {3} bytes: code 0x{4:X2}", dt, db, start, count, code));
        }

        public int VarTypeToByteLength(VarType varType, int varCount = 1, int bitAdr = 0)
        {
            switch (varType)
            {
                case VarType.Bit: return (bitAdr + varCount + 7) / 8;
                case VarType.Byte: return varCount;
                case VarType.String: return varCount;
                case VarType.StringEx: return varCount + 2;
                case VarType.Word: case VarType.Int: case VarType.Timer: case VarType.Counter: return varCount * 2;
                default: return varCount * 4;
            }
        }

        // One value for a count of 1, an array for more; big-endian as the PLC keeps them.
        public object ParseBytes(VarType varType, byte[] bytes, int varCount, byte bitAdr = 0)
        {
            if (bytes == null || bytes.Length < VarTypeToByteLength(varType, varCount, bitAdr)) return null;
            switch (varType)
            {
                case VarType.Bit:
                    // More than one bit comes back as bool[] here, where S7.Net returns a
                    // BitArray.
                    bool[] bits = Enumerable.Range(bitAdr, varCount).Select(i => (bytes[i / 8] & (1 << (i % 8))) != 0).ToArray();
                    return varCount == 1 ? (object)bits[0] : bits;
                case VarType.Byte:
                    return varCount == 1 ? (object)bytes[0] : bytes.Take(varCount).ToArray();
                case VarType.String:
                    return System.Text.Encoding.ASCII.GetString(bytes, 0, varCount);
                case VarType.StringEx:
                    return System.Text.Encoding.ASCII.GetString(bytes, 2, Math.Min(bytes[1], varCount));
                case VarType.Word: return Many(varCount, 2, i => Sharp7.S7.GetUIntAt(bytes, i));
                case VarType.Int: return Many(varCount, 2, i => Sharp7.S7.GetIntAt(bytes, i));
                case VarType.DWord: return Many(varCount, 4, i => Sharp7.S7.GetUDIntAt(bytes, i));
                case VarType.DInt: return Many(varCount, 4, i => Sharp7.S7.GetDIntAt(bytes, i));
                case VarType.Real: return Many(varCount, 4, i => Sharp7.S7.GetRealAt(bytes, i));
                case VarType.Counter: return Many(varCount, 2, i => (ushort)Bcd(S7Wire.Word(bytes, i) & 0xFFF));
                case VarType.Timer:
                    // S7 timer: time base in bits 12-13 (10 ms, 100 ms, 1 s, 10 s), three BCD digits.
                    return Many(varCount, 2, i => Bcd(S7Wire.Word(bytes, i) & 0xFFF) * new[] { 0.01, 0.1, 1, 10 }[(bytes[i] >> 4) & 3]);
            }
            return null;
        }

        static object Many<T>(int count, int size, Func<int, T> at)
        {
            T[] r = Enumerable.Range(0, count).Select(i => at(i * size)).ToArray();
            return count == 1 ? (object)r[0] : r;
        }

        static int Bcd(int v) => (v >> 8) * 100 + ((v >> 4) & 15) * 10 + (v & 15);
    }
}

namespace S7.Net.Types
{
    public static class Bit
    {
        public static BitArray ToBitArray(byte[] bytes) => new BitArray(bytes);
    }
}
