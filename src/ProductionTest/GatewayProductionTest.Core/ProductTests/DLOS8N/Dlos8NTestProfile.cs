/*
 * Defines the DLOS8N production test as an ordered list of hardware steps. Most steps run a shell
 * command on the device, and each command ends in a test whose exit status reflects the check. The
 * SIM step and Dlos8NGpsStep both require the step named "4G 模块", so that name must match in all
 * three places. HardwareTestItems reduces the same list to name and description pairs.
 */
using GatewayProductionTest.ProductTests.LPS8N;
using System.Linq;

namespace GatewayProductionTest.ProductTests.DLOS8N;

public sealed class Dlos8NTestProfile : IProductTestProfile
{
    /// <summary>
    /// The command prints fping's output first, then takes grep's exit status, so it passes only if
    /// some line contains "alive".
    /// </summary>
    private const string InternetCommand =
        "out=$(fping www.163.com 2>&1); echo \"$out\"; printf '%s\\n' \"$out\" | grep -q alive";

    private const string IdentityCommand = "test -r /dev/mtd6 || { echo 'MTD6_NOT_FOUND'; exit 2; };\n" +
        "sn=$(dd if=/dev/mtd6 bs=1 skip=$((0x908)) count=11 2>/dev/null | tr -d '\\000');\n" +
        "lan=$(hexdump -v -s $((0x0000)) -n 16 /dev/mtd6 2>/dev/null | awk 'NR==1{print $5$6$7}');\n" +
        "wifi=$(hexdump -v -s $((0x1000)) -n 10 /dev/mtd6 2>/dev/null | awk 'NR==1{print $3$4$5}');\n" +
        "eui=$(printf '%s' \"$wifi\" | sed -E 's/^(.{6})(.{6})$/\\1ffff\\2/');\n" +
        "key=$(hexdump -v -e '1/1 \"%.2x\"' -s $((0x100)) -n 32 /dev/mtd6 2>/dev/null | tr -d '\\n');\n" +
        "lan_mac=$(printf '%s' \"$lan\" | sed 's/\\(..\\)/:\\1/g; s/^://');\n" +
        "wifi_mac=$(printf '%s' \"$wifi\" | sed 's/\\(..\\)/:\\1/g; s/^://');\n" +
        "echo SN=$sn; echo LAN_MAC=$lan_mac; echo WIFI_MAC=$wifi_mac; echo GATEWAY_EUI=$eui; echo LOCAL_KEY=$key;\n" +
        "ok=1;\n" +
        "printf '%s' \"$sn\" | grep -Eq '^os8[ln][a-zA-Z][0-9]{6}$' || ok=0;\n" +
        "printf '%s' \"$lan\" | grep -Eqi '^[0-9a-f]{12}$' || ok=0;\n" +
        "printf '%s' \"$wifi\" | grep -Eqi '^[0-9a-f]{12}$' || ok=0;\n" +
        "printf '%s' \"$key\" | grep -Eqi '^[0-9a-f]{64}$' || ok=0;\n" +
        "printf '%s' \"$lan$wifi\" | grep -Eqi '^(0{24}|f{24})$' && ok=0;\n" +
        "printf '%s' \"$key\" | grep -Eqi '^(0{64}|f{64})$' && ok=0;\n" +
        "test $ok -eq 1";

    /// <summary>
    /// Vendor:product IDs and chip names are matched case-insensitively, and the first matching
    /// lsusb line is printed. NOT_FOUND is printed when nothing matches, and test -n then makes the
    /// command fail.
    /// </summary>
    private const string UsbCommand =
        "usb_serial=$(lsusb | grep -Ei '10c4:ea60|1a86:(7523|5523)|CP210|QinHeng|HL-340|CH340|CH341|FT232' | head -n 1); " +
        "echo USB_SERIAL_DEVICE=${usb_serial:-NOT_FOUND}; " +
        "test -n \"$usb_serial\"";

