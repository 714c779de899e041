/*
 * Drives the SQL recovery view model through its Select, Tables, Save and Done steps against a
 * generated Shop.mdf. Each test gets a fresh temporary folder holding the data file, the saved
 * output and the demo save counter, and the folder is deleted afterwards. The tests check the
 * texts the view model shows, the files it writes, and how free saves are counted and kept between
 * view models.
 */
using BriroNor.Core.Licensing;
using BriroNor.Tools.SqlRecovery;
using BriroNor.Tools.SqlRecovery.ViewModels;
using BriroNor.UI;
using Xunit;

namespace BriroNor.Tests;

/// <summary>The wizard through the real library, on a built .mdf; the demo count is kept in the test's own folder.</summary>
public sealed class SqlRecoveryViewModelTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with its own empty folder and
    /// an unused demo count.
    /// </summary>
    readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory();
    readonly string _mdf;

    public SqlRecoveryViewModelTests()
    {
        // This is set before any view model is built, so the counter file lands under this folder,
        // as checked later at config/BriroNor/sql.demo. The variable is process-wide.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir.FullName, "config"));   // made by the program
        _mdf = TestMdf.Write(_dir.CreateSubdirectory("data").FullName);
    }

    /// <summary>
    /// Removes the data file, every saved script or CSV folder and the counter in one step.
    /// </summary>
    public void Dispose() => _dir.Delete(recursive: true);

    // As SqlApp builds it.
    static SqlRecoveryViewModel NewViewModel() =>
        new(Branding.Load(SqlTool.Info), new TrialCounter(SqlTool.Info, SqlTool.DemoRows));

    async Task<SqlRecoveryViewModel> OpenAsync()
    {
        var vm = NewViewModel();
        await vm.OpenFileAsync(_mdf);
        return vm;
    }

    [Fact]
    public async Task Open_lists_the_tables_and_previews_the_highlighted_one()
    {
        using var vm = await OpenAsync();

        Assert.True(vm.IsTables);
        Assert.Null(vm.SelectError);
        var people = vm.Tables.Single(t => t.Name == "dbo.People");
        // 30 live rows plus one deleted row; the deleted row is counted apart.
        Assert.Equal("30 rows · 7 columns · 1 deleted", people.Details);
        // 34 rows are 30 People, 2 Orders and 2 PEOPLE. The damaged Orders page is skipped, so its
        // row is not counted.
        Assert.Equal("3 tables with 34 rows found. 1 damaged page was skipped; everything else was read.", vm.TablesSummary);
        Assert.Equal("3 of 3 selected · 34 rows", vm.SelectionText);

        vm.SelectedTable = people;
        // The preview loads asynchronously. This polls every 20 ms for up to 250 tries, about 5
        // seconds, until the note is filled in.
        for (int i = 0; i < 250 && vm.PreviewNote.Length == 0; i++) await Task.Delay(20);
        Assert.Equal("30 rows.", vm.PreviewNote);
        Assert.Equal(30, vm.Preview.Count);
        // Cell 0 is Id, so cell 1 is Name, and row 1's name is Ann.
        Assert.Equal("Ann", vm.Preview[0].Cells[1]);
        Assert.Equal("Name  ·  nvarchar(50)", vm.PreviewColumns[1]);

        vm.SelectNoneCommand.Execute(null);
        // With no table selected there is nothing to save, so the Save step cannot be reached.
        Assert.False(vm.GoToSaveCommand.CanExecute(null));
        vm.SelectAllCommand.Execute(null);
        Assert.True(vm.GoToSaveCommand.CanExecute(null));
    }

    [Fact]
    public async Task Saves_as_script_and_as_csv_until_the_free_saves_are_used_up()
    {
        using var vm = await OpenAsync();
        vm.GoToSaveCommand.Execute(null);
        Assert.True(vm.IsSave);
        Assert.Equal(Path.GetDirectoryName(_mdf), vm.OutputFolder);
        Assert.Equal("Shop (recovered).sql", vm.OutputName);

        await vm.SaveCommand.ExecuteAsync(null);

        Assert.True(vm.IsDone);
        // 29 rows are 25 People rows (the demo limit) plus 2 and 2. The other 5 People rows are
        // the rows left to recover.
        Assert.StartsWith("3 tables with 29 rows saved as a SQL script in ", vm.ResultText);
        Assert.True(vm.ResultLimited);
        Assert.StartsWith("Free demo: the first 25 rows of each table were saved; 5 more rows can be recovered. 2 of 3 free saves left.",
                          vm.ResultLimitText);
        Assert.Contains("INSERT INTO [dbo].[People]", File.ReadAllText(vm.ResultPath));
        // The first successful save writes a count of 1 to the counter file.
        Assert.Equal("1", File.ReadAllText(Path.Combine(_dir.FullName, "config", "BriroNor", "sql.demo")));

        vm.StartOverCommand.Execute(null);
        Assert.True(vm.IsSelect);
        Assert.Empty(vm.Tables);

        await vm.OpenFileAsync(_mdf);
        vm.GoToSaveCommand.Execute(null);
        vm.IsCsv = true;
        vm.IncludeDeleted = true;
        Assert.Equal("Shop (recovered)", vm.OutputName);
        await vm.SaveCommand.ExecuteAsync(null);

        Assert.True(vm.IsDone);
        Assert.Equal(3, Directory.GetFiles(vm.ResultPath, "*.csv").Length);
        // One header line plus the demo limit. Deleted rows are included, but the People table is
        // still cut at the limit.
        Assert.Equal(1 + SqlTool.DemoRows, File.ReadAllLines(Path.Combine(vm.ResultPath, "dbo.People.csv")).Length);
        Assert.Contains("  [x] dbo.People: 30 rows · 7 columns · 1 deleted", vm.BuildReport());
        Assert.Contains("Saved: " + vm.ResultPath, vm.BuildReport());

        vm.BackCommand.Execute(null);   // Done has no Back: the step stays
        Assert.True(vm.IsDone);
        vm.StartOverCommand.Execute(null);
        await vm.OpenFileAsync(_mdf);
        vm.GoToSaveCommand.Execute(null);
        await vm.SaveCommand.ExecuteAsync(null);
        // This third save uses the last free one.
        Assert.Equal("No free saves left.", vm.Licensing.FreeSavesText);
        Assert.False(vm.SaveCommand.CanExecute(null));

        // The count is kept: a new start is still used up.
        using var again = await OpenAsync();
        // A new view model reads the same counter file, so saving stays disabled.
        again.GoToSaveCommand.Execute(null);
        Assert.False(again.SaveCommand.CanExecute(null));
    }

    [Fact]
    public async Task Shows_the_codes_errors()
    {
        using var vm = NewViewModel();
        await vm.OpenFileAsync(Path.Combine(_dir.FullName, "missing.mdf"));
        Assert.Equal("The file could not be found.", vm.SelectError);

        string noise = Path.Combine(_dir.FullName, "noise.mdf");
        // 20 zero-filled 8192-byte pages, a file of plausible size with no readable system tables.
        File.WriteAllBytes(noise, new byte[20 * 8192]);
        await vm.OpenFileAsync(noise);
        Assert.True(vm.IsSelect);
        Assert.StartsWith("noise.mdf: The system tables of this database could not be read", vm.SelectError);

        await vm.OpenFileAsync(_mdf);
        vm.GoToSaveCommand.Execute(null);
        // Creating taken.sql first makes the save hit an existing name.
        File.WriteAllText(Path.Combine(vm.OutputFolder, "taken.sql"), "");
        vm.OutputName = "taken";
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.True(vm.IsSave);
        Assert.Equal("A file or folder with this name already exists. Choose another name.", vm.SaveError);
        // A failed save does not use up a free save.
        Assert.Equal("3 of 3 free saves left.", vm.Licensing.FreeSavesText);

        vm.BackCommand.Execute(null);
        Assert.True(vm.IsTables);
        // Going back from Tables to Select clears the loaded tables.
        vm.BackCommand.Execute(null);
        Assert.True(vm.IsSelect);
        Assert.Empty(vm.Tables);
    }
}
