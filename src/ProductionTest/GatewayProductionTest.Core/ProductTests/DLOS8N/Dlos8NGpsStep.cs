/*
 * Brings up the cellular module's GNSS receiver with AT commands piped through microcom on
 * /dev/ttyUSB4, then reads /dev/ttyUSB2 for NMEA text containing "GPG". It requires the "4G 模块"
 * step to have passed.
 */
namespace GatewayProductionTest.ProductTests.DLOS8N;

internal sealed class Dlos8NGpsStep : ITestStep
{
    public string Name => "GPS";
    public string Description => "通过 ttyUSB4 启动 EC21 GNSS，再监听 ttyUSB2 的 GPG 报文";
    public string? RequiresStepPassed => "4G 模块";
    private const string StartCommand = "(sleep 1;printf 'AT+QGPS=1\\r';sleep 2)|microcom -s 115200 /dev/ttyUSB4";
    private const string StatusCommand = "(sleep 1;printf 'AT+QGPS?\\r';sleep 2)|microcom -s 115200 /dev/ttyUSB4";
    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        var started = await context.RunShellUntilAsync(StartCommand, TimeSpan.FromSeconds(8), "OK", cancellationToken);
        if (!started.Success)
        {
            // A start reply without "OK" is not fatal. A status reply of "+QGPS: 1" also lets
            // listening go ahead. If the status query also fails, the result carries the status
            // error, or the start error when that is null.
            var status = await context.RunShellUntilAsync(StatusCommand, TimeSpan.FromSeconds(8), "+QGPS: 1", cancellationToken);
            if (!status.Success) return new TestStepResult(false, "GNSS 已启动", status.Error ?? started.Error);
        }
        // Two 15-second reads give the 30-second window named in the failure text. The first
        // capture returns a pass.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            context.Log($"GPS NMEA 监听第 {attempt}/2 次");
            if ((await context.RunShellUntilAsync("cat /dev/ttyUSB2", TimeSpan.FromSeconds(15),
                "GPG", cancellationToken)).Success)
                return new TestStepResult(true, "ttyUSB2 捕获到 GPG NMEA 报文");
        }
        return new TestStepResult(false, "ttyUSB2 捕获到 GPG NMEA 报文", "GNSS 已启动，但30秒内未收到GPG报文");
    }
}