    /// <summary>
    /// Walks the sysfs USB devices and stops at the first whose idVendor is 2c7c or 1e0e, printing
    /// "vendor:product". Entries without a readable idVendor are skipped.
    /// </summary>
    private const string CellularCommand =
        "cell_line=$(for d in /sys/bus/usb/devices/*; do test -r \"$d/idVendor\" || continue; v=$(cat \"$d/idVendor\"); case \"$v\" in 2c7c|1e0e) p=$(cat \"$d/idProduct\" 2>/dev/null); echo \"$v:$p\"; break;; esac; done); " +
        "echo CELLULAR_DEVICE=${cell_line:-NOT_FOUND}; " +
        "test -n \"$cell_line\"";

    /// <summary>
    /// The sleep before printf gives microcom time to open the port. The sleep after it keeps stdin
    /// open so the module's reply is read before microcom exits.
    /// </summary>
    private const string SimCommand =
        "(sleep 1;printf 'AT+CPIN?\\r';sleep 2)|microcom -s 115200 /dev/ttyUSB4";

    /// <summary>
    /// Only the first PID reported by pidof is followed. Because logread -f keeps following, the
    /// step ends on its "\"rxpk\":[" marker or its 35-second timeout.
    /// </summary>
    private const string LoRaCommand =
        "pid=$(pidof fwd | awk '{print $1}'); echo FWD_PID=${pid:-NONE}; " +
        "if test -n \"$pid\"; then logread -f -e \"fwd\\[$pid\\].*rxpk\"; else echo FWD_NOT_RUNNING; fi";

    /// <summary>
    /// Splitting on spaces, semicolons and slashes makes $6 the quality numerator. For example, "
    /// Signal: -47 dBm  Quality: 63/70" gives $6 = 63. The command exits 0 only if some Quality
    /// line within five lines of the __SSID__ match reaches 20.
    /// </summary>
    private const string WifiCommand = @"iwinfo radio0 scan | grep -F __SSID__ -A 5 | grep Quality | awk -F '[ ;/]+' '{print ""WIFI_QUALITY=""$6; if($6>=20) ok=1} END{exit !ok}'";

    private const string LedOnCommand =
        "test -e /sys/class/gpio/gpio21 || echo 21 > /sys/class/gpio/export; " +
        "test -e /sys/class/gpio/gpio21/direction || exit 2; " +
        "echo low > /sys/class/gpio/gpio21/direction; " +
        "echo high > /sys/class/gpio/gpio21/direction; " +
        "test -e /sys/class/leds/veltevio2:red:system/brightness || exit 2; " +
        "echo 1 > /sys/class/leds/veltevio2:red:system/brightness; " +
        "echo LED_GPIO_SET";

    private const string LedOffCommand =
        "echo 0 > /sys/class/leds/veltevio2:red:system/brightness 2>/dev/null || true; " +
        "echo LED_GPIO_CLEAR";

    /// <summary>
    /// curl reports "code:size", which is split at the colon: "200:1234" gives c=200 and n=1234.
    /// The check passes only with HTTP 200, a non-zero size, and an eth1 sysfs speed of 10 or 100.
    /// ${n:-0} keeps the numeric test valid when the size is empty.
    /// </summary>
    private const string Eth1Command = "r=$(curl -m15 -so /dev/null -w '%{http_code}:%{size_download}' http://mirrors.aliyun.com/debian/dists/stable/Release); c=${r%:*}; n=${r#*:}; s=$(cat /sys/class/net/eth1/speed 2>/dev/null); echo HTTP=$r ETH1_SPEED=${s:-unknown}; test \"$c\" = 200 && test \"${n:-0}\" -gt 0 && { test \"$s\" = 10 || test \"$s\" = 100; }";

    /// <summary>
    /// The download file in /tmp is removed before and after the transfer. A pass needs curl exit
    /// 0, CURL_HTTP=200 in its one-line -w report, and a report that does not contain CURL_SIZE=0.
    /// </summary>
    private const string PoeCommand =
        "cd /tmp || exit 2; rm -f public_test.bin; " +
        "out=$(curl -m 20 -s -w 'CURL_HTTP=%{http_code} CURL_SIZE=%{size_download}' -o public_test.bin http://mirrors.aliyun.com/debian/dists/stable/Release 2>&1); rc=$?; rm -f public_test.bin; echo CURL_RESULT=$out; test $rc -eq 0 && printf '%s\\n' \"$out\" | grep -q 'CURL_HTTP=200' && printf '%s\\n' \"$out\" | grep -qv 'CURL_SIZE=0'";

