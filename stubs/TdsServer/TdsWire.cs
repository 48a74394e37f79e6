// Part of the SQL Server stand-in (see Program.cs): reading TDS request data (TYPE_INFO and
// values of RPC parameters, MS-TDS 2.2.5) and writing response tokens (MS-TDS 2.2.7).
using System.Numerics;
using System.Text;

namespace TdsServer
{
    /// <summary>Little-endian reader over one TDS message.</summary>
    public sealed class TdsReader
    {
        private readonly byte[] _b;
        public int Pos;

        public TdsReader(byte[] b, int pos = 0) { _b = b; Pos = pos; }
        public bool End => Pos >= _b.Length;
        public byte Peek() => _b[Pos];
        public byte U8() => _b[Pos++];
        public ushort U16() { ushort v = BitConverter.ToUInt16(_b, Pos); Pos += 2; return v; }
        public uint U32() { uint v = BitConverter.ToUInt32(_b, Pos); Pos += 4; return v; }
        public ulong U64() { ulong v = BitConverter.ToUInt64(_b, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { var r = new byte[n]; Buffer.BlockCopy(_b, Pos, r, 0, n); Pos += n; return r; }
        public string Unicode(int chars) { string s = Encoding.Unicode.GetString(_b, Pos, chars * 2); Pos += chars * 2; return s; }
        public string BVarChar() => Unicode(U8());
        public string UsVarChar() => Unicode(U16());

        /// <summary>Skips ALL_HEADERS (MS-TDS 2.2.5.3) at the start of a batch, RPC or TM request.</summary>
        public void SkipAllHeaders() { int start = Pos; uint total = U32(); Pos = start + (int)total; }
    }

    /// <summary>A parameter's or TVP column's TYPE_INFO.</summary>
    public sealed class TypeInfo
    {
        public byte Type;
        public int MaxLen;
        public byte Precision, Scale;
        public bool Plp;
        public List<TypeInfo> TvpColumns;
        public List<ushort> TvpColumnFlags;

        public bool IsTvp => Type == 0xF3;

        private static bool IsFixed(byte t) => t == 0x1F || t == 0x30 || t == 0x32 || t == 0x34 || t == 0x38 || t == 0x3A
            || t == 0x3B || t == 0x3C || t == 0x3D || t == 0x3E || t == 0x7A || t == 0x7F;

        private static int FixedLen(byte t)
        {
            switch (t)
            {
                case 0x1F: return 0;
                case 0x30: case 0x32: return 1;
                case 0x34: return 2;
                case 0x38: case 0x3A: case 0x3B: case 0x7A: return 4;
                default: return 8;
            }
        }

        public static TypeInfo Read(TdsReader r)
        {
            var ti = new TypeInfo { Type = r.U8() };
            byte t = ti.Type;
            if (IsFixed(t)) { ti.MaxLen = FixedLen(t); return ti; }
            switch (t)
            {
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
                case 0x25: case 0x27: case 0x2D: case 0x2F:
                    ti.MaxLen = r.U8(); break;
                case 0x37: case 0x3F: case 0x6A: case 0x6C:
                    ti.MaxLen = r.U8(); ti.Precision = r.U8(); ti.Scale = r.U8(); break;
                case 0x28: ti.MaxLen = 3; break;
                case 0x29: case 0x2A: case 0x2B: ti.Scale = r.U8(); break;
                case 0xA5: case 0xAD: ti.MaxLen = r.U16(); ti.Plp = ti.MaxLen == 0xFFFF; break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    // The five collation bytes are skipped, and Decode reads all single-byte text
                    // as code page 1252. SQL Server uses the code page of the collation the client
                    // sent.
                    ti.MaxLen = r.U16(); ti.Plp = ti.MaxLen == 0xFFFF; r.Bytes(5); break;
                case 0x22: ti.MaxLen = (int)r.U32(); break;
                case 0x23: case 0x63: ti.MaxLen = (int)r.U32(); r.Bytes(5); break;
                case 0xF1:
                    // Any XML schema collection named here is skipped, so typed XML is not
                    // validated against it as it would be on SQL Server.
                    if (r.U8() == 1) { r.BVarChar(); r.BVarChar(); r.UsVarChar(); }
                    ti.Plp = true; break;
                case 0xF3:
                    // The table type's database, schema and name are discarded, so the rows are
                    // not checked against a declared table type as SQL Server does.
                    r.BVarChar(); r.BVarChar(); r.BVarChar();
                    ti.TvpColumns = new List<TypeInfo>();
                    ti.TvpColumnFlags = new List<ushort>();
                    ushort count = r.U16();
                    if (count != 0xFFFF)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            r.U32();
                            ti.TvpColumnFlags.Add(r.U16());
                            ti.TvpColumns.Add(Read(r));
                            r.BVarChar();
                        }
                    }
                    for (byte tok = r.U8(); tok != 0x00; tok = r.U8())
                    {
                        ushort n = r.U16();
                        for (int i = 0; i < n; i++) { r.U16(); if (tok == 0x10) r.U8(); }
                    }
                    break;
                default:
                    // Types such as sql_variant and CLR user-defined types, which SQL Server
                    // accepts as RPC parameters, are refused here.
                    throw new NotSupportedException($"TDS data type 0x{t:X2} is not supported by the stand-in");
            }
            return ti;
        }

