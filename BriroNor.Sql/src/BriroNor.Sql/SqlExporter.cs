namespace BriroNor.Sql;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>Progress of a SQL Server export, reported once per table.</summary>
/// <param name="Table">The table just exported, as [Schema].[Name].</param>
/// <param name="TableIndex">Zero-based index of that table.</param>
/// <param name="TableCount">Total number of tables to export.</param>
/// <param name="Rows">Rows exported so far, across all tables.</param>
public readonly record struct SqlExportProgress(string Table, int TableIndex, int TableCount, long Rows);

public static class SqlExporter
{
    /// <summary>Rows per multi-value INSERT statement in a .sql script.</summary>
    const int RowsPerInsert = 1000;

    /// <summary>Exports the recovered tables. With a .sql output path, writes one
    /// script that creates the schemas and tables and inserts the rows; any other
    /// path is treated as a folder and gets one CSV file per table.</summary>
    public static SqlExportResult Export(SqlDatabase db, IReadOnlyList<SqlTable> tables, string output,
        SqlExportOptions? options = null,
        IProgress<SqlExportProgress>? progress = null, CancellationToken ct = default)
    {
        options ??= new();
        // Checked up front because the CSV path creates a folder that would otherwise merge into
        // an existing one. The catch below relies on anything at this path being ours to delete.
        if (File.Exists(output) || Directory.Exists(output))
            throw new IOException($"'{output}' already exists.");

        var sw = Stopwatch.StartNew();
        var result = new SqlExportResult { Output = output };
        result.Warnings.AddRange(db.Warnings);
        try
        {
            if (options.Format == SqlExportFormat.Script)
                WriteScript(db, tables, output, options, result, progress, ct);
            else
                WriteCsv(db, tables, output, options, result, progress, ct);
        }
        catch
        {
            // Remove the partial script or folder so a retry doesn't trip over the
            // "already exists" guard. Best-effort: a locked file, a read-only folder
            // or a CSV stream holding a directory open mustn't mask the real error.
            try
            {
                if (File.Exists(output)) File.Delete(output);
                if (Directory.Exists(output)) Directory.Delete(output, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }

        result.Elapsed = sw.Elapsed;
        return result;
    }

    /// <summary>A table's rows, honouring IncludeDeleted and MaxRowsPerTable. When the
    /// cap cuts a table short, the skipped count is read from its page headers so
    /// <see cref="SqlExportResult.SkippedByLimit"/> stays accurate.</summary>
    static IEnumerable<(object?[] Values, bool Deleted)> Rows(SqlDatabase db, SqlTable table,
        SqlExportOptions options, SqlExportResult result, CancellationToken ct)
    {
        int n = 0;
        foreach (var row in db.ReadRows(table, options.IncludeDeleted, ct))
        {
            // The cap is tested only when row cap+1 arrives, so a table with exactly cap rows
            // never calls CountRows and adds nothing to SkippedByLimit.
            if (options.MaxRowsPerTable is int cap && n >= cap)
            {
                var (live, removed) = db.CountRows(table, ct);
                // Page-header counts can fall below what was actually read, hence the clamp.
                // Example: cap 1000, 1500 live, 200 removed, deleted rows included: 1700 - 1000 =
                // 700 skipped.
                result.SkippedByLimit += Math.Max(0, live + (options.IncludeDeleted ? removed : 0) - n);
                break;
            }
            n++;
            result.Rows++;
            if (row.Deleted) result.DeletedRows++;
            yield return row;
        }
    }

    static void WriteScript(SqlDatabase db, IReadOnlyList<SqlTable> tables, string path, SqlExportOptions options,
        SqlExportResult result, IProgress<SqlExportProgress>? progress, CancellationToken ct)
    {
        using var stream = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), bufferSize: 1 << 20);

        stream.WriteLine($"-- Tables recovered from {Path.GetFileName(db.Name)} ({db.VersionName}), {DateTime.Now:yyyy-MM-dd HH:mm}");
        stream.WriteLine("-- Run this script in a new, empty database (SQL Server Management Studio or sqlcmd).");
        stream.WriteLine("SET NOCOUNT ON;");
        stream.WriteLine("GO");

        // Create every schema referenced by the tables being exported. `dbo` always
        // exists; other schemas are guarded with SCHEMA_ID so re-running the script
        // is harmless.
        foreach (var schema in tables.Select(t => t.Schema).Distinct().Where(s => s != "dbo"))
        {
            // CREATE SCHEMA has to be alone in its batch, hence EXEC. The name appears twice: once
            // as an N'' literal with its quotes doubled, and once bracket-quoted inside the EXEC
            // string. There Quote runs first, and its result then has its quotes doubled, because
            // the whole statement sits in a string literal.
            stream.WriteLine($"IF SCHEMA_ID(N'{schema.Replace("'", "''")}') IS NULL EXEC(N'CREATE SCHEMA {Quote(schema).Replace("'", "''")}');");
            stream.WriteLine("GO");
        }

        for (int i = 0; i < tables.Count; i++)
        {
            var table = tables[i];
            // Reported before the table is written, so Rows counts only earlier tables.
            progress?.Report(new SqlExportProgress(table.FullName, i, tables.Count, result.Rows));
            if (table.Columns.Count == 0)
            {
                result.Warnings.Add($"{table.FullName}: no columns could be read; skipped.");
                continue;
            }

            stream.WriteLine();
            stream.WriteLine($"CREATE TABLE {table.FullName} (");
            stream.WriteLine(string.Join("," + Environment.NewLine,
                table.Columns.Select(c => $"    {Quote(c.Name)} {ScriptType(c)} {(c.Nullable ? "NULL" : "NOT NULL")}")));
            stream.WriteLine(");");
            stream.WriteLine("GO");

            bool identity = table.Columns.Any(c => c.IsIdentity);
            // Explicit values can only go into an identity column with IDENTITY_INSERT on, and
            // only one table per session may have it on. So it is switched off again before the
            // next table.
            if (identity) stream.WriteLine($"SET IDENTITY_INSERT {table.FullName} ON;");

            var columnList = string.Join(", ", table.Columns.Select(c => Quote(c.Name)));
            int inBatch = 0;
            foreach (var (values, deleted) in Rows(db, table, options, result, ct))
            {
                // SQL Server accepts at most 1000 rows in one VALUES list, which RowsPerInsert
                // keeps to. Each batch starts its own INSERT.
                if (inBatch == 0) stream.Write($"INSERT INTO {table.FullName} ({columnList}) VALUES{Environment.NewLine}");
                else stream.Write("," + Environment.NewLine);

                stream.Write('(');
                for (int j = 0; j < values.Length; j++)
                {
                    if (j > 0) stream.Write(", ");
                    // Values are matched to columns by position, so each row must carry one value
                    // per column, in Columns order.
                    stream.Write(SqlTypes.Literal(values[j], table.Columns[j]));
                }
                stream.Write(')');
                if (deleted) stream.Write(" /* deleted row */");

                if (++inBatch == RowsPerInsert)
                {
                    stream.WriteLine(";");
                    inBatch = 0;
                }
            }
            // Closes the last partial batch. A table with no rows gets no INSERT at all.
            if (inBatch > 0) stream.WriteLine(";");

            if (identity) stream.WriteLine($"SET IDENTITY_INSERT {table.FullName} OFF;");
            stream.WriteLine("GO");
            result.Tables++;
        }
    }

