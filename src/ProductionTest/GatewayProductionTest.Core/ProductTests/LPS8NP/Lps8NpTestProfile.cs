/*
 * Defines the LPS8NP production test plan. Its steps are built once per instance, and
 * HardwareTestItems reports their names and descriptions in the same order. The plan checks
 * identity, USB serial, cellular and SIM, LoRa reception, LEDs, the button, internet and WiFi. It
 * then checks eth1 link speed and a public download, and finally repeats the download after the
 * operator switches the board to PoE power. The command strings are constants here, while the step
 * classes, several shared with LPS8N, run them and judge the results.
 */
using System.Linq;
using GatewayProductionTest.ProductTests.LPS8N;

namespace GatewayProductionTest.ProductTests.LPS8NP;

/// <summary>
/// LPS8NP 测试方案。
///
/// 与 LPS8N 的差异：
///
/// 1. 不检测 eth0（RJ45）：仅检测 eth1 的链路速率与公网下载。
/// 2. 增加 PoE 供电切换后的公网下载复测步骤。
///
/// SN 由 MTD6 偏移 0x908 处 13 字节（dd bs=1 skip）读取，身份数据还包括 lan/wifi MAC、EUI 与 KEY。
/// </summary>
public sealed class Lps8NpTestProfile : IProductTestProfile
{
    /// <summary>
    /// Echoes fping's output for the log. The exit status is 0 only when that output contains
    /// "alive".
    /// </summary>
    private const string InternetCommand = "out=$(fping www.163.com 2>&1); echo \"$out\"; printf '%s\\n' \"$out\" | grep -q alive";
    private const string IdentityCommand = "test -r /dev/mtd6 || { echo 'MTD6_NOT_FOUND'; exit 2; };\nsn=$(dd if=/dev/mtd6 bs=1 skip=$((0x908)) count=13 2>/dev/null | tr -d '\\000');\nlan=$(hexdump -v -s $((0x0000)) -n 16 /dev/mtd6 2>/dev/null | awk 'NR==1{print $5$6$7}');\nwifi=$(hexdump -v -s $((0x1000)) -n 10 /dev/mtd6 2>/dev/null | awk 'NR==1{print $3$4$5}');\neui=$(printf '%s' \"$wifi\" | sed -E 's/^(.{6})(.{6})$/\\1ffff\\2/');\nkey=$(hexdump -v -e '1/1 \"%.2x\"' -s $((0x100)) -n 32 /dev/mtd6 2>/dev/null | tr -d '\\n');\nlan_mac=$(printf '%s' \"$lan\" | sed 's/\\(..\\)/:\\1/g; s/^://');\nwifi_mac=$(printf '%s' \"$wifi\" | sed 's/\\(..\\)/:\\1/g; s/^://');\necho SN=$sn; echo LAN_MAC=$lan_mac; echo WIFI_MAC=$wifi_mac; echo GATEWAY_EUI=$eui; echo LOCAL_KEY=$key;\nok=1;\nprintf '%s' \"$sn\" | grep -Eq '^lps8np[a-zA-Z][0-9]{6}$' || ok=0;\nprintf '%s' \"$lan\" | grep -Eqi '^[0-9a-f]{12}$' || ok=0;\nprintf '%s' \"$wifi\" | grep -Eqi '^[0-9a-f]{12}$' || ok=0;\nprintf '%s' \"$key\" | grep -Eqi '^[0-9a-f]{64}$' || ok=0;\nprintf '%s' \"$lan$wifi\" | grep -Eqi '^(0{24}|f{24})$' && ok=0;\nprintf '%s' \"$key\" | grep -Eqi '^(0{64}|f{64})$' && ok=0;\ntest $ok -eq 1";
    /// <summary>
    /// Unlike a retrying scan, this makes a single lsusb call. It matches either known
    /// vendor:product IDs or chip names, prints the first match or NOT_FOUND, and exits nonzero
    /// when nothing matched.
    /// </summary>
    private const string UsbCommand = "usb_serial=$(lsusb | grep -Ei '10c4:ea60|1a86:(7523|5523)|CP210|QinHeng|HL-340|CH340|CH341|FT232' | head -n 1); echo USB_SERIAL_DEVICE=${usb_serial:-NOT_FOUND}; test -n \"$usb_serial\"";
    /// <summary>
    /// Scans sysfs for the first USB device with vendor 2c7c or 1e0e and prints it as
    /// vendor:product. It skips entries without a readable idVendor, and an empty result prints
    /// NOT_FOUND and exits nonzero.
    /// </summary>
    private const string CellularCommand = "cell_line=$(for d in /sys/bus/usb/devices/*; do test -r \"$d/idVendor\" || continue; v=$(cat \"$d/idVendor\"); case \"$v\" in 2c7c|1e0e) p=$(cat \"$d/idProduct\" 2>/dev/null); echo \"$v:$p\"; break;; esac; done); echo CELLULAR_DEVICE=${cell_line:-NOT_FOUND}; test -n \"$cell_line\"";
    private const string SimCommand = "test -f /tmp/cell/CPIN || /usr/local/veltevio/cell/getinfo.sh fixed >/dev/null 2>&1; sim=$(awk -F ': ' '/^\\+?CPIN:/{print $2; exit}' /tmp/cell/CPIN 2>/dev/null); echo SIM_STATUS=${sim:-UNKNOWN}; test \"$sim\" = READY";
    /// <summary>
    /// Uses the first fwd PID and follows the system log for that PID's rxpk lines. Because logread
    /// -f does not exit on its own, its step pairs it with a 35 s timeout and the expected text
    /// "rxpk":[.
    /// </summary>
    private const string LoRaCommand = "pid=$(pidof fwd | awk '{print $1}'); echo FWD_PID=${pid:-NONE}; if test -n \"$pid\"; then logread -f -e \"fwd\\[$pid\\].*rxpk\"; else echo FWD_NOT_RUNNING; fi";
    /// <summary>
    /// For a line such as "  Signal: -58 dBm  Quality: 52/70", splitting on spaces, semicolons and
    /// slashes puts 52 in field 6. The command succeeds when any matched quality is at least 20.
    /// </summary>
    private const string WifiCommand = "iwinfo radio0 scan | grep -F __SSID__ -A 5 | grep Quality | awk -F '[ ;/]+' '{print \"WIFI_QUALITY=\"$6; if($6>=20) ok=1} END{exit !ok}'";
    /// <summary>
    /// The download file is removed before and after curl so no leftover affects later runs. curl's
    /// 20 s limit fits inside the step's 30 s timeout. All of these must hold to pass: curl exits
    /// 0, the output contains CURL_HTTP=200, the output lacks CURL_SIZE=0, and the eth1 speed is
    /// exactly 10 or 100. For example, "CURL_HTTP=200 CURL_SIZE=0" fails, and a link speed of 1000
    /// or unknown fails.
    /// </summary>
    private const string Eth1Command = "cd /tmp || exit 2; rm -f public_test.bin; out=$(curl -m 20 -s -w 'CURL_HTTP=%{http_code} CURL_SIZE=%{size_download}' -o public_test.bin http://mirrors.aliyun.com/debian/dists/stable/Release 2>&1); rc=$?; rm -f public_test.bin; echo CURL_RESULT=$out; speed=$(cat /sys/class/net/eth1/speed 2>/dev/null); echo ETH1_SPEED=${speed:-unknown}Mbps; test $rc -eq 0 && printf '%s\\n' \"$out\" | grep -q 'CURL_HTTP=200' && printf '%s\\n' \"$out\" | grep -qv 'CURL_SIZE=0' && test \"$speed\" = 10 -o \"$speed\" = 100";
    /// <summary>
    /// Uses the same download check as the eth1 command but without the link speed test. It runs
    /// after the board restarts on PoE power.
    /// </summary>
    private const string PoeCommand = "cd /tmp || exit 2; rm -f public_test.bin; out=$(curl -m 20 -s -w 'CURL_HTTP=%{http_code} CURL_SIZE=%{size_download}' -o public_test.bin http://mirrors.aliyun.com/debian/dists/stable/Release 2>&1); rc=$?; rm -f public_test.bin; echo CURL_RESULT=$out; test $rc -eq 0 && printf '%s\\n' \"$out\" | grep -q 'CURL_HTTP=200' && printf '%s\\n' \"$out\" | grep -qv 'CURL_SIZE=0'";

