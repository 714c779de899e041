namespace BriroNor.UI;

/// <summary>A tool's identity for the shell: its id, name and what it and its demo do.</summary>
public sealed class ToolInfo
{
    /// <summary>
    /// Each text is empty, not null, when not set.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string DemoDescription { get; init; } = "";
    public string DemoShort { get; init; } = "";
}
