/*
 * Defines the LPS8V2 production test as a fixed list of hardware steps. Most steps are shell
 * command strings run on the device; each prints KEY=VALUE lines for the log, and its exit status
 * gives the verdict. The LED step pairs an on command with an off command, and Wi-Fi uses a custom
 * step class. HardwareTestItems is derived from HardwareSteps, so the names shown and the steps
 * run keep the same order. The SIM step refers to the 4G step by its Name string, so the two names
 * must stay identical.
 */
namespace GatewayProductionTest.ProductTests.LPS8V2;

public sealed class Lps8V2TestProfile : IProductTestProfile
{
    /// <summary>
    /// Runs the SID tool twice to read its MAC1 and MAC2 lines. Eth0 must equal MAC1 and wlan0 must
    /// equal MAC2, and the final test chain supplies the exit status.
    /// </summary>
    public const string NetworkMacCommand =
        "eth=$(cat /sys/class/net/eth0/address); wlan=$(cat /sys/class/net/wlan0/address); " +
        "sid1=$(veltevio-sid | awk -F'= ' '/MAC1 =/{print $2}'); sid2=$(veltevio-sid | awk -F'= ' '/MAC2 =/{print $2}'); " +
        "echo ETH0_MAC=$eth; echo SID_MAC1=$sid1; echo WLAN0_MAC=$wlan; echo SID_MAC2=$sid2; " +
        "test \"$eth\" = \"$sid1\" && test \"$wlan\" = \"$sid2\"";

    /// <summary>
    /// Life estimates pass when they fall between 0x01 and 0x0A (for example, 0x03 passes and 0x0B
    /// fails), and PRE_EOL must be exactly 0x01. The pipeline exit status comes from awk, which
    /// prints PASS or FAIL but never exits nonzero, so the eMMC state is recorded in the output
    /// without failing the step.
    /// </summary>
    private const string EmmcExemptCommand =
        "mmc extcsd read /dev/mmcblk2 2>/dev/null | awk -F': ' " +
        "'/LIFE_TIME_EST_TYP_A/{a=$2}/LIFE_TIME_EST_TYP_B/{b=$2}/PRE_EOL_INFO/{c=$2}" +
        "END{ok=(a~/^0x0[1-9A]$/ && b~/^0x0[1-9A]$/ && c==\"0x01\"); " +
        "print \"LIFE_A=\" a \" LIFE_B=\" b \" PRE_EOL=\" c; " +
        "print \"EMMC_RAW_RESULT=\" (ok?\"PASS\":\"FAIL\")}'";

