using Microsoft.Win32.SafeHandles;

namespace BriroNor.Sql;

/// <summary>
/// One .mdf with its catalog, opened for reading. The file is shared rather than locked, so a
/// running SQL Server is never disturbed.
/// </summary>
public sealed class MdfFile : IDisposable
{
    public const int PageSize = 8192;

    private readonly SafeFileHandle _handle;

    public MdfFile(string path)
    {
        Path = path;
        // Reads share write and delete access with other processes, so the file can be read while
        // a running server still has it open.
        _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The division truncates, so a trailing partial page is not counted.
        PageCount = RandomAccess.GetLength(_handle) / PageSize;
    }

    public string Path { get; }
    public long PageCount { get; }

    public void ReadPage(long page, Span<byte> buffer)
    {
        // The buffer must hold at least PageSize bytes, and only the first PageSize are touched.
        int got = RandomAccess.Read(_handle, buffer[..PageSize], page * PageSize);
        // A short read at end of file leaves zeros in the tail rather than bytes from an earlier
        // page; a page wholly past the end comes back all zero.
        if (got < PageSize)
            buffer.Slice(got, PageSize - got).Clear();
    }

    /// <summary>
    /// Reads several consecutive pages with one I/O. Per-page reads are syscall-bound — a 30 GB
    /// file is ~4 million of them — and a table's pages are, in the common case, a long run of
    /// consecutive numbers. The returned count is whole pages actually read.
    /// </summary>
    public int ReadPages(long firstPage, Span<byte> buffer) =>
        RandomAccess.Read(_handle, buffer, firstPage * PageSize) / PageSize;

    public byte[] ReadPage(long page)
    {
        var buffer = new byte[PageSize];
        ReadPage(page, buffer);
        return buffer;
    }

    public void Dispose() => _handle.Dispose();
}
