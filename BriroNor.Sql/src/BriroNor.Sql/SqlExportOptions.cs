/*
 * Holds the settings for an export run and the counts, time taken and warnings it reports back.
 */
namespace BriroNor.Sql;

public sealed class SqlExportOptions
{
    public SqlExportFormat Format { get; init; }
    public bool IncludeDeleted { get; init; }
    /// <summary>
    /// Null means no row limit per table.
    /// </summary>
    public int? MaxRowsPerTable { get; init; }
}

public sealed class SqlExportResult
{
    public required string Output { get; init; }
    public int Tables { get; set; }
    public long Rows { get; set; }
    public long DeletedRows { get; set; }
    /// <summary>
    /// Rows left out because MaxRowsPerTable was reached.
    /// </summary>
    public long SkippedByLimit { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<string> Warnings { get; } = new();
}
