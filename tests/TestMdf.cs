using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace BriroNor.Tests;

/// <summary>
/// Writes a small SQL Server data file (.mdf) for tests: the PFS page (1), the boot page (9),
/// the system tables read by the catalog (pages 10-15) and three user tables: dbo.People
/// (page 16, its text values on page 19), sales.Orders (page 17, plus the damaged page 20)
/// and dbo.PEOPLE (page 18). Every page carries a checksum; page 20's is wrong.
/// </summary>
internal static class TestMdf
{
    public const string FileName = "Shop.mdf";
    public const int Version = 661;  // boot page dbi_version: SQL Server 2008 R2
    public const int PeopleRows = 30, PeopleDeleted = 1, DeletedId = 31;
    /// <summary>
    /// Orders counts orders 1 and 2; order 3 sits on the damaged page.
    /// </summary>
    public const int OrdersRows = 2, UpperRows = 2;  // sales.Orders (live pages only), dbo.PEOPLE
    public const int DamagedPage = 20;  // a sales.Orders page holding order 3
    public const string TrickyName = "O'Brien, \"Pat\"";  // People row 2
    public const string Note = "Small root, ntext ü";  // People row 1, ntext
    public const string StoryStart = "Once upon a time, ", StoryEnd = "in a café.";
    public const string Story = StoryStart + StoryEnd;  // People row 1, text: two chunks joined

    const int Size = 8192, People = 101, Orders = 102, Upper = 103, TextPage = 19;
    const byte DataType = 1, TextType = 3, PfsType = 11, BootType = 13;  // page types
    const int Ghost = 6;  // record kind of a deleted row
    /// <summary>
    /// 257 in the high 16 bits, where People's in-row unit has 256, keeps the two units apart.
    /// </summary>
    const long PeopleLob = 257L << 48 | People << 16;  // People's text allocation unit

    record C(string Name, byte Type, short Len, byte Prec, byte Scale, int Status, short Offset, short Bit = 0);
    /// <summary>
    /// Fixed offsets follow the 4-byte record header: Id 4-7, Born 8-15, Price 16-23, Active 24;
    /// Orders' Total at 8 is a sign byte and a 4-byte magnitude, so its Len is 5.
    /// </summary>
    record T(int Obj, int Schema, string Name, long Rows, params C[] Cols);

    // Status 1 = NOT NULL, 4 = IDENTITY; Offset > 0 = fixed offset in the record, -n = variable column n-1.
    static readonly T[] Tables =
    [
        new(People, 1, "People", PeopleRows,
            new("Id", 56, 4, 10, 0, 1 | 4, 4), new("Name", 231, 100, 0, 0, 0, -1),
            new("Born", 61, 8, 23, 3, 0, 8), new("Price", 60, 8, 19, 4, 0, 16),
            new("Active", 104, 1, 1, 0, 1, 24, 0), new("Note", 99, 16, 0, 0, 0, -2),
            new("Story", 35, 16, 0, 0, 0, -3)),
        new(Orders, 5, "Orders", OrdersRows,
            new("OrderId", 56, 4, 10, 0, 1, 4), new("Customer", 167, 20, 0, 0, 0, -1),
            new("Total", 106, 5, 9, 2, 0, 8)),
        new(Upper, 1, "PEOPLE", UpperRows,
            new("Code", 56, 4, 10, 0, 1, 4), new("Label", 167, 10, 0, 0, 0, -1)),
    ];

    // User tables' allocation units mimic real ones (256 in the high 16 bits); system tables are obj << 16.
    static long Unit(int obj) => obj < 100 ? (long)obj << 16 : 256L << 48 | (long)obj << 16;
    static long Rowset(int obj) => 1L << 56 | (uint)obj;

