using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using BriroNor.UI;

namespace BriroNor.Core.Licensing;

/// <summary>
/// The demo's terms: a demo save keeps <see cref="ItemLimit"/> rows per table, and three saves are
/// free. The saves are counted in a file under the user's application-data folder, one per tool.
/// </summary>
public sealed class TrialCounter : ObservableObject
{
    /// <summary>
    /// A count at or above this means the demo is used up.
    /// </summary>
    private const int FreeSaves = 3;

    private readonly ToolInfo _tool;
    private readonly string _file;
    private int _used;

    public TrialCounter(ToolInfo tool, int itemLimit)
    {
        _tool = tool;
        ItemLimit = itemLimit;
        // The count lives at ApplicationData/BriroNor/<tool id>.demo. The Create option makes sure
        // the application-data folder exists, but the BriroNor folder is only created when a save
        // is recorded.
        _file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create),
            "BriroNor", tool.Id + ".demo");
        // The count is read here and again on every RecordDemoSave and RefreshDemo. Otherwise it
        // is held in memory.
        _used = ReadUsed();
    }

    /// <summary>True until a licence is activated; no licence can be activated in this build.</summary>
    public bool IsDemo => true;

    /// <summary>Rows per table that a demo save keeps.</summary>
    public int ItemLimit { get; }

    /// <summary>
    /// "&gt;=" rather than "==" keeps a count past three, for example 4 written by a second
    /// instance, counted as used up.
    /// </summary>
    public bool DemoUsedUp => _used >= FreeSaves;

    /// <summary>
    /// With _used = 1 this reads "2 of 3 free saves left."
    /// </summary>
    public string FreeSavesText => DemoUsedUp
        ? "No free saves left."
        : $"{FreeSaves - _used} of {FreeSaves} free saves left.";

    public string Title => "Free demo";

    public string Message => $"{_tool.DemoDescription} {FreeSavesText}";

    /// <summary>Counts one demo save.</summary>
    public void RecordDemoSave()
    {
        // The file is read again before adding one, so saves recorded elsewhere since the last
        // read are not lost. If the file says 2 and this instance last saw 1, it writes 3.
        _used = ReadUsed() + 1;
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // The count is written as plain digits, the form ReadUsed parses back.
        File.WriteAllText(_file, _used.ToString(CultureInfo.InvariantCulture));
        // SqlRecoveryViewModel listens for DemoUsedUp to re-evaluate the Save button, so it must
        // be raised here.
        Changed();
    }

    /// <summary>Reads the count again, so a save elsewhere is seen.</summary>
    public void RefreshDemo()
    {
        _used = ReadUsed();
        Changed();
    }

    // No file: no save yet; a file that cannot be read counts as all saves used.
    private int ReadUsed() =>
        !File.Exists(_file) ? 0 : int.TryParse(File.ReadAllText(_file), out int n) ? n : FreeSaves;

    /// <summary>
    /// Only the members that depend on _used are raised. IsDemo, Title and ItemLimit never change
    /// after construction.
    /// </summary>
    private void Changed()
    {
        OnPropertyChanged(nameof(DemoUsedUp));
        OnPropertyChanged(nameof(FreeSavesText));
        OnPropertyChanged(nameof(Message));
    }
}
