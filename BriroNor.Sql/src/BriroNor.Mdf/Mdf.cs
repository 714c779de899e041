using BriroNor.Sql;

namespace BriroNor.Mdf;

/// <summary>The on-disk page.</summary>
public static class Page
{
    public const int Size = MdfFile.PageSize;
}

/// <summary>Page free space (PFS) pages: one byte per page they cover.</summary>
public static class Pfs
{
    /// <summary>
    /// Pages covered by one PFS page; Scan reads one byte per covered page, starting at offset 100
    /// of the PFS page.
    /// </summary>
    public const int PagesPerPfs = 8088;

    /// <summary>The bit of a page's byte that says the page is allocated.</summary>
    public const byte Allocated = 0x40;
}

/// <summary>Record types, as <see cref="Record.Kind"/> gives them (bits 1-3 of the first byte).</summary>
public static class RecordKind
{
    public const int Primary = 0, Fragment = 4, Ghost = 6;
}