    /// <summary>Writes <see cref="FileName"/> into <paramref name="folder"/> and returns its path.</summary>
    public static string Write(string folder)
    {
        var pages = new List<Page>();
        Page New(int id, byte type, long unit) { var p = new Page(id, type, unit); pages.Add(p); return p; }

        New(9, BootType, 0).Put(100, (short)Version);

        var units = New(10, DataType, 7 << 16);  // sysallocunits (458752)
        var rowsets = New(11, DataType, 5 << 16);  // sysrowsets (327680)
        var rscols = New(12, DataType, 3 << 16);  // rscolumns (196608)
        var objs = New(13, DataType, Unit(34));  // sysschobjs
        var colpars = New(14, DataType, Unit(41));  // syscolpars
        var clsobjs = New(15, DataType, Unit(64));  // sysclsobjs

        units.Add(Rec(B(PeopleLob, (byte)2, Rowset(People)), 3));  // LOB unit first: must be passed over
        foreach (int obj in new[] { 34, 41, 64, People, Orders, Upper })
        {
            units.Add(Rec(B(Unit(obj), (byte)1, Rowset(obj)), 3));  // auid, type 1 = in-row, ownerid
            var t = Tables.FirstOrDefault(t => t.Obj == obj);
            // rowsetid, ownertype, idmajor (object), idminor (index), numpart, status, fgidfs, rcrows, cmprlevel, fillfact, maxnullbit
            rowsets.Add(Rec(B(Rowset(obj), (byte)0, obj, obj == People ? 1 : 0, 1, 0, (short)0, t?.Rows ?? 0L,
                              (byte)0, (byte)0, (short)0), 11));
        }
        foreach (var (id, name) in new[] { (1, "dbo"), (4, "sys"), (5, "sales") })
            clsobjs.Add(Rec(B((byte)50, id), 2, 0, [B(name)]));  // class 50 = schema, id, name
        // A system object of type 'S ': the catalog must leave it out, as only three tables are
        // expected.
        objs.Add(Rec(B(5, 4, (byte)0, 0, (byte)'S', (byte)' '), 10, 0, [B("sysrowsets")]));  // a system table
        foreach (var t in Tables)
        {
            // id, nsid (schema), nsclass, status, type "U "
            objs.Add(Rec(B(t.Obj, t.Schema, (byte)0, 0, (byte)'U', (byte)' '), 10, 0, [B(t.Name)]));
            for (int i = 0; i < t.Cols.Length; i++)
            {
                var c = t.Cols[i];
                // id, number, colid, xtype, utype, length, prec, scale, collationid, status
                colpars.Add(Rec(B(t.Obj, (short)0, i + 1, c.Type, 0, c.Len, c.Prec, c.Scale, 0, c.Status), 12, 0, [B(c.Name)]));
                // rsid, rscolid, hbcolid, rcmodified, ti, cid, ordkey, maxinrowlen, status, offset, nullbit, bitpos
                rscols.Add(Rec(B(Rowset(t.Obj), i + 1, i + 1, 0L, 0, 0, (short)0, (short)0, 0, (int)c.Offset, i + 1, c.Bit), 12));
            }
        }

        // dbo.People's text values: an ntext small root, and a text large root over two data records.
        var text = New(TextPage, TextType, PeopleLob);
        byte[] note = Encoding.Unicode.GetBytes(Note), s1 = Ansi(StoryStart), s2 = Ansi(StoryEnd);
        int small = text.Add(Lob(0, B((short)note.Length, 0, note)));  // length, 4 bytes, value from byte 6
        // Slots follow the order of Add: small root 0, chunks 1 and 2, large root 3; the root's
        // cumulative sizes are 18 and 28, the Latin-1 lengths of the chunks.
        int c1 = text.Add(Lob(3, s1)), c2 = text.Add(Lob(3, s2));
        // max links, current links, level 0, 4 unused, then (cumulative size, row id) per link
        int large = text.Add(Lob(5, B((short)5, (short)2, (short)0, 0,
                                      s1.Length, RowId(TextPage, c1), s1.Length + s2.Length, RowId(TextPage, c2))));

        var people = New(16, DataType, Unit(People));
        // Rows 1-30 are live; row 31 is written as a ghost.
        for (int i = 1; i <= PeopleRows + PeopleDeleted; i++)
        {
            string name = i switch { 1 => "Ann", 2 => TrickyName, _ => $"Person {i}" };
            // datetime: 300ths of a second since midnight, then days since 1900-01-01.
            // Row 1 is born 1985-07-14 09:30:15 and 37/300 s (123.33 ms); the others at midnight.
            var day = i == 1 ? new DateTime(1985, 7, 14) : new DateTime(2000, 1, 1).AddDays(i);
            // Row 1: 34215 s × 300 + 37 = 10264537 three-hundredths.
            int ticks = i == 1 ? (9 * 3600 + 30 * 60 + 15) * 300 + 37 : 0;
            long price = i == 1 ? 199900 : i * 10000L;  // money: ten-thousandths (19.99, i.00)
            bool active = i % 3 != 0;
            var fix = B(i, ticks, (day - new DateTime(1900, 1, 1)).Days, price, (byte)(active ? 1 : 0));
            // bit n-1 = column n; row 3 has Name, Born, Price, Note and Story null (only the bitmap says so)
            int nulls = i == 3 ? 0b1101110 : i == 1 ? 0 : 0b1100000;
            // Row 3 has no variable part; rows after 1 carry only Name, with Note and Story null
            // through bits 5 and 6.
            byte[][] vars = i == 1 ? [B(name), TextPtr(small), TextPtr(large)] : i == 3 ? [] : [B(name)];
            // Mask 0b110 flags the second and third variable columns, the text pointers, as
            // complex.
            people.Add(Rec(fix, 7, nulls, vars, i > PeopleRows ? Ghost : 0, complex: 0b110));
        }

        // decimal(9,2): a sign byte (1 = positive) and the magnitude in hundredths
        byte[] Order(int id, string who, int cents) =>
            Rec(B(id, (byte)(cents < 0 ? 0 : 1), Math.Abs(cents)), 3, 0, [Ansi(who)]);
        var orders = New(17, DataType, Unit(Orders));
        // 123450 hundredths is 1234.50; -725 is stored as sign 0 and 725.
        orders.Add(Order(1, "Acme", 123450));
        orders.Add(Order(2, "Globex", -725));
        New(DamagedPage, DataType, Unit(Orders)).Add(Order(3, "Lost", 100));

        var upper = New(18, DataType, Unit(Upper));
        upper.Add(Rec(B(1), 2, 0, [Ansi("one")]));
        upper.Add(Rec(B(2), 2, 0, [Ansi("two")]));

        // Page ids are 1 and 9-20, so count is 21; pages 0 and 2-8 stay zero-filled.
        int count = pages.Max(p => p.Id) + 1;
        var pfs = New(1, PfsType, 0);
        for (int i = 0; i < count; i++) pfs.Put(100 + i, (byte)0x40);  // one byte a page: 0x40 = allocated

        var file = new byte[count * Size];
        foreach (var p in pages)
        {
            p.Put(4, (short)0x200);  // flag: has a checksum
            int sum = Checksum(p.Bytes);
            // ~sum always differs from sum, so only page 20 carries a wrong checksum.
            p.Put(60, p.Id == DamagedPage ? ~sum : sum);
            p.Bytes.CopyTo(file, p.Id * Size);
        }
        string path = Path.Combine(folder, FileName);
        File.WriteAllBytes(path, file);
        return path;
    }

