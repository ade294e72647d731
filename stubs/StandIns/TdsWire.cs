// Part of the SQL Server stand-in (SqlServerStandIn.cs): reads TDS 7.4 request payloads (RPC parameters
// with their types) and writes the response tokens (ENVCHANGE, LOGINACK, COLMETADATA, ROW, DONE, ERROR).
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace StandIns;

/// <summary>
/// Reads TDS request payloads by advancing a shared Position, turning each RPC parameter's type
/// info and value into a CLR value, while TdsWriter appends response tokens to an in-memory buffer
/// through chained calls and returns them with ToArray.
/// </summary>
internal sealed class TdsReader
{
    private readonly byte[] _data;

    public TdsReader(byte[] data, int position)
    {
        _data = data;
        Position = position;
    }

    public int Position { get; private set; }

    public bool More => Position < _data.Length;

    public byte Peek => _data[Position];

    public byte Byte() => _data[Position++];

    public ushort UShort() => BinaryPrimitives.ReadUInt16LittleEndian(Bytes(2));

    public int Int() => BinaryPrimitives.ReadInt32LittleEndian(Bytes(4));

    public ReadOnlySpan<byte> Bytes(int count)
    {
        var span = _data.AsSpan(Position, count);
        Position += count;
        return span;
    }

    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    // ALL_HEADERS (transaction descriptor, notifications, trace): its first DWORD is its whole length.
    public void SkipAllHeaders() => Position += BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(Position));

    // One TYPE_INFO followed by its value, as SqlClient writes RPC parameters; null for a NULL value.
    public object Value()
    {
        var type = Byte();
        switch (type)
        {
            case 0x1F: // NULLTYPE
                return null;
            case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F: case 0x3B: case 0x3E: case 0x3C: case 0x7A: case 0x3D: case 0x3A:
                return Fixed(type, Bytes(type switch { 0x30 or 0x32 => 1, 0x34 => 2, 0x7F or 0x3E or 0x3C or 0x3D => 8, _ => 4 }));
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: // INTN BITN FLTN MONEYN DATETIMN GUID
            {
                Byte();
                int length = Byte();
                return length == 0 ? null : Fixed(type, Bytes(length));
            }
            case 0x6A: case 0x6C: // DECIMALN NUMERICN
            {
                Byte();
                Byte();
                var scale = Byte();
                int length = Byte();
                if (length == 0)
                {
                    return null;
                }
                var positive = Byte() == 1;
                var magnitude = new BigInteger(Bytes(length - 1), isUnsigned: true);
                var value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                return positive ? value : -value;
            }
            case 0x28: case 0x29: case 0x2A: case 0x2B: // DATEN TIMEN DATETIME2N DATETIMEOFFSETN
            {
                var scale = type == 0x28 ? (byte)0 : Byte();
                int length = Byte();
                return length == 0 ? null : Temporal(type, scale, Bytes(length));
            }
            case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF: // (VAR)BINARY (VAR)CHAR N(VAR)CHAR
            {
                var maxLength = UShort();
                if (type != 0xA5 && type != 0xAD)
                {
                    // The five collation bytes are skipped and (var)char and text values are later
                    // decoded as Latin-1, whereas SQL Server decodes them with the code page of
                    // the collation sent.
                    Bytes(5); // collation
                }
                byte[] bytes;
                if (maxLength == 0xFFFF)
                {
                    bytes = Plp();
                }
                else
                {
                    var length = UShort();
                    bytes = length == 0xFFFF ? null : Bytes(length).ToArray();
                }
                return bytes == null ? null : Decode(type, bytes);
            }
            case 0x22: case 0x23: case 0x63: // IMAGE TEXT NTEXT
            {
                Int();
                if (type != 0x22)
                {
                    Bytes(5);
                }
                var length = Int();
                return length == -1 ? null : Decode(type, Bytes(length).ToArray());
            }
            default:
                // Types outside this list, such as xml, sql_variant or table-valued parameters,
                // are refused here, though SQL Server accepts them as RPC parameters.
                throw new NotSupportedException($"The SQL Server stand-in does not read parameters of TDS type 0x{type:X2}.");
        }
    }

    private byte[] Plp()
    {
        var total = BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8));
        if (total == ulong.MaxValue)
        {
            return null;
        }
        var buffer = new MemoryStream();
        for (var chunk = Int(); chunk != 0; chunk = Int())
        {
            buffer.Write(Bytes(chunk));
        }
        return buffer.ToArray();
    }

    private static object Decode(byte type, byte[] bytes) => type switch
    {
        0xE7 or 0xEF or 0x63 => Encoding.Unicode.GetString(bytes),
        0xA7 or 0xAF or 0x23 => Encoding.Latin1.GetString(bytes),
        _ => bytes,
    };

    private static object Fixed(byte type, ReadOnlySpan<byte> b)
    {
        switch (type)
        {
            case 0x68: case 0x32:
                return b[0] != 0;
            case 0x24:
                return new Guid(b);
            case 0x6D: case 0x3B: case 0x3E:
                return b.Length == 4 ? BinaryPrimitives.ReadSingleLittleEndian(b) : BinaryPrimitives.ReadDoubleLittleEndian(b);
            case 0x6E: case 0x3C: case 0x7A: // money: high DWORD first, in ten-thousandths
                return b.Length == 4
                    ? BinaryPrimitives.ReadInt32LittleEndian(b) / 10000m
                    : ((long)BinaryPrimitives.ReadInt32LittleEndian(b) << 32 | BinaryPrimitives.ReadUInt32LittleEndian(b[4..])) / 10000m;
            case 0x6F: case 0x3D: case 0x3A: // datetime: days since 1900 and 1/300 s; smalldatetime: days and minutes
                return b.Length == 4
                    ? new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(b)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(b[2..]))
                    : new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(b))
                        .AddMilliseconds(Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(b[4..]) / 0.3));
            default:
                return b.Length switch
                {
                    1 => (long)b[0],
                    2 => (long)BinaryPrimitives.ReadInt16LittleEndian(b),
                    4 => (long)BinaryPrimitives.ReadInt32LittleEndian(b),
                    _ => BinaryPrimitives.ReadInt64LittleEndian(b),
                };
        }
    }

    private static object Temporal(byte type, byte scale, ReadOnlySpan<byte> b)
    {
        static long Number(ReadOnlySpan<byte> part)
        {
            long value = 0;
            for (var i = part.Length - 1; i >= 0; i--)
            {
                value = value << 8 | part[i];
            }
            return value;
        }
        if (type == 0x28)
        {
            return DateTime.MinValue.AddDays(Number(b));
        }
        var timeLength = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
        var time = TimeSpan.FromTicks(Number(b[..timeLength]) * (long)Math.Pow(10, 7 - scale));
        if (type == 0x29)
        {
            return time;
        }
        var at = DateTime.MinValue.AddDays(Number(b.Slice(timeLength, 3))) + time;
        if (type == 0x2A)
        {
            return at;
        }
        var offset = TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(b[(timeLength + 3)..]));
        return new DateTimeOffset(at + offset, offset);
    }
}

