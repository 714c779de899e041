/*
 * Rebuilds values stored outside a data row by following the pointers a row holds to records on
 * other pages. Read takes the 24-byte-or-longer in-row pointer through ReadBytes and Append, while
 * ReadTextPointer starts from one root record whose kind selects SmallRoot, Tree, LargeRoot or a
 * plain data record. Each link stores a cumulative end offset, so the bytes taken from a child are
 * that offset minus the previous one, and Append and Tree recurse until they reach kind 3 records
 * or level 0. Every record lookup goes through Record, which checks pages and keeps them in a
 * small cache.
 */
using System.Buffers.Binary;

namespace BriroNor.Sql;

/// <summary>
/// Assembles large values stored off the row, following the row pointers (page and slot)
/// to the root, tree and text records that carry the value.
/// </summary>
internal sealed class LobReader(MdfFile file)
{
    /// <summary>
    /// Ceiling of 512 MiB for one assembled value; exceeding it makes the whole value null.
    /// </summary>
    const int MaxValue = 512 << 20;
    /// <summary>
    /// Pages keyed by page number, shared by all lookups through this reader and emptied at once
    /// when it holds more than 256 pages.
    /// </summary>
    readonly Dictionary<long, byte[]> _cache = new();

    public object? Read(ReadOnlySpan<byte> pointer, SqlColumn column)
    {
        byte[]? bytes = ReadBytes(pointer);
        if (bytes is null) return null;
        // XML columns go through BinaryXml; every other type goes to SqlTypes.Decode.
        return column.TypeId == SqlTypes.Xml ? BinaryXml.ToText(bytes) : SqlTypes.Decode(column, bytes);
    }

    public object? ReadTextPointer(ReadOnlySpan<byte> pointer, SqlColumn column)
    {
        if (pointer.Length < 16) return null;
        // The row id of the root record sits at byte 8 of the 16-byte text pointer.
        var record = Record(RowId(pointer[8..]));
        if (record is null) return null;
        byte[]? data = record.Value.Kind switch
        {
            0 => SmallRoot(record.Value.Payload),       // kind 0: root inline
            2 => Tree(record.Value.Payload, long.MaxValue, 0),
            5 => LargeRoot(record.Value.Payload),
            3 => record.Value.Payload.ToArray(),        // kind 3: passive text record
            _ => null,
        };
        if (data is null)
            return null;
        return SqlTypes.Decode(column, data);
    }

    byte[]? ReadBytes(ReadOnlySpan<byte> p)
    {
        if (p.Length < 24)
            return null;
        int type = BinaryPrimitives.ReadUInt16LittleEndian(p);
        // Only pointer types 2 and 4 are followed; any other type reads as null.
        if (type is not (2 or 4))
            return null;
        int level = p[2];
        var output = new MemoryStream();
        long written = 0;
        // Links start at byte 12, 12 bytes each: a 4-byte cumulative end offset and an 8-byte row
        // id. End offsets 8000 and 12000 take 8000 bytes from the first record and 4000 from the
        // second.
        for (int off = 12; off + 12 <= p.Length; off += 12)
        {
            long endHint = BinaryPrimitives.ReadUInt32LittleEndian(p[off..]);
            var row = RowId(p[(off + 4)..]);
            if (!Append(output, row, endHint - written, level))
                return null;
            written = endHint;
        }
        return output.ToArray();
    }

    bool Append(MemoryStream output, (long Page, int Slot) row, long length, int level)
    {
        // A decreasing end offset gives a negative length and fails the value, as does going past
        // MaxValue.
        if (length < 0 || output.Length + length > MaxValue)
            return false;
        var record = Record(row);
        if (record is null)
            return false;
        // At level 0 the record must be kind 3 data, and any other kind fails the value; a kind 3
        // record is copied at any level.
        if (level == 0 || record.Value.Kind == 3)
        {
            if (record.Value.Kind != 3) return false;
            var seg = record.Value.Payload;
            // A record holding fewer bytes than requested contributes only what it has.
            output.Write(seg[..(int)Math.Min(length, seg.Length)]);
            return true;
        }
        // Otherwise the record is read as a tree node limited to length bytes, with the depth
        // count starting at 1.
        var sub = Tree(record.Value.Payload, length, 1);
        if (sub is null) return false;
        output.Write(sub);
        return true;
    }

