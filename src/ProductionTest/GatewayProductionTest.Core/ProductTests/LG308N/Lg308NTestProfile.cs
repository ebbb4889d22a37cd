/*
 * Defines the LG308N production test plan as an ordered list of test steps, built once per
 * instance when the profile is created. HardwareTestItems projects that same list to name and
 * description pairs for display. The shell command strings used by these steps are kept as
 * constants here. The steps' own classes run the commands and decide pass or fail. The SIM, LoRa,
 * LED, button and WiFi steps reuse step classes from the LPS8N namespace.
 */
namespace GatewayProductionTest.ProductTests.LG308N;

/// <summary>
/// LG308N 测试方案。
///
/// 身份数据从 MTD6 读取：偏移 0x908 处 11 字节 SN，
/// 偏移 0x0000 处 eth1/eth0 MAC，偏移 0x1000 处 WiFi MAC（由其推导 EUI），偏移 0x100 处 KEY。
/// </summary>
public sealed class Lg308NTestProfile : IProductTestProfile
{
    /// <summary>
    /// fping's output is echoed so it shows in the step log. The exit status comes from the final
    /// grep -q, so it is 0 only when that output contains "alive".
    /// </summary>
    private const string InternetCommand = "out=$(fping www.163.com 2>&1); echo \"$out\"; printf '%s\\n' \"$out\" | grep -q alive";
    private const string IdentityCommand = "test -r /dev/mtd6 || { echo 'MTD6_NOT_FOUND'; exit 2; };\nsn=$(dd if=/dev/mtd6 bs=1 skip=$((0x908)) count=11 2>/dev/null | tr -d '\\000');\neth1=$(hexdump -v -s $((0x0000)) -n 16 /dev/mtd6 2>/dev/null | awk 'NR==1{print $2$3$4}');\nlan=$(hexdump -v -s $((0x0000)) -n 16 /dev/mtd6 2>/dev/null | awk 'NR==1{print $5$6$7}');\nwifi=$(hexdump -v -s $((0x1000)) -n 10 /dev/mtd6 2>/dev/null | awk 'NR==1{print $3$4$5}');\neui=$(printf '%s' \"$wifi\" | sed -E 's/^(.{6})(.{6})$/\\1ffff\\2/');\nkey=$(hexdump -v -e '1/1 \"%.2x\"' -s $((0x100)) -n 32 /dev/mtd6 2>/dev/null | tr -d '\\n');\neth1_mac=$(printf '%s' \"$eth1\" | sed 's/\\(..\\)/:\\1/g; s/^://');\neth0_mac=$(printf '%s' \"$lan\" | sed 's/\\(..\\)/:\\1/g; s/^://');\nwifi_mac=$(printf '%s' \"$wifi\" | sed 's/\\(..\\)/:\\1/g; s/^://');\necho SN=$sn; echo ETH1_MAC=$eth1_mac; echo ETH0_MAC=$eth0_mac; echo WIFI_MAC=$wifi_mac; echo GATEWAY_EUI=$eui; echo LOCAL_KEY=$key;\nok=1;\nprintf '%s' \"$sn\" | grep -Eq '^308n[a-zA-Z0-9]{7}$' || ok=0;\nprintf '%s' \"$eth1\" | grep -Eqi '^[0-9a-f]{12}$' || ok=0;\nprintf '%s' \"$lan\" | grep -Eqi '^[0-9a-f]{12}$' || ok=0;\nprintf '%s' \"$wifi\" | grep -Eqi '^[0-9a-f]{12}$' || ok=0;\nprintf '%s' \"$key\" | grep -Eqi '^[0-9a-f]{64}$' || ok=0;\nprintf '%s' \"$eth1$lan$wifi\" | grep -Eqi '^(0{36}|f{36})$' && ok=0;\nprintf '%s' \"$key\" | grep -Eqi '^(0{64}|f{64})$' && ok=0;\ntest $ok -eq 1";
    /// <summary>
    /// Runs lsusb up to three times and stops at the first line naming a known USB-serial chip.
    /// After each failed try it sleeps one second, so a missing device costs about 3 s of sleep,
    /// well inside the step's 8 s timeout. It prints the matching line or NOT_FOUND, and exits
    /// nonzero when nothing matched.
    /// </summary>
    private const string UsbCommand = "usb_serial=; for i in 1 2 3; do usb_serial=$(lsusb | grep -Ei 'CP210|CH340|CH341|FT232|FTDI|QinHeng|HL-340' | head -n 1); test -n \"$usb_serial\" && break; sleep 1; done; echo USB_SERIAL_DEVICE=${usb_serial:-NOT_FOUND}; test -n \"$usb_serial\"";
    /// <summary>
    /// Reads USB vendor IDs from sysfs rather than lsusb, and skips entries without a readable
    /// idVendor. It stops at the first device whose vendor is 2c7c or 1e0e and prints it as
    /// vendor:product. An empty result prints NOT_FOUND and fails the final test -n.
    /// </summary>
    private const string CellularCommand = "cell_line=$(for d in /sys/bus/usb/devices/*; do test -r \"$d/idVendor\" || continue; v=$(cat \"$d/idVendor\"); case \"$v\" in 2c7c|1e0e) p=$(cat \"$d/idProduct\" 2>/dev/null); echo \"$v:$p\"; break;; esac; done); echo CELLULAR_DEVICE=${cell_line:-NOT_FOUND}; test -n \"$cell_line\"";
    /// <summary>
    /// The old CPIN file is deleted first, so the wait loop can only succeed on a file written
    /// after this getinfo.sh run. The loop polls up to ten times, one second apart, for a non-empty
    /// file. The final test -s makes a timeout exit nonzero.
    /// </summary>
    private const string SimRefreshCommand = "rm -f /tmp/cell/CPIN; /usr/local/veltevio/cell/getinfo.sh dynamic >/dev/null 2>&1; for i in 1 2 3 4 5 6 7 8 9 10; do test -s /tmp/cell/CPIN && break; sleep 1; done; test -s /tmp/cell/CPIN";
    /// <summary>
    /// Prints one SIM_STATUS line for each CPIN line, with or without a leading "+". For example,
    /// "+CPIN: READY" becomes "SIM_STATUS=READY".
    /// </summary>
    private const string SimReadCommand = "awk -F ': ' '/^\\+?CPIN:/{print \"SIM_STATUS=\"$2}' /tmp/cell/CPIN";
    /// <summary>
    /// Only the first PID from pidof is used, and the log filter matches lines from that fwd PID
    /// containing rxpk. logread -f keeps following the log, so this command does not end by itself
    /// once fwd is running.
    /// </summary>
    private const string LoRaCommand = "pid=$(pidof fwd | awk '{print $1}'); echo FWD_PID=${pid:-NONE}; if test -n \"$pid\"; then logread -f -e \"fwd\\[$pid\\].*rxpk\"; else echo FWD_NOT_RUNNING; fi";
    /// <summary>
    /// awk splits on runs of spaces, semicolons and slashes. A leading indent yields an empty first
    /// field, so for "  Signal: -58 dBm  Quality: 52/70" field 6 is 52. The exit status is 0 when
    /// any matched quality is at least 20, the same threshold passed to Lps8NWifiStep.
    /// </summary>
    private const string WifiCommand = "iwinfo radio0 scan | grep -F __SSID__ -A 5 | grep Quality | awk -F '[ ;/]+' '{print \"WIFI_QUALITY=\"$6; if($6>=20) ok=1} END{exit !ok}'";
    private const string LedOnCommand = "ps | grep iot_keep | grep -v grep | awk '{print $1}' | xargs -r kill -s 9 2>/dev/null || true; test -e /sys/class/leds/veltevio2:red:wlan/brightness || exit 2; echo 1 > /sys/class/leds/veltevio2:red:wlan/brightness; test -e /sys/class/gpio/gpio27 || echo 27 > /sys/class/gpio/export; test -e /sys/class/gpio/gpio27/direction || exit 2; echo low > /sys/class/gpio/gpio27/direction; test -e /sys/class/leds/veltevio2:red:system/brightness || exit 2; echo 1 > /sys/class/leds/veltevio2:red:system/brightness; test -e /sys/class/gpio/gpio1 || echo 1 > /sys/class/gpio/export; test -e /sys/class/gpio/gpio1/direction || exit 2; echo out > /sys/class/gpio/gpio1/direction; echo LED_GPIO_SET";
    private const string LedOffCommand = "echo 0 > /sys/class/leds/veltevio2:red:wlan/brightness 2>/dev/null || true; echo 0 > /sys/class/leds/veltevio2:red:system/brightness 2>/dev/null || true; echo in > /sys/class/gpio/gpio1/direction 2>/dev/null || true; echo LED_GPIO_CLEAR";