    /// <summary>
    /// Takes the first lsusb line that matches a known USB-serial vendor:product ID or chip name.
    /// NOT_FOUND is printed when nothing matches, and `test -n` turns an empty match into a failing
    /// exit.
    /// </summary>
    private const string UsbCommand =
        "usb_serial=$(lsusb | grep -Ei '10c4:ea60|1a86:(7523|5523)|CP210|QinHeng|HL-340|CH340|CH341|FT232' | head -n 1); " +
        "echo USB_SERIAL_DEVICE=${usb_serial:-NOT_FOUND}; test -n \"$usb_serial\"";
    /// <summary>
    /// The trailing `grep .` makes the exit status nonzero when no listed vendor/product pair
    /// appears in the kernel USB device list.
    /// </summary>
    private const string CellularModuleCommand =
        "cat /sys/kernel/debug/usb/devices | " +
        "grep -E 'Vendor=(1e0e ProdID=9011|2c7c ProdID=(0121|0125|0901|6002|6007))' | head -n 1 | grep .";
    /// <summary>
    /// Each recognised modem ID maps to its own AT port. It exits 2 when no modem is found and 3
    /// when the port is not a character device. The old ATCPIN file is deleted first, so a stale
    /// answer cannot be read. The status is the second field of the file's third line with CR
    /// removed; for example, "+CPIN: READY" gives READY. The step passes only if the helper exits 0
    /// and the status is READY. Its 10 s timeout fits inside the step's 16 s.
    /// </summary>
    private const string SimStatusCommand =
        "usb=$(cat /sys/kernel/debug/usb/devices); " +
        "case \"$usb\" in " +
        "*'Vendor=1e0e ProdID=9011'*) model='1e0e:9011'; dev=/dev/ttyUSB2;; " +
        "*'Vendor=2c7c ProdID=0121'*) model='2c7c:0121'; dev=/dev/ttyUSB3;; " +
        "*'Vendor=2c7c ProdID=0125'*) model='2c7c:0125'; dev=/dev/ttyUSB3;; " +
        "*'Vendor=2c7c ProdID=0901'*) model='2c7c:0901'; dev=/dev/ttyUSB5;; " +
        "*'Vendor=2c7c ProdID=6002'*) model='2c7c:6002'; dev=/dev/ttyUSB2;; " +
        "*'Vendor=2c7c ProdID=6007'*) model='2c7c:6007'; dev=/dev/ttyUSB2;; " +
        "*) echo 'CELL_MODULE=NOT_FOUND'; exit 2;; esac; " +
        "echo CELL_MODULE=$model; echo AT_PORT=$dev; test -c $dev || { echo 'SIM_STATUS=AT_PORT_NOT_FOUND'; exit 3; }; " +
        "rm -f /tmp/cell/ATCPIN; echo 'AT_COMMAND=AT+CPIN?'; " +
        "timeout 10 python3 /usr/local/veltevio/cell/getinfo.py $dev 'AT+CPIN?' 2>&1; at_rc=$?; " +
        "echo '----- ATCPIN RAW BEGIN -----'; if test -f /tmp/cell/ATCPIN; then cat /tmp/cell/ATCPIN; " +
        "else echo '/tmp/cell/ATCPIN not created'; fi; echo '----- ATCPIN RAW END -----'; " +
        "sim=$(awk 'NR==3 {gsub(/\\r/,\"\"); print $2}' /tmp/cell/ATCPIN 2>/dev/null); " +
        "echo GETINFO_EXIT_CODE=$at_rc; echo SIM_STATUS=${sim:-NO_RESPONSE}; test $at_rc -eq 0 && test \"$sim\" = READY";
    /// <summary>
    /// Stops early when the forwarder service is not active. PIPESTATUS[1] is the exit code of the
    /// activity grep rather than the tail, so the step fails when the last 60 seconds of the
    /// journal show no matching line.
    /// </summary>
    private const string Sx1302StatusCommand =
        "state=$(systemctl is-active velteviofwd 2>&1); echo VELTEVIOFWD_STATE=$state; echo LOG_WINDOW='last 60 seconds'; test \"$state\" = active || exit 1; " +
        "journalctl -u velteviofwd --since '-60 seconds' --no-pager 2>&1 | grep -Ei 'concentrator started|lgw_receive' | tail -n 5; " +
        "rc=${PIPESTATUS[1]}; echo ACTIVITY_GREP_EXIT_CODE=$rc; test $rc -eq 0";
    /// <summary>
    /// `command -v` logs where fping is found. The exit status is that of one ping with a 1500 ms
    /// timeout.
    /// </summary>
    private const string InternetCommand = "command -v fping; fping -c 1 -t 1500 8.8.8.8 2>&1";
    /// <summary>
    /// LEDs whose brightness file is missing are skipped rather than failing the command.
    /// </summary>
    private const string LedOnCommand =
        "for p in /sys/class/leds/veltevio:blue:opt /sys/class/leds/veltevio:red:wlan " +
        "/sys/class/leds/veltevio:red:sys /sys/class/leds/veltevio:green:stat; do test -e $p/brightness && echo 1 > $p/brightness; done";
    private const string LedOffCommand =
        "for p in /sys/class/leds/veltevio:blue:opt /sys/class/leds/veltevio:red:wlan " +
        "/sys/class/leds/veltevio:red:sys /sys/class/leds/veltevio:green:stat; do test -e $p/brightness && echo 0 > $p/brightness; done";
    /// <summary>
    /// Checks the reset GPIO up to three times, 2 s apart; the operator's press reads as "lo".
    /// Three sleeps total 6 s, which fits within the step's 10 s timeout.
    /// </summary>
    private const string ResetButtonCommand =
        "for retry in 1 2 3; do state=$(cat /sys/kernel/debug/gpio 2>/dev/null | grep rst | awk '{print $6}'); echo ATTEMPT=$retry RST_GPIO=${state:-unknown}; test \"$state\" = lo && exit 0; sleep 2; done; exit 1";
    public string Model => "LPS8V2";
    public bool RequiresSidProvisioning => true;
    public bool IsRunnable => true;
    public bool IsHardwareVerified => true;

