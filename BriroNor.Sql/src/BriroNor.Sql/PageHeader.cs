/*
 * Reads the fixed 96-byte header at the start of each page into PageHeader and decides with
 * PageCheck whether a page is usable. IsSound tests the first byte, that the page id equals the
 * page number asked for, a slot-count ceiling and, only when the header flag is set, the stored
 * checksum. LobReader calls it before caching a page and then reads the slot count through
 * PageHeader.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace BriroNor.Sql;

public readonly struct PageHeader
{
    public const int Size = 96;

    public PageType Type { get; init; }
    public byte Level { get; init; }
    public ushort FlagBits { get; init; }
    public int PageId { get; init; }
    public short FileId { get; init; }
    public ushort SlotCount { get; init; }
    public ushort GhostCount { get; init; }
    public long AllocUnitId { get; init; }
    /// <summary>
    /// When set, bytes 60 to 63 hold a checksum that IsSound compares with Checksum.
    /// </summary>
    public bool HasChecksum => (FlagBits & 0x200) != 0;

    /// <summary>
    /// The allocation unit id joins the 16-bit value at byte 6 as bits 48 and up with the 32-bit
    /// value at byte 24 shifted 16 left.
    /// </summary>
    public static PageHeader Read(ReadOnlySpan<byte> page) => new()
    {
        Type = (PageType)page[1],
        Level = page[3],
        FlagBits = BinaryPrimitives.ReadUInt16LittleEndian(page[4..]),
        SlotCount = BinaryPrimitives.ReadUInt16LittleEndian(page[22..]),
        PageId = BinaryPrimitives.ReadInt32LittleEndian(page[32..]),
        FileId = BinaryPrimitives.ReadInt16LittleEndian(page[36..]),
        GhostCount = BinaryPrimitives.ReadUInt16LittleEndian(page[58..]),
        AllocUnitId = (long)BinaryPrimitives.ReadUInt16LittleEndian(page[6..]) << 48
                    | (long)BinaryPrimitives.ReadInt32LittleEndian(page[24..]) << 16,
    };
}

public static class PageCheck
{
    /// <summary>
    /// SQL Server's XOR-folding page checksum. The stored value sits at word offset 15, so it
    /// is skipped while accumulating.
    /// </summary>
    public static uint Checksum(ReadOnlySpan<byte> page)
    {
        uint checksum = 0;
        // The 8 KB page is read as 16 blocks of 512 bytes, each folded into one 32-bit word by
        // XOR.
        for (int i = 0; i < 16; i++)
        {
            uint word = 0;
            var chunk = page.Slice(i * 512, 512);
            for (int j = 0; j < 512; j += 4)
            {
                if (i == 0 && j == 60) continue;
                word ^= BinaryPrimitives.ReadUInt32LittleEndian(chunk[j..]);
            }
            // Block i is rotated left by 15 − i before joining the total, so block 0 rotates by 15
            // and block 15 not at all.
            checksum ^= BitOperations.RotateLeft(word, 15 - i);
        }
        return checksum;
    }

    public static bool IsSound(ReadOnlySpan<byte> page, long pageNumber, out bool checksumFailed)
    {
        checksumFailed = false;
        if (page[0] != 1) return false;
        var header = PageHeader.Read(page);
        if (header.PageId != pageNumber) return false;
        // More than 4096 slots cannot fit in a page and marks the header as unusable.
        if (header.SlotCount > 4096) return false;
        // checksumFailed is set only here, so callers can tell a checksum mismatch from a header
        // that does not match.
        if (header.HasChecksum && Checksum(page) != BinaryPrimitives.ReadUInt32LittleEndian(page[60..]))
        {
            checksumFailed = true;
            return false;
        }
        return true;
    }
}
