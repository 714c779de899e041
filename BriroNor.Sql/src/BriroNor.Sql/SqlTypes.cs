using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace BriroNor.Sql;

/// <summary>SQL Server on-disk data-type decoding and literal formatting.</summary>
public static class SqlTypes {
    static readonly Encoding Ansi = GetAnsi();
    // Falls back to Latin-1 where code page 1252 cannot be had.
    static Encoding GetAnsi() {
        try {
            // On .NET Core, code page 1252 is only available after this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) {
            return Encoding.Latin1;
        }
    }

    /// <summary>Data-type ids, exactly as SQL Server stores them.</summary>
    public const byte Image = 34, Text = 35, UniqueIdentifier = 36, Date = 40, Time = 41, DateTime2 = 42,
        DateTimeOffset = 43, TinyInt = 48, SmallInt = 52, Int = 56, SmallDateTime = 58, Real = 59, Money = 60,
        DateTime = 61, Float = 62, SqlVariant = 98, NText = 99, Bit = 104, Decimal = 106, Numeric = 108,
        SmallMoney = 122, BigInt = 127, VarBinary = 165, VarChar = 167, Binary = 173, Char = 175, Timestamp = 189,
        NVarChar = 231, NChar = 239, Udt = 240, Xml = 241;

    /// <summary>A <c>decimal</c> that keeps its exact digits.</summary>
    /// <remarks>
    /// Used for values that .NET's <see cref="decimal"/> cannot hold exactly.
    /// </remarks>
    public sealed record SqlNumber(string Text) {
        public override string ToString() => Text;
    }

    static readonly BigInteger MaxDecimal = BigInteger.One << 96; // decimal's 96-bit significand

    /// <summary>The T-SQL type as it must be written when creating this column.</summary>
    public static string Name(SqlColumn c) => c.TypeId switch {
        Image => "image",
        Text => "text",
        UniqueIdentifier => "uniqueidentifier",
        Date => "date",
        Time => $"time({c.Scale})",
        DateTime2 => $"datetime2({c.Scale})",
        DateTimeOffset => $"datetimeoffset({c.Scale})",
        TinyInt => "tinyint",
        SmallInt => "smallint",
        Int => "int",
        SmallDateTime => "smalldatetime",
        Real => "real",
        Money => "money",
        DateTime => "datetime",
        Float => "float",
        SqlVariant => "sql_variant",
        NText => "ntext",
        Bit => "bit",
        Decimal => $"decimal({c.Precision},{c.Scale})",
        Numeric => $"numeric({c.Precision},{c.Scale})",
        SmallMoney => "smallmoney",
        BigInt => "bigint",
        VarBinary => "varbinary(" + Len(c.MaxLength) + ")",
        VarChar => "varchar(" + Len(c.MaxLength) + ")",
        Binary => $"binary({c.MaxLength})",
        Char => $"char({c.MaxLength})",
        Timestamp => "timestamp",
        NVarChar => "nvarchar(" + (c.MaxLength < 0 ? "max" : (c.MaxLength / 2).ToString()) + ")",
        NChar => $"nchar({c.MaxLength / 2})",
        Udt => "varbinary(max)",
        Xml => "xml",
        _ => "varbinary(" + Len(c.MaxLength) + ")", // unknown types are handed back as their bytes
    };

    /// <summary>
    /// A negative length is the marker for max, so -1 gives "max".
    /// </summary>
    static string Len(short length) => length < 0 ? "max" : length.ToString();

    /// <summary>For types whose values all share one width this is that width; otherwise the column's declared length.</summary>
    public static int FixedSize(SqlColumn c) => c.TypeId switch {
        TinyInt => 1,
        SmallInt => 2,
        Int or SmallDateTime or Real or SmallMoney => 4,
        Money or DateTime or Float or BigInt or Timestamp => 8,
        UniqueIdentifier => 16,
        Date => 3,
        Time => TimeBytes(c.Scale),
        DateTime2 => TimeBytes(c.Scale) + 3,
        DateTimeOffset => TimeBytes(c.Scale) + 5,
        Decimal or Numeric => c.Precision <= 9 ? 5 : c.Precision <= 19 ? 9 : c.Precision <= 28 ? 13 : 17,
        _ => c.MaxLength, // variable columns declare their own width
    };

