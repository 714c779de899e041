/*
 * Plain descriptions of a table and its columns, filled in elsewhere. SqlTable holds the name,
 * columns, page list and row counters, and SqlColumn keeps each column's type data beside where
 * its value sits in a record.
 */
namespace BriroNor.Sql;

/// <summary>A resolved base or system table ready to read.</summary>
public sealed class SqlTable
{
    public string Schema { get; init; } = "dbo";
    public string Name { get; init; } = "";
    /// <summary>
    /// Schema dbo and name Orders give [dbo].[Orders].
    /// </summary>
    public string FullName => $"[{Schema}].[{Name}]";
    public int ObjectId { get; init; }
    public List<SqlColumn> Columns { get; } = new();
    internal List<long> Pages { get; } = new();
    public long ExpectedRows { get; init; }
    public bool Compressed { get; init; }
    internal long InRowUnit { get; init; }
    internal int DamagedPages { get; set; }
}

public sealed class SqlColumn
{
    public int ColumnId { get; init; }
    public string Name { get; init; } = "";
    public byte TypeId { get; init; }
    public short MaxLength { get; init; }
    public byte Precision { get; init; }
    public byte Scale { get; init; }
    public bool Nullable { get; init; }
    public bool IsIdentity { get; init; }

    internal short FixedOffset { get; init; }
    internal int NullBit { get; init; }
    /// <summary>
    /// Defaults to -1, an index for which Record.Var returns an empty span.
    /// </summary>
    internal int VarIndex { get; init; } = -1;
    internal int BitPosition { get; init; }

    /// <summary>
    /// Computed on each read by SqlTypes.Name from this column's data.
    /// </summary>
    public string TypeName => SqlTypes.Name(this);
}
