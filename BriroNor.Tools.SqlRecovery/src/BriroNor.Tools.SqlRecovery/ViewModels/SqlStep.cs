namespace BriroNor.Tools.SqlRecovery.ViewModels
{
    /// <summary>The steps of the recovery wizard.</summary>
    public enum SqlStep
    {
        /// <summary>
        /// Scanning and Working are shown only while work runs. Back ignores them and Stop leaves
        /// them.
        /// </summary>
        Select,
        Scanning,
        Tables,
        Save,
        Working,
        Done,
    }
}