        /// <summary>Reads a value of this type (TYPE_VARBYTE); null for SQL NULL. A TVP gives its rows.</summary>
        public object ReadValue(TdsReader r)
        {
            byte t = Type;
            if (IsTvp)
            {
                var rows = new List<object[]>();
                while (r.U8() == 0x01)
                {
                    var row = new object[TvpColumns.Count];
                    for (int i = 0; i < row.Length; i++)
                        if ((TvpColumnFlags[i] & 0x0200) == 0) row[i] = TvpColumns[i].ReadValue(r);
                    rows.Add(row);
                }
                return rows;
            }
            byte[] data;
            if (Plp)
            {
                ulong total = r.U64();
                if (total == ulong.MaxValue) return null;
                var ms = new MemoryStream();
                for (uint len = r.U32(); len != 0; len = r.U32()) ms.Write(r.Bytes((int)len));
                data = ms.ToArray();
            }
            else if (IsFixed(t)) data = r.Bytes(MaxLen);
            else if (t == 0xA5 || t == 0xAD || t == 0xA7 || t == 0xAF || t == 0xE7 || t == 0xEF)
            {
                ushort len = r.U16();
                if (len == 0xFFFF) return null;
                data = r.Bytes(len);
            }
            else if (t == 0x22 || t == 0x23 || t == 0x63)
            {
                uint len = r.U32();
                if (len == 0xFFFFFFFF) return null;
                data = r.Bytes((int)len);
            }
            else
            {
                byte len = r.U8();
                if (len == 0) return null;
                data = r.Bytes(len);
            }
            return Decode(data);
        }

        private object Decode(byte[] d)
        {
            switch (Type)
            {
                case 0x1F: return null;
                case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                    switch (d.Length)
                    {
                        case 1: return (int)d[0];
                        case 2: return BitConverter.ToInt16(d, 0);
                        case 4: return BitConverter.ToInt32(d, 0);
                        default: return BitConverter.ToInt64(d, 0);
                    }
                case 0x32: case 0x68: return d[0] != 0;
                case 0x3B: case 0x3E: case 0x6D:
                    return d.Length == 4 ? (object)BitConverter.ToSingle(d, 0) : BitConverter.ToDouble(d, 0);
                case 0x3C: case 0x7A: case 0x6E:
                    return d.Length == 4 ? BitConverter.ToInt32(d, 0) / 10000m
                        : (((long)BitConverter.ToInt32(d, 0) << 32) | BitConverter.ToUInt32(d, 4)) / 10000m;
                case 0x3A: case 0x3D: case 0x6F:
                    if (d.Length == 4)
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(d, 0)).AddMinutes(BitConverter.ToUInt16(d, 2));
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, 0))
                        .AddTicks((long)Math.Round(BitConverter.ToUInt32(d, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                case 0x24: return new Guid(d);
                case 0x37: case 0x3F: case 0x6A: case 0x6C:
                {
                    var mag = new BigInteger(d.AsSpan(1), isUnsigned: true);
                    decimal v = (decimal)mag / (decimal)BigInteger.Pow(10, Scale);
                    return d[0] == 1 ? v : -v;
                }
                case 0x28: return new DateTime(1, 1, 1).AddDays(Int(d, 0, 3));
                case 0x29: return new TimeSpan(Int(d, 0, d.Length) * Pow10(7 - Scale));
                case 0x2A:
                    return new DateTime(1, 1, 1).AddDays(Int(d, d.Length - 3, 3)).AddTicks(Int(d, 0, d.Length - 3) * Pow10(7 - Scale));
                case 0x2B:
                {
                    var utc = new DateTime(1, 1, 1).AddDays(Int(d, d.Length - 5, 3)).AddTicks(Int(d, 0, d.Length - 5) * Pow10(7 - Scale));
                    var offset = TimeSpan.FromMinutes(BitConverter.ToInt16(d, d.Length - 2));
                    return new DateTimeOffset(utc + offset, offset);
                }
                case 0xE7: case 0xEF: case 0x63: case 0xF1: return Encoding.Unicode.GetString(d);
                case 0xA7: case 0xAF: case 0x23: case 0x27: case 0x2F: return Encoding.GetEncoding(1252).GetString(d);
                default: return d;
            }
        }

        private static long Int(byte[] d, int at, int n) { long v = 0; for (int i = n - 1; i >= 0; i--) v = (v << 8) | d[at + i]; return v; }
        private static long Pow10(int n) { long v = 1; while (n-- > 0) v *= 10; return v; }
    }

