/*
 * Opens a SQL Server data file through MdfFile and rebuilds its table catalog, then reads table
 * rows straight from the raw pages. Open runs Scan first, which makes one pass over every page and
 * groups the sound data pages by allocation unit into _pagesByUnit. ReadCatalog then uses that map
 * to read the system tables: allocation units and rowsets first, then schemas, user tables,
 * columns and row layouts. ReadRows and CountRows later reread the listed pages slot by slot.
 * Decode turns each record into CLR values. Damage and unsupported features are reported through
 * Warnings rather than thrown, unless the catalog itself cannot be read.
 */
using System.Buffers.Binary;
using System.Text;
using System.Threading;
using BriroNor.Mdf;

namespace BriroNor.Sql;

public sealed class SqlDatabase : IDisposable
{
    public string Name { get; }
    /// <summary>
    /// Set only when Scan meets a sound boot page; it stays 0 if none is found.
    /// </summary>
    public int Version { get; private set; }     // dbi_version: 852=SQL2016 ... 904=2019, 957=2022
    public long PageCount => _file.PageCount;
    /// <summary>
    /// Counts pages that PageCheck reports as damaged; pages that fail the check without that flag
    /// are skipped but not counted.
    /// </summary>
    public long DamagedPages { get; private set; }
    public List<SqlTable> Tables { get; } = new();
    public List<string> Warnings { get; } = new();

    private readonly MdfFile _file;
    // allocation unit ID -> page IDs
    private readonly Dictionary<long, List<long>> _pagesByUnit = new();

    private SqlDatabase(MdfFile file)
    {
        _file = file;
        Name = Path.GetFileNameWithoutExtension(file.Path);
    }

