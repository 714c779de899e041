/*
 * Parses a row record in place over a span: the constructor walks the head in order (flag byte,
 * fixed-part end at byte 2, column count, optional null bitmap, optional variable-part count and
 * end-offset array) and sets Valid only if every piece fits. The accessors then read fixed data,
 * null bits and variable parts from those stored positions without copying.
 */
using System.Buffers.Binary;

namespace BriroNor.Sql;

/// <summary>
/// A data record: a fixed part, an optional null bitmap and optional variable-length parts.
/// </summary>
public readonly ref struct Record
{
    private readonly ReadOnlySpan<byte> _data;
    private readonly int _fixedEnd, _nullBitmap, _varCount, _varOffsets, _varStart;

    public int Kind { get; }
    public int ColumnCount { get; }
    public bool Valid { get; }

    public Record(ReadOnlySpan<byte> data)
    {
        _data = data;
        Valid = false;
        _fixedEnd = _nullBitmap = _varCount = _varOffsets = _varStart = 0;
        Kind = ColumnCount = 0;
        if (data.Length < 4)
            return;
        byte flags = data[0];
        // Bits 1 to 3 of the flag byte give the kind: flags 0x30 gives kind 0.
        Kind = (flags >> 1) & 7;
        _fixedEnd = BinaryPrimitives.ReadUInt16LittleEndian(data[2..]);
        // The fixed part follows the 4-byte head, and the 2-byte column count must still fit after
        // it.
        if (_fixedEnd < 4 || _fixedEnd + 2 > data.Length)
            return;
        ColumnCount = BinaryPrimitives.ReadUInt16LittleEndian(data[_fixedEnd..]);
        int at = _fixedEnd + 2;

        if ((flags & 0x10) != 0)
        {
            _nullBitmap = at;
            // One bit per column, rounded up, so 9 columns need 2 bytes.
            at += (ColumnCount + 7) / 8;
            if (at > data.Length) return;
        }
        if ((flags & 0x20) != 0)
        {
            if (at + 2 > data.Length) return;
            _varCount = BinaryPrimitives.ReadUInt16LittleEndian(data[at..]);
            _varOffsets = at + 2;
            // Each variable part has a 2-byte end offset, and the part data starts right after
            // that array.
            _varStart = _varOffsets + _varCount * 2;
            if (_varStart > data.Length)
                return;
        }
        Valid = true;
    }

    public ReadOnlySpan<byte> Fixed => _data[4.._fixedEnd];
    public int FixedLength => _fixedEnd - 4;
    public int VarCount => _varCount;

    /// <summary>Column <paramref name="nullBit"/> counts from 1.</summary>
    public bool IsNull(int nullBit) =>
        _nullBitmap != 0 && nullBit >= 1 && nullBit <= ColumnCount
        && (_data[_nullBitmap + (nullBit - 1) / 8] & (1 << ((nullBit - 1) % 8))) != 0;

    /// <summary>A variable part, and whether it spilled to an overflow record.</summary>
    public ReadOnlySpan<byte> Var(int index, out bool complex)
    {
        complex = false;
        if (index < 0 || index >= _varCount)
            return [];
        // Each entry holds the end offset of its part from the record start, so a part begins
        // where the previous one ends and the first after the offset array; the top bit is a flag
        // and is masked off.
        int begin = index == 0 ? _varStart : BinaryPrimitives.ReadUInt16LittleEndian(_data[(_varOffsets + (index - 1) * 2)..]) & 0x7FFF;
        ushort entry = BinaryPrimitives.ReadUInt16LittleEndian(_data[(_varOffsets + index * 2)..]);
        complex = (entry & 0x8000) != 0;
        int end = entry & 0x7FFF;
        // Offsets out of order or past the span give an empty part instead of throwing.
        if (begin < _varStart || end < begin || end > _data.Length)
            return [];
        return _data[begin..end];
    }

    public int Length
    {
        get
        {
            // With variable parts the last end offset is the record length; otherwise the record
            // ends after the column count or after the null bitmap.
            if (_varCount != 0)
                return BinaryPrimitives.ReadUInt16LittleEndian(_data[(_varOffsets + (_varCount - 1) * 2)..]) & 0x7FFF;
            return Math.Max(_fixedEnd + 2, _nullBitmap == 0 ? _fixedEnd + 2 : _nullBitmap + (ColumnCount + 7) / 8);
        }
    }
}
