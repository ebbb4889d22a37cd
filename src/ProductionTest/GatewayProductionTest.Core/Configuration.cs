/*
 * Positional records hold three independent groups of settings: SID numbering with its log folder,
 * runtime Wi-Fi SSIDs and log folder, and firmware transfer endpoints.
 */
namespace GatewayProductionTest;

public sealed record SidConfiguration(
    string ServerDirectory,
    int CurrentNumber,
    string LogDirectory = "D:\\GatewayTestLogs");

public sealed record AppRuntimeConfiguration(string WifiSsids, string LogDirectory);

/// <summary>
/// Every parameter has a default, so a bare constructor call gives a complete firmware setup.
/// </summary>
public sealed record FirmwareConfiguration(
    string DeviceIp = "192.168.255.5",
    string ServerIp = "192.168.255.2",
    string RemotePath = "TFTP_Firmware/dragino-lgw--latest-squashfs-sysupgrade.bin",
    bool UseBuiltInServer = true,
    string LocalFile = "");
