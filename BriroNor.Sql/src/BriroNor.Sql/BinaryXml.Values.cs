using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml;

namespace BriroNor.Sql;

public static partial class BinaryXml
{
    private sealed partial class Decoder
    {
        // One typed value (MS-BINXML textdata / atomic values), all little-endian, as XML text.
        string Value(byte token)
        {
            var inv = CultureInfo.InvariantCulture;
            switch (token)
            {
                case 0x01: return BinaryPrimitives.ReadInt16LittleEndian(Take(2)).ToString(inv);        // smallint
                case 0x02: return BinaryPrimitives.ReadInt32LittleEndian(Take(4)).ToString(inv);        // int
                case 0x03: return XmlConvert.ToString(BinaryPrimitives.ReadSingleLittleEndian(Take(4))); // real
                case 0x04: return XmlConvert.ToString(BinaryPrimitives.ReadDoubleLittleEndian(Take(8))); // float
                // money / smallmoney: ten-thousandths in an int64 / int32
                case 0x05: return (BinaryPrimitives.ReadInt64LittleEndian(Take(8)) / 10000m).ToString("0.00##", inv);
                // Smallmoney uses the same scale in an int32. "0.00##" keeps at least two decimals
                // and at most four, so 10000 gives "1.00" and 123456 gives "12.3456".
                case 0x14: return (BinaryPrimitives.ReadInt32LittleEndian(Take(4)) / 10000m).ToString("0.00##", inv);
                case 0x06 or 0x07: return Take(1)[0].ToString(inv);                                     // bit, tinyint
                case 0x08: return BinaryPrimitives.ReadInt64LittleEndian(Take(8)).ToString(inv);        // bigint
                case 0x09: return new Guid(Take(16)).ToString();                                        // uuid
                // decimal, numeric, xsd:decimal: mb32 length, precision, scale, sign, mantissa; xsd trims zeros
                case 0x0A or 0x0B or 0x87:
                    {
                        int at = _pos, n = Mb32();   // the slice keeps the length byte: Decimal reads scale at [2]
                        _pos += n;
                        return Decimal(_data.AsSpan(at, _pos - at), trim: token == 0x87);
                    }
                // char, varchar, text: mb32 length, then a 4-byte code page and the bytes in it
                case 0x0D or 0x10 or 0x16:
                    {
                        var v = Take(Mb32());
                        // Without this provider .NET knows only a few encodings, and GetEncoding
                        // would not find most Windows code pages. Registering again on each value
                        // repeats the same registration. The first 4 bytes of v are the code page
                        // and the text follows them.
                        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                        return Encoding.GetEncoding(BinaryPrimitives.ReadInt32LittleEndian(v)).GetString(v[4..]);
                    }
                case 0x0E or 0x11 or 0x18: return Text();                                              // nchar, nvarchar, ntext
                // mb32 length, bytes: xsd:base64Binary as base64; binary, varbinary, image, udt and xsd:hexBinary as hex
                case 0x85: return Convert.ToBase64String(Take(Mb32()));
                case 0x0C or 0x0F or 0x17 or 0x1B or 0x84: return Convert.ToHexString(Take(Mb32()));
                // datetime: int32 days since 1900-01-01, uint32 300ths of a second (rounded to ms);
                // smalldatetime: uint16 days, uint16 minutes
                case 0x12 or 0x13:
                    {
                        bool small = token == 0x13;
                        var v = Take(small ? 4 : 8);
                        // (n * 20 + 3) / 6 turns 300ths of a second into milliseconds, rounding to
                        // the nearest. For example 1 gives 23 / 6 = 3 ms and 2 gives 43 / 6 = 7
                        // ms. Smalldatetime minutes become n * 60000 ms.
                        var dt = new DateTime(1900, 1, 1)
                            .AddDays(small ? BinaryPrimitives.ReadUInt16LittleEndian(v) : BinaryPrimitives.ReadInt32LittleEndian(v))
                            .AddMilliseconds(small ? BinaryPrimitives.ReadUInt16LittleEndian(v[2..]) * 60000L
                                                   : (BinaryPrimitives.ReadUInt32LittleEndian(v[4..]) * 20L + 3) / 6);
                        // Hms leaves out the fraction when the milliseconds are zero, so midnight
                        // prints as "T00:00:00".
                        return dt.ToString("yyyy-MM-dd'T'", inv) + Hms(dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
                    }
                // The three bytes count days from 0001-01-01, so 0 gives "0001-01-01" and 1 gives
                // "0001-01-02".
                case 0x7F: return new DateTime(Int24(Take(3)) * TimeSpan.TicksPerDay).ToString("yyyy-MM-dd", inv); // date
                // time, datetime2 (0x7D, 0x7E): scaled time, 3-byte days since 0001-01-01;
                // the offset forms (0x7A-0x7C) add int16 minutes, the value itself being UTC
                case >= 0x7A and <= 0x7E:
                    {
                        // The order of reads matters: the scaled time comes before the 3-byte day
                        // count in the stream.
                        long ticks = KatmaiTime().Ticks + Int24(Take(3)) * TimeSpan.TicksPerDay;
                        int zone = token <= 0x7C ? BinaryPrimitives.ReadInt16LittleEndian(Take(2)) : 0;
                        // The stored value is UTC. Adding the offset gives the local time that the
                        // suffix then qualifies.
                        var dt = new DateTime(ticks).AddMinutes(zone);
                        // Offset -300 gives "-05:00", 330 gives "+05:30", and 0 gives "Z". Forms
                        // without an offset get no suffix.
                        string z = token > 0x7C ? "" : zone == 0 ? "Z"
                            : $"{(zone < 0 ? '-' : '+')}{Math.Abs(zone) / 60:00}:{Math.Abs(zone) % 60:00}";
                        // 0x7C prints only the date, still followed by the zone suffix.
                        return token switch
                        {
                            0x7A or 0x7D => TimeText(dt),
                            0x7B or 0x7E => dt.ToString("yyyy-MM-dd'T'", inv) + TimeText(dt),
                            _ => dt.ToString("yyyy-MM-dd", inv),
                        } + z;
                    }
                case 0x81: return XsdTime(BinaryPrimitives.ReadInt64LittleEndian(Take(8)));
                case 0x82: return XsdDateTime(BinaryPrimitives.ReadInt64LittleEndian(Take(8)));
                case 0x83: return XsdDate(BinaryPrimitives.ReadInt64LittleEndian(Take(8)));
                case 0x86: return Take(1)[0] != 0 ? "true" : "false";                                   // xsd:boolean
                // The sbyte cast gives the signed range -128..127, so 0xFF prints as "-1".
                case 0x88: return ((sbyte)Take(1)[0]).ToString(inv);                                    // xsd:byte
                case 0x89: return BinaryPrimitives.ReadUInt16LittleEndian(Take(2)).ToString(inv);
                case 0x8A: return BinaryPrimitives.ReadUInt32LittleEndian(Take(4)).ToString(inv);
                case 0x8B: return BinaryPrimitives.ReadUInt64LittleEndian(Take(8)).ToString(inv);
                case 0x8C: return QNameText(Mb32());                                                    // xsd:QName
                // InvalidDataException is one of the exceptions ToText catches, so an unknown
                // token turns the whole value into the damaged-value comment.
                default: throw new InvalidDataException($"Unknown binary XML value token 0x{token:X2}.");
            }
        }
    }
}
