/*
 * Runs the LPS8N gateway's hardware test sequence. Each step sends shell commands to the device
 * through ITestContext and turns exit status, output markers or operator answers into a
 * TestStepResult. The profile keeps the longer shell scripts as constants and builds the ordered
 * step list once, and HardwareTestItems reads its names and descriptions from that same list. The
 * SIM, Wi-Fi and button steps retry, and the LoRa step falls back to live log listening. The SIM
 * step names the 4G module step in RequiresStepPassed.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GatewayProductionTest.ProductTests.LPS8N;

public sealed class Lps8NTestProfile : IProductTestProfile
{
    /// <summary>
    /// The fping output is echoed so it reaches the log, and grep's status becomes the exit code,
    /// so the command succeeds only when the output contains "alive".
    /// </summary>
    private const string InternetCommand = "out=$(fping www.163.com 2>&1); echo \"$out\"; printf '%s\\n' \"$out\" | grep -q alive";
    /// <summary>
    /// Tries lsusb up to three times, one second apart, and prints USB_SERIAL_DEVICE=NOT_FOUND when
    /// nothing matches; the closing test makes the exit code non-zero in that case.
    /// </summary>
    private const string UsbCommand = "usb_serial=; for i in 1 2 3; do usb_serial=$(lsusb | grep -Ei 'CP210|CH340|CH341|FT232|FTDI|QinHeng|HL-340' | head -n 1); test -n \"$usb_serial\" && break; sleep 1; done; echo USB_SERIAL_DEVICE=${usb_serial:-NOT_FOUND}; test -n \"$usb_serial\"";
    /// <summary>
    /// Walks sysfs USB devices, stops at the first with vendor 2c7c or 1e0e and prints
    /// vendor:product; with no match the final test fails the command.
    /// </summary>
    private const string CellularCommand = "cell_line=$(for d in /sys/bus/usb/devices/*; do test -r \"$d/idVendor\" || continue; v=$(cat \"$d/idVendor\"); case \"$v\" in 2c7c|1e0e) p=$(cat \"$d/idProduct\" 2>/dev/null); echo \"$v:$p\"; break;; esac; done); echo CELLULAR_DEVICE=${cell_line:-NOT_FOUND}; test -n \"$cell_line\"";
    /// <summary>
    /// Deletes the cached CPIN file first so a stale file cannot pass, runs the info script, then
    /// polls up to ten seconds for a non-empty file.
    /// </summary>
    private const string SimRefreshCommand = "rm -f /tmp/cell/CPIN; /usr/local/veltevio/cell/getinfo.sh dynamic >/dev/null 2>&1; for i in 1 2 3 4 5 6 7 8 9 10; do test -s /tmp/cell/CPIN && break; sleep 1; done; test -s /tmp/cell/CPIN";
    /// <summary>
    /// Turns a line such as "+CPIN: READY" into SIM_STATUS=READY, the text Lps8NSimStep looks for.
    /// </summary>
    private const string SimReadCommand = "awk -F ': ' '/^\\+?CPIN:/{print \"SIM_STATUS=\"$2}' /tmp/cell/CPIN";
    /// <summary>
    /// logread -f keeps following the log and does not end by itself; the LoRa step bounds it with
    /// a 35-second RunShellUntilAsync that stops on the rxpk marker.
    /// </summary>
    private const string LoRaCommand = "pid=$(pidof fwd | awk '{print $1}'); echo FWD_PID=${pid:-NONE}; if test -n \"$pid\"; then logread -f -e \"fwd\\[$pid\\].*rxpk\"; else echo FWD_NOT_RUNNING; fi";
    /// <summary>
    /// __SSID__ is replaced with a quoted SSID by Lps8NWifiStep; field 6 of the Quality line is the
    /// quality value, and awk exits 0 only if some matching line reaches 20.
    /// </summary>
    private const string WifiCommand = "iwinfo radio0 scan | grep -F __SSID__ -A 5 | grep Quality | awk -F '[ ;/]+' '{print \"WIFI_QUALITY=\"$6; if($6>=20) ok=1} END{exit !ok}'";
    public string Model => "LPS8N";
    public bool RequiresSidProvisioning => false;
    public bool IsRunnable => true;
    public bool IsHardwareVerified => true;
    /// <summary>
    /// Builds a new array on each read, taken from HardwareSteps so names and order match what
    /// runs.
    /// </summary>
    public IReadOnlyList<TestItemDefinition> HardwareTestItems => HardwareSteps.Select(s => new TestItemDefinition(s.Name, s.Description)).ToArray();
    /// <summary>
    /// The list order is the run order; the SIM step comes after "4G 模块", the step it names as its
    /// prerequisite.
    /// </summary>
    public IReadOnlyList<ITestStep> HardwareSteps { get; } =
    [
        new Lps8NIdentityStep(),
        new ShellTestStep("USB 转串口", "检查 CP210x、CH340/CH341 或 FT232 USB 串口模块", UsbCommand, "lsusb 匹配到支持的 USB 转串口设备", TimeSpan.FromSeconds(8)),
        new ShellTestStep("4G 模块", "检查 EC25/EC21 蜂窝模块", CellularCommand, "lsusb 识别到 2c7c 模块", TimeSpan.FromSeconds(8)),
        new Lps8NSimStep(SimRefreshCommand, SimReadCommand),
        new Lps8NLoRaStep(LoRaCommand),
        new Lps8NLedStep(["test -d /sys/class/gpio/gpio16 || echo 16 > /sys/class/gpio/export; test -d /sys/class/gpio/gpio27 || echo 27 > /sys/class/gpio/export; sleep 1; test -d /sys/class/gpio/gpio16 && test -d /sys/class/gpio/gpio27", "echo in > /sys/class/gpio/gpio16/direction", "echo high > /sys/class/gpio/gpio27/direction"]),
        new Lps8NButtonStep(),
        new ShellTestStep("外网连通性", "检查生产网络连通性", InternetCommand, "fping www.163.com 返回 alive", TimeSpan.FromSeconds(15)),
        new Lps8NWifiStep(WifiCommand)
    ];
}

internal sealed class Lps8NLoRaStep(string liveCommand) : ITestStep
{
    private const string RxpkMarker = "\"rxpk\":[";
    private const string ExistingCommand = "logread | grep '\"rxpk\":\\[' | tail -n 1";
    public string Name => "LoRa";
    public string Description => "当前日志或实时监听期间出现真实 rxpk 即通过";
    public string? RequiresStepPassed => null;
    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        // Checks recent log lines first so a device that has already received packets passes
        // without the 35-second wait.
        if ((await context.RunShellAsync(ExistingCommand, TimeSpan.FromSeconds(8), cancellationToken)).Output.Contains(RxpkMarker, StringComparison.Ordinal)) return new TestStepResult(true, "当前 logread 中存在 rxpk");
        context.Log("当前 logread 中没有 rxpk，开始实时监听 35 秒");
        var result = await context.RunShellUntilAsync(liveCommand, TimeSpan.FromSeconds(35), RxpkMarker, cancellationToken);
        // Decides on the output containing the marker rather than on Success, so a run that hit
        // the marker passes whatever its exit state.
        return result.Output.Contains(RxpkMarker, StringComparison.Ordinal) ? new TestStepResult(true, "实时捕获到 rxpk") : new TestStepResult(false, "当前日志或实时监听期间出现 rxpk", result.Error ?? "35秒内未收到rxpk");
    }
}
internal sealed class Lps8NIdentityStep : ITestStep
{
    public string Name => "设备身份";
    public string Description => "分别读取并校验 SN、LAN、Wi-Fi、EUI、Local Key";
    public string? RequiresStepPassed => null;
    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        // Each command prints a KEY= prefix before its value so Capture can find it in the
        // combined output.
        string[] commands =
        [
            "printf 'SN=';dd if=/dev/mtd6 bs=1 skip=2312 count=11 2>/dev/null|tr -d '\\000';echo",
            "printf 'LAN_RAW=';hexdump -v -s 0 -n 16 /dev/mtd6|awk 'NR==1{print $5$6$7}'",
            "printf 'WIFI_RAW=';hexdump -v -s 4096 -n 10 /dev/mtd6|awk 'NR==1{print $3$4$5}'",
            "printf 'LOCAL_KEY=';hexdump -v -e '1/1 \"%.2x\"' -s 256 -n 32 /dev/mtd6;echo"
        ];
        var output = new StringBuilder();
        foreach (var command in commands)
        {
            var result = await context.RunShellAsync(command, TimeSpan.FromSeconds(8), cancellationToken);
            output.AppendLine(result.Output);
            // The first failed read ends the step; later fields are not read.
            if (!result.Success) return new TestStepResult(false, "读取 mtd6 身份字段", result.Error);
        }
        var sn = Capture("SN");
        var lan = Capture("LAN_RAW");
        var wifi = Capture("WIFI_RAW");
        var localKey = Capture("LOCAL_KEY");
        // Example: "ps8nA123456" passes as ps8, n, one letter, six digits. The all-zero/all-f test
        // runs on both MACs joined, so it rejects them only when all 24 characters are 0 or all
        // are f.
        if (sn is null || !Regex.IsMatch(sn, "^ps8[ln][a-zA-Z][0-9]{6}$")
            || lan is null || !Regex.IsMatch(lan, "^[0-9a-fA-F]{12}$")
            || wifi is null || !Regex.IsMatch(wifi, "^[0-9a-fA-F]{12}$")
            || localKey is null || !Regex.IsMatch(localKey, "^[0-9a-fA-F]{64}$")
            || Regex.IsMatch(lan + wifi, "^(0{24}|f{24})$", RegexOptions.IgnoreCase)
            || Regex.IsMatch(localKey, "^(0{64}|f{64})$", RegexOptions.IgnoreCase))
            return new TestStepResult(false, "mtd6 身份字段完整", "SN/MAC/LocalKey 格式无效");
        var oui = wifi[..6];
        // Example: Wi-Fi MAC a840411d2c3e gives EUI a84041ffff1d2c3e, with ffff inserted after the
        // first three bytes.
        var eui = oui + "ffff" + wifi[6..];
        return new TestStepResult(true, "mtd6 身份字段完整", null, new Dictionary<string, string>
        {
            ["SN"] = sn,
            ["MAC1"] = FormatMac(lan),
            ["MAC2"] = FormatMac(wifi),
            ["EUI"] = eui.ToLowerInvariant(),
            ["LOCAL_KEY"] = localKey.ToLowerInvariant()
        });
        // Searches all output gathered so far line by line; the first match wins, the value is
        // trimmed, and a missing key gives null.
        string? Capture(string key) => Regex.Match(output.ToString(), $"(?m)^{key}=(?<value>[^\\r\\n]+)") is { Success: true } match ? match.Groups["value"].Value.Trim() : null;
    }
    /// <summary>
    /// Needs at least 12 characters; A840411D2C3E becomes a8:40:41:1d:2c:3e.
    /// </summary>
    internal static string FormatMac(string raw) => string.Join(':', Enumerable.Range(0, 6).Select(i => raw.Substring(i * 2, 2))).ToLowerInvariant();
}
internal sealed class Lps8NSimStep(string refreshCommand, string readCommand) : ITestStep
{
    public string Name => "SIM 卡";
    public string Description => "读取系统蜂窝页面使用的 SIM 状态缓存";
    public string? RequiresStepPassed => "4G 模块";
    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        // Only a device listed with this vendor and product takes the direct AT path; if grep
        // fails for any reason, the step falls through to the cache-file path.
        if ((await context.RunShellAsync("grep -q 'Vendor=2c7c ProdID=0121' /sys/kernel/debug/usb/devices", TimeSpan.FromSeconds(5), cancellationToken)).Success)
        {
            // The trailing true keeps the exit status zero when no port matches, so the regex
            // result decides.
            var portMatch = Regex.Match((await context.RunShellAsync("for d in /sys/class/tty/ttyUSB*;do readlink -f $d/device|grep -q ':1.2/'&&basename $d;done;true", TimeSpan.FromSeconds(5), cancellationToken)).Output, @"(?m)^(?<port>ttyUSB\d+)\r?$");
            if (!portMatch.Success) return new TestStepResult(false, "EC21 SIM_STATUS=READY", "已识别EC21，但无法从USB接口1.2定位AT端口");
            var device = "/dev/" + portMatch.Groups["port"].Value;
            context.Log("EC21 AT端口自动识别：" + device);
            // Sends AT+CPIN? through microcom and stops early once "+CPIN: READY" appears.
            var simResult = await context.RunShellUntilAsync("(sleep 1;printf 'AT+CPIN?\\r';sleep 2)|microcom -s 115200 " + device, TimeSpan.FromSeconds(8), "+CPIN: READY", cancellationToken);
            return simResult.Success ? new TestStepResult(true, "EC21 " + device + " 返回 SIM READY") : new TestStepResult(false, "EC21 SIM_STATUS=READY", simResult.Error ?? "AT+CPIN?未返回READY");
        }
        string? lastError = null;
        // Two refresh-and-read rounds with a 2-second pause between; lastError keeps only the
        // latest failure.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            context.Log($"SIM 状态刷新第 {attempt}/2 次");
            var refresh = await context.RunShellAsync(refreshCommand, TimeSpan.FromSeconds(25), cancellationToken);
            if (!refresh.Success)
            {
                lastError = refresh.Error ?? "CPIN缓存未生成";
            }
            else
            {
                var read = await context.RunShellAsync(readCommand, TimeSpan.FromSeconds(8), cancellationToken);
                if (read.Success && read.Output.Contains("SIM_STATUS=READY", StringComparison.Ordinal)) return new TestStepResult(true, "SIM_STATUS=READY");
                lastError = read.Error ?? "SIM状态不是READY";
            }
            if (attempt < 2) await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }
        return new TestStepResult(false, "SIM_STATUS=READY", lastError ?? "SIM状态不是READY");
    }
}
internal sealed class Lps8NWifiStep(string commandTemplate, int minimumQuality = 20) : ITestStep
{
    public string Name => "Wi-Fi";
    /// <summary>
    /// Re-reads the configured SSIDs each time, so the text follows the current option.
    /// </summary>
    public string Description => $"快速扫描 {string.Join("、", ConfiguredSsids())} 并校验质量";
    public string? RequiresStepPassed => null;
    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        string? lastError = null;
        var ssids = ConfiguredSsids();
        // Up to three rounds over every SSID, and the first passing scan ends the step; with n
        // SSIDs the worst case is 3×n scans of up to 12 seconds each.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            foreach (var ssid in ssids)
            {
                context.Log($"Wi-Fi 扫描第 {attempt}/3 次，目标 {ssid}");
                var command = commandTemplate.Replace("__SSID__", ShellQuote(ssid));
                var result = await context.RunShellAsync(command, TimeSpan.FromSeconds(12), cancellationToken);
                if (result.Success) return new TestStepResult(true, $"{ssid} 信号质量 >= {minimumQuality}");
                lastError = result.Error;
            }
            if (attempt < 3) await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
        }
        return new TestStepResult(false, $"任一配置 SSID 信号质量 >= {minimumQuality}", lastError ?? "未扫描到合格信号");
    }

    private static string[] ConfiguredSsids()
    {
        // A blank or missing option falls back to the built-in SSID list.
        var raw = string.IsNullOrWhiteSpace(ProductTestOptions.WifiSsids)
            ? "Veltevio-Sales,GXHL1,veltevio-RD"
            : ProductTestOptions.WifiSsids;
        // Splits on both ASCII and full-width commas and drops empty entries; an option holding
        // only commas and spaces gives no SSIDs, so no scan runs and the step fails.
        return raw.Split([',', '，'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Wraps the value in single quotes and rewrites each inner quote as '\'' ; O'Neil becomes
    /// 'O'\''Neil'.
    /// </summary>
    private static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
}

internal sealed class Lps8NButtonStep : ITestStep
{
    public string Name => "复位键";
    public string Description => "监听 KEY_WPS_BUTTON 按下事件";
    public string? RequiresStepPassed => null;
    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        string? lastError = null;
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            // The operator is prompted before each 20-second listening window.
            context.Inform($"点击“确定”后开始第 {attempt}/2 次监听。\n\n请在随后 20 秒内按下复位键一次。", "复位键测试");
            // Dumps input events from event0 until KEY_WPS_BUTTON appears or 20 seconds pass.
            var result = await context.RunShellUntilAsync("thd --dump /dev/input/event0", TimeSpan.FromSeconds(20), "KEY_WPS_BUTTON", cancellationToken);
            if (result.Success) return new TestStepResult(true, "检测到 KEY_WPS_BUTTON 按下事件");
            lastError = result.Error;
            if (attempt == 1) context.Log("第一次未捕获到复位键，准备重新监听一次");
        }
        return new TestStepResult(false, "未检测到 KEY_WPS_BUTTON", lastError);
    }
}
/// <summary>
/// Runs the GPIO commands in order, then asks the operator to confirm that the lights are on; the
/// default prompt asks about four lights.
/// </summary>
internal sealed class Lps8NLedStep(IReadOnlyList<string> onCommands, string prompt = "请观察底板：4 个控制灯是否全部正常点亮？") : ITestStep
{
    public string Name => "LED";
    public string Description => "分步控制 LPS8N GPIO 灯并人工确认";
    public string? RequiresStepPassed => null;
    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        foreach (var command in onCommands)
        {
            var result = await context.RunShellAsync(command, TimeSpan.FromSeconds(8), cancellationToken);
            // A failing command skips the remaining commands and the operator question.
            if (!result.Success) return new TestStepResult(false, "LED GPIO 控制命令全部成功", result.Error ?? "LED GPIO命令退出码非0");
        }
        return context.Confirm(prompt, "LED 人工确认") ? new TestStepResult(true, "操作员确认全部点亮") : new TestStepResult(false, "未确认全部点亮", "操作员未确认全部点亮");
    }
}