    byte[]? Tree(ReadOnlySpan<byte> node, long length, int depth)
    {
        // Recursion ends with null beyond depth 8.
        if (node.Length < 6 || depth > 8)
            return null;
        int count = BinaryPrimitives.ReadUInt16LittleEndian(node[2..]);
        int level = BinaryPrimitives.ReadUInt16LittleEndian(node[4..]);
        var output = new MemoryStream();
        long previous = 0;
        // Entries start at byte 6, 16 bytes each: an 8-byte cumulative end offset, capped at the
        // requested length and never allowed to decrease, and an 8-byte row id.
        for (int i = 0, off = 6; i < count && off + 16 <= node.Length; i++, off += 16)
        {
            long endHint = Math.Min(BinaryPrimitives.ReadInt64LittleEndian(node[off..]), length);
            if (endHint < previous) return null;
            var row = RowId(node[(off + 8)..]);
            var child = Record(row);
            if (child is null) return null;
            if (child.Value.Kind == 3 || level == 0)
            {
                output.Write(child.Value.Payload[..(int)Math.Min(endHint - previous, child.Value.Payload.Length)]);
            }
            else
            {
                var sub = Tree(child.Value.Payload, endHint - previous, depth + 1);
                if (sub is null) return null;
                output.Write(sub);
            }
            previous = endHint;
            if (output.Length > MaxValue) return null;
        }
        return output.ToArray();
    }

    // A root that holds the value itself: a 16-bit length, then the value from byte 6.
    static byte[]? SmallRoot(ReadOnlySpan<byte> data)
    {
        // The 2-byte length, 4 bytes not read here, and at least some value must fit.
        if (data.Length < 8) return null;
        int length = BinaryPrimitives.ReadUInt16LittleEndian(data);
        return 6 + length <= data.Length ? data.Slice(6, length).ToArray() : null;
    }

    // A large root (type 5): max links, current links, level, 4 unused bytes, then links of
    // 12 bytes (the cumulative size and the row id), each followed at the root's level.
    byte[]? LargeRoot(ReadOnlySpan<byte> node)
    {
        if (node.Length < 10)
            return null;
        int count = BinaryPrimitives.ReadUInt16LittleEndian(node[2..]);
        int level = BinaryPrimitives.ReadUInt16LittleEndian(node[4..]);
        var output = new MemoryStream();
        long written = 0;
        // Links start at byte 10, after the 4 bytes the header comment calls unused.
        for (int i = 0, off = 10; i < count && off + 12 <= node.Length; i++, off += 12)
        {
            long endHint = BinaryPrimitives.ReadUInt32LittleEndian(node[off..]);
            if (!Append(output, RowId(node[(off + 4)..]), endHint - written, level))
                return null;
            written = endHint;
        }
        return output.ToArray();
    }

    /// <summary>
    /// A row id is a 4-byte page number, 2 bytes not read, and a 2-byte slot at byte 6.
    /// </summary>
    static (long Page, int Slot) RowId(ReadOnlySpan<byte> p) =>
        (BinaryPrimitives.ReadUInt32LittleEndian(p),
         BinaryPrimitives.ReadUInt16LittleEndian(p[6..]));

    (int Kind, byte[] Payload)? Record((long Page, int Slot) row)
    {
        // Page 0 and pages at or beyond the file end are rejected before any read.
        if (row.Page <= 0 || row.Page >= file.PageCount)
            return null;
        if (!_cache.TryGetValue(row.Page, out var page))
        {
            page = file.ReadPage(row.Page);
            // A page that fails the check is not cached, so each later lookup reads and checks it
            // again.
            if (!PageCheck.IsSound(page, row.Page, out _))
                return null;
            if (_cache.Count > 256)
                _cache.Clear();
            _cache[row.Page] = page;
        }
        var header = PageHeader.Read(page);
        if (row.Slot >= header.SlotCount)
            return null;
        // The slot array grows backward from the page end, 2 bytes per slot, so slot 0's record
        // offset is in the last two bytes.
        int at = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(MdfFile.PageSize - 2 * (row.Slot + 1)));
        // The record must start after the 96-byte header and leave room for its 14-byte head.
        if (at < PageHeader.Size || at + 14 > MdfFile.PageSize)
            return null;
        int length = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(at + 2));
        if (length < 14 || at + length > MdfFile.PageSize)
            return null;
        // The kind is the 16-bit value at byte 12; the payload is everything after the 14-byte
        // record head.
        return (BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(at + 12)),
                page.AsSpan(at + 14, length - 14).ToArray());
    }
}