    public static SqlDatabase Open(string path, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // The database owns the MdfFile from here on, so a failure during setup must dispose it
        // before rethrowing.
        var db = new SqlDatabase(new MdfFile(path));
        try
        {
            // Scan must run before ReadCatalog, because every catalog read looks up its pages in
            // _pagesByUnit, which Scan fills.
            db.Scan(progress, ct);
            db.ReadCatalog();
            return db;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The arms are checked top down, so the first threshold at or below Version wins; for example
    /// 860 gives "SQL Server 2016". A nonzero value below 539 falls through to the raw number.
    /// </summary>
    public string VersionName => Version switch
    {
        >= 957 => "SQL Server 2022",
        >= 904 => "SQL Server 2019",
        >= 869 => "SQL Server 2017",
        >= 852 => "SQL Server 2016",
        >= 782 => "SQL Server 2014",
        >= 684 => "SQL Server 2012",
        >= 661 => "SQL Server 2008 R2",
        >= 655 => "SQL Server 2008",
        >= 611 => "SQL Server 2005",
        >= 539 => "SQL Server 2000",
        0 => "unknown version",
        _ => $"version {Version}",
    };

    // ---------------------------------------------------------------- scan

    // Allocation unit IDs of the base system tables read directly, and object
    // IDs of the ones whose allocation unit is found through sysrowsets.
    private const long SysRsCols = 196608L;        // sys.rscolumns
    private const long SysRowsets = 327680L;       // sys.sysrowsets
    private const long SysAllocUnits = 458752L;    // sys.sysallocunits
    private const int SysSchObjs = 34;             // sys.sysschobjs
    private const int SysColPars = 41;             // sys.syscolpars
    private const int SysClsObjs = 64;             // sys.sysclsobjs

    private void Scan(IProgress<double>? progress, CancellationToken ct)
    {
        // Reads 256 pages per call into one reused buffer; n may be less than chunk on the last
        // block.
        const int chunk = 256;
        var buf = new byte[chunk * Page.Size];
        // Only pages covered by a sound PFS page get an entry, so pages with no entry are kept
        // later.
        var allocated = new Dictionary<long, bool>();      // data page -> PFS says allocated
        var intactPfs = new HashSet<long>();

        for (long start = 0; start < _file.PageCount; start += chunk)
        {
            ct.ThrowIfCancellationRequested();
            int n = _file.ReadPages(start, buf);
            for (int k = 0; k < n; k++)
            {
                long pid = start + k;
                var page = buf.AsSpan(k * Page.Size, Page.Size);
                // Unsound pages are never indexed, so their rows cannot appear in any table.
                if (!PageCheck.IsSound(page, pid, out bool damaged))
                {
                    if (damaged) DamagedPages++;
                    continue;
                }
                var h = PageHeader.Read(page);
                switch (h.Type)
                {
                    case PageType.Pfs:
                        intactPfs.Add(pid);
                        for (int i = 0; i < Pfs.PagesPerPfs; i++)
                        {
                            // Each PFS byte from offset 100 on describes one page, and the loop
                            // stops at the end of the page.
                            int off = 100 + i;
                            if (off >= Page.Size) break;
                            // The PFS page at page 1 maps byte i to page i, so its range starts at
                            // page 0; any other PFS page maps byte i to its own id plus i.
                            allocated[pid == 1 ? i : pid + i] =
                                (page[off] & Pfs.Allocated) != 0;
                        }
                        break;
                    case PageType.Data:
                        if (!_pagesByUnit.TryGetValue(h.AllocUnitId, out var list))
                            _pagesByUnit[h.AllocUnitId] = list = new List<long>();
                        list.Add(pid);
                        break;
                    case PageType.Boot:
                        Version = BinaryPrimitives.ReadUInt16LittleEndian(page[100..]);
                        break;
                }
            }
            // Reports the fraction done; with 300 pages the first report is 256/300 and the second
            // is clamped to 300/300.
            progress?.Report(Math.Min(start + chunk, _file.PageCount) / (double)_file.PageCount);
        }

        // Drop pages PFS says are no longer allocated (deleted data).
        foreach (var list in _pagesByUnit.Values)
            list.RemoveAll(p => allocated.TryGetValue(p, out var a) && !a);

        // This is the number of PFS pages needed to cover the file, rounded up and never less than
        // one; fewer sound ones means some pages escaped the deleted-page filter.
        long pfsCoverage = Math.Max(1, (_file.PageCount + Pfs.PagesPerPfs - 1) / Pfs.PagesPerPfs);
        if (intactPfs.Count < pfsCoverage)
            Warnings.Add("Some allocation pages (PFS) are damaged; pages of deleted data may be " +
                         "included for that part of the file.");
        if (DamagedPages > 0)
            Warnings.Add($"{DamagedPages:N0} damaged pages (checksum mismatch) were skipped.");
    }

    /// <summary>Page and record offset of every slot on the pages of an allocation unit, in slot order.</summary>
    private IEnumerable<(byte[] Page, int Offset)> Records(long unit, bool includeGhosts = false)
    {
        // An unknown unit yields nothing rather than throwing, so catalog tables that were never
        // found simply come out empty.
        if (!_pagesByUnit.TryGetValue(unit, out var pages)) yield break;
        foreach (var pid in pages)
        {
            var page = _file.ReadPage(pid);
            var h = PageHeader.Read(page);
            for (int s = 0; s < h.SlotCount; s++)
            {
                // The slot array grows backward from the page end: slot 0 is in the last two bytes
                // and slot s is 2*(s+1) bytes from the end.
                int off = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(Page.Size - 2 * (s + 1)));
                // Offsets inside the header or inside the slot array cannot hold a record, so
                // those slots are skipped.
                if (off < PageHeader.Size || off >= Page.Size - 2 * h.SlotCount) continue;
                yield return (page, off);
            }
        }
    }

    private void ReadCatalog()
    {
        // --- sysallocunits: every allocation unit with its type and owning rowset
        var units = new List<(long UnitId, byte Type, long RowsetId)>();
        foreach (var (pg, off) in Records(SysAllocUnits))
        {
            var r = new Record(pg.AsSpan(off));
            // Each catalog loop skips records that are invalid, not primary (for example ghosts),
            // or too short for the fields read, so one bad row never stops the load.
            if (!r.Valid || r.Kind != RecordKind.Primary || r.FixedLength < 17) continue;
            var b = r.Fixed;
            units.Add((I64(b, 0), b[8], I64(b, 9)));            // type, ownerId
        }
        // --- sysrowsets: every rowset with its object, index, row count and compression
        var rowsets = new List<(long Id, int ObjectId, int IndexId, long Rows, byte Comp)>();
        foreach (var (pg, off) in Records(SysRowsets))
        {
            var r = new Record(pg.AsSpan(off));
            if (!r.Valid || r.Kind != RecordKind.Primary || r.FixedLength < 39) continue;
            var b = r.Fixed;
            rowsets.Add((I64(b, 0), I32(b, 9), I32(b, 13), I64(b, 27), b[35]));
        }

        // Without allocation units or rowsets no other system table can be found, so this is
        // fatal.
        if (units.Count == 0 || rowsets.Count == 0)
            throw new InvalidDataException("The system tables of this database could not be read: " +
                                           "the file is too badly damaged or is not a SQL Server data file.");

        // In-row allocation unit of the clustered index or heap of an object
        long? FirstRoot(int obj) => rowsets
            .Where(r => r.ObjectId == obj && r.IndexId <= 1)
            .Select(r => (long?)units.FirstOrDefault(u => u.RowsetId == r.Id && u.Type == 1).UnitId)
            .FirstOrDefault(r => r is > 0);

        // --- sysclsobjs: class 50 = database-level schema container names
        var schemaName = new Dictionary<int, string>();
        // Schema names are optional; when missing, tables fall back to "dbo".
        if (FirstRoot(SysClsObjs) is { } clsObjsUnit)
            foreach (var (pg, off) in Records(clsObjsUnit))
            {
                var r = new Record(pg.AsSpan(off));
                if (!r.Valid || r.Kind != RecordKind.Primary || r.FixedLength < 5) continue;
                var b = r.Fixed;
                if (b[0] == 50)                                  // class: 50 = schema container
                    schemaName[I32(b, 1)] = Unicode(r.Var(0, out _));
            }

        // --- sysschobjs: user tables
        var tableInfo = new Dictionary<int, (string Schema, string Name)>();
        // The user table list is required; without it there is nothing to export.
        if (FirstRoot(SysSchObjs) is not { } schObjsUnit) throw new InvalidDataException(
            "The table list of this database (sysschobjs) could not be read.");
        foreach (var (pg, off) in Records(schObjsUnit))
        {
            var r = new Record(pg.AsSpan(off));
            if (!r.Valid || r.Kind != RecordKind.Primary || r.FixedLength < 15) continue;
            var b = r.Fixed;
            // type = "U " (user table), not in the sys schema (4)
            if (b[13] == (byte)'U' && b[14] == (byte)' ' && I32(b, 4) != 4)
                tableInfo[I32(b, 0)] = ( schemaName.TryGetValue(I32(b, 4), out var s) ? s : "dbo",
                                         Unicode(r.Var(0, out _)));
        }

        // --- syscolpars: columns (subtype 0 only)
        var colInfo = new Dictionary<int, List<(int Id, string Name, byte TypeId, short MaxLen, byte Prec,
                                                byte Scale, int Flags)>>();
        if (FirstRoot(SysColPars) is { } colParsUnit)
            foreach (var (pg, off) in Records(colParsUnit))
            {
                var r = new Record(pg.AsSpan(off));
                if (!r.Valid || r.Kind != RecordKind.Primary || r.FixedLength < 27) continue;
                var b = r.Fixed;
                int obj = I32(b, 0);
                // Columns are kept only for the user tables found above, which is why sysschobjs
                // must be read first.
                if (!tableInfo.ContainsKey(obj)) continue;
                if (BinaryPrimitives.ReadInt16LittleEndian(b[4..]) != 0) continue;   // subtype
                if (!colInfo.TryGetValue(obj, out var cols)) colInfo[obj] = cols = new();
                cols.Add((I32(b, 6), Unicode(r.Var(0, out _)), b[10], BinaryPrimitives.ReadInt16LittleEndian(b[15..]),
                          b[17], b[18], I32(b, 23)));
            }

        // --- rscolumns: row layout of every rowset
        var layout = new Dictionary<long, Dictionary<int, (short Offset, int NullBit, int BitPos)>>();
        foreach (var (pg, off) in Records(SysRsCols))
        {
            var r = new Record(pg.AsSpan(off));
            if (!r.Valid || r.Kind != RecordKind.Primary || r.FixedLength < 50) continue;
            var b = r.Fixed;
            long rs = I64(b, 0);
            if (!layout.TryGetValue(rs, out var cols)) layout[rs] = cols = new();
            // Only the low 16 bits of the offset and null bit are kept. The offset is cast to
            // short so that negative values survive the cast.
            cols[I32(b, 8)] = ((short)(I32(b, 40) & 0xFFFF), I32(b, 44) & 0xFFFF,
                               BinaryPrimitives.ReadInt16LittleEndian(b[48..]));
        }

        // --- assemble
        foreach (var kv in tableInfo.OrderBy(t => t.Value.Schema).ThenBy(t => t.Value.Name))
        {
            int obj = kv.Key;
            // With no matching rowset this is the default tuple with Id 0, so inRow is 0 and the
            // table gets no pages, layout or rows.
            var rowset = rowsets.FirstOrDefault(r => r.ObjectId == obj && r.IndexId <= 1);
            long inRow = units.FirstOrDefault(u => u.RowsetId == rowset.Id && u.Type == 1).UnitId;
            var t = new SqlTable
            {
                ObjectId = obj, Schema = kv.Value.Schema, Name = kv.Value.Name,
                ExpectedRows = rowset.Rows,
                Compressed = rowset.Comp != 0, InRowUnit = inRow,
            };
            if (inRow != 0 && _pagesByUnit.TryGetValue(inRow, out var pages)) t.Pages.AddRange(pages);

            if (colInfo.TryGetValue(obj, out var cs) && layout.TryGetValue(rowset.Id, out var lay))
            {
                // Columns are added in column id order; a column with no layout entry in this
                // rowset is dropped.
                foreach (var c in cs.OrderBy(c => c.Id))
                {
                    if (!lay.TryGetValue(c.Id, out var l)) continue;
                    t.Columns.Add(new SqlColumn
                    {
                        ColumnId = c.Id, Name = c.Name, TypeId = c.TypeId, MaxLength = c.MaxLen,
                        Precision = c.Prec, Scale = c.Scale, Nullable = (c.Flags & 1) == 0,
                        IsIdentity = (c.Flags & 4) != 0,
                        FixedOffset = l.Offset > 0 ? l.Offset : (short)0,
                        VarIndex = l.Offset < 0 ? -l.Offset - 1 : -1,
                        NullBit = l.NullBit, BitPosition = l.BitPos,
                    });
                }
            }
            // Compressed tables are still listed, but ReadRows and CountRows return nothing for
            // them.
            if (t.Compressed) Warnings.Add($"{t.FullName} uses data compression, which is not supported yet; its rows are skipped.");
            Tables.Add(t);
        }
    }

    // ---------------------------------------------------------------- rows

    /// <summary>
    /// Rows of one table, decoded to CLR values, each with a flag telling
    /// whether it is a deleted (ghost) row.
    /// </summary>
    public IEnumerable<(object?[] Values, bool Deleted)> ReadRows(SqlTable table, bool deleted = false,
        CancellationToken ct = default)
    {
        // This is an iterator, so nothing here runs until enumeration starts, and nothing is read
        // for compressed or column-less tables.
        var lob = new LobReader(_file);
        if (table.Columns.Count == 0 || table.Compressed) yield break;
        if (!_pagesByUnit.TryGetValue(table.InRowUnit, out var pages)) yield break;

        foreach (var pid in pages)
        {
            ct.ThrowIfCancellationRequested();
            var page = _file.ReadPage(pid);
            var h = PageHeader.Read(page);
            for (int s = 0; s < h.SlotCount; s++)
            {
                int off = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(Page.Size - 2 * (s + 1)));
                if (off < PageHeader.Size || off >= Page.Size - 2 * h.SlotCount) continue;
                var r = new Record(page.AsSpan(off));
                if (!r.Valid) continue;
                var kind = r.Kind;
                if (kind != RecordKind.Primary && kind != RecordKind.Ghost) continue;
                // Ghost records are yielded only when deleted rows are asked for, and they are
                // flagged true.
                if (kind == RecordKind.Ghost && !deleted) continue;

                yield return (Decode(table, r, lob), kind == RecordKind.Ghost);
            }
        }
    }

