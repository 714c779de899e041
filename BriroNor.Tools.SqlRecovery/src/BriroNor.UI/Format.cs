using System.Globalization;

namespace BriroNor.UI;

/// <summary>Numbers, sizes and times as the windows show them.</summary>
public static class Format
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>"1 row", "1,234 rows".</summary>
    public static string Plural(long n, string noun) => n.ToString("N0", Invariant) + " " + noun + (n == 1 ? "" : "s");

    public static string Were(long n) => n == 1 ? "was" : "were";

    /// <summary>"512 bytes", "8 KB", "3.3 MB", "1.2 GB".</summary>
    public static string Size(long bytes) =>
        bytes < 1024 ? Plural(bytes, "byte") :
        bytes < 1 << 20 ? (bytes / 1024.0).ToString("0.#", Invariant) + " KB" :
        bytes < 1L << 30 ? (bytes / 1048576.0).ToString("0.#", Invariant) + " MB" :
        (bytes / 1073741824.0).ToString("0.#", Invariant) + " GB";

    /// <summary>"0.4 s", "2 min 5 s".</summary>
    public static string Duration(TimeSpan time) => time.TotalSeconds < 60
        ? time.TotalSeconds.ToString("0.#", Invariant) + " s"
        : $"{(int)time.TotalMinutes} min {time.Seconds} s";
}