    /// <summary>
    /// Only ] needs escaping inside brackets: "a]b" becomes [a]]b].
    /// </summary>
    static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>The type to declare for a column in the generated script.</summary>
    static string ScriptType(SqlColumn c)
    {
        // A timestamp column cannot be given explicit values, so it is declared as plain binary(8)
        // to keep the stored bytes.
        string type = c.TypeId switch
        {
            SqlTypes.Timestamp => "binary(8)",
            SqlTypes.Udt => "varbinary(max)",  // CLR types
            _ => c.TypeName,
        };
        // Without a seed and increment, SQL Server uses IDENTITY(1,1).
        return type + (c.IsIdentity ? " IDENTITY" : "");
    }

    static void WriteCsv(SqlDatabase db, IReadOnlyList<SqlTable> tables, string folder, SqlExportOptions options,
        SqlExportResult result, IProgress<SqlExportProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(folder);

        // Two tables can map to the same file name (names differing only in case, or
        // in characters the filesystem refuses); a silently overwritten file would be
        // the first table's data lost, so disambiguate instead.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < tables.Count; i++)
        {
            var table = tables[i];
            progress?.Report(new SqlExportProgress(table.FullName, i, tables.Count, result.Rows));
            if (table.Columns.Count == 0)
            {
                result.Warnings.Add($"{table.FullName}: no columns could be read; skipped.");
                continue;
            }

            string name = SafeName(table.Schema + "." + table.Name);
            // The first clash becomes "Schema.Name (2)", then (3) and so on. The set ignores case,
            // as case-insensitive filesystems do.
            for (int n = 2; !used.Add(name); n++) name = SafeName($"{table.Schema}.{table.Name} ({n})");

            // using var disposes at the end of each iteration, so every CSV file is closed before
            // the next one opens.
            using var stream = new StreamWriter(new FileStream(Path.Combine(folder, name + ".csv"), FileMode.CreateNew, FileAccess.Write),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), bufferSize: 1 << 20);
            stream.WriteLine(string.Join(",",
                table.Columns.Select(c => Csv(c.Name)).Concat(options.IncludeDeleted ? new[] { "_deleted" } : Array.Empty<string>())));

            foreach (var (values, deleted) in Rows(db, table, options, result, ct))
            {
                stream.Write(string.Join(",", values.Select(v => Csv(SqlTypes.ToText(v)))));
                // Keeps each row aligned with the _deleted header column, which exists only with
                // IncludeDeleted.
                if (options.IncludeDeleted) stream.Write(deleted ? ",1" : ",0");
                stream.WriteLine();
            }
            result.Tables++;
        }
    }

    /// <summary>RFC 4180: a field is wrapped in double quotes only when it has to be -
    /// a comma, a quote or a line break inside it.</summary>
    static string Csv(string value) => value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0
        ? value
        : "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>A file name from Schema.Table (the dot included): characters the
    /// filesystem refuses are replaced, surrounding spaces and trailing dots trimmed.</summary>
    static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Example: "dbo.Log?" becomes "dbo.Log_" and " dbo.x. " becomes "dbo.x". A name that trims
        // to nothing becomes "_".
        string safe = new(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        safe = safe.Trim().TrimEnd('.');
        return safe.Length == 0 ? "_" : safe;
    }
}