    /// <summary>LPS8NP 不需要在测试软件内烧录或覆盖 SN。</summary>
    public bool RequiresSidProvisioning => false;

    public string Model => "LPS8NP";

    public bool IsRunnable => true;

    public bool IsHardwareVerified => false;

    /// <summary>
    /// Recomputed from HardwareSteps on every access, so the displayed items always follow the
    /// steps' names and order.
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
        var lanMac = Value("LAN_MAC");
        var wifiMac = Value("WIFI_MAC");
        var eui = Value("GATEWAY_EUI");
        var localKey = Value("LOCAL_KEY");
        if (sn is null || lanMac is null || wifiMac is null || eui is null || localKey is null)
        {
            return null;
        }

        return new Dictionary<string, string>
        {
            ["SN"] = sn,
            ["MAC1"] = lanMac,
            ["MAC2"] = wifiMac,
            ["EUI"] = eui,
            ["LOCAL_KEY"] = localKey,
        };

        string? Value(string key)
        {
            var line = lines.FirstOrDefault(x => x.StartsWith(key + "=", StringComparison.Ordinal));
            return line?[(key.Length + 1)..].Trim();
        }
    }

    /// <summary>
    /// 生产测试步骤集合（不含 eth0 以太网检测）：
    /// 1. 实时读取远程 OpenWrt 的 MTD6，并严格校验每一项输入身份数据。
    /// 2. USB 转串口检测。
    /// 3. 4G 模块检测 + SIM 状态。
    /// 4. LoRa 实时日志接收检测。
    /// 5. 4 个灯控制 + 询问灯光状态。
    /// 6. 按键检测。
    /// 7. 生产网络连通性（fping www.163.com）。
    /// 8. WiFi 扫描检测。
    /// 9. eth1 WAN 链路速率（10/100Mbps）与公网下载检测。
    /// 10. 切换到 PoE 供电后复测公网下载。
    /// </summary>
    public IReadOnlyList<ITestStep> HardwareSteps { get; } =
    [
        new OpenWrtIdentityStep("LPS8NP", 13, "^lps8np[a-zA-Z][0-9]{6}$",
            includeEth1: false),
        new ShellTestStep(
            "USB 转串口",
            "检查 CP210x、CH340/CH341 或 FT232 USB 串口模块",
            UsbCommand,
            "lsusb 匹配到支持的 USB 转串口设备", TimeSpan.FromSeconds(8)),
        new ShellTestStep(
            "4G 模块",
            "检查 EC25/EC21 蜂窝模块",
            CellularCommand,
            "lsusb 识别到 2c7c 模块", TimeSpan.FromSeconds(8)),
        new LPS8N.Lps8NSimStep(
            "rm -f /tmp/cell/CPIN; /usr/local/veltevio/cell/getinfo.sh dynamic >/dev/null 2>&1; for i in 1 2 3 4 5 6 7 8 9 10; do test -s /tmp/cell/CPIN && break; sleep 1; done; test -s /tmp/cell/CPIN",
            "awk -F ': ' '/^\\+?CPIN:/{print \"SIM_STATUS=\"$2}' /tmp/cell/CPIN"),
        new ShellTestStep(
            "LoRa",
            "等待默认 fwd 进程实时收到新的 LoRa 包",
            LoRaCommand,
            "本次测试期间捕获到新的 rxpk JSON 接收包",
            timeout: TimeSpan.FromSeconds(35), expectedOutput: "\"rxpk\":["),
        new LPS8N.Lps8NLedStep(
        [
            "test -d /sys/class/gpio/gpio16 || echo 16 > /sys/class/gpio/export; test -d /sys/class/gpio/gpio27 || echo 27 > /sys/class/gpio/export; sleep 1; test -d /sys/class/gpio/gpio16 && test -d /sys/class/gpio/gpio27",
            "echo in > /sys/class/gpio/gpio16/direction",
            "echo high > /sys/class/gpio/gpio27/direction"
        ],
        "请观察底板：4 个控制灯是否全部正常点亮？"),
        new LPS8N.Lps8NButtonStep(),
        new ShellTestStep(
            "外网连通性",
            "检查生产网络连通性",
            InternetCommand,
            "fping www.163.com 返回 alive",
            timeout: TimeSpan.FromSeconds(15)),
        new LPS8N.Lps8NWifiStep(WifiCommand, 20),
        new ShellTestStep(
            "以太网 eth1",
            "检查链路速率（10/100Mbps）与公网下载",
            Eth1Command,
            "eth1 链路正常且公网下载成功",
            timeout: TimeSpan.FromSeconds(30)),
        new PowerReconnectStep(
            "PoE 供电",
            "切换到 PoE 供电，确认发生重启后复测公网下载",
            PoeCommand,
            "点击“确定”后再执行以下操作：\n\n1. 断开当前直流电源。\n2. 接入带 PoE 供电的网线。\n3. 不要再次点击或输入，程序将从此刻开始捕获启动信息，并等待 OpenWrt 重新就绪。",
            "捕获到供电切换重启，且 PoE 供电下公网下载成功"),
    ];


}