internal sealed class TdsWriter
{
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    public const ushort SelectCommand = 0xC1;
    private const byte IntN = 0x26, FloatN = 0x6D, Guid = 0x24, VarBinary = 0xA5, NVarChar = 0xE7;
    // Latin1_General_CI_AS: LCID 0x0409 with its comparison flags, sort id 52.
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly MemoryStream _buffer = new();

    public byte[] ToArray() => _buffer.ToArray();

    public TdsWriter Byte(byte value)
    {
        _buffer.WriteByte(value);
        return this;
    }

    public TdsWriter UShort(int value) => Raw(BitConverter.GetBytes((ushort)value));

    public TdsWriter Int(int value) => Raw(BitConverter.GetBytes(value));

    public TdsWriter Long(long value) => Raw(BitConverter.GetBytes(value));

    public TdsWriter Raw(ReadOnlySpan<byte> bytes)
    {
        _buffer.Write(bytes);
        return this;
    }

    public TdsWriter BVarChar(string value) => Byte((byte)value.Length).Raw(Encoding.Unicode.GetBytes(value));

    public TdsWriter EnvChange(byte type, string newValue, string oldValue) =>
        Byte(0xE3).UShort(3 + 2 * (newValue.Length + oldValue.Length)).Byte(type).BVarChar(newValue).BVarChar(oldValue);