    public enum ColKind { Int16, Int32, Int64, Bit, DateTime, Float32, Float64, Decimal, NVarChar, VarBinary, Guid }

    public sealed class Column
    {
        public string Name;
        public ColKind Kind;
        public byte Scale;
    }

    /// <summary>Builds a tabular-result message out of tokens.</summary>
    public sealed class TokenWriter
    {
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        public const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
        public const ushort MORE = 0x01, ERROR = 0x02, COUNT = 0x10, ATTN = 0x20;
        public const ushort CMD_SELECT = 0xC1, CMD_UPDATE = 0xC5;

        private readonly MemoryStream _ms = new MemoryStream();
        public byte[] ToArray() => _ms.ToArray();
        public int Length => (int)_ms.Length;

        public void U8(byte v) => _ms.WriteByte(v);
        public void U16(ushort v) => _ms.Write(BitConverter.GetBytes(v));
        public void U32(uint v) => _ms.Write(BitConverter.GetBytes(v));
        public void I32(int v) => _ms.Write(BitConverter.GetBytes(v));
        public void U64(ulong v) => _ms.Write(BitConverter.GetBytes(v));
        public void Raw(byte[] b) => _ms.Write(b);
        public void BVarChar(string s) { s ??= ""; U8((byte)s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { s ??= ""; U16((ushort)s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
        public void BVarByte(byte[] b) { b ??= Array.Empty<byte>(); U8((byte)b.Length); Raw(b); }

        /// <summary>Writes a token that carries a two-byte length, filled in after its body.</summary>
        public void WithLength(byte token, Action body)
        {
            U8(token);
            long at = _ms.Position;
            U16(0);
            body();
            long end = _ms.Position;
            _ms.Position = at;
            U16((ushort)(end - at - 2));
            _ms.Position = end;
        }

        public void Done(byte token, ushort status, ushort curCmd, long count)
        {
            U8(token); U16(status); U16(curCmd); U64((ulong)count);
        }

        public void Error(int number, byte cls, string message, string procName)
        {
            WithLength(0xAA, () =>
            {
                I32(number); U8(1); U8(cls);
                UsVarChar(message.Length > 4000 ? message.Substring(0, 4000) : message);
                // The server name is fixed and the line number is always 1, whereas SQL Server
                // reports its own instance name and the line that failed.
                BVarChar("TdsServer"); BVarChar(procName ?? ""); I32(1);
            });
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            WithLength(0xE3, () => { U8(type); BVarChar(newValue); BVarChar(oldValue); });
        }

        public void EnvChangeBinary(byte type, byte[] newValue, byte[] oldValue)
        {
            WithLength(0xE3, () => { U8(type); BVarByte(newValue); BVarByte(oldValue); });
        }

        public void ColMetadata(IList<Column> cols)
        {
            U8(0x81);
            U16((ushort)cols.Count);
            foreach (var c in cols)
            {
                U32(0);
                // Every column is declared nullable whatever the PostgreSQL column allows, whereas
                // SQL Server reports each column's real nullability.
                U16(0x0001); // nullable
                TypeInfo(c);
                BVarChar(c.Name);
            }
        }

        public void TypeInfo(Column c)
        {
            switch (c.Kind)
            {
                case ColKind.Int16: U8(0x26); U8(2); break;
                case ColKind.Int32: U8(0x26); U8(4); break;
                case ColKind.Int64: U8(0x26); U8(8); break;
                case ColKind.Bit: U8(0x68); U8(1); break;
                case ColKind.DateTime: U8(0x6F); U8(8); break;
                case ColKind.Float32: U8(0x6D); U8(4); break;
                case ColKind.Float64: U8(0x6D); U8(8); break;
                case ColKind.Decimal: U8(0x6A); U8(17); U8(38); U8(c.Scale); break;
                case ColKind.Guid: U8(0x24); U8(16); break;
                case ColKind.VarBinary: U8(0xA5); U16(0xFFFF); break;
                default: U8(0xE7); U16(0xFFFF); Raw(Collation); break;
            }
        }

        public void Row(IList<Column> cols, object[] values)
        {
            U8(0xD1);
            for (int i = 0; i < cols.Count; i++) Value(cols[i], values[i]);
        }

        public void Value(Column c, object v)
        {
            bool plp = c.Kind == ColKind.NVarChar || c.Kind == ColKind.VarBinary;
            if (v == null || v is DBNull)
            {
                if (plp) U64(ulong.MaxValue); else U8(0);
                return;
            }
            switch (c.Kind)
            {
                case ColKind.Int16: U8(2); Raw(BitConverter.GetBytes(Convert.ToInt16(v))); break;
                case ColKind.Int32: U8(4); Raw(BitConverter.GetBytes(Convert.ToInt32(v))); break;
                case ColKind.Int64: U8(8); Raw(BitConverter.GetBytes(Convert.ToInt64(v))); break;
                case ColKind.Bit: U8(1); U8(Convert.ToBoolean(v) ? (byte)1 : (byte)0); break;
                case ColKind.Float32: U8(4); Raw(BitConverter.GetBytes(Convert.ToSingle(v))); break;
                case ColKind.Float64: U8(8); Raw(BitConverter.GetBytes(Convert.ToDouble(v))); break;
                case ColKind.Guid: U8(16); Raw(v is Guid g ? g.ToByteArray() : Guid.Parse(v.ToString()).ToByteArray()); break;
                case ColKind.DateTime:
                {
                    DateTime d = v is DateTimeOffset o ? o.LocalDateTime : Convert.ToDateTime(v);
                    if (d.Kind == DateTimeKind.Utc) d = d.ToLocalTime();
                    DateTime min = new DateTime(1753, 1, 1), max = new DateTime(9999, 12, 31, 23, 59, 59, 997);
                    // Dates outside the datetime range are clamped instead of failing, as a
                    // conversion on SQL Server would. For example, 1700-05-01 goes out as
                    // 1753-01-01, and 9999-12-31 23:59:59.999 goes out as 23:59:59.997.
                    if (d < min) d = min;
                    if (d > max) d = max;
                    var baseDate = new DateTime(1900, 1, 1);
                    int days = (int)(d.Date - baseDate).TotalDays;
                    long ticks = (long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                    // 23:59:59.999 rounds to 86399.999 * 300 = 25919999.7, then to 25920000 = 300
                    // * 86400 ticks, and is held at the last tick of the same day, 23:59:59.997.
                    // SQL Server rounds that time up to midnight of the next day.
                    if (ticks >= 300L * 86400) ticks = 300L * 86400 - 1;
                    U8(8); I32(days); U32((uint)ticks);
                    break;
                }
                case ColKind.Decimal:
                {
                    decimal m = Math.Round(Convert.ToDecimal(v), c.Scale);
                    var scaled = BigInteger.Parse(Math.Abs(m).ToString("F" + c.Scale, System.Globalization.CultureInfo.InvariantCulture).Replace(".", ""));
                    byte[] mag = new byte[16];
                    byte[] raw = scaled.ToByteArray(isUnsigned: true);
                    Buffer.BlockCopy(raw, 0, mag, 0, Math.Min(raw.Length, 16));
                    U8(17); U8(m < 0 ? (byte)0 : (byte)1); Raw(mag);
                    break;
                }
                case ColKind.VarBinary: Plp(v as byte[] ?? Encoding.UTF8.GetBytes(v.ToString())); break;
                default: Plp(Encoding.Unicode.GetBytes(ToText(v))); break;
            }
        }

        private void Plp(byte[] data)
        {
            U64((ulong)data.Length);
            if (data.Length > 0) { U32((uint)data.Length); Raw(data); }
            U32(0);
        }

        public static string ToText(object v)
        {
            switch (v)
            {
                case string s: return s;
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                case bool b: return b ? "1" : "0";
                case IFormattable f: return f.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }
    }
}
