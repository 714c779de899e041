using System.Text;
using BriroNor.Sql;
using Xunit;

namespace BriroNor.Tests;

public class BinaryXmlTests
{
    // A document laid out by hand after MS-BINXML: header DF FF, version 2, encoding 1200 (B0 04).
    static byte[] Document()
    {
        // Str writes one length byte counting characters, then the UTF-16 bytes: "doc" is 03 and
        // six bytes.
        var b = new List<byte> { 0xDF, 0xFF, 0x02, 0xB0, 0x04 };
        void Str(string s) { b.Add((byte)s.Length); b.AddRange(Encoding.Unicode.GetBytes(s)); }
        void Bytes(params byte[] x) => b.AddRange(x);

        // names 1..7, then qnames (namespace, prefix, local) 1..4
        foreach (var n in new[] { "doc", "urn:x", "p", "item", "id", "xmlns:p", "v" }) { b.Add(0xF0); Str(n); }
        Bytes(0xEF, 0, 0, 1);   // 1 doc
        Bytes(0xEF, 0, 6, 0);   // 2 xmlns:p (local 0: a namespace declaration)
        Bytes(0xEF, 2, 3, 4);   // 3 p:item
        Bytes(0xEF, 0, 0, 5);   // 4 id
        Bytes(0xEF, 0, 0, 7);   // 5 v

        Bytes(0xF8, 1, 0xF6, 2, 0x11); Str("urn:x"); Bytes(0xF5);                 // <doc xmlns:p="urn:x">
        Bytes(0xF8, 3, 0xF6, 4, 0x02, 0x2A, 0, 0, 0, 0xF5);                        // <p:item id="42"> (int)
        Bytes(0x0A, 7, 5, 2, 0, 0xE2, 0x04, 0, 0, 0xF7);                            // decimal(5,2) -12.50
        Bytes(0xF3); Str(" note ");                                                 // comment
        Bytes(0xF2); Str("x<"); Bytes(0xF2); Str("y"); Bytes(0xF1);                 // CDATA in two chunks
        Bytes(0xED); Str("&t");                                                     // text node
        Bytes(0xF8, 5, 0xF5, 0x10, 9, 0xE4, 0x04, 0, 0, (byte)'h', 0xE9, (byte)'l', (byte)'l', (byte)'o', 0xF7); // varchar, code page 1252
        Bytes(0xF8, 5, 0xF5, 0x85, 3, 1, 2, 3, 0xF7);                               // base64Binary
        // 36923 days after 1900-01-01 is 2001-02-03; 4411802/300 s is 14706.007 s, so
        // 04:05:06.007.
        Bytes(0xF8, 5, 0xF5, 0x12, 0x3B, 0x90, 0, 0, 0x9A, 0x51, 0x43, 0, 0xF7);    // datetime: 36923 days, 4411802/300 s
        // 733173 days after 0001-01-01 is 2008-05-12.
        Bytes(0xF8, 5, 0xF5, 0x7F, 0xF5, 0x2F, 0x0B, 0xF7);                         // Katmai date: 733173 days
        Bytes(0x11); Str("a<b");                                                    // text as nvarchar
        Bytes(0xF7);                                                                // </doc>
        return b.ToArray();
    }

    [Fact]
    public void DecodesTypedValuesAndStructure()
    {
        // Text is escaped (& and <) while CDATA keeps x<y raw; the two chunks make one section;
        // bytes 01 02 03 come out as base64 AQID.
        Assert.Equal(
            "<doc xmlns:p=\"urn:x\"><p:item id=\"42\">-12.50</p:item><!-- note --><![CDATA[x<y]]>&amp;t" +
            "<v>h\u00e9llo</v><v>AQID</v><v>2001-02-03T04:05:06.007</v><v>2008-05-12</v>a&lt;b</doc>",
            BinaryXml.ToText(Document()));
    }

    /// <summary>
    /// A cut document gives only the marker, not the text read before the cut.
    /// </summary>
    [Fact]
    public void TruncatedDocumentIsReportedAsDamaged()
    {
        // cut inside the datetime: 4 of its 8 bytes remain (the last 18 bytes follow it)
        Assert.Equal("<!-- damaged XML value -->", BinaryXml.ToText(Document()[..^22]));
    }
}
