/*
 * Models one Siemens S7 PLC variable: its device, data block, byte and bit address, element type
 * and count, plus its current value. A variable is built from a comma-separated line, copied from
 * another variable, or filled through its properties. Setting Value parses text into a typed array
 * held in RawValue, and reading Value formats that array back into comma-joined text. Type selects
 * the branch in parsing, formatting, comparison and sizing, so Type and Size must be set before
 * Value is assigned. SizeInBytes gives the byte span of the variable, S7TypeMap translates the
 * type for the S7.Net library, and Equals compares only the held values.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace OBDAFEN.SiemensPlc {
	public class Variable {
		/// <summary>
		/// Holds the last parse error from the Value setter, prefixed with Name; the setter clears
		/// it first, so an empty string means the latest assignment parsed fully.
		/// </summary>
		public string ErrMsg {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _ErrMsg; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _ErrMsg = value; }
		}
		[DebuggerBrowsable ( DebuggerBrowsableState.Never )]
		private string _ErrMsg;
		/// <summary>
		/// Unknown matches no case in the switches below, so such a variable reads Value as empty,
		/// parses to a null RawValue and sizes as 1 byte.
		/// </summary>
		public enum DataType { Bit, Byte, Int16, UInt16, Int32, UInt32, Float, Double, String, Unknown };
		public string Name {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _Name; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _Name = value; }
		}
		[DebuggerBrowsable ( DebuggerBrowsableState.Never )]
		private string _Name;
		public string Alias {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _Alias; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _Alias = value; }
		}
		[DebuggerBrowsable ( DebuggerBrowsableState.Never )]
		private string _Alias;
		public string Desc {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _Desc; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _Desc = value; }
		}
		[DebuggerBrowsable ( DebuggerBrowsableState.Never )]
		private string _Desc;
		public string Device {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _Device; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _Device = value; }
		}
		[DebuggerBrowsable ( DebuggerBrowsableState.Never )]
		private string _Device;
		public DataType Type {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _Type; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _Type = value; }
		}
		[DebuggerBrowsable ( DebuggerBrowsableState.Never )]
		private DataType _Type;
		public int DB {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _DB; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _DB = value; }
		}
		[DebuggerBrowsable ( DebuggerBrowsableState.Never )]
		private int _DB;
		public int StartAddr {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _StartAddr; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _StartAddr = value; }
		}
		[DebuggerBrowsable ( DebuggerBrowsableState.Never )]
		private int _StartAddr;
		/// <summary>
		/// Bit offset of the first element inside the byte at StartAddr; it matters only for Bit
		/// variables, where SizeInBytes adds it to the bit count.
		/// </summary>
		public byte BitAddr {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _BitAddr; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _BitAddr = value; }
		}
		[DebuggerBrowsable ( DebuggerBrowsableState.Never )]
		private byte _BitAddr;
		public enum StringFormat { NONE, UNICODE, ASCII }
		public StringFormat StringType {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _StringType; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _StringType = value; }
		}
		[DebuggerBrowsable ( DebuggerBrowsableState.Never )]
		private StringFormat _StringType;
		/// <summary>
		/// Element count for Bit and numeric types, and maximum character count for String, where
		/// ParseValue cuts longer text to this length.
		/// </summary>
		public int Size {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _Size; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _Size = value; }
		}
		[DebuggerBrowsable ( DebuggerBrowsableState.Never )]
		private int _Size;
		/// <summary>
		/// The string constructor sets this true even when the line has too few fields to fill
		/// anything else.
		/// </summary>
		public bool IsValid {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _IsValid; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _IsValid = value; }
		}
		[DebuggerBrowsable ( DebuggerBrowsableState.Never )]
		private bool _IsValid;
		public string Script {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _Script; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _Script = value; }
		}
		[DebuggerBrowsable ( DebuggerBrowsableState.Never )]
		private string _Script;
		public string Value {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get {
				string r = "";
				if (RawValue == null)
					return r;
				try {
					switch (Type) {
						case DataType.Bit:
							// Bit values may be a bool[] from ParseValue, a BitArray, or a single
							// value written through its own ToString.
							if (RawValue is Array) {
								if (RawValue is bool[])
									for (int i = 0; i < (RawValue as bool[]).Length; i++)
										r += "," + (RawValue as bool[])[i].ToString();
							} else if (RawValue is BitArray) {
							    var _bitArr = RawValue as BitArray;
							    for (int i = 0; i < _bitArr.Length; i++)
							        r += "," + _bitArr[i].ToString();
							} else
								r = "," + RawValue.ToString();
							break;
						case DataType.Byte:
							if (RawValue is Array) {
								if (RawValue is byte[])
									for (int i = 0; i < (RawValue as byte[]).Length; i++)
										r += "," + (RawValue as byte[])[i].ToString();
							} else
								r += "," + ((byte)RawValue).ToString();
							break;
						case DataType.Int16:
							if (RawValue is Array) {
								if (RawValue is short[])
									for (int i = 0; i < (RawValue as short[]).Length; i++)
										r += "," + (RawValue as short[])[i].ToString();
							} else
								r += "," + ((short)RawValue).ToString();
							break;
						case DataType.Int32:
							if (RawValue is Array) {
								if (RawValue is int[])
									for (int i = 0; i < (RawValue as int[]).Length; i++)
										r += "," + (RawValue as int[])[i].ToString();
							} else
								r = "," + RawValue.ToString();
							break;
						case DataType.UInt16:
							if (RawValue is Array) {
								var arr = RawValue as ushort[];
								for (int i = 0; i < arr.Length; i++)
									r += "," + arr[i].ToString();
							} else
								r = "," + RawValue.ToString();
							break;
						case DataType.UInt32:
							if (RawValue is Array) {
								var arr = RawValue as uint[];
								for (int i = 0; i < arr.Length; i++)
									r += "," + arr[i].ToString();
							} else
								r = "," + RawValue.ToString();
							break;
						case DataType.Float:
							if (RawValue is Array) {
								var arr = RawValue as float[];
								for (int i = 0; i < arr.Length; i++)
									r += "," + arr[i].ToString();
							} else
								r = "," + RawValue.ToString();
							break;
						case DataType.Double:
							if (RawValue is Array) {
								var arr = RawValue as double[];
								for (int i = 0; i < arr.Length; i++)
									r += "," + arr[i].ToString();
							} else
								r = "," + RawValue.ToString();
							break;
						case DataType.String:
							// String values skip the comma join and come back as stored; a
							// non-string RawValue yields null here.
							return RawValue as string;
					}
				} catch (Exception e) {
					// Any formatting failure is printed to the console, and the getter then
					// returns whatever elements it joined before the failure instead of throwing.
					Console.WriteLine(e.StackTrace);
					// Not ToString, which reads Value again and would throw here once more.
					Console.WriteLine(Name + "," + Type);
				}
				// Each element was appended with a leading comma, and the first comma is cut here:
				// short[]{1,-2} builds ",1,-2" and returns "1,-2"; an empty array gives an empty
				// string.
				return (r.Length > 0) ? r.Substring(1) : "";
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set {
				// Clearing first lets the check below tell whether this parse reported a problem;
				// the parsed array is stored even on error, with unparsed elements left at their
				// default.
				ErrMsg = "";
				RawValue = ParseValue(value);
				if (ErrMsg.Length > 0)
					ErrMsg = Name + ": " + ErrMsg;
			}
		}
		/// <summary>
		/// Translates DataType to the S7.Net VarType; Double and Unknown have no entry, so indexing
		/// the map with them throws KeyNotFoundException.
		/// </summary>
		internal static Dictionary<DataType, S7.Net.VarType> S7TypeMap = new Dictionary<DataType, S7.Net.VarType> {
			{DataType.Bit, S7.Net.VarType.Bit},
			{DataType.Byte, S7.Net.VarType.Byte},
			{DataType.UInt16, S7.Net.VarType.Word},
			{DataType.UInt32, S7.Net.VarType.DWord},
			{DataType.Int16, S7.Net.VarType.Int},
			{DataType.Int32, S7.Net.VarType.DInt},
			{DataType.Float, S7.Net.VarType.Real},
			{DataType.String, S7.Net.VarType.String}
		};
		/// <summary>
		/// Element widths in bytes keyed by type name text; Char has no DataType member, and
		/// strings are sized in SizeInBytes instead.
		/// </summary>
		private Dictionary<string, int> dtSize = new Dictionary<string, int>() {
			{  "Bit", 1},
			{  "Byte", 1},
			{ "Int16", 2},
			{"UInt16", 2},
			{ "Int32", 4},
			{"UInt32", 4},
			{ "Float", 4},
			{"Double", 8},
			{  "Char", 1}
		};
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override int GetHashCode() {
			return base.GetHashCode();
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool Equals(object var) {
			// Reference check first; after that only RawValue is compared, chosen by this
			// instance's Type, so two variables at different addresses holding equal values count
			// as equal.
			if (this == var)
				return true;
			if (!(var is Variable _var))
				return false;
			// For non-string types a null value, a different element type or a failed cast throws
			// inside the switch, and the empty catch turns that into false, as does an Unknown
			// type.
			try {
				switch (Type) {
					case DataType.Bit:
						if (RawValue is Array)
							return (RawValue as bool[]).SequenceEqual(_var.RawValue as bool[]);
						else
							return (bool)RawValue == (bool)_var.RawValue;
					case DataType.Byte:
						if (RawValue is Array)
							return (RawValue as byte[]).SequenceEqual(_var.RawValue as byte[]);
						else
							return (byte)RawValue == (byte)_var.RawValue;
					case DataType.Int16:
						if (RawValue is Array)
							return (RawValue as short[]).SequenceEqual(_var.RawValue as short[]);
						else
							return (short)RawValue == (short)_var.RawValue;
					case DataType.Int32:
						if (RawValue is Array)
							return (RawValue as int[]).SequenceEqual(_var.RawValue as int[]);
						else
							return (int)RawValue == (int)_var.RawValue;
					case DataType.UInt16:
						if (RawValue is Array)
							return (RawValue as ushort[]).SequenceEqual(_var.RawValue as ushort[]);
						else
							return (ushort)RawValue == (ushort)_var.RawValue;
					case DataType.UInt32:
						if (RawValue is Array)
							return (RawValue as uint[]).SequenceEqual(_var.RawValue as uint[]);
						else
							return (uint)RawValue == (uint)_var.RawValue;
					case DataType.Float:
						if (RawValue is Array)
							return (RawValue as float[]).SequenceEqual(_var.RawValue as float[]);
						else
							return (float)RawValue == (float)_var.RawValue;
					case DataType.Double:
						if (RawValue is Array)
							return (RawValue as double[]).SequenceEqual(_var.RawValue as double[]);
						else
							return (double)RawValue == (double)_var.RawValue;
					case DataType.String:
						return (RawValue as string) == (_var.RawValue as string);
				}
			} catch (Exception) {
			}
			return false;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Variable() {
			// RawValue starts null, so Value reads as an empty string until something is assigned.
			RawValue = null;
			Flags = 0;
			Comment = "";
			Priority = 0;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Variable(string value) : this() {
			IsValid = true;
			var vals = value.Split ( ',' );
			// A line with fewer than seven fields leaves everything but IsValid at its default.
			if (vals.Length < 7)
				return;
			Device = vals[0].Trim();
			int i = 1;
			// A non-numeric DB field keeps DB at 0, but StartAddr below goes through
			// Convert.ToInt32, which throws FormatException on non-numeric text.
			if (int.TryParse ( vals[1], out i ))
				DB = i;
			StartAddr = Convert.ToInt32 ( vals[2] );
			Name = vals[3];
			DataType _type = DataType.Int16;
			// An unrecognised type name leaves Type unassigned, so it keeps the field default Bit;
			// TryParse overwrites the Int16 seed of _type either way.
			if (Enum.TryParse ( vals[4], out _type ))
				Type = _type;
			StringFormat _stype = StringFormat.ASCII;
			if (Enum.TryParse ( vals[5], out _stype ))
				StringType = _stype;
			// Field 5 serves two roles: it is tried as a StringFormat name, and for Bit variables
			// it is also read as the bit number, so "PLC1,10,4,Lamp,Bit,3,2" gives BitAddr 3 and
			// Size 2.
			if (Type == DataType.Bit) {
				byte _bit = 0;
				if (byte.TryParse ( vals[5], out _bit ))
					BitAddr = _bit;
			} else
				BitAddr = 0;
			int size = 0;
			if (int.TryParse ( vals[6], out size ))
				Size = size;
			// Value is assigned only after Type, Size and Name, since parsing depends on Type and
			// Size and an error message is prefixed with Name. Because the line was split on
			// commas, this field carries one element; a second element would land in Desc.
			if (vals.Length > 7 && vals[7].Length > 0)
				Value = vals[7];
			if (vals.Length > 8 && vals[8].Length > 0)
				Desc = vals[8];
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Variable(Variable var) : this() {
			IsValid = var.IsValid;
			Device = var.Device;
			DB = var.DB;
			StartAddr = var.StartAddr;
			Name = var.Name;
			Type = var.Type;
			StringType = var.StringType;
			BitAddr = var.BitAddr;
			Size = var.Size;
			RawValue = var.RawValue;
			Priority = var.Priority;
			Desc = var.Desc;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string ToString() {
			// Writes the fields in the string constructor's order, with BitAddr in the slot that
			// constructor reads as field 5 and StringType left out; a Bit variable holding true
			// gives "PLC1,10,4,Lamp,Bit,3,1,True,desc", and ParseValue lowercases "True" so it
			// reads back.
			return Device + "," + DB + "," + StartAddr + "," +
				Name + "," + Type + "," + BitAddr + "," + Size + "," + Value + "," + Desc;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public int SizeInBytes( string value = "" ) {
			int r = 1;
			switch (Type) {
				case DataType.Bit:
					// Counts bits from the byte boundary before rounding up: BitAddr 6 with Size 4
					// gives (6 + 4 + 7) / 8 = 2 bytes, since bits 6 to 9 cross into a second byte.
					r = (BitAddr + Size + 7) / 8;
					break;
				case DataType.Byte:
					r = Size;
					break;
				case DataType.Int16:
				case DataType.UInt16:
					r = Size * 2;
					break;
				case DataType.Int32:
				case DataType.UInt32:
				case DataType.Float:
					r = Size * 4;
					break;
				case DataType.Double:
					r = Size * 8;
					break;
				case DataType.String:
					// The text is capped at Size characters and two bytes are added, matching the
					// two-byte header of an S7 STRING; Size 10 with "ABC" gives 5, and the default
					// empty value gives 2.
					r = Math.Min(Size, value.Length) + 2;
					break;
			}
			return r;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal object ParseValue( string v ) {
			object r = null;
			string[] vs;
			switch (Type) {
				case DataType.Bit:
					vs = v.Split ( ',' );
					var bs = new bool[vs.Length];
					// Matching ignores case but tokens are not trimmed, so "true, false" flags the
					// second token; a bad token sets ErrMsg and leaves that element false while
					// the loop goes on.
					for (int i = 0; i < vs.Length; i++) {
						switch (vs[i].ToLower()) {
							case "false":
							case "no":
								bs[i] = false;
								break;
							case "true":
							case "yes":
								bs[i] = true;
								break;
							default:
								ErrMsg = "Illegal Bit type " + v;
								break;
						}
					}
					r = bs;
					break;
				case DataType.Byte:
					vs = v.Split ( ',' );
					var dtb = new byte[vs.Length];
					for (int i = 0; i < vs.Length; i++)
						if (byte.TryParse ( vs[i], out byte _dt ))
							dtb[i] = _dt;
						else {
							ErrMsg = "Illegal Byte " + v;
							// Numeric types stop at the first token that fails to parse, leaving
							// it and later elements at zero; integer TryParse accepts surrounding
							// spaces, so "1, 2" parses.
							break;
						}
					r = dtb;
					break;
				case DataType.Int16:
					vs = v.Split ( ',' );
					var dts = new short[vs.Length];
					for (int i = 0; i < vs.Length; i++)
						if (short.TryParse ( vs[i], out short _dt ))
							dts[i] = _dt;
						else {
							ErrMsg = "Illegal Int16 " + v;
							break;
						}
					r = dts;
					break;
				case DataType.UInt16:
					vs = v.Split ( ',' );
					var dtu = new ushort[vs.Length];
					for (int i = 0; i < vs.Length; i++)
						if (ushort.TryParse ( vs[i], out ushort _dt ))
							dtu[i] = _dt;
						else {
							ErrMsg = "Illegal UInt16 ";
							break;
						}
					r = dtu;
					break;
				case DataType.Int32:
					vs = v.Split ( ',' );
					var dti = new int[vs.Length];
					for (int i = 0; i < vs.Length; i++)
						if (int.TryParse ( vs[i], out int _dt ))
							dti[i] = _dt;
						else {
							ErrMsg = "Illegal Int32 " + v;
							break;
						}
					r = dti;
					break;
				case DataType.UInt32:
					vs = v.Split ( ',' );
					var dts1 = new uint[vs.Length];
					for (int i = 0; i < vs.Length; i++)
						if (uint.TryParse ( vs[i], out uint _dt ))
							dts1[i] = _dt;
						else {
							ErrMsg = "Illegal UInt32 " + v;
							break;
						}
					r = dts1;
					break;
				case DataType.Float:
					// Float and double tokens follow the current culture's decimal separator; a
					// comma cannot serve as one here, because the text is split on commas first.
					vs = v.Split ( ',' );
					var fts = new float[vs.Length];
					for (int i = 0; i < vs.Length; i++)
						if (float.TryParse ( vs[i], out float _dt ))
							fts[i] = _dt;
						else {
							ErrMsg = "Illegal Float " + v;
							break;
						}
					r = fts;
					break;
				case DataType.Double:
					vs = v.Split ( ',' );
					var dts2 = new double[vs.Length];
					for (int i = 0; i < vs.Length; i++)
						if (double.TryParse ( vs[i], out double _dt ))
							dts2[i] = _dt;
						else {
							ErrMsg = "Illegal Double " + v;
							break;
						}
					r = dts2;
					break;
				case DataType.String:
					// Text longer than Size is cut, so Size 4 with "ABCDEFG" stores "ABCD"; with
					// Size 0 every string becomes empty.
					r = (v.Length > Size) ? v.Substring ( 0, Size ) : v;
					break;
			}
			return r;
		}
		/// <summary>
		/// Holds the typed value: an array whose element type follows Type after a Value
		/// assignment, or a string for String; the Value getter also accepts a BitArray or a single
		/// value.
		/// </summary>
		internal object RawValue;
		internal int Flags;
		internal string Comment;
		/// <summary>
		/// Copied by the copy constructor, unlike Flags and Comment, which restart from the default
		/// constructor's values.
		/// </summary>
		internal int Priority;
		internal byte[] RawBytes;
	}
}
