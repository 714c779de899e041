/*
 * Turns a binary XML byte stream into XML text: ToText checks the header, then a Decoder walks the
 * tokens once, from byte 5 to the end, appending markup to one StringBuilder. Name and QName
 * tokens fill two tables that later Element, Attr and PI tokens refer to by index, and NmFlush
 * empties both back to their reserved entry 0. Element leaves its start tag open until the next
 * content token or EndElem chooses between '>' and '/>', and a stack of open names supplies each
 * end tag. Lengths and indexes are Mb32 base-128 integers, and strings are UTF-16 little-endian.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace BriroNor.Sql;

/// <summary>
/// Reassembles the SQL Server binary XML format (MS-SSBXML / MS-BINXML) into ordinary
/// XML text. Lengths are given as base-128 prefixes.
/// </summary>
public static partial class BinaryXml
{
    // Structure
    private const byte XmlDecl = 0xFE, Encoding_ = 0xFD, DocType = 0xFC, SystemId = 0xFB,
        PublicId = 0xFA, Subset = 0xF9, Element = 0xF8, EndElem = 0xF7, Attr = 0xF6,
        EndAttrs = 0xF5, PI = 0xF4, Comment = 0xF3, CData = 0xF2, EndCData = 0xF1,
        Name = 0xF0, QName = 0xEF, XmlText = 0xED, Nest = 0xEC, EndNest = 0xEB, Extn = 0xEA,
        NmFlush = 0xE9;

    public static string ToText(byte[] data)
    {
        // Input shorter than the 5-byte header, or without the two signature bytes, is not treated
        // as binary XML and is decoded as UTF-16 text as it stands.
        if (data.Length < 5 || data[0] != 0xDF || data[1] != 0xFF)
            return Encoding.Unicode.GetString(data);
        try
        {
            return new Decoder(data).Run();
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException
                                        or InvalidDataException or OverflowException)
        {
            // Truncated or malformed input surfaces as one of these exceptions (reading past the
            // array, a bad index or span, a bad length, a checked overflow) and becomes this
            // single comment instead of partial output; other exception types still propagate.
            return "<!-- damaged XML value -->";
        }
    }

    private sealed partial class Decoder(byte[] d)
    {
        byte[] _data = d;
        /// <summary>
        /// Decoding starts right after the 5-byte header that ToText checked.
        /// </summary>
        int _pos = 5;
        /// <summary>
        /// Entry 0 is a reserved empty name, so indexes read from the stream start at 1, and
        /// NmFlush keeps this entry.
        /// </summary>
        readonly List<string> _names = [""];
        /// <summary>
        /// Entry 0 is a reserved empty qualified name, kept across NmFlush like the name table's.
        /// </summary>
        readonly List<(string Prefix, string Local)> _qnames = [("", "")];
        /// <summary>
        /// Names of elements whose end tag is still unwritten, innermost on top.
        /// </summary>
        readonly Stack<string> _open = new();
        readonly StringBuilder _sb = new();
        /// <summary>
        /// True after an Element token while its start tag still lacks its closing '&gt;', so
        /// following Attr tokens can append to it.
        /// </summary>
        bool _inStartTag;

        public string Run()
        {
            while (_pos < _data.Length)
            {
                byte token = _data[_pos++];
                switch (token)
                {
                    case Name:
                        _names.Add(Text());
                        break;
                    case QName:
                        // The first integer is read and discarded; only the second and third are
                        // used, as name-table indexes.
                        Mb32();
                        int ns = Mb32();
                        int pre = Mb32();
                        // A third index of 0 gives an unprefixed name whose local part is the name
                        // at the second index; otherwise the second index gives the prefix and the
                        // third the local part, so indexes (2, 3) over names p and x give p:x.
                        _qnames.Add(pre == 0 ? ("", _names[ns]) : (_names[ns], _names[pre]));
                        break;
                    case NmFlush:
                        // Both tables shrink to their reserved entry, so indexes after this token
                        // count from 1 again.
                        _names.RemoveRange(1, _names.Count - 1);
                        _qnames.RemoveRange(1, _qnames.Count - 1);
                        break;
                    // An extension block is skipped whole: its length, then that many bytes.
                    case Extn:
                        { int n = Mb32(); _pos += n; break; }
                    case XmlDecl:
                        // The declaration text and the optional encoding are consumed but never
                        // written to the output.
                        Text();
                        if (_data[_pos] == Encoding_) { _pos++; Text(); }
                        // Steps over one further byte after the declaration and encoding without
                        // inspecting it.
                        _pos++;
                        break;
                    case DocType:
                        {
                            string root = Text();
                            _sb.Append("<!DOCTYPE ").Append(root);
                            // Each optional part is recognised only when its token comes next, in
                            // this order: system id, public id, internal subset.
                            if (_pos < _data.Length && _data[_pos] == SystemId) { _pos++; _sb.Append(" SYSTEM \"").Append(Text()).Append('"'); }
                            if (_pos < _data.Length && _data[_pos] == PublicId) { _pos++; _sb.Append(" PUBLIC \"").Append(Text()).Append('"'); }
                            if (_pos < _data.Length && _data[_pos] == Subset) { _pos++; _sb.Append(" [").Append(Text()).Append(']'); }
                            _sb.Append('>');
                            break;
                        }
                    case Element:
                        {
                            // A parent's pending start tag must get its '>' before a child element
                            // opens.
                            CloseStartTag();
                            string n = QNameText(Mb32());
                            _sb.Append('<').Append(n);
                            // Pushed so that EndElem can name the matching end tag.
                            _open.Push(n);
                            _inStartTag = true;
                            break;
                        }
                    case Attr:
                        {
                            string n = QNameText(Mb32());
                            var v = new StringBuilder();
                            // The attribute value is all consecutive value tokens joined; the
                            // first non-value token ends it, and the bounds check lets a value run
                            // to the end of input.
                            while (_pos < _data.Length && IsValue(_data[_pos]))
                                v.Append(Value(_data[_pos++]));
                            _sb.Append(' ').Append(n).Append("=\"").Append(Escape(v.ToString(), attribute: true)).Append('"');
                            break;
                        }
                    case EndElem:
                        // An element that received no content since its Element token is written
                        // self-closing, e.g. <a/> rather than <a></a>.
                        if (_inStartTag) { _sb.Append("/>"); _inStartTag = false; }
                        else _sb.Append("</").Append(_open.Peek()).Append('>');
                        _open.Pop();
                        break;
                    case Comment:
                        CloseStartTag();
                        _sb.Append("<!--").Append(Text()).Append("-->");
                        break;
                    case PI:
                        {
                            CloseStartTag();
                            // The target comes straight from the name table, not through the
                            // qualified-name table.
                            string name = _names[Mb32()];
                            string value = Text();
                            // The space is written only before a nonempty value, so an empty one
                            // gives <?name?>.
                            _sb.Append("<?").Append(name).Append(value.Length > 0 ? " " + value : "").Append("?>");
                            break;
                        }
                    case CData:
                        CloseStartTag();
                        _sb.Append("<![CDATA[").Append(Text());
                        // Further CDATA runs each follow one token byte that is skipped without
                        // inspection, until the EndCData byte.
                        while (_pos < _data.Length && _data[_pos] != EndCData)
                        {
                            _pos++;
                            _sb.Append(Text());
                        }
                        // Consumes the EndCData byte itself.
                        _pos++;
                        _sb.Append("]]>");
                        break;
                    case XmlText:
                        CloseStartTag();
                        _sb.Append(Escape(Text(), attribute: false));
                        break;
                    // Nesting wrappers and end markers.
                    case EndNest:
                    case Nest:
                    case EndAttrs:
                        break;
                    default:
                        // Any other byte must be a value token; an unknown one throws, and ToText
                        // turns that into the damage comment.
                        if (!IsValue(token))
                            throw new InvalidDataException($"Unknown binary XML token 0x{token:X2} at {_pos - 1}.");
                        {
                            string v = Value(token);
                            // An empty value writes nothing and leaves a pending start tag open,
                            // so later Attr tokens can still join it.
                            if (v.Length > 0)
                            {
                                CloseStartTag();
                                _sb.Append(Escape(v, attribute: false));
                            }
                        }
                        break;
                }
            }

            return _sb.ToString();
        }

        static string Escape(string s, bool attribute)
        {
            // Strings with none of the escaped characters come back unchanged without allocating;
            // double quotes are escaped only in attribute values, which are always written inside
            // double quotes.
            if (s.IndexOfAny(attribute ? ['&', '<', '>', '"'] : ['&', '<', '>']) < 0)
                return s;
            var sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
                sb.Append(c switch { '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", '"' when attribute => "&quot;", _ => c.ToString() });
            return sb.ToString();
        }

        void CloseStartTag()
        {
            if (!_inStartTag) return;
            _sb.Append('>');
            _inStartTag = false;
        }

        string QNameText(int index)
        {
            var (prefix, local) = _qnames[index];
            return prefix.Length == 0 ? local : prefix + ":" + local;
        }

        /// <summary>
        /// Bytes in these ranges are value tokens decoded by Value; the same test marks where an
        /// attribute value ends.
        /// </summary>
        static bool IsValue(byte t) =>
            t is >= 0x01 and <= 0x18 or 0x1B or >= 0x7A and <= 0x7F or >= 0x81 and <= 0x8C;

        string Text()
        {
            int length = Mb32();
            // The length counts UTF-16 code units, so a length of 3 consumes 6 bytes.
            string s = Encoding.Unicode.GetString(_data, _pos, length * 2);
            _pos += length * 2;
            return s;
        }

        /// <summary>
        /// Reads a base-128 integer, lowest 7 bits first, ended by a byte below 0x80: bytes 0x96
        /// 0x01 give 0x16 + (1 &lt;&lt; 7) = 150. At most five bytes are read; a fifth with the
        /// high bit set throws, and a value above int.MaxValue fails the checked cast with
        /// OverflowException.
        /// </summary>
        int Mb32()
        {
            uint value = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte x = _data[_pos++];
                value |= (x & 0x7Fu) << shift;
                if (x < 0x80)
                    return checked((int)value);
            }
            throw new InvalidDataException("Bad length in binary XML.");
        }

        ReadOnlySpan<byte> Take(int n)
        {
            // AsSpan throws an ArgumentOutOfRangeException when fewer than n bytes remain, which
            // ToText catches.
            var s = _data.AsSpan(_pos, n);
            _pos += n;
            return s;
        }

        // domain_time_as_ticks (MS-SSBXML): a 1-byte rescale token — 0 = 3 bytes,
        // 1–2 = 3, 3–4 = 4, 5–7 = 5 — followed by the little-endian hundred-nanosecond
        // ticks, scaled down by 10^(7 − rescale).
        (long Ticks, byte Rescale) KatmaiTime()
        {
            byte rescale = Take(1)[0];
            int width = rescale <= 2 ? 3 : rescale <= 4 ? 4 : 5;
            long raw = 0;
            var v = Take(width);
            for (int i = width - 1; i >= 0; i--)
                raw = (raw << 8) | v[i];
            // Rescale 3 multiplies by 10^4, so a raw 1500 becomes 15,000,000 ticks, 1.5 s; rescale
            // 7 or more multiplies by 1.
            return (raw * (long)Math.Pow(10, 7 - Math.Min(rescale, (byte)7)), rescale);
        }

        /// <summary>
        /// Reads a 3-byte little-endian unsigned value from the start of the span.
        /// </summary>
        static int Int24(ReadOnlySpan<byte> v) => v[0] | (v[1] << 8) | (v[2] << 16);

        static string TimeText(DateTime dt)
        {
            string s = dt.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            long dec = dt.Ticks % TimeSpan.TicksPerSecond;
            // Sub-second ticks are shown as seven digits with trailing zeros cut, so 1,500,000
            // ticks gives .15 and a whole second has no fraction.
            return dec == 0 ? s : s + "." + dec.ToString("0000000", CultureInfo.InvariantCulture).TrimEnd('0');
        }

        static string Decimal(ReadOnlySpan<byte> v, bool trim)
        {
            // Byte 2 is the scale, byte 3 the sign with 0 meaning negative, and bytes 4 on the
            // unsigned little-endian magnitude; bytes 0 and 1 are not read.
            byte scale = v[2];
            bool neg = v[3] == 0;
            var mantissa = new BigInteger(v[4..], isUnsigned: true, isBigEndian: false);
            // Padding to scale + 1 digits keeps at least one digit before the point: mantissa 5
            // with scale 3 becomes 0005 and then 0.005.
            string digits = mantissa.ToString().PadLeft(scale + 1, '0');
            string text = scale == 0
                ? digits
                : digits[..^scale] + "." + digits[^scale..];
            // With trim, trailing fractional zeros and a bare point go, so 1.500 becomes 1.5 and
            // 2.000 becomes 2.
            if (trim && text.Contains('.'))
                text = text.TrimEnd('0').TrimEnd('.');
            // A zero magnitude is written without a minus sign even when the sign byte says
            // negative.
            return neg && mantissa != 0 ? "-" + text : text;
        }

        static string XsdDateTime(long val)
        {
            // Dividing by 4 leaves milliseconds; each remainder then peels off one field, with
            // fixed 31-day months and 12-month years.
            long total = val / 4;
            int ms = (int)(total % 1000); total /= 1000;
            int s = (int)(total % 60); total /= 60;
            int mi = (int)(total % 60); total /= 60;
            int h = (int)(total % 24); total /= 24;
            int day = (int)(total % 31) + 1; total /= 31;
            int month = (int)(total % 12) + 1;
            // The year count is offset by 9999, so a count of 12023 gives year 2024.
            int year = (int)(total / 12 - 9999);

            return $"{year:0000}-{month:00}-{day:00}T{Hms(h, mi, s, ms)}Z";
        }

        static string XsdDate(long val)
        {
            long total = val / 4;
            // The remainder of 1740 gives a bias from -840 to 899 minutes.
            int bias = (int)(total % 1740) - 840; total /= 1740;   // minutes
            int day = (int)(total % 31) + 1; total /= 31;
            int month = (int)(total % 12) + 1;
            int year = (int)(total / 12) - 9999;
            // The sign is inverted: a bias of -60 gives +01:00 and 90 gives -01:30.
            string zone = bias == 0 ? "Z" : $"{(bias < 0 ? '+' : '-')}{Math.Abs(bias) / 60:00}:{Math.Abs(bias) % 60:00}";
            return $"{year:0000}-{month:00}-{day:00}{zone}";
        }

        static string XsdTime(long val)
        {
            // As in XsdDateTime, but hours are not wrapped: 4 × 3,723,500 gives 01:02:03.500Z.
            long total = val / 4;
            int ms = (int)(total % 1000); total /= 1000;
            int s = (int)(total % 60); total /= 60;
            int mi = (int)(total % 60);
            int h = (int)(total / 60);
            return Hms(h, mi, s, ms) + "Z";
        }

        /// <summary>
        /// Milliseconds appear only when nonzero, always as three digits.
        /// </summary>
        static string Hms(int hr, int min, int sec, int ms) =>
            $"{hr:00}:{min:00}:{sec:00}" + (ms != 0 ? $".{ms:000}" : "");
    }
}