    /// <summary>
    /// A data record: status byte (kind in bits 1-3, 0x10 null bitmap, 0x20 variable part), a spare byte,
    /// the fixed part's end, the fixed part, column count, null bitmap, then the variable part: count,
    /// end offsets (0x8000 = complex, from the <paramref name="complex"/> mask) and the values.
    /// </summary>
    static byte[] Rec(byte[] fix, int cols, int nulls = 0, byte[][]? vars = null, int kind = 0, int complex = 0)
    {
        vars ??= [];
        var bitmap = new byte[(cols + 7) / 8];
        for (int i = 0; i < bitmap.Length; i++) bitmap[i] = (byte)(nulls >> 8 * i);
        // end starts where the variable values begin; Orders: 4 + 9 + 2 + 1 + 2 + 2 = 20, and
        // "Acme" ends at 24.
        int end = 4 + fix.Length + 2 + bitmap.Length + 2 + 2 * vars.Length;
        // The lambda advances end, so ToArray must run it once and in order; bit 15 marks a
        // complex column.
        var ends = vars.Select((v, i) => (object)(short)((end += v.Length) | (complex >> i & 1) << 15)).ToArray();
        // Kind sits in bits 1-3 (ghost 6 gives 0x0C); the null bitmap flag is always set.
        byte flags = (byte)(kind << 1 | 0x10 | (vars.Length > 0 ? 0x20 : 0));
        return B(flags, (byte)0, (short)(4 + fix.Length), fix, (short)cols, bitmap,
                 vars.Length > 0 ? B((short)vars.Length, B(ends), B(vars)) : B());
    }

