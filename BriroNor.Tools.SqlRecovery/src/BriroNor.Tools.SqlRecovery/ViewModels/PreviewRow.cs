using System.Collections.Generic;

namespace BriroNor.Tools.SqlRecovery.ViewModels
{
    /// <summary>One recovered row as displayed in the preview grid.</summary>
    /// <param name="Cells">Column values formatted as text, in column order.</param>
    public sealed record PreviewRow(IReadOnlyList<string> Cells);
}
