/*
 * Defines the MS48 production test in the order given by its summary comment. Most steps are shell
 * strings that print KEY=VALUE lines and set the verdict through their exit status. Wi-Fi reuses
 * the LPS8N Wi-Fi step class with an MS48 command, and the serial step also checks for an expected
 * output line. IsHardwareVerified is false for this model, unlike LPS8V2.
 */
using GatewayProductionTest.ProductTests.LPS8N;
namespace GatewayProductionTest.ProductTests.MS48;

/// <summary>MS48 硬件顺序：eMMC、网卡、USB、4G、SIM、LED、Wi-Fi、RS485/232、按键、LoRa、Internet。</summary>
public sealed class Ms48TestProfile : IProductTestProfile
{
    private const string InternetCommand = "command -v fping; fping -c 1 -t 1500 8.8.8.8 2>&1";
    /// <summary>
    /// Stricter than LPS8V2: both life estimates and PRE_EOL must each be exactly 0x01. Awk exits 1
    /// on FAIL; rc captures that exit, the captured text is echoed, and the script exits with rc.
    /// </summary>
    private const string EmmcCommand =
        "out=$(mmc extcsd read /dev/mmcblk2 2>/dev/null | awk -F': ' '/LIFE_TIME_EST_TYP_A/{a=$2}/LIFE_TIME_EST_TYP_B/{b=$2}/PRE_EOL_INFO/{c=$2}END{ok=(a==\"0x01\" && b==\"0x01\" && c==\"0x01\"); print \"LIFE_A=\" a \" LIFE_B=\" b \" PRE_EOL=\" c; print \"EMMC_RAW_RESULT=\" (ok?\"PASS\":\"FAIL\"); exit (ok?0:1)}'); rc=$?; echo \"$out\"; exit $rc";
    /// <summary>
    /// Reads the SID output once and reuses it. Wlan is taken from the first wl* interface. The
    /// expected EUI is MAC1 without colons, with "fdfe" inserted after six hex digits; for example,
    /// 00:11:22:33:44:55 becomes 001122fdfe334455, which must equal the UCI GWID. The comparisons
    /// are case-sensitive.
    /// </summary>
    private const string MacCommand =
        "sid=$(veltevio-sid); mac1=$(printf '%s\\n' \"$sid\" | awk -F'= ' '/MAC1 =/{print $2}'); mac2=$(printf '%s\\n' \"$sid\" | awk -F'= ' '/MAC2 =/{print $2}'); eth=$(cat /sys/class/net/eth0/address 2>/dev/null); wlan=$(cat /sys/class/net/wl*/address 2>/dev/null | head -n 1); eui=$(uci get gateway.general.GWID 2>/dev/null); expected_eui=$(printf '%s' \"$mac1\" | tr -d ':' | sed -E 's/^(.{6})(.{6})$/\\1fdfe\\2/'); echo ETH0_MAC=$eth; echo WLAN_MAC=$wlan; echo SID_MAC1=$mac1; echo SID_MAC2=$mac2; echo GATEWAY_EUI=$eui; echo EXPECTED_EUI=$expected_eui; test \"$eth\" = \"$mac1\" && test \"$wlan\" = \"$mac2\" && test \"$eui\" = \"$expected_eui\"";
    private const string UsbCommand =
        "usb_serial=$(lsusb | grep -Ei '10c4:ea60|1a86:(7523|5523)|CP210|QinHeng|HL-340|CH340|CH341|FT232' | head -n 1); echo USB_SERIAL_DEVICE=${usb_serial:-NOT_FOUND}; test -n \"$usb_serial\"";
    /// <summary>
    /// Only the 2c7c:0121 module is accepted here, unlike the wider ID list used on LPS8V2.
    /// </summary>
    private const string CellularCommand = "lsusb | grep -Eqi '2c7c:0121' && echo EC21_PASS || { echo EC21_FAIL; exit 1; }";
    /// <summary>
    /// Kills any running connection manager, then starts it in the background and logs to
    /// /tmp/4gtest. It polls for SIM_READY once a second for up to 15 s, prints the log tail, takes
    /// rc from a final grep, and kills the process again before exiting. The step's 20 s timeout
    /// covers the polling loop.
    /// </summary>
    private const string SimCommand =
        "pkill -f quectel-CM 2>/dev/null || true; rm -f /tmp/4gtest; (quectel-CM > /tmp/4gtest 2>&1 &); for i in 1 2 3 4 5 6 7 8 9 10 11 12 13 14 15; do grep -q 'SIM_READY' /tmp/4gtest 2>/dev/null && break; sleep 1; done; echo SIM_LOG_TAIL; tail -n 5 /tmp/4gtest 2>/dev/null; grep -q 'SIM_READY' /tmp/4gtest 2>/dev/null; rc=$?; pkill -f quectel-CM 2>/dev/null || true; exit $rc";
    /// <summary>
    /// Exits 2 if any of the four LEDs is missing. Red WLAN is written 0 while the other three are
    /// written 1.
    /// </summary>
    private const string LedOnCommand =
        "test -e /sys/class/leds/veltevio:blue:opt/brightness || exit 2; test -e /sys/class/leds/veltevio:red:wlan/brightness || exit 2; test -e /sys/class/leds/veltevio:red:sys/brightness || exit 2; test -e /sys/class/leds/veltevio:green:stat/brightness || exit 2; echo 1 > /sys/class/leds/veltevio:blue:opt/brightness; echo 0 > /sys/class/leds/veltevio:red:wlan/brightness; echo 1 > /sys/class/leds/veltevio:red:sys/brightness; echo 1 > /sys/class/leds/veltevio:green:stat/brightness; echo LED_SET";
    /// <summary>
    /// Restores each LED to the opposite of the on command, including writing 1 to red WLAN. Errors
    /// are ignored so cleanup always finishes.
    /// </summary>
    private const string LedOffCommand =
        "echo 0 > /sys/class/leds/veltevio:blue:opt/brightness 2>/dev/null || true; echo 1 > /sys/class/leds/veltevio:red:wlan/brightness 2>/dev/null || true; echo 0 > /sys/class/leds/veltevio:red:sys/brightness 2>/dev/null || true; echo 0 > /sys/class/leds/veltevio:green:stat/brightness 2>/dev/null || true; echo LED_CLEAR";
    /// <summary>
    /// Hostapd is stopped for the scan and restarted on both the pass and fail paths. Awk splits on
    /// spaces, '=' and '/', so "  Quality=52/70" gives $3=52. The value must be above 40, so 52
    /// passes and 40 fails. The text __SSID__ is matched literally by `grep -F` as written in this
    /// string.
    /// </summary>
    private const string WifiCommand =
        "systemctl stop hostapd 2>/dev/null || true; quality=$(iwlist wlan0 scanning 2>&1 | grep -F __SSID__ -A 15 | grep 'Quality' | awk -F '[ =/]+' '{print $3}' | head -n 1); echo WIFI_QUALITY=${quality:-NONE}; if test -n \"$quality\" && test \"$quality\" -gt 40; then systemctl start hostapd 2>/dev/null || true; exit 0; fi; systemctl start hostapd 2>/dev/null || true; exit 1";
    /// <summary>
    /// Removes any old copy, then downloads and runs the loopback script. The &amp;&amp; chain
    /// stops at the first failure.
    /// </summary>
    private const string SerialLoopbackCommand =
        "rm -f /tmp/ms48-serial-test.sh; wget -q -T 15 -O /tmp/ms48-serial-test.sh http://203.0.113.10/sid-files/ms48-serial-test.sh && chmod +x /tmp/ms48-serial-test.sh && /tmp/ms48-serial-test.sh";
    private const string ButtonCommand =
        "for retry in 1 2 3; do state=$(cat /sys/kernel/debug/gpio 2>/dev/null | grep rst | awk '{print $6}'); echo ATTEMPT=$retry RST_GPIO=${state:-unknown}; test \"$state\" = lo && exit 0; sleep 2; done; exit 1";
    /// <summary>
    /// The exit status is that of `grep -m1`, so the step passes only if an rxpk line appeared in
    /// the last 60 seconds. The LoRa step sets retryCount: 2.
    /// </summary>
    private const string LoRaCommand =
        "state=$(systemctl is-active velteviofwd 2>&1); echo VELTEVIOFWD_STATE=$state; test \"$state\" = active || exit 1; journalctl -u velteviofwd --since '-60 seconds' --no-pager 2>&1 | grep -m1 rxpk";
    public string Model => "MS48";
    public bool RequiresSidProvisioning => true;
    public bool IsRunnable => true;
    public bool IsHardwareVerified => false;
    public IReadOnlyList<TestItemDefinition> HardwareTestItems => HardwareSteps.Select(s => new TestItemDefinition(s.Name, s.Description)).ToArray();
    /// <summary>
    /// The SIM step refers to the "4G 模块" step by its Name string. The RS485 step also requires the
    /// RS232-to-RS485 PASS line in its output.
    /// </summary>
    public IReadOnlyList<ITestStep> HardwareSteps { get; } =
    [
        new ShellTestStep(
            "eMMC 健康",
            "读取 MS48 eMMC 寿命与 Pre-EOL",
            EmmcCommand,
            "LIFE 0x01 且 PRE_EOL 0x01",
            TimeSpan.FromSeconds(15)),
        new ShellTestStep(
            "MAC 与 Gateway EUI",
            "校验运行时网卡、SID 和 UCI 身份一致",
            MacCommand,
            "eth0=SID MAC1、wlan=SID MAC2、GWID 一致",
            TimeSpan.FromSeconds(10)),
        new ShellTestStep(
            "USB 转串口",
            "检查 MS48 的 CP210x、CH340/CH341 或 FT232 串口模块",
            UsbCommand,
            "lsusb 匹配到支持的 USB 转串口设备",
            TimeSpan.FromSeconds(8)),
        new ShellTestStep("4G 模块", "检查 MS48 EC21 蜂窝模块", CellularCommand, "lsusb 识别到 2c7c:0121", TimeSpan.FromSeconds(8)),
        new ShellTestStep(
            "SIM 卡",
            "启动 quectel-CM 并检查 SIM_READY",
            SimCommand,
            "4gtest 输出 SIM_READY",
            TimeSpan.FromSeconds(20),
            requiresStepPassed: "4G 模块"),
        new LedConfirmStep(
            "LED",
            "点亮 MS48 四路可控 LED 并人工确认",
            LedOnCommand,
            LedOffCommand,
            "请观察 MS48：蓝色 OPT、红色 WLAN、红色 SYS、绿色 STAT 是否按预期点亮？",
            TimeSpan.FromSeconds(10)),
        new ProductTests.LPS8N.Lps8NWifiStep(WifiCommand),
        new ShellTestStep(
            "RS485 ↔ RS232",
            "ttyS1 与 ttyS2 双向回环测试",
            SerialLoopbackCommand,
            "两个方向均返回 PASS",
            TimeSpan.FromSeconds(60),
            expectedOutput: "ttyS2(RS232) -> ttyS1(RS485): PASS"),
        new ShellTestStep("按键", "检测复位按键 RST_GPIO", ButtonCommand, "3次机会内检测到 RST_GPIO=lo", TimeSpan.FromSeconds(10), promptBefore: "请按下 MS48 复位/按键，本次最多检测3次。"),
        new ShellTestStep("LoRa", "检查 velteviofwd 与最近 rxpk", LoRaCommand, "velteviofwd=active 且最近 60 秒存在 rxpk", TimeSpan.FromSeconds(20), retryCount: 2),
        new ShellTestStep("Internet", "检查生产网络连通性", InternetCommand, "fping 8.8.8.8 成功", TimeSpan.FromSeconds(8))
    ];
}