    /// <summary>A text record: status, spare, length, 8-byte blob id, type, payload.</summary>
    static byte[] Lob(short type, byte[] payload) => B((byte)0x08, (byte)0, (short)(14 + payload.Length), 0L, type, payload);

    /// <summary>A 16-byte text pointer: 8-byte timestamp, then the row id of the root on the text page.</summary>
    static byte[] TextPtr(int slot) => B(0L, RowId(TextPage, slot));

    // varchar and text: code page 1252, the same as Latin-1 for the characters used here
    static byte[] Ansi(string s) => Encoding.Latin1.GetBytes(s);

    static byte[] RowId(int page, int slot) => B(page, (short)1, (short)slot);  // page, file, slot

    /// <summary>Little-endian bytes of the parts, strings as UTF-16.</summary>
    static byte[] B(params object[] parts)
    {
        // BinaryWriter writes little-endian; the boxed type picks the width, so a literal needs
        // its cast (short, byte, long) to get the right size.
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        foreach (var p in parts)
            switch (p)
            {
                case byte v: w.Write(v); break;
                case short v: w.Write(v); break;
                case int v: w.Write(v); break;
                case long v: w.Write(v); break;
                // Raw UTF-16 with no length prefix, unlike BinaryWriter.Write(string).
                case string v: w.Write(Encoding.Unicode.GetBytes(v)); break;
                case byte[] v: w.Write(v); break;
                default: throw new ArgumentException(p.GetType().Name);
            }
        return m.ToArray();
    }

    /// <summary>SQL Server's page checksum: each 512-byte sector's words XORed, rotated left by 15 - sector.</summary>
    static int Checksum(byte[] page)
    {
        // The stored checksum is zeroed first so it does not feed into itself.
        page.AsSpan(60, 4).Clear();
        uint sum = 0;
        for (int s = 0; s < 16; s++)
        {
            uint x = 0;
            for (int j = s * 512; j < (s + 1) * 512; j += 4) x ^= BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(j));
            sum ^= BitOperations.RotateLeft(x, 15 - s);
        }
        return (int)sum;
    }

    /// <summary>A page: 96-byte header, records from offset 96, slot array growing back from the end.</summary>
    sealed class Page
    {
        public readonly byte[] Bytes = new byte[Size];
        public readonly int Id;
        int _free = 96, _slots;

        public Page(int id, byte type, long unit)
        {
            Id = id;
            Put(0, (byte)1, type);  // header version, page type
            // E.g. Unit(People): 256 goes in the short at 6, 101 in the int at 24.
            Put(6, (short)(unit >> 48));  // allocation unit: these 16 bits << 48 ...
            Put(24, (int)(unit >> 16));  // ... | these 32 bits << 16
            Put(32, id, (short)1);  // page id, file id
        }

        public void Put(int at, params object[] parts) => B(parts).CopyTo(Bytes, at);

        /// <summary>Adds a record and returns its slot.</summary>
        public int Add(byte[] record)
        {
            Put(_free, record);
            // Slot n's offset is stored at Size - 2(n + 1): slot 0 at 8190.
            Put(Size - 2 * ++_slots, (short)_free);
            Put(22, (short)_slots);  // slot count
            Put(30, (short)(_free += record.Length));  // free data offset
            return _slots - 1;
        }
    }
}
