// Stands in for the app's HTTP API server; this class stands in for its SMS gateway.
namespace ApiServer;

/// <summary>
/// "Sends" a sign-in code by printing one console line, and remembers the last code per number
/// so tests can sign in without reading the console.
/// </summary>
public sealed class SmsOutbox
{
    private readonly Dictionary<string, string> _lastCodes = [];

    public void Send(string mobile, string code)
    {
        lock (_lastCodes)
            _lastCodes[mobile] = code;
        Console.WriteLine($"[SMS] {mobile} code {code}");
    }

    public string? LastCode(string mobile)
    {
        lock (_lastCodes)
            return _lastCodes.GetValueOrDefault(mobile);
    }
}
