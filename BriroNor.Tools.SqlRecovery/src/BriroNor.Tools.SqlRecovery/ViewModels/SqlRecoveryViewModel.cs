/*
 * Runs a wizard that opens a database data file, counts the live and deleted rows of each table,
 * previews the highlighted table, and exports the chosen tables as one T-SQL script or as a folder
 * of CSV files. The Step property is the state machine: each change raises the six Is* flags the
 * view binds to and highlights one of the four header labels. Scanning and saving each run on the
 * thread pool under a fresh CancellationTokenSource kept in _cts, which StopScan, Stop and Dispose
 * cancel. The opened database in _db stays open from a finished scan until Back, StartOver,
 * another OpenFileAsync or Dispose closes it, and the preview and the export both read from it.
 * Licensing state decides whether saving is allowed and, in demo mode, caps the rows saved per
 * table.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BriroNor.Core.Licensing;
using BriroNor.Sql;
using BriroNor.UI;
using BriroNor.UI.ViewModels;

namespace BriroNor.Tools.SqlRecovery.ViewModels;

/// <summary>Choose file → scan tables → pick tables → save as T-SQL or CSV.</summary>
public sealed partial class SqlRecoveryViewModel : ToolShellViewModel, IDisposable
{
	/// <summary>
	/// Upper bound on rows read for the preview grid; the preview note also uses it to say how many
	/// rows are shown.
	/// </summary>
	private const int PreviewRows = 50;

	/// <summary>
	/// Replaced by each scan and each save, so cancelling always reaches the operation started
	/// last.
	/// </summary>
	private CancellationTokenSource? _cts;
	/// <summary>
	/// Set only after a scan completes without error; CloseDatabase disposes it and sets it back to
	/// null.
	/// </summary>
	private SqlDatabase? _db;
	/// <summary>
	/// Last export result, read by OpenResult, ShowInFolder and BuildReport; StartOver clears it.
	/// </summary>
	private SqlExportResult? _result;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsSelect), nameof(IsScanning), nameof(IsTables), nameof(IsSave), nameof(IsWorking), nameof(IsDone))]
	private SqlStep step = SqlStep.Select;

	[ObservableProperty] private string? selectError;

	// ----- File ---------------------------------------------------------------
	[ObservableProperty] private string filePath = "";
	[ObservableProperty] private double scanPercent;
	[ObservableProperty] private string scanStatus = "";

	// ----- Tables -------------------------------------------------------------
	public ObservableCollection<TableItem> Tables { get; } = [];
	[ObservableProperty] private string databaseInfo = "";
	[ObservableProperty] private string tablesSummary = "";
	[ObservableProperty] private string warningText = "";
	[ObservableProperty] private string selectionText = "";
	[ObservableProperty] private TableItem? selectedTable;

	[ObservableProperty] private IReadOnlyList<string> previewColumns = [];
	public ObservableCollection<PreviewRow> Preview { get; } = [];
	[ObservableProperty] private string previewNote = "";

	// ----- Saving -------------------------------------------------------------
	[ObservableProperty] private string outputFolder = "";
	[ObservableProperty] private string outputName = "";
	[ObservableProperty] private string? saveError;
	/// <summary>
	/// Switching format also re-runs SuggestName, so the suggested name gains or loses the ".sql"
	/// extension.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsCsv), nameof(NameLabel), nameof(FormatNote))] private bool isScript = true;
	[ObservableProperty] private bool includeDeleted;

	[ObservableProperty] private double workPercent;
	[ObservableProperty] private string workStatus = "";

	// ----- Done ---------------------------------------------------------------
	[ObservableProperty] private string resultText = "";
	[ObservableProperty] private string resultWarnings = "";
	[ObservableProperty] private bool resultLimited;
	[ObservableProperty] private string resultLimitText = "";
	[ObservableProperty] private string openLabel = "";
	[ObservableProperty] private string resultPath = "";

	/// <summary>
	/// Re-evaluates SaveCommand's CanExecute whenever DemoUsedUp changes, so the Save button turns
	/// off as soon as the free saves run out.
	/// </summary>
	public SqlRecoveryViewModel(Branding brand, TrialCounter? trial = null)
		: base(brand, ["Choose file", "Tables", "Save", "Done"], trial) =>
		Licensing.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == nameof(TrialCounter.DemoUsedUp)) SaveCommand.NotifyCanExecuteChanged();
		};

	public bool IsSelect => Step == SqlStep.Select;
	public bool IsScanning => Step == SqlStep.Scanning;
	public bool IsTables => Step == SqlStep.Tables;
	public bool IsSave => Step == SqlStep.Save;
	public bool IsWorking => Step == SqlStep.Working;
	public bool IsDone => Step == SqlStep.Done;

	/// <summary>
	/// Maps six steps onto four header labels; the transient steps share a label with their
	/// neighbour, e.g. Scanning → 0 ("Choose file") and Working → 2 ("Save").
	/// </summary>
	partial void OnStepChanged(SqlStep value) => HighlightStep(value switch
	{
		SqlStep.Select or SqlStep.Scanning => 0,
		SqlStep.Tables => 1,
		SqlStep.Save or SqlStep.Working => 2,
		_ => 3,
	});

	[RelayCommand]
	private void Back()
	{
		// Only Tables and Save can go back; in Scanning, Working and Done the command does
		// nothing. Leaving Tables closes the database because choosing a file scans it again.
		switch (Step)
		{
			case SqlStep.Tables: CloseDatabase(); Step = SqlStep.Select; break;
			case SqlStep.Save: Step = SqlStep.Tables; break;
		}
	}

	/// <summary>The file name of the opened data file, for display.</summary>
	public string FileName => Path.GetFileName(FilePath);

	// ===== Opening the file and scanning the pages =============================

	/// <summary>Scans the file for tables and rows. Called when a file is chosen or dropped.</summary>
	public async Task OpenFileAsync(string path)
	{
		SelectError = null;
		if (!File.Exists(path))
		{
			SelectError = "The file could not be found.";
			return;
		}

		// Releases the previous file and empties the table list before the new scan starts.
		CloseDatabase();

		FilePath = path;
		// FileName is computed from FilePath, so its change must be raised by hand.
		OnPropertyChanged(nameof(FileName));
		Step = SqlStep.Scanning;
		ScanPercent = 0;
		ScanStatus = "Checking every page of the file…";
		_cts = new CancellationTokenSource();
		var ct = _cts.Token;
		// Scan progress fills only 0–90 % of the bar, e.g. a reported 0.5 shows as 45; Progress
		// posts to the UI thread that created it.
		var progress = new Progress<double>(p => ScanPercent = 90 * p);
		try
		{
			var (db, items) = await Task.Run(() =>
			{
				var d = SqlDatabase.Open(path, progress, ct);
				// If row counting throws, including on cancellation, the just-opened database is
				// disposed here because it never reaches _db.
				try
				{
					var rows = new List<TableItem>();
					foreach (var table in d.Tables)
					{
						var (live, deleted) = d.CountRows(table, ct);
						rows.Add(new TableItem(table, live, deleted));
					}
					return (d, rows);
				}
				catch
				{
					d.Dispose();
					throw;
				}
			}, ct);
			_db = db;
			ShowTables(items);
			Step = SqlStep.Tables;
		}
		catch (OperationCanceledException) { Step = SqlStep.Select; }
		catch (IOException ex) when (IsInUse(ex))
		{
			SelectError = $"{FileName} is in use, most likely by SQL Server. Detach the database or stop the SQL Server service, then try again. You can also work on a copy of the file.";
			Step = SqlStep.Select;
		}
		catch (InvalidDataException ex)
		{
			SelectError = $"{FileName}: {ex.Message} Choose the database's main data file (.mdf).";
			Step = SqlStep.Select;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			SelectError = $"The file could not be read: {ex.Message}";
			Step = SqlStep.Select;
		}
	}

	/// <summary>
	/// The low 16 bits of HResult hold the Win32 error code, e.g. 0x80070020 &amp; 0xFFFF = 32.
	/// </summary>
	private static bool IsInUse(IOException ex)
	{
		var code = ex.HResult & 0xFFFF;
		return code is 32 or 33; // sharing violation / lock violation
	}

	[RelayCommand]
	private void StopScan() => _cts?.Cancel();

	private void CloseDatabase()
	{
		_db?.Dispose();
		_db = null;
		Tables.Clear();
		SelectedTable = null;
	}

	// ===== Tables ===============================================================

	private void ShowTables(List<TableItem> items)
	{
		// Called only after _db has been assigned, so the null-forgiving access holds.
		var db = _db!;
		Tables.Clear();
		foreach (var t in items)
		{
			// Every checkbox change refreshes the selection summary and the GoToSave button state.
			t.PropertyChanged += (_, e) =>
			{
				if (e.PropertyName == nameof(TableItem.IsSelected)) UpdateSelection();
			};
			Tables.Add(t);
		}
		// File size is derived as pages × page size.
		DatabaseInfo = $"{db.VersionName} · {Format.Size(db.PageCount * MdfFile.PageSize)} · {Path.GetDirectoryName(FilePath)}";
		var totalRows = items.Sum(i => i.Rows);
		TablesSummary = items.Count == 0
			? "No user tables were found in this file."
			: $"{Format.Plural(items.Count, "table")} with {Format.Plural(totalRows, "row")} found." +
				(db.DamagedPages > 0 ? $" {Format.Plural(db.DamagedPages, "damaged page")} {Format.Were(db.DamagedPages)} skipped; everything else was read." : " No damaged pages.");
		// Checksum mismatches are expected in recovery software; they are not listed.
		WarningText = string.Join(Environment.NewLine, db.Warnings.Where(w => !w.Contains("checksum mismatch")));
		// Sets the initial summary and enables GoToSave if any item arrives already selected.
		UpdateSelection();
		// Prefers the first savable table that has rows, falls back to the first table, and is
		// null when none were found; setting it starts the preview load.
		SelectedTable = items.FirstOrDefault(i => i.CanSave && i.Rows > 0) ?? items.FirstOrDefault();
	}

	private void UpdateSelection()
	{
		var selected = Tables.Where(t => t.IsSelected).ToList();
		SelectionText = $"{selected.Count} of {Tables.Count} selected · {Format.Plural(selected.Sum(t => t.Rows), "row")}";
		OnPropertyChanged(nameof(HasDeletedRows));
		GoToSaveCommand.NotifyCanExecuteChanged();
	}

	[RelayCommand]
	private void SelectAll()
	{
		foreach (var t in Tables.Where(t => t.CanSave)) t.IsSelected = true;
	}

	[RelayCommand]
	private void SelectNone()
	{
		foreach (var t in Tables) t.IsSelected = false;
	}

	/// <summary>
	/// The preview task is started and discarded; LoadPreviewAsync itself handles a newer selection
	/// arriving.
	/// </summary>
	partial void OnSelectedTableChanged(TableItem? value) => _ = LoadPreviewAsync(value);

	/// <summary>Shows the first few rows of the highlighted table, so the user can check it.</summary>
	private async Task LoadPreviewAsync(TableItem? item)
	{
		// Clearing comes before the null checks so that removing the highlight also empties the
		// grid.
		Preview.Clear();
		PreviewColumns = item?.Table.Columns.Select(c => $"{c.Name}  ·  {c.TypeName}").ToList() ?? (IReadOnlyList<string>)[];
		PreviewNote = "";
		if (item is null || _db is null) return;
		if (!item.CanSave)
		{
			PreviewNote = $"{item.Details}.";
			return;
		}
		var db = _db;
		var rows = await Task.Run(() => db.ReadRows(item.Table)
			.Take(PreviewRows)
			.Select(r => new PreviewRow(r.Values.Select(Cell).ToList()))
			.ToList());
		// If the user highlighted another table while rows were read, this stale result is dropped
		// instead of overwriting the newer preview.
		if (SelectedTable != item) return;
		foreach (var r in rows) Preview.Add(r);
		// E.g. 1234 rows gives "The first 50 of 1,234 rows."
		PreviewNote = item.Rows == 0 ? "This table has no rows." :
			item.Rows > PreviewRows ? $"The first {PreviewRows} of {item.Rows:N0} rows." :
			$"{Format.Plural(item.Rows, "row")}.";
	}

	/// <summary>
	/// Byte arrays longer than 16 bytes show only their first 12 bytes plus the size; e.g. 20 bytes
	/// give 24 hex digits and "…". Text has its line breaks turned into spaces and is cut at 120
	/// characters so each cell stays on one line.
	/// </summary>
	private static string Cell(object? value)
	{
		if (value is null) return "NULL";
		if (value is byte[] bytes)
			return bytes.Length > 16 ? $"0x{Convert.ToHexString(bytes, 0, 12)}… ({Format.Size(bytes.Length)})" : "0x" + Convert.ToHexString(bytes);
		var text = SqlTypes.ToText(value).ReplaceLineEndings(" ");
		return text.Length <= 120 ? text : text[..120] + "…";
	}

	// ===== Saving ===============================================================

	private bool HasSelection() => Tables.Any(t => t.IsSelected);

	[RelayCommand(CanExecute = nameof(HasSelection))]
	private void GoToSave()
	{
		// GetDirectoryName returns null for a root path, hence the Documents fallback.
		OutputFolder = Path.GetDirectoryName(FilePath) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		SuggestName();
		SaveError = null;
		// Refreshes demo state on entering the Save step so CanSave reflects the current count.
		Licensing.RefreshDemo();
		Step = SqlStep.Save;
	}

	/// <summary>
	/// Inverse view of IsScript, so two radio buttons can bind to one flag.
	/// </summary>
	public bool IsCsv { get => !IsScript; set => IsScript = !value; }
	public bool HasDeletedRows => Tables.Any(t => t.IsSelected && t.Deleted > 0);
	public string NameLabel => IsScript ? "Script file name" : "Folder name (one CSV file per table goes in it)";

	public string FormatNote => IsScript
		? "Open the script in SQL Server Management Studio (or run it with sqlcmd) in a new, empty database: it creates the tables and inserts the rows."
		: "CSV files open in Excel and can be imported into any database. Text is saved as UTF-8.";

	partial void OnIsScriptChanged(bool value) => SuggestName();

	private void SuggestName()
	{
		if (FilePath.Length == 0) return;
		var baseName = Path.GetFileNameWithoutExtension(FilePath) + " (recovered)";
		var ext = IsScript ? ".sql" : "";
		OutputName = baseName + ext;
		// Tries "name (recovered).sql", then "name (recovered) 2.sql", "… 3.sql" until nothing
		// exists; folders are checked too because CSV output is a folder.
		var n = 2;
		while (Exists(Path.Combine(OutputFolder, OutputName)))
		{
			OutputName = $"{baseName} {n}{ext}";
			n++;
		}
		OnPropertyChanged(nameof(HasDeletedRows));
	}

	private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

	/// <summary>The output path in the chosen folder; a script name gets ".sql" added when it lacks it.</summary>
	public string OutputPath
	{
		// The name is trimmed first; in script mode "data" becomes "data.sql", while "data.SQL" is
		// kept as typed.
		get
		{
			var name = OutputName.Trim();
			if (IsScript && !name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)) name += ".sql";
			return Path.Combine(OutputFolder, name);
		}
	}

	private bool CanSave() => !Licensing.DemoUsedUp;

	[RelayCommand(CanExecute = nameof(CanSave))]
	private async Task SaveAsync()
	{
		SaveError = null;
		// Demo state is refreshed and checked again because it may have changed since the Save
		// step opened.
		Licensing.RefreshDemo();
		if (Licensing.DemoUsedUp || _db is null) return;
		if (!Directory.Exists(OutputFolder)) { SaveError = "The folder does not exist."; return; }
		if (OutputName.Trim().Length == 0) { SaveError = "Enter a name."; return; }

		string output;
		// GetFullPath rejects malformed names, which are reported as invalid instead of failing
		// the export.
		try { output = Path.GetFullPath(OutputPath); }
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
		{
			SaveError = "The name is not valid.";
			return;
		}
		// An existing file or folder is never overwritten; the user must pick another name.
		if (Exists(output))
		{
			SaveError = "A file or folder with this name already exists. Choose another name.";
			return;
		}

		// Demo mode is read once, so the row cap and the recorded demo save match even if
		// licensing changes during the export.
		var demo = Licensing.IsDemo;
		var tables = Tables.Where(t => t.IsSelected).Select(t => t.Table).ToList();
		var options = new SqlExportOptions
		{
			Format = IsScript ? SqlExportFormat.Script : SqlExportFormat.Csv,
			IncludeDeleted = IncludeDeleted,
			MaxRowsPerTable = demo ? Licensing.ItemLimit : null,
		};
		Step = SqlStep.Working;
		WorkPercent = 0;
		WorkStatus = "Saving…";
		_cts = new CancellationTokenSource();
		var ct = _cts.Token;
		var progress = new Progress<SqlExportProgress>(p =>
		{
			// Percent comes from finished tables, e.g. index 1 of 4 tables shows 25 %; Math.Max
			// avoids dividing by zero tables.
			WorkPercent = 100.0 * p.TableIndex / Math.Max(1, p.TableCount);
			WorkStatus = $"Table {p.TableIndex + 1} of {p.TableCount}: {p.Table} · {Format.Plural(p.Rows, "row")} saved";
		});
		try
		{
			// The database is captured locally so the background export does not read the field
			// again.
			var db = _db;
			_result = await Task.Run(() => SqlExporter.Export(db, tables, output, options, progress, ct), ct);
			// A demo save is counted only after the export returns without throwing.
			if (demo) Licensing.RecordDemoSave();
			ShowResult(_result);
			Step = SqlStep.Done;
		}
		catch (OperationCanceledException)
		{
			// Cancellation returns to the Save step with a message; other exception types
			// propagate to the caller.
			SaveError = "Stopped. Nothing was kept.";
			Step = SqlStep.Save;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			SaveError = ex.Message;
			Step = SqlStep.Save;
		}
	}

	[RelayCommand]
	private void Stop() => _cts?.Cancel();

	private void ShowResult(SqlExportResult r)
	{
		ResultPath = r.Output;
		var kind = IsScript ? "a SQL script" : "CSV files";
		ResultText = $"{Format.Plural(r.Tables, "table")} with {Format.Plural(r.Rows, "row")} saved as {kind} in {Format.Duration(r.Elapsed)}." +
			(r.DeletedRows > 0 ? $" {Format.Plural(r.DeletedRows, "deleted row")} {Format.Were(r.DeletedRows)} included and marked." : "");
		ResultWarnings = string.Join(Environment.NewLine, r.Warnings);
		ResultLimited = r.SkippedByLimit > 0;
		// Built on every result; ResultLimited decides whether it applies.
		ResultLimitText = $"Free demo: the first {SqlTool.DemoRows} rows of each table were saved; {Format.Plural(r.SkippedByLimit, "more row")} can be recovered. {Licensing.FreeSavesText} Buy the full version to save every row.";
		OpenLabel = IsScript ? "Open script" : "Open folder";
	}

	[RelayCommand]
	private void OpenResult() { if (_result is not null) Shell.Open(_result.Output); }

	[RelayCommand]
	private void ShowInFolder() { if (_result is not null) Shell.ShowInExplorer(_result.Output); }

	[RelayCommand]
	private void StartOver()
	{
		// Closes the database and drops the result so the wizard starts from an empty state.
		CloseDatabase();
		_result = null;
		Step = SqlStep.Select;
	}

	/// <summary>The list of tables and what was saved, for the report.</summary>
	public string BuildReport()
	{
		var b = new System.Text.StringBuilder();
		b.AppendLine($"{Brand.FullProductName} report  {DateTime.Now:yyyy-MM-dd HH:mm}");
		b.AppendLine($"Data file: {FilePath}");
		b.AppendLine(DatabaseInfo);
		b.AppendLine(TablesSummary);
		foreach (var t in Tables) b.AppendLine($"  {(t.IsSelected ? "[x]" : "[ ]")} {t.Name}: {t.Details}");
		if (_result is not null)
		{
			b.AppendLine($"Saved: {_result.Output}");
			b.AppendLine(ResultText);
			foreach (var w in _result.Warnings) b.AppendLine("  - " + w);
		}
		return b.ToString();
	}

	/// <summary>
	/// Cancels any running scan or save before releasing the database file.
	/// </summary>
	public void Dispose()
	{
		_cts?.Cancel();
		_db?.Dispose();
	}
}
