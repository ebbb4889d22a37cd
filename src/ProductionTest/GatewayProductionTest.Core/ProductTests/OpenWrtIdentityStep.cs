/*
 * Reads a gateway's identity fields from /dev/mtd6 and checks them: serial number, two or three
 * MAC sources, and a local key. Each shell command prints one KEY= label before its value. Their
 * outputs are joined, pulled back out by label, validated, and returned as normalized result
 * fields.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GatewayProductionTest.ProductTests;

public sealed class OpenWrtIdentityStep : ITestStep
{
    readonly string modelLabel;
    readonly int serialLength;
    readonly string serialPattern;
    readonly bool includeEth1;

    public OpenWrtIdentityStep(string modelLabel, int serialLength, string serialPattern, bool includeEth1 = false)
    {
        this.modelLabel = modelLabel;
        this.serialLength = serialLength;
        this.serialPattern = serialPattern;
        this.includeEth1 = includeEth1;
    }

    public string Name => "设备身份";
    public string Description => $"分步读取并校验 {modelLabel} 的 SN、MAC、EUI、Local Key";
    public string? RequiresStepPassed => null;

    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        var commands = new List<string> {
            $"printf 'SN=';dd if=/dev/mtd6 bs=1 skip=2312 count={serialLength} 2>/dev/null|tr -d '\\000';echo",
            "printf 'LAN_RAW=';hexdump -v -s 0 -n 16 /dev/mtd6|awk 'NR==1{print $5$6$7}'",
            "printf 'WIFI_RAW=';hexdump -v -s 4096 -n 10 /dev/mtd6|awk 'NR==1{print $3$4$5}'",
            "printf 'LOCAL_KEY=';hexdump -v -e '1/1 \"%.2x\"' -s 256 -n 32 /dev/mtd6;echo"
        };
        // The ETH1 command goes in after SN and LAN. Parsing is by label, so this position only
        // changes the order of the output lines.
        if (includeEth1) commands.Insert(2, "printf 'ETH1_RAW=';hexdump -v -s 0 -n 16 /dev/mtd6|awk 'NR==1{print $2$3$4}'");

        var output = new StringBuilder();
        foreach (var command in commands)
        {
            var r = await context.RunShellAsync(command, TimeSpan.FromSeconds(8), cancellationToken);
            output.AppendLine(r.Output);
            // The first failed command ends the step, and the commands after it are never run.
            if (!r.Success) return new TestStepResult(false, "读取 mtd6 身份字段", r.Error);
        }

        string? Get(string key)
        {
            // (?m) lets ^ match at the start of every line, so each label is found on its own
            // line. The value is the rest of that line, trimmed.
            var m = Regex.Match(output.ToString(), $"(?m)^{key}=(?<value>[^\\r\\n]+)");
            return m.Success ? m.Groups["value"].Value.Trim() : null;
        }

        var sn = Get("SN"); var lan = Get("LAN_RAW"); var wifi = Get("WIFI_RAW"); var localKey = Get("LOCAL_KEY"); var eth1 = includeEth1 ? Get("ETH1_RAW") : null;
        // Every field must be present and valid. The SN must match serialPattern ignoring case.
        // The MAC sources must be 12 hex digits and the local key 64 hex digits.
        if (sn == null || !Regex.IsMatch(sn, serialPattern, RegexOptions.IgnoreCase) ||
            !IsMeaningful(lan, 12) || !IsMeaningful(wifi, 12) || !IsMeaningful(localKey, 64) || (includeEth1 && !IsMeaningful(eth1, 12)))
            return new TestStepResult(false, "mtd6 身份字段完整", "SN/MAC/LocalKey 格式无效");

        var fields = new Dictionary<string, string> { ["SN"] = sn, ["MAC1"] = FormatMac(lan!), ["MAC2"] = FormatMac(wifi!) };
        // The EUI splits the 12-digit WiFi value and puts ffff in the middle: a840411b2c3d becomes
        // a84041ffff1b2c3d.
        fields["EUI"] = (wifi![..6] + "ffff" + wifi[6..]).ToLowerInvariant();
        fields["LOCAL_KEY"] = localKey!.ToLowerInvariant();
        if (includeEth1) fields["ETH1_MAC"] = FormatMac(eth1!);
        return new TestStepResult(true, "mtd6 身份字段完整", Fields: fields);
    }

    /// <summary>
    /// The value must be exactly length hex digits and must not be all 0 or all f. For length 12,
    /// 000000000000 and FFFFFFFFFFFF are both rejected.
    /// </summary>
    internal static bool IsMeaningful(string? value, int length) => value is not null && Regex.IsMatch(value, $"^[0-9a-fA-F]{{{length}}}$") &&
        !Regex.IsMatch(value, $"^(0{{{length}}}|f{{{length}}})$", RegexOptions.IgnoreCase);

    /// <summary>
    /// The first 12 hex digits become six lowercase pairs joined by colons: A840411B2C3D becomes
    /// a8:40:41:1b:2c:3d.
    /// </summary>
    internal static string FormatMac(string raw) => string.Join(':', Enumerable.Range(0, 6).Select(i => raw.Substring(i * 2, 2))).ToLowerInvariant();
}
