/*
 * Lets product-test steps run without hardware by standing in as an ITestContext. Shell commands
 * go first to the test's Shell delegate; when that returns null, printf reads of an Identity key
 * get back "KEY=value" and all other commands get one healthy reply. Every command and every
 * message shown to the operator is recorded for tests to assert on.
 */
using GatewayProductionTest.ProductTests;

namespace GatewayProductionTest.Tests;

/// <summary>A gateway on the test bench: it answers every command as a healthy device does, unless a test's Shell answers first.</summary>
internal sealed class FakeGateway : ITestContext
{
    public const string LocalKey = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
    /// <summary>
    /// One reply carries several markers on separate lines, so it can satisfy steps that look for
    /// different text.
    /// </summary>
    private const string HealthyOutput = "ttyUSB2\nSIM_STATUS=READY\nVeltevio-Sales\n\"rxpk\":[";

    public Dictionary<string, string> Identity { get; } = new()
    {
        ["SN"] = "ps8lb123456",
        ["LAN_RAW"] = "A84041000001",
        ["WIFI_RAW"] = "A84041000002",
        ["ETH1_RAW"] = "A84041000003",
        ["LOCAL_KEY"] = LocalKey.ToUpperInvariant()
    };
    public Func<string, ShellCommandResult?>? Shell { get; init; }
    public bool Serial { get; init; } = true;
    public bool RebootSeen { get; init; } = true;
    public List<string> Commands { get; } = [];
    public List<string> Prompts { get; } = [];

    public static ShellCommandResult Ok(string output) => new(true, 0, output, null!);

    public bool IsSerialConnection => Serial;
    public bool IsSerialOpen => Serial;

    public Task<ShellCommandResult> RunShellAsync(string command, TimeSpan timeout, CancellationToken cancellationToken)
    {
        Commands.Add(command);
        // A command starting "printf 'SN=" selects "SN" and is answered "SN=ps8lb123456". The '='
        // in the prefix keeps a key from matching a longer key's command.
        var key = Identity.Keys.FirstOrDefault(k => command.StartsWith($"printf '{k}=", StringComparison.Ordinal));
        return Task.FromResult(Shell?.Invoke(command) ?? Ok(key is null ? HealthyOutput : $"{key}={Identity[key]}"));
    }

    public Task<ShellCommandResult> RunShellUntilAsync(string command, TimeSpan timeout, string expectedText, CancellationToken cancellationToken)
    {
        Commands.Add(command);
        // Echoing the awaited text lets any wait-for-text command succeed unless Shell answers
        // otherwise.
        return Task.FromResult(Shell?.Invoke(command) ?? Ok(expectedText));
    }

    public Task<bool> EnsureSerialShellReadyAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(true);
    public Task<bool> WaitForRebootEvidenceAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(RebootSeen);

    public bool Confirm(string message, string title)
    {
        Prompts.Add(message);
        return true;
    }

    public void Inform(string message, string title) => Prompts.Add(message);
    public void Log(string message) { }

    public void RequireSerialConnection(string reason)
    {
        // Both flags come from Serial, so Serial = false makes this throw.
        if (!IsSerialConnection || !IsSerialOpen) throw new InvalidOperationException(reason);
    }
}