    /// <summary>
    /// Rebuilt on every read from HardwareSteps, so names and descriptions always follow the step
    /// list.
    /// </summary>
    public IReadOnlyList<TestItemDefinition> HardwareTestItems =>
        HardwareSteps.Select(s => new TestItemDefinition(s.Name, s.Description)).ToArray();
    /// <summary>
    /// The order of this list is the order in which items appear.
    /// </summary>
    public IReadOnlyList<ITestStep> HardwareSteps { get; } =
    [
        new ShellTestStep("设备通信", "确认 Shell 响应和基础系统接口", "uname -a; test -d /sys/class/net", "内核信息返回且系统接口存在", TimeSpan.FromSeconds(8)),
        new ShellTestStep(
            "eMMC 健康",
            "检查寿命估算与预警状态",
            EmmcExemptCommand,
            "eMMC 当前豁免，仅记录真实状态",
            TimeSpan.FromSeconds(12)),
        new ShellTestStep(
            "以太网接口",
            "检查网卡与 SID MAC",
            NetworkMacCommand,
            "eth0=SID MAC1 且 wlan0=SID MAC2",
            TimeSpan.FromSeconds(8)),
        new ShellTestStep("USB 转串口", "检查 CP210x、CH340/CH341 或 FT232 USB 串口模块", UsbCommand, "lsusb 匹配到支持的 USB 转串口设备", TimeSpan.FromSeconds(8)),
        new ShellTestStep("4G 模块", "检测蜂窝模块 VID/PID", CellularModuleCommand, "识别到支持的蜂窝模块 USB VID/PID", TimeSpan.FromSeconds(8)),
        new ShellTestStep(
            "SIM 卡",
            "检查 SIM READY",
            SimStatusCommand,
            "SIM_STATUS=READY", TimeSpan.FromSeconds(16),
            requiresStepPassed: "4G 模块"),
        new Lps8V2WifiStep(),
        new ShellTestStep(
            "SX1302",
            "检查默认服务最近活动",
            Sx1302StatusCommand,
            "velteviofwd=active，且最近 60 秒存在 concentrator started 或 lgw_receive 活动",
            TimeSpan.FromSeconds(8)),
        new LedConfirmStep(
            "LED",
            "操作员确认 LED",
            LedOnCommand,
            LedOffCommand,
            "请观察 LPS8V2：可控 LED 是否全部正常点亮？",
            TimeSpan.FromSeconds(8)),
        new ShellTestStep(
            "复位键",
            "检测设备按键",
            ResetButtonCommand,
            "3次机会内检测到 RST_GPIO=lo", TimeSpan.FromSeconds(10),
            promptBefore: "请按住设备右侧复位键；本次最多检测3次。"),
        new ShellTestStep("Internet", "检查外网连通性", InternetCommand, "fping 8.8.8.8 成功", TimeSpan.FromSeconds(8))
    ];
}

/// <summary>
/// Wi-Fi check done as a single nmcli scan saved to a temp file, followed by a scan of dmesg for
/// driver error lines.
/// </summary>
internal sealed class Lps8V2WifiStep : ITestStep
{
    public string Name => "Wi-Fi";
    public string Description => "单次 nmcli 扫描热点并检查驱动";
    public string? RequiresStepPassed => null;
    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        // The old scan file is removed so leftover results cannot count. The inner 15 s timeout
        // sits under the 18 s outer limit.
        var scan = await context.RunShellAsync(
            "rm -f /tmp/gw_wifi_scan;timeout 15 nmcli -t -f SSID dev wifi >/tmp/gw_wifi_scan",
            TimeSpan.FromSeconds(18),
            cancellationToken);
        if (!scan.Success)
        {
            return new TestStepResult(false, "nmcli 单次扫描成功", scan.Error);
        }
        // Drops empty lines and "--" separator lines before counting SSIDs.
        var listed = await context.RunShellAsync("sed '/^$/d;/^--$/d' /tmp/gw_wifi_scan", TimeSpan.FromSeconds(5), cancellationToken);
        // Trimming and removing empty entries means "A\r\n\r\nB" counts as 2 names.
        var names = listed.Output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        context.Log($"Wi-Fi 单次扫描发现 {names.Length} 个有效 SSID");
        if (names.Length == 0)
        {
            return new TestStepResult(false, "至少发现一个有效 SSID", "nmcli扫描结果中没有有效SSID");
        }
        // Only the last five matching error lines are fetched. Any remaining mention of the driver
        // name then fails the step, even though SSIDs were found.
        var driver = await context.RunShellAsync("dmesg | grep 'RTL871X.*ERROR' | tail -n 5", TimeSpan.FromSeconds(5), cancellationToken);
        if (driver.Output.Contains("RTL871X", StringComparison.OrdinalIgnoreCase))
        {
            return new TestStepResult(false, $"发现 {names.Length} 个SSID，但驱动存在错误", "dmesg存在RTL871X ERROR");
        }
        return new TestStepResult(true, $"单次扫描发现 {names.Length} 个有效SSID，驱动无RTL871X错误");
    }
}