    public string Model => "LG308N";

    /// <summary>LG308N 不需要在测试软件内烧录或覆盖 SN。</summary>
    public bool RequiresSidProvisioning => false;

    public bool IsRunnable => true;

    public bool IsHardwareVerified => false;

    /// <summary>
    /// Rebuilt from HardwareSteps on every access, so the displayed items always match the steps in
    /// name and order.
    /// </summary>
    public IReadOnlyList<TestItemDefinition> HardwareTestItems =>
        HardwareSteps.Select(s => new TestItemDefinition(s.Name, s.Description)).ToArray();

    private static IReadOnlyDictionary<string, string>? ParseIdentity(string output)
    {
        if (!output.Contains("SN=", StringComparison.Ordinal))
        {
            return null;
        }

        var lines = output.Split('\n');
        var sn = Value("SN");
        var eth0Mac = Value("ETH0_MAC");
        var wifiMac = Value("WIFI_MAC");
        var eui = Value("GATEWAY_EUI");
        var eth1Mac = Value("ETH1_MAC");
        var localKey = Value("LOCAL_KEY");
        if (sn is null || eth0Mac is null || wifiMac is null || eui is null || eth1Mac is null || localKey is null)
        {
            return null;
        }

        return new Dictionary<string, string>
        {
            ["SN"] = sn,
            ["MAC1"] = eth0Mac,
            ["MAC2"] = wifiMac,
            ["EUI"] = eui,
            ["ETH1_MAC"] = eth1Mac,
            ["LOCAL_KEY"] = localKey,
        };

        string? Value(string key)
        {
            var line = lines.FirstOrDefault(x => x.StartsWith(key + "=", StringComparison.Ordinal));
            return line?[(key.Length + 1)..].Trim();
        }
    }