    /// <summary>Counts a table's records and deleted (ghost) records without decoding them.</summary>
    public (long Rows, long Ghosts) CountRows(SqlTable table, CancellationToken ct = default)
    {
        // Returns zeros for the same tables that ReadRows skips.
        if (table.Compressed || table.Columns.Count == 0) return (0, 0);
        long rows = 0, ghosts = 0;
        // Walks table.Pages, the copy taken in ReadCatalog, while ReadRows looks the unit up in
        // _pagesByUnit again.
        foreach (var pid in table.Pages)
        {
            ct.ThrowIfCancellationRequested();
            var page = _file.ReadPage(pid);
            var h = PageHeader.Read(page);
            for (int s = 0; s < h.SlotCount; s++)
            {
                int off = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(Page.Size - 2 * (s + 1)));
                if (off < PageHeader.Size || off >= Page.Size - 2 * h.SlotCount) continue;
                var r = new Record(page.AsSpan(off));
                if (!r.Valid) continue;
                switch (r.Kind)
                {
                    // Fragment records count as rows here, although ReadRows never yields them.
                    case RecordKind.Primary: case RecordKind.Fragment: rows++; break;
                    case RecordKind.Ghost: ghosts++; break;
                }
            }
        }
        return (rows, ghosts);
    }

    private static object?[] Decode(SqlTable table, Record r, LobReader lob)
    {
        var values = new object?[table.Columns.Count];
        for (int i = 0; i < table.Columns.Count; i++)
        {
            var col = table.Columns[i];
            // Leaves the default null in values for a null column.
            if (r.IsNull(col.NullBit)) continue;                         // null -> null
            if (col.VarIndex >= 0)
            {
                // A variable column past the record's stored count is left null.
                if (col.VarIndex >= r.VarCount) continue;                 // trimmed trailing column
                var b = r.Var(col.VarIndex, out bool isLob);
                // Text, image and ntext go through the text pointer reader before the off-row flag
                // is checked. Other off-row values go to LobReader, xml is turned into text, and
                // everything else is decoded inline.
                values[i] =
                    col.TypeId is SqlTypes.Text or SqlTypes.Image or SqlTypes.NText
                        ? lob.ReadTextPointer(b, col) :
                    isLob ? lob.Read(b, col) :
                    col.TypeId == SqlTypes.Xml ? BinaryXml.ToText(b.ToArray()) :
                        SqlTypes.Decode(col, b);
            }
            else
            {
                // FixedOffset counts from the record start, but Fixed begins after the 4-byte
                // header; offset 4 becomes index 0.
                int at = col.FixedOffset - 4;                             // minus the 4-byte record header
                if (col.TypeId == SqlTypes.Bit)
                {
                    // Bit columns read one bit of a shared byte and skip the bounds check below.
                    values[i] = (r.Fixed[at] & (1 << col.BitPosition)) != 0;
                    continue;
                }
                int size = SqlTypes.FixedSize(col);
                // An out-of-range column throws, which ends the whole ReadRows enumeration, not
                // just this row.
                if (at < 0 || at + size > r.FixedLength)
                    throw new InvalidDataException("Column outside the record.");
                values[i] = SqlTypes.Decode(col, r.Fixed.Slice(at, size));
            }
        }
        return values;
    }

    // ---------------------------------------------------------------- helpers

    private static long I64(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadInt64LittleEndian(b[at..]);
    private static int I32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadInt32LittleEndian(b[at..]);
    private static string Unicode(ReadOnlySpan<byte> b) => Encoding.Unicode.GetString(b);

    public void Dispose() => _file.Dispose();
}
