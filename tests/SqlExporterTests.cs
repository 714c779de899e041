/*
 * Tests SqlExporter on one TestMdf data file, opened per test instance and exported in a fixed
 * table order: People, PEOPLE, Orders. The tests cover the script format (schemas, table
 * definitions, literals, IDENTITY_INSERT, deleted-row marks) and the CSV format (one file a table,
 * distinct names, quoting, a _deleted column). They also cover the row cap, culture-independent
 * dates and refusal to overwrite an existing output.
 */
using System.Globalization;
using BriroNor.Sql;
using Xunit;

namespace BriroNor.Tests;

public sealed class SqlExporterTests : IDisposable
{
    readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory();
    readonly SqlDatabase _db;

    /// <summary>
    /// Dispose closes the database before deleting the folder, so that its file is released first.
    /// </summary>
    public SqlExporterTests() => _db = SqlDatabase.Open(TestMdf.Write(_dir.FullName));

    public void Dispose()
    {
        _db.Dispose();
        _dir.Delete(recursive: true);
    }

    string Out(string name) => Path.Combine(_dir.FullName, name);
    SqlTable Table(string name) => _db.Tables.Single(t => t.Name == name);

    SqlExportResult Export(string output, SqlExportFormat format, bool deleted = false, int? cap = null) =>
        SqlExporter.Export(_db, [Table("People"), Table("PEOPLE"), Table("Orders")], output,
            new SqlExportOptions { Format = format, IncludeDeleted = deleted, MaxRowsPerTable = cap });

    [Fact]
    public void Export_writes_a_script_that_creates_schemas_and_tables_and_inserts_rows()
    {
        var result = Export(Out("shop.sql"), SqlExportFormat.Script);

        string sql = File.ReadAllText(result.Output);
        Assert.Contains("IF SCHEMA_ID(N'sales') IS NULL EXEC(N'CREATE SCHEMA [sales]');", sql);
        // dbo exists in every SQL Server database, so only other schemas are created, each guarded
        // by a SCHEMA_ID check.
        Assert.DoesNotContain("CREATE SCHEMA [dbo]", sql);
        Assert.Contains("CREATE TABLE [sales].[Orders] (\n    [OrderId] int NOT NULL,\n    [Customer] varchar(20) NULL,\n" +
                        "    [Total] decimal(9,2) NULL\n);", sql.ReplaceLineEndings("\n"));
        Assert.Contains("(1, 'Acme', 1234.50)", sql);
        Assert.Contains("(3, NULL, NULL, NULL, 0, NULL, NULL)", sql);
        Assert.Contains("'1985-07-14T09:30:15.123'", sql);                 // datetime: milliseconds, three digits
        Assert.Contains("N'O''Brien, \"Pat\"'", sql);
        Assert.Equal((3, TestMdf.PeopleRows + TestMdf.UpperRows + TestMdf.OrdersRows), (result.Tables, result.Rows));
    }

    [Fact]
    public void Script_switches_identity_insert_around_the_rows_and_marks_deleted_rows()
    {
        var result = Export(Out("shop.sql"), SqlExportFormat.Script, deleted: true);

        var lines = File.ReadAllLines(result.Output);
        // IndexOf matches whole lines: ON must come before People's first insert and OFF after it,
        // while Orders, whose script declares no identity, gets no switch.
        int on = Array.IndexOf(lines, "SET IDENTITY_INSERT [dbo].[People] ON;");
        int insert = Array.FindIndex(lines, l => l.StartsWith("INSERT INTO [dbo].[People] ([Id], [Name],"));
        int off = Array.IndexOf(lines, "SET IDENTITY_INSERT [dbo].[People] OFF;");
        Assert.True(on >= 0 && on < insert && insert < off);
        Assert.DoesNotContain(lines, l => l.Contains("IDENTITY_INSERT [sales]"));
        // Exactly one line carries the deleted mark, and it must be the row with the deleted id.
        Assert.StartsWith($"({TestMdf.DeletedId}, N'Person 31'", Assert.Single(lines, l => l.Contains("/* deleted row */")));
        Assert.Equal(TestMdf.PeopleDeleted, result.DeletedRows);
    }

    [Fact]
    public void Export_writes_one_csv_file_a_table_with_distinct_names()
    {
        var result = Export(Out("csv"), SqlExportFormat.Csv);

        // People and PEOPLE would clash as file names on a case-insensitive file system, so the
        // second gets " (2)"; an ordinal sort puts that name first.
        Assert.Equal(["dbo.PEOPLE (2).csv", "dbo.People.csv", "sales.Orders.csv"],
                     Directory.GetFiles(result.Output).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        var people = File.ReadAllLines(Path.Combine(result.Output, "dbo.People.csv"));
        Assert.Equal("Id,Name,Born,Price,Active,Note,Story", people[0]);
        Assert.Equal(1 + TestMdf.PeopleRows, people.Length);
        Assert.Equal(["Code,Label", "1,one", "2,two"], File.ReadAllLines(Path.Combine(result.Output, "dbo.PEOPLE (2).csv")));
    }

    [Fact]
    public void Csv_quotes_fields_that_need_it_and_flags_deleted_rows()
    {
        var result = Export(Out("csv"), SqlExportFormat.Csv, deleted: true);

        var people = File.ReadAllLines(Path.Combine(result.Output, "dbo.People.csv"));
        Assert.EndsWith(",Story,_deleted", people[0]);
        Assert.StartsWith("2,\"O'Brien, \"\"Pat\"\"\",", people[2]);    // RFC 4180: quoted, quotes doubled
        Assert.EndsWith($",\"{TestMdf.Story}\",0", people[1]);
        // Only the deleted row ends in the flag 1; l[..3] is its id plus the comma, which holds
        // for a two-digit id.
        Assert.Equal([$"{TestMdf.DeletedId},"], people.Where(l => l.EndsWith(",1")).Select(l => l[..3]));
    }

    [Fact]
    public void MaxRowsPerTable_stops_each_table_at_the_cap_and_counts_the_rest()
    {
        var result = Export(Out("csv"), SqlExportFormat.Csv, cap: 25);

        // Header plus 25 rows. Orders, with a header and two rows, is under the cap, so only
        // People's extra rows count as skipped.
        Assert.Equal(1 + 25, File.ReadAllLines(Path.Combine(result.Output, "dbo.People.csv")).Length);
        Assert.Equal(3, File.ReadAllLines(Path.Combine(result.Output, "sales.Orders.csv")).Length);
        Assert.Equal(TestMdf.PeopleRows - 25, result.SkippedByLimit);
    }

    [Fact]
    public void Dates_are_written_the_same_on_every_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        // Thai culture uses the Buddhist calendar, so a date formatted with the current culture
        // would show another year; finally restores the culture for other tests.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");   // Buddhist years
        try
        {
            Assert.Contains("'1985-07-14T09:30:15.123'", File.ReadAllText(Export(Out("shop.sql"), SqlExportFormat.Script).Output));
            var people = File.ReadAllLines(Path.Combine(Export(Out("csv"), SqlExportFormat.Csv).Output, "dbo.People.csv"));
            Assert.Contains(",1985-07-14 09:30:15.123,", people[1]);
            Assert.Contains(",2000-01-03,", people[2]);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Export_refuses_an_existing_output()
    {
        File.WriteAllText(Out("shop.sql"), "keep me");

        // The existing file has to make Export throw before anything is written over it.
        Assert.Throws<IOException>(() => Export(Out("shop.sql"), SqlExportFormat.Script));
        Assert.Equal("keep me", File.ReadAllText(Out("shop.sql")));
    }
}