    public TdsWriter EnvChange(byte type, byte[] newValue, byte[] oldValue) =>
        Byte(0xE3).UShort(3 + newValue.Length + oldValue.Length).Byte(type)
            .Byte((byte)newValue.Length).Raw(newValue).Byte((byte)oldValue.Length).Raw(oldValue);

    /// <summary>
    /// The TDS version and program version in this acknowledgement are fixed bytes, not taken from
    /// any real server.
    /// </summary>
    public TdsWriter LoginAck(string program) =>
        Byte(0xAD).UShort(10 + 2 * program.Length).Byte(1).Raw(new byte[] { 0x74, 0, 0, 4 })
            .BVarChar(program).Raw(new byte[] { 16, 0, 0x0F, 0xA0 });

    public TdsWriter DoneToken(byte token, ushort status, ushort command, long count) =>
        Byte(token).UShort(status).UShort(command).Long(count);

    public TdsWriter Error(int number, string message, string procedure = "")
    {
        message = message.Length > 4000 ? message[..4000] : message;
        const string server = "standin";
        return Byte(0xAA).UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 2 * procedure.Length + 4)
            .Int(number).Byte(1).Byte(16).UShort(message.Length).Raw(Encoding.Unicode.GetBytes(message))
            .BVarChar(server).BVarChar(procedure).Int(1);
    }

    // One result set: the TDS type of each column follows the SQLite values it holds (integer -> bigint,
    // real -> float, text -> nvarchar(max), blob -> varbinary(max), a UNIQUEIDENTIFIER column -> uniqueidentifier).
    public void ResultSet(string[] names, string[] declaredTypes, List<object[]> rows)
    {
        var types = new byte[names.Length];
        Byte(0x81).UShort(names.Length);
        for (var i = 0; i < names.Length; i++)
        {
            var values = rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
            // Column types are inferred from the values in the rows rather than from declared SQL
            // types, so one column can be described differently from one query to the next, unlike
            // SQL Server.
            types[i] = declaredTypes[i].Contains("UNIQUEIDENTIFIER", StringComparison.OrdinalIgnoreCase)
                    && values.All(v => v is byte[] { Length: 16 } || v is string s && System.Guid.TryParse(s, out _)) ? Guid
                : values.Count == 0 ? NVarChar
                : values.All(v => v is long) ? IntN
                : values.All(v => v is long || v is double) ? FloatN
                : values.All(v => v is byte[]) ? VarBinary
                : NVarChar;
            Int(0).UShort(0x0009).Byte(types[i]);
            _ = types[i] switch
            {
                IntN or FloatN => Byte(8),
                Guid => Byte(16),
                VarBinary => UShort(0xFFFF),
                _ => UShort(0xFFFF).Raw(Collation),
            };
            BVarChar(names[i].Length > 128 ? names[i][..128] : names[i]);
        }
        foreach (var row in rows)
        {
            Byte(0xD1);
            for (var i = 0; i < names.Length; i++)
            {
                Value(types[i], row[i]);
            }
        }
    }

    private void Value(byte type, object value)
    {
        if (value is DBNull)
        {
            _ = type is VarBinary or NVarChar ? Long(-1) : Byte(0);
            return;
        }
        switch (type)
        {
            case IntN:
                Byte(8).Long((long)value);
                break;
            case FloatN:
                Byte(8).Raw(BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                break;
            case Guid:
                Byte(16).Raw(value is byte[] bytes ? bytes : System.Guid.Parse((string)value).ToByteArray());
                break;
            default:
                var data = type == VarBinary ? (byte[])value : Encoding.Unicode.GetBytes(value is byte[] blob
                    ? Convert.ToHexString(blob) : Convert.ToString(value, CultureInfo.InvariantCulture));
                Long(data.Length);
                if (data.Length > 0)
                {
                    Int(data.Length).Raw(data);
                }
                Int(0);
                break;
        }
    }
}
