/*
 * Immutable records carry parsed SID file fields, a full device identity, and the outcomes of
 * shell commands and TFTP transfers.
 */
namespace GatewayProductionTest;

public sealed record SidFileInfo(
    string DeviceSerial,
    string Module,
    string Mac1,
    string Mac2,
    string Option);

/// <summary>
/// LocalKey and Eth1Mac default to a dash when the caller omits them.
/// </summary>
public sealed record DeviceIdentity(
    string SerialNumber,
    string Mac1,
    string Mac2,
    string GatewayEui,
    string Option,
    string LocalKey = "—",
    string Eth1Mac = "—");

/// <summary>
/// Success is stored separately rather than derived from ExitCode.
/// </summary>
public sealed record ShellCommandResult(
    bool Success,
    int ExitCode,
    string Output,
    string Error);

public sealed record TftpTransferResult(
    bool Success,
    long BytesSent,
    string RequestedFile);