    /// <summary>
    /// The identity step expects an 11-character SN such as "308na123456" (4 + 1 + 6 characters),
    /// and includeEth1 adds the second wired MAC. The LED step first kills iot_keep processes with
    /// signal 9, then sets the LEDs and GPIOs. Each GPIO is exported only if it is absent, and its
    /// directory is re-checked after one second. The colons in the LED paths are backslash-escaped
    /// for the shell. The internet check allows 15 s, and the cellular and USB checks allow 8 s
    /// each.
    /// </summary>
    public IReadOnlyList<ITestStep> HardwareSteps { get; } =
    [
        new OpenWrtIdentityStep("LG308N", 11, "^308n[a-zA-Z][0-9]{6}$", includeEth1: true),
        new ShellTestStep(
            "4G 模块",
            "检查 EC25/EC21 蜂窝模块",
            CellularCommand,
            "lsusb 识别到 2c7c 模块", TimeSpan.FromSeconds(8)),
        new LPS8N.Lps8NSimStep(SimRefreshCommand, SimReadCommand),
        new LPS8N.Lps8NLoRaStep(LoRaCommand),
        new LPS8N.Lps8NLedStep(
        [
            "ps | grep iot_keep | grep -v grep | awk '{print $1}' | xargs -r kill -s 9",
            "echo 1 > /sys/class/leds/veltevio2\\:red\\:wlan/brightness",
            "test -d /sys/class/gpio/gpio27 || echo 27 > /sys/class/gpio/export; sleep 1; test -d /sys/class/gpio/gpio27",
            "echo low > /sys/class/gpio/gpio27/direction",
            "echo 1 > /sys/class/leds/veltevio2\\:red\\:system/brightness",
            "test -d /sys/class/gpio/gpio1 || echo 1 > /sys/class/gpio/export; sleep 1; test -d /sys/class/gpio/gpio1",
            "echo out > /sys/class/gpio/gpio1/direction"
        ],
        "请观察底板：6 个控制灯是否全部点亮？只要有任意一个不亮，请选择“否”。"),
        new ShellTestStep(
            "USB 转串口",
            "检查 CP210x、CH340/CH341 或 FT232 USB 串口模块",
            UsbCommand,
            "lsusb 匹配到支持的 USB 转串口设备", TimeSpan.FromSeconds(8)),
        new LPS8N.Lps8NButtonStep(),
        new ShellTestStep(
            "外网连通性",
            "检查生产网络连通性",
            InternetCommand,
            "fping www.163.com 返回 alive",
            timeout: TimeSpan.FromSeconds(15)),
        new LPS8N.Lps8NWifiStep(WifiCommand, 20),
    ];

}
