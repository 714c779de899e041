// Stand-in for BriroNor's licence server, which cannot be reached from here. It is not the real
// server: it activates nothing and refuses every key.
namespace BriroNor.Core.Licensing;

public static class LicenseServer
{
    /// <summary>The server's answer to a licence key for a tool.</summary>
    public static string Activate(string toolId, string key) =>
        "This licence key was not accepted: the licence server refused it.";
}
