using CommunityToolkit.Mvvm.ComponentModel;
using BriroNor.Core.Licensing;

namespace BriroNor.UI.ViewModels;

/// <summary>What the shell around a tool shows: the brand, the demo terms and the wizard's steps.</summary>
public partial class ToolShellViewModel : ObservableObject
{
    public ToolShellViewModel(Branding brand, IReadOnlyList<string> steps, TrialCounter? trial)
    {
        Brand = brand;
        // Without a trial, a counter for the tool with 0 as its second argument is used, so
        // Licensing is never null.
        Licensing = trial ?? new TrialCounter(brand.Tool, 0);
        Steps = steps.Select(s => new ShellStep(s)).ToList();
        HighlightStep(0);
    }

    public Branding Brand { get; }
    public TrialCounter Licensing { get; }
    public IReadOnlyList<ShellStep> Steps { get; }

    /// <summary>Marks the current step in the sidebar.</summary>
    public void HighlightStep(int index)
    {
        // An index outside the list marks no step; otherwise exactly one step is current.
        for (int i = 0; i < Steps.Count; i++) Steps[i].IsCurrent = i == index;
    }
}

/// <summary>One step of the wizard, as the sidebar lists it.</summary>
public sealed partial class ShellStep(string title) : ObservableObject
{
    public string Title { get; } = title;

    [ObservableProperty] private bool isCurrent;
}
