using Serilog;

namespace BriroNor.Core.Logging;

/// <summary>The program's log, a daily file under the user's application-data folder.</summary>
public static class AppLog
{
    /// <summary>
    /// Built on first use of AppLog. With a daily rolling interval, Serilog inserts the date before
    /// ".txt", so each day writes its own file.
    /// </summary>
    public static ILogger Log { get; } = new LoggerConfiguration()
        .WriteTo.File(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create),
            "BriroNor", "logs", "log-.txt"), rollingInterval: RollingInterval.Day)
        .CreateLogger();
}
