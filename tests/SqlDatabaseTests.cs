/*
 * Tests SqlDatabase against a data file that TestMdf writes into a new temporary folder for each
 * test instance, deleted again in Dispose. The tests check the catalog (tables, column types,
 * identity, version) and row decoding, including nulls, deleted rows and text pointers. They also
 * check that a file of random bytes is refused and that a page with a bad checksum is skipped and
 * counted.
 */
using BriroNor.Sql;
using Xunit;

namespace BriroNor.Tests;

public sealed class SqlDatabaseTests : IDisposable
{
    readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory();
    public void Dispose() => _dir.Delete(recursive: true);

    SqlDatabase Open() => SqlDatabase.Open(TestMdf.Write(_dir.FullName));
    static SqlTable Table(SqlDatabase db, string name) => db.Tables.Single(t => t.Name == name);

    [Fact]
    public void Open_reads_tables_columns_and_version()
    {
        using var db = Open();

        // An ordinal sort keeps dbo.PEOPLE before dbo.People, so two tables whose names differ
        // only by case must both be read and kept apart.
        Assert.Equal(["dbo.PEOPLE", "dbo.People", "sales.Orders"],
                     db.Tables.Select(t => $"{t.Schema}.{t.Name}").Order(StringComparer.Ordinal));
        var people = Table(db, "People");
        Assert.Equal(["Id int", "Name nvarchar(50)", "Born datetime", "Price money", "Active bit", "Note ntext", "Story text"],
                     people.Columns.Select(c => $"{c.Name} {c.TypeName}"));
        // The property pattern requires the first column to be an identity that does not allow
        // nulls.
        Assert.True(people.Columns[0] is { IsIdentity: true, Nullable: false });
        Assert.Equal("decimal(9,2)", Table(db, "Orders").Columns[2].TypeName);
        Assert.Equal("SQL Server 2008 R2", db.VersionName);
    }

    [Fact]
    public void Open_refuses_a_file_that_is_not_a_data_file()
    {
        // Twenty 8192-byte blocks of random bytes; the fixed seed gives the same noise on every
        // run.
        var bytes = new byte[20 * 8192];
        new Random(1).NextBytes(bytes);
        string path = Path.Combine(_dir.FullName, "noise.mdf");
        File.WriteAllBytes(path, bytes);

        var ex = Assert.Throws<InvalidDataException>(() => SqlDatabase.Open(path));
        Assert.StartsWith("The system tables of this database could not be read", ex.Message);
    }

    [Fact]
    public void ReadRows_decodes_fixed_and_variable_types()
    {
        using var db = Open();

        // Values come back as boxed CLR values, so the assertions compare int, string, DateTime,
        // decimal and bool directly.
        var rows = db.ReadRows(Table(db, "People")).Select(r => r.Values).ToList();

        Assert.Equal(TestMdf.PeopleRows, rows.Count);
        // datetime keeps 300ths of a second: 37/300 s is 123.33 ms
        Assert.Equal([1, "Ann", new DateTime(1985, 7, 14, 9, 30, 15, 123), 19.99m, true], rows[0][..5]);
        Assert.Equal(TestMdf.TrickyName, rows[1][1]);
        Assert.Equal([3, null, null, null, false, null, null], rows[2]);   // null bitmap wins over the fixed bytes
        Assert.Equal([30, "Person 30", new DateTime(2000, 1, 31), 30m, false, null, null], rows[29]);
    }

    [Fact]
    public void ReadRows_returns_deleted_rows_only_when_asked()
    {
        using var db = Open();
        var people = Table(db, "People");

        Assert.Equal((TestMdf.PeopleRows, TestMdf.PeopleDeleted), db.CountRows(people));
        // A default read must hide the deleted row both by its flag and by its id, so a deleted
        // row returned with Deleted false still fails.
        Assert.DoesNotContain(db.ReadRows(people), r => r.Deleted || (int)r.Values[0]! == TestMdf.DeletedId);
        var all = db.ReadRows(people, deleted: true).ToList();
        Assert.Equal(TestMdf.PeopleRows + TestMdf.PeopleDeleted, all.Count);
        Assert.Equal(TestMdf.DeletedId, (int)all.Single(r => r.Deleted).Values[0]!);
    }

    [Fact]
    public void ReadRows_follows_text_pointers_to_small_and_large_roots()
    {
        using var db = Open();

        var first = db.ReadRows(Table(db, "People")).First().Values;

        Assert.Equal(TestMdf.Note, first[5]);
        Assert.Equal(TestMdf.StoryStart + TestMdf.StoryEnd, first[6]);    // the large root's two chunks, in order
    }

    [Fact]
    public void A_page_with_a_bad_checksum_is_skipped_and_counted()
    {
        using var db = Open();

        // Exactly one page of the test file fails its checksum, and the warning text is checked
        // word for word.
        Assert.Equal(1, db.DamagedPages);
        Assert.Contains("1 damaged pages (checksum mismatch) were skipped.", db.Warnings);
        // order 3 sits on the damaged page; decimal(9,2) keeps its two decimals and its sign
        Assert.Equal([[1, "Acme", 1234.50m], [2, "Globex", -7.25m]],
                     db.ReadRows(Table(db, "Orders")).Select(r => r.Values));
    }
}