    public string Model => "DLOS8N";
    public bool RequiresSidProvisioning => false;
    public bool IsRunnable => true;
    public bool IsHardwareVerified => false;
    /// <summary>
    /// Built from HardwareSteps on every access, so names, descriptions and order always follow
    /// that list.
    /// </summary>
    public IReadOnlyList<TestItemDefinition> HardwareTestItems =>
        HardwareSteps.Select(s => new TestItemDefinition(s.Name, s.Description)).ToArray();

    private static IReadOnlyDictionary<string, string>? ParseIdentity(string output)
    {
        if (!output.Contains("SN=", StringComparison.Ordinal)) return null;
        var lines = output.Split('\n');
        string? Value(string key) => lines.FirstOrDefault(x => x.StartsWith(key + "=", StringComparison.Ordinal))?[(key.Length + 1)..].Trim();
        var sn = Value("SN");
        var lan = Value("LAN_MAC");
        var wifi = Value("WIFI_MAC");
        var eui = Value("GATEWAY_EUI");
        var key = Value("LOCAL_KEY");
        if (sn == null || lan == null || wifi == null || eui == null || key == null) return null;
        return new Dictionary<string, string> { ["SN"] = sn, ["MAC1"] = lan, ["MAC2"] = wifi, ["EUI"] = eui, ["LOCAL_KEY"] = key };
    }

    public IReadOnlyList<ITestStep> HardwareSteps { get; } =
    [
        new OpenWrtIdentityStep("DLOS8N", 11, @"^os8[a-zA-Z]{2}[0-9]{6}$", false),
        new ShellTestStep("USB 转串口", "检查 CP210x、CH340/CH341 或 FT232 USB 串口模块", UsbCommand, "lsusb 匹配到支持的 USB 转串口设备", TimeSpan.FromSeconds(8)),
        new ShellTestStep("4G 模块", "检查 EC25 蜂窝模块", CellularCommand, "lsusb 识别到 2c7c 模块", TimeSpan.FromSeconds(8)),
        new ShellTestStep("SIM 卡", "通过 DLOS8N AT 口 ttyUSB4 查询 SIM 状态", SimCommand, "AT+CPIN? 返回 READY", TimeSpan.FromSeconds(8), "+CPIN: READY", 2, null, null, "4G 模块"),
        new Dlos8NGpsStep(),
        new ShellTestStep("LoRa", "等待默认 fwd 进程实时收到新的 LoRa 包", LoRaCommand, "本次测试期间捕获到新的 rxpk JSON 接收包", TimeSpan.FromSeconds(35), "\"rxpk\":["),
        new Lps8NLedStep(["test -d /sys/class/gpio/gpio21 || echo 21 > /sys/class/gpio/export; sleep 1; test -d /sys/class/gpio/gpio21", "echo low > /sys/class/gpio/gpio21/direction", "echo high > /sys/class/gpio/gpio21/direction", @"echo 1 > /sys/class/leds/veltevio2\:red\:system/brightness"], "请观察底板：4 个控制灯及红灯是否全部正常点亮？"),
        new Lps8NButtonStep(),
        new ShellTestStep("外网连通性", "检查生产网络连通性", InternetCommand, "fping www.163.com 返回 alive", TimeSpan.FromSeconds(15), null, 2),
        new Lps8NWifiStep(WifiCommand, 20),
        new ShellTestStep("以太网 eth1", "检查链路速率（10/100Mbps）与公网下载", Eth1Command, "eth1 链路正常且公网下载成功", TimeSpan.FromSeconds(30)),
        new PowerReconnectStep("PoE 供电", "切换为 PoE 供电后复测公网下载", PoeCommand, "请断开 LAN 网线，接通电源线；确认设备重新启动并等待串口就绪。", "PoE 供电下公网下载成功"),
    ];
}