    /// <summary>
    /// Scale 0–2 is stored in 3 bytes, 3–4 in 4 and 5–7 in 5. DateTime2 adds 3 date bytes, and
    /// DateTimeOffset adds 2 more for the offset.
    /// </summary>
    static int TimeBytes(byte scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

    /// <summary>Converts one column's raw value bytes to a .NET value.</summary>
    /// <param name="c">
    /// The column, for its type, precision and scale.
    /// </param>
    /// <param name="v">
    /// The value's bytes.
    /// </param>
    /// <returns>
    /// Data in .Net equivalents.
    /// </returns>
    public static object? Decode(SqlColumn c, ReadOnlySpan<byte> v) {
        switch (c.TypeId) {
            case TinyInt: return v[0];
            case SmallInt: return BinaryPrimitives.ReadInt16LittleEndian(v);
            case Int: return BinaryPrimitives.ReadInt32LittleEndian(v);
            case BigInt: return BinaryPrimitives.ReadInt64LittleEndian(v);
            case Real: return BinaryPrimitives.ReadSingleLittleEndian(v);
            case Float: return BinaryPrimitives.ReadDoubleLittleEndian(v);
            case Money: return BinaryPrimitives.ReadInt64LittleEndian(v) / 10000m; // money = int64 at scale 4
            case SmallMoney: return BinaryPrimitives.ReadInt32LittleEndian(v) / 10000m; // smallmoney = int32 at scale 4
            case Decimal:
            case Numeric: return DecodeDecimal(v, c.Scale);
            // An empty value reads as false.
            case Bit: return v.Length > 0 && v[0] != 0;
            case UniqueIdentifier: return new Guid(v[..16]); // a guid is stored in GUID byte order
            case DateTime: { // DateTime: signed 300ths of a second, then days since 1900-01-01
                int ticks = BinaryPrimitives.ReadInt32LittleEndian(v), days = BinaryPrimitives.ReadInt32LittleEndian(v[4..]);
                // 300 units make one second, so 150 becomes 500 ms. The result is rounded to whole
                // milliseconds.
                return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 1000.0 / 300.0));
            }
            case SmallDateTime: { // same layout, but minutes
                int mins = BinaryPrimitives.ReadUInt16LittleEndian(v), days = BinaryPrimitives.ReadUInt16LittleEndian(v[2..]);
                return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(mins);
            }
            case Date: return DateOnly.FromDayNumber(Int24(v)); // days since 0001-01-01
            case Time: return TimeSpan.FromTicks(TimeTicks(v[..TimeBytes(c.Scale)], c.Scale)); // units since midnight
            case DateTime2: {
                int n = TimeBytes(c.Scale); // the time first, then the date it is measured against
                return DateOnly.FromDayNumber(Int24(v[n..])).ToDateTime(TimeOnly.MinValue).AddTicks(TimeTicks(v[..n], c.Scale));
            }
            case DateTimeOffset: { // date + time as DateTime2, plus the offset as signed minutes in the last two bytes
                int n = TimeBytes(c.Scale);
                DateTime local = DateOnly.FromDayNumber(Int24(v[n..])).ToDateTime(TimeOnly.MinValue).AddTicks(TimeTicks(v[..n], c.Scale));
                var offset = TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(v[(n + 3)..]));
                // The stored date and time are UTC, so adding the offset gives the clock time that
                // goes with it. Example: 10:00 stored with +120 minutes reads 12:00 +02:00.
                return new DateTimeOffset(local + offset, offset);
            }
            // Every non-Unicode column is decoded with the same ANSI code page, whatever its
            // collation.
            case Text: case Char: case VarChar: return Ansi.GetString(v);
            case NText: case NVarChar: case NChar: return Encoding.Unicode.GetString(v);
            default: return v.ToArray(); // binary and the unknown types come back as the bytes they are
        }
    }

    /// <summary>
    /// Three bytes, little-endian and unsigned, so the result is never negative.
    /// </summary>
    static int Int24(ReadOnlySpan<byte> v) => v[0] | (v[1] << 8) | (v[2] << 16);

    static long TimeTicks(ReadOnlySpan<byte> v, byte scale) {
        long t = 0;
        for (int i = v.Length - 1; i >= 0; i--) t = (t << 8) | v[i];
        // stored in 10^-scale seconds; DateTime.Ticks is 10^-7
        return scale > 7 ? t / (long)Math.Pow(10, scale - 7) : t * (long)Math.Pow(10, 7 - scale);
    }

    static object DecodeDecimal(ReadOnlySpan<byte> v, byte scale) {
        var abs = new BigInteger(v[1..], isUnsigned: true, isBigEndian: false);
        // The first byte is the sign, 1 for positive, and the magnitude follows little-endian.
        // Magnitudes of 2^96 or more, or a scale above 28, go to SqlNumber instead.
        if (abs < MaxDecimal && scale <= 28) // fits, so return as a real .NET type the user can do arithmetic on
            return new decimal((int)(uint)(abs & uint.MaxValue), (int)(uint)((abs >> 32) & uint.MaxValue),
                (int)(uint)((abs >> 64) & uint.MaxValue), v[0] != 1, Math.Min(scale, (byte)28));
        // too big for decimal, so keep the exact digits
        string digits = abs.ToString().PadLeft(scale + 1, '0');
        // Example: magnitude 12345 at scale 7 pads to "00012345" and becomes "0.0012345". The
        // padding guarantees at least one digit before the point.
        string text = scale == 0 ? digits : digits[..^scale] + "." + digits[^scale..];
        return new SqlNumber(v[0] == 1 ? text : "-" + text);
    }

    /// <summary>A T-SQL literal for this value, taking the column's type into account.</summary>
    public static string Literal(object? value, SqlColumn column) {
        switch (value) {
            // datetime rejects string literals with more than three fractional digits, so only
            // milliseconds are written. smalldatetime gets no fraction at all.
            case DateTime d when column.TypeId == DateTime: return string.Create(CultureInfo.InvariantCulture, $"'{d:yyyy-MM-ddTHH:mm:ss.fff}'"); // ISO 8601: fixed, culture-independent
            case DateTime d when column.TypeId is SmallDateTime: return string.Create(CultureInfo.InvariantCulture, $"'{d:yyyy-MM-ddTHH:mm:ss}'");
            // Non-Unicode columns get a plain '' literal, while other strings fall through to the
            // N'' form.
            case string s when column.TypeId is Text or VarChar or Char: return "'" + s.Replace("'", "''") + "'";
            default: return Literal(value);
        }
    }

    /// <summary>A T-SQL literal for an arbitrary value.</summary>
    public static string Literal(object? value) => value switch {
        null => "NULL",
        SqlNumber d => d.Text, // the digits it was given, so no rounding happened between here and the database
        string s => "N'" + s.Replace("'", "''") + "'",
        bool b => b ? "1" : "0",
        byte[] b => b.Length == 0 ? "0x" : "0x" + Convert.ToHexString(b),
        // a guid is written as its quoted string form
        Guid g => $"'{g}'",
        DateTime d => string.Create(CultureInfo.InvariantCulture, $"'{d:yyyy-MM-ddTHH:mm:ss.fffffff}'"),
        DateOnly d => string.Create(CultureInfo.InvariantCulture, $"'{d:yyyy-MM-dd}'"),
        TimeSpan t => $"'{t:hh\\:mm\\:ss\\.fffffff}'",
        DateTimeOffset d => string.Create(CultureInfo.InvariantCulture, $"'{d:yyyy-MM-ddTHH:mm:ss.fffffffzzz}'"),
        // round-trip format in the invariant culture; never a culture's comma
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => "NULL",
    };

    /// <summary>The same value as it appears in text output: never quoted, and null as nothing at all.</summary>
    public static string ToText(object? value) => value switch {
        null => "",
        string s => s,
        bool b => b ? "1" : "0",
        byte[] b => "0x" + Convert.ToHexString(b),
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture), // a midnight time is left off
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF zzz", CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture), // round-trip; never a culture's comma
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
}
