/*
 * Contract for the host services a product test step uses: running shell commands with a timeout
 * and cancellation, serial-shell readiness and reboot checks that report success as a bool, and
 * operator dialogs plus logging.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace GatewayProductionTest.ProductTests;

public interface ITestContext
{
    bool IsSerialConnection { get; }
    bool IsSerialOpen { get; }

    Task<ShellCommandResult> RunShellAsync(
        string command,
        TimeSpan timeout,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same inputs as RunShellAsync plus an expected text string.
    /// </summary>
    Task<ShellCommandResult> RunShellUntilAsync(
        string command,
        TimeSpan timeout,
        string expectedText,
        CancellationToken cancellationToken);

    Task<bool> EnsureSerialShellReadyAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken);

    Task<bool> WaitForRebootEvidenceAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken);

    bool Confirm(string message, string title);
    void Inform(string message, string title);
    void Log(string message);
    void RequireSerialConnection(string reason);
}
