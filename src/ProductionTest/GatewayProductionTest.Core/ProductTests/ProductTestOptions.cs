/*
 * Holds a settable comma-separated Wi-Fi SSID list that starts from the built-in default.
 */
namespace GatewayProductionTest.ProductTests;

public static class ProductTestOptions
{
    public const string DefaultWifiSsids = "Veltevio-Sales,FENBEZA1,veltevio-RD";
    public static string WifiSsids { get; set; } = DefaultWifiSsids;
}
