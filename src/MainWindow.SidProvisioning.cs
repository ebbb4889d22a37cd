/*
 * Provisions a gateway over its serial shell with a server-issued ID file, then proves the result.
 * ProvisionSidAsync runs these steps in order: download and validate the numbered .id, upload it
 * and compare SHA-256 on the device, run write_sid.sh, read the fields back, apply the MACs to
 * eth0/wlan0, arm Armbian first-run, reboot, wait for login and first-run, then recheck the SID
 * fields and the runtime identity. Only after all of that does it advance the number and save
 * configuration. ValidateExistingSidAsync reuses the same parsing, readback matching and post-boot
 * identity check for a device that already carries an ID.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace GatewayProductionTest;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the device serial on success, or null after any exception. Both buttons stay
    /// disabled for the whole run. The number is never advanced unless every step below passes.
    /// </summary>
    private async Task<string?> ProvisionSidAsync(int number, string server, bool showSuccessDialog, CancellationToken cancellationToken, string model)
    {
        ProvisionButton.IsEnabled = false;
        StartButton.IsEnabled = false;
        // Logs go into one folder per day. For number 123 at 14:25:30 the log is named
        // 000123_142530_provision.txt. The .id backup later reads the clock again, so its time
        // part can differ.
        var provisionDirectory = Path.Combine(LogRootDirectory, "Provisioning", DateTime.Now.ToString("yyyy-MM-dd"));
        var provisionLogPath = Path.Combine(
            provisionDirectory,
            $"{number:D6}_{DateTime.Now:HHmmss}_provision.txt");
        try
        {
            Directory.CreateDirectory(provisionDirectory);
            // AutoFlush keeps the evidence already written on disk if a later step throws. The
            // writer is disposed when the try block exits, before catch runs.
            await using var provisionLog = new StreamWriter(provisionLogPath, append: false, new UTF8Encoding(true))
            {
                AutoFlush = true
            };
            // The server string is concatenated as given, so a trailing slash would produce a
            // double slash in the URL.
            var url = $"{server}/{number:D6}.id";
            AppendLog("下载 ID：" + url);
            // A non-success HTTP status or a cancellation throws here and ends in the catch block,
            // with the number unchanged.
            var content = await SidHttpClient.GetByteArrayAsync(url, cancellationToken);
            var sid = ParseAndValidateSidFile(content, number, model);
            // This is a lowercase 64-character hex digest of the raw bytes. Upload verification
            // searches the device's sha256sum output for exactly this string.
            var hash = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

            // 完整保留服务器原始 .id 文件，不仅保存 ASCII 字段。
            var idBackupPath = Path.Combine(provisionDirectory, $"{number:D6}_{DateTime.Now:HHmmss}.id");
            // The backup is written before anything touches the device, so every attempt,
            // including a failed one, keeps the exact server bytes.
            File.WriteAllBytes(idBackupPath, content);
            AppendLog($"ID 校验通过：{content.Length} bytes / SHA256={hash}");
            AppendLog($"预期字段：SN={sid.DeviceSerial} MODULE={sid.Module} MAC1={sid.Mac1} MAC2={sid.Mac2} OPTION={sid.Option}");

            // 不依赖 URL 名称写 /tmp；使用路径无关的基础命令。
            var remotePath = $"/tmp/{number:D6}.id";
            // Base64 lets the binary file travel inside a single-quoted printf on the serial
            // shell, because the Base64 alphabet contains no quote character. A 129-byte file
            // becomes 172 characters.
            var encoded = Convert.ToBase64String(content);
            var upload = await ExecuteShellCommandAsync(
                $"printf '%s' '{encoded}' | base64 -d > {remotePath}; sha256sum {remotePath}",
                TimeSpan.FromSeconds(10),
                cancellationToken);
            WriteProvisionEvidence(provisionLog, "上传 ID 到设备", "base64 -d > " + remotePath + "; sha256sum " + remotePath, upload);
            // sha256sum prints the digest followed by the path. A substring match is therefore
            // enough, and the case-insensitive comparison tolerates either hex case.
            if (!upload.Success || !upload.Output.Contains(hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("设备端 ID 哈希校验失败");
            }

            // 使用设备本地或服务器下发的原厂写号脚本，不自动重建第二份写号逻辑。
            var prepare = await ExecuteShellCommandAsync(
                "rm -f /tmp/write_sid.sh; if test -x /usr/local/bin/write_sid.sh; then cp /usr/local/bin/write_sid.sh /tmp/write_sid.sh; chmod +x /tmp/write_sid.sh; echo WRITE_SID=FROM_LOCAL; else wget -q -T 20 -O /tmp/write_sid.sh 'http://10.130.2.243/sid-files/write_sid.sh' && chmod +x /tmp/write_sid.sh && echo WRITE_SID=DOWNLOADED; fi; test -x /tmp/write_sid.sh",
                TimeSpan.FromSeconds(35),
                cancellationToken);
            // The preparation command prefers a local copy of the script and downloads it only
            // when none exists. Its final test -x sets the exit status, so Success means the
            // script is present and executable.
            WriteProvisionEvidence(provisionLog, "准备 write_sid.sh", "wget/复制到 /tmp/write_sid.sh（http://10.130.2.243/sid-files/write_sid.sh）", prepare);
            if (!prepare.Success)
            {
                throw new InvalidOperationException("write_sid.sh 准备失败：" + prepare.Error);
            }

            // 原厂固定值：-k 33441122 -f -c <唯一ID文件>。
            // 成功与否由退出码、ID SHA256 和回读共同确定。
            var writeCommand = $"/tmp/write_sid.sh -k 33441122 -f -c {remotePath}; rc=$?; rm -f {remotePath}; exit $rc";
            var write = await ExecuteShellCommandAsync(writeCommand, TimeSpan.FromSeconds(45), cancellationToken);
            WriteProvisionEvidence(provisionLog, "执行 write_sid.sh", writeCommand, write);
            if (!write.Success)
            {
                throw new InvalidOperationException("write_sid.sh 执行失败：" + write.Error);
            }

            // 写入后立即回读。不能只看脚本返回 0 就递增号码。
            var readback = await ExecuteShellCommandAsync("veltevio-sid", TimeSpan.FromSeconds(10), cancellationToken);
            WriteProvisionEvidence(provisionLog, "写入后回读", "veltevio-sid", readback);
            if (!readback.Success || !SidReadbackMatches(readback.Output, sid, model))
            {
                throw new InvalidOperationException("写入后字段回读不一致，当前号码不会递增");
            }

            // 回读只表示介质已经写入，不能证明当前运行中的 eth0/wlan0 已经改名。
            // 这里真正应用并核对网卡地址，失败则整台设备判为失败。
            var macApplyCommand = BuildMacSyncCommand(sid);
            var macApply = await ExecuteShellCommandAsync(
                macApplyCommand,
                TimeSpan.FromSeconds(15),
                cancellationToken);
            WriteProvisionEvidence(provisionLog, "更新并核对实际网卡MAC", macApplyCommand, macApply);
            if (!macApply.Success)
            {
                throw new InvalidOperationException("SID已写入，但实际网卡MAC更新失败，当前号码不会递增");
            }

            // 先预置 first-run 标志、停止残留 timer，再重启，
            // 然后等待重新登录 shell 后验证 first-run 完成。
            if (!await PrepareAndRunFirstRunAsync(provisionLog, sid, cancellationToken, model))
            {
                throw new InvalidOperationException("first-run准备、重启或重新登录失败，当前号码不会递增");
            }
            // A second readback after reboot confirms that the written fields survived the reboot
            // and the first-run configuration.
            var finalReadback = await ExecuteShellCommandAsync("veltevio-sid", TimeSpan.FromSeconds(10), cancellationToken);
            WriteProvisionEvidence(provisionLog, "first-run后SID回读", "veltevio-sid", finalReadback);
            if (!finalReadback.Success || !SidReadbackMatches(finalReadback.Output, sid, model))
            {
                throw new InvalidOperationException("first-run后SID字段校验不一致");
            }
            // 最终产测通过标准不是“MAC曾经写过”，而是重启后系统实际出厂身份与服务器ID一致。
            if (!await VerifyProvisionedIdentityAfterBootAsync(sid, cancellationToken, provisionLog))
            {
                throw new InvalidOperationException("重启后身份复核失败：运行时MAC、SID MAC、HOSTNAME或Gateway EUI与服务器ID不一致，当前号码不会递增");
            }

            // The state changes below happen only after every device-side check has passed.
            AppendLog("写号、重启及身份复核：PASS");

            _currentSidInfo = sid;
            UpdateDeviceSummary(sid);
            // Both boxes advance to the next number, for example 000123 becomes 000124.
            // TrySaveSidConfiguration then persists it, and its result is not checked.
            SidNumberBox.Text = (number + 1).ToString("D6");
            NextSidText.Text = (number + 1).ToString("D6");
            TrySaveSidConfiguration(showMessage: false);
            if (showSuccessDialog)
            {
                MessageBox.Show(
                    this,
                    $"设备写号成功：{sid.DeviceSerial}\n\nMAC1：{sid.Mac1}\nMAC2：{sid.Mac2}\n\n下一号码：{number + 1:D6}",
                    "写号成功",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            // Callers get the serial as parsed from the file, with the case it has there for
            // LPS8V2 and lowercased for MS48.
            return sid.DeviceSerial;
        }
        catch (Exception ex)
        {
            // Cancellation also lands here. It is reported as a failed provisioning with the same
            // dialog.
            AppendLog("写号结果：FAIL（" + ex.Message + "）");
            MessageBox.Show(this, $"设备写号失败：\n\n{ex.Message}\n\n当前号码 {number:D6} 未递增。\n日志：{provisionLogPath}", "写号失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
        finally
        {
            // Runs on both the success path and the failure path, so the buttons are re-enabled
            // however the attempt ends.
            ProvisionButton.IsEnabled = true;
            StartButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Only the exact string "MS48" selects the MS48 layout. Any other model value, including null
    /// or a different case, is parsed as LPS8V2.
    /// </summary>
    private static SidFileInfo ParseAndValidateSidFile(byte[] bytes, int expectedNumber, string model)
    {
        return model == "MS48"
            ? ParseAndValidateMs48SidFile(bytes, expectedNumber)
            : ParseAndValidateLps8V2SidFile(bytes, expectedNumber);
    }

    /// <summary>
    /// Both layouts are 129 bytes with the same header and trailer. This one also requires MODULE
    /// to equal the last four digits of the number.
    /// </summary>
    private static SidFileInfo ParseAndValidateLps8V2SidFile(byte[] bytes, int expectedNumber)
    {
        // Formats six bytes from offset as lowercase colon-separated hex, for example 00 11 22 33
        // 44 55 becomes "00:11:22:33:44:55". Readback and interface checks compare against this
        // exact form.
        string Mac(byte[] value, int offset) => string.Join(":", value.Skip(offset).Take(6).Select(x => x.ToString("x2")));

        // .id 文件格式：
        // 0x00 magic，0x10 serial，0x28 module，0x2c MAC1，0x34 MAC2，0x3c 16字节Option，0x80 0x0a。
        var expectedHeader = new byte[] { 0xbf, 0xee, 0xe8, 0xed, 0x98, 0xee, 0xe8, 0xef, 0x98, 0xbb, 0xbc, 0x9e, 0x98, 0xea, 0x9c, 0x99 };
        // The file must be exactly 129 bytes. The first 16 bytes must equal the fixed header, and
        // byte 128 must be 0x0a.
        if (bytes.Length != 129 || !bytes.AsSpan(0, 16).SequenceEqual(expectedHeader) || bytes[128] != 0x0a)
        {
            throw new InvalidDataException("ID 文件结构无效（长度、文件头或结束字节不正确）");
        }

        // 序列号为 lps8v2q + 6位数字，MODULE 为号码最后4位。
        var serial = Encoding.ASCII.GetString(bytes, 0x10, 16).TrimEnd('\0');
        // The serial occupies 16 bytes with trailing NULs trimmed. Number 123 expects
        // "lps8v2q000123". The comparison ignores case, but the returned serial keeps the file's
        // case.
        var expectedSerial = $"lps8v2q{expectedNumber:D6}";
        if (!serial.Equals(expectedSerial, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"ID 内序列号 {serial} 与当前号码 {expectedNumber:D6} 不一致");
        }
        var module = Encoding.ASCII.GetString(bytes, 0x28, 4);
        // The range [^4..] takes the last four characters of the six-digit number: 000123 gives
        // "0123". MODULE is read as four raw ASCII bytes and compared exactly.
        var expectedModule = expectedNumber.ToString("D6")[^4..];
        if (module != expectedModule)
        {
            throw new InvalidDataException($"ID 内 MODULE={module}，预期为 {expectedModule}");
        }
        // MAC1 and MAC2 are six bytes each at 0x2c and 0x34. OPTION is the 16 bytes at 0x3c
        // rendered as 32 lowercase hex characters.
        return new SidFileInfo(
            serial,
            module,
            Mac(bytes, 0x2c),
            Mac(bytes, 0x34),
            Convert.ToHexString(bytes, 0x3c, 16).ToLowerInvariant());
    }

    // MS48 ID 文件：OPTION 在 129 字节文件的 +0x3c 开始。
    private static SidFileInfo ParseAndValidateMs48SidFile(byte[] bytes, int expectedNumber)
    {
        // This layout differs from LPS8V2 in three ways: the serial prefix is "ms48p", MODULE is
        // read without validation, and the serial is returned lowercased.
        string Mac(byte[] value, int offset) => string.Join(":", value.Skip(offset).Take(6).Select(x => x.ToString("x2")));

        var expectedHeader = new byte[] { 0xbf, 0xee, 0xe8, 0xed, 0x98, 0xee, 0xe8, 0xef, 0x98, 0xbb, 0xbc, 0x9e, 0x98, 0xea, 0x9c, 0x99 };
        if (bytes.Length != 129 || !bytes.AsSpan(0, 16).SequenceEqual(expectedHeader) || bytes[128] != 0x0a)
        {
            throw new InvalidDataException("MS48 ID 文件结构无效（长度、文件头或结束字节不正确）");
        }

        // Number 45 expects the serial "ms48p000045".
        var serial = Encoding.ASCII.GetString(bytes, 0x10, 16).TrimEnd('\0');
        var expectedSerial = $"ms48p{expectedNumber:D6}";
        if (!serial.Equals(expectedSerial, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"MS48 ID 内序列号 {serial} 与预期 {expectedSerial} 不一致");
        }

        // Whatever four bytes sit here are returned unchecked. The MS48 readback comparison also
        // leaves MODULE out.
        var module = Encoding.ASCII.GetString(bytes, 0x28, 4);
        return new SidFileInfo(
            serial.ToLowerInvariant(),
            module,
            Mac(bytes, 0x2c),
            Mac(bytes, 0x34),
            Convert.ToHexString(bytes, 0x3c, 16).ToLowerInvariant());
    }

    // 设备已登录后读取已经写入的SID字段，与服务器ID比对并复核运行时身份。
    private async Task<bool> ValidateExistingSidAsync(
        string deviceSerial,
        CancellationToken cancellationToken,
        string model)
    {
        // The number is taken from the last six digits of the serial, so "lps8v2q000123" gives
        // 123. The method returns false, without any network call, if there is no trailing
        // six-digit run or if saving the configuration fails.
        var m = Regex.Match(deviceSerial, @"(?<number>\d{6})$", RegexOptions.IgnoreCase);
        if (!m.Success || !TrySaveSidConfiguration(showMessage: false))
        {
            return false;
        }

        // Six digits are at most 999999, so int.Parse cannot overflow here.
        var number = int.Parse(m.Groups["number"].Value);
        try
        {
            // The server comes from the UI box with whitespace and trailing slashes trimmed,
            // giving the same URL form that provisioning uses.
            var server = SidServerBox.Text.Trim().TrimEnd('/');
            var url = $"{server}/{number:D6}.id";
            AppendLog("校验已有SID：下载服务器ID " + url);
            var content = await SidHttpClient.GetByteArrayAsync(url, cancellationToken);
            var sid = ParseAndValidateSidFile(content, number, model);
            // The same readback comparison as after a write; any mismatch returns false without
            // throwing.
            var readback = await ExecuteShellCommandAsync("veltevio-sid", TimeSpan.FromSeconds(10), cancellationToken);
            if (!readback.Success || !SidReadbackMatches(readback.Output, sid, model))
            {
                return false;
            }

            // SID字段对上之后，仍要验证运行时的系统身份，
            // 而不是仅凭单次读取 veltevio-sid。
            if (!await VerifyProvisionedIdentityAfterBootAsync(sid, cancellationToken))
            {
                return false;
            }

            // Success records the device summary but, unlike provisioning, never advances the
            // number.
            _currentSidInfo = sid;
            UpdateDeviceSummary(sid);
            AppendLog($"已有SID及运行时身份校验通过：{sid.DeviceSerial} / {sid.Mac1} / {sid.Mac2}");
            return true;
        }
        catch (Exception ex)
        {
            AppendLog("已有SID校验失败：" + ex.Message);
            return false;
        }
    }

    private static bool SidReadbackMatches(string output, SidFileInfo sid, string model)
    {
        // The expected EFUSE_SN is the serial padded with NULs to 16 ASCII bytes and written as
        // hex. "ms48p000045" (11 characters) becomes 22 hex characters followed by ten zeros. All
        // checks are case-insensitive substring searches, so the order of output lines does not
        // matter.
        var expectedSn = Convert.ToHexString(Encoding.ASCII.GetBytes(sid.DeviceSerial.PadRight(16, '\0'))).ToLowerInvariant();
        if (model == "MS48")
        {
            return output.Contains("EFUSE_SN: " + expectedSn, StringComparison.OrdinalIgnoreCase)
                && output.Contains("MAC1 = " + sid.Mac1, StringComparison.OrdinalIgnoreCase)
                && output.Contains("MAC2 = " + sid.Mac2, StringComparison.OrdinalIgnoreCase)
                && output.Contains("OPTION: " + sid.Option, StringComparison.OrdinalIgnoreCase);
        }

        // MODULE is reported as ASCII hex, so "0123" is expected as "30313233".
        var expectedModule = Convert.ToHexString(Encoding.ASCII.GetBytes(sid.Module)).ToLowerInvariant();
        return output.Contains("EFUSE_SN: " + expectedSn, StringComparison.OrdinalIgnoreCase)
            && output.Contains("MODULE: " + expectedModule, StringComparison.OrdinalIgnoreCase)
            && output.Contains("MAC1 = " + sid.Mac1, StringComparison.OrdinalIgnoreCase)
            && output.Contains("MAC2 = " + sid.Mac2, StringComparison.OrdinalIgnoreCase)
            && output.Contains("OPTION: " + sid.Option, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// wlan0 receives MAC2 and eth0 receives MAC1, each taken down, changed and brought back up.
    /// Errors from the sed step on the udev rules file are ignored. The trailing test sets the exit
    /// code from a case-sensitive comparison with the sysfs values, which works because the parsed
    /// MACs are lowercase.
    /// </summary>
    private static string BuildMacSyncCommand(SidFileInfo sid)
    {
        // eth:LAN=Mac1, wlan:WAN=Mac2
        return $"sed -i -E 's/(hw ether) +/\\1 /g' /etc/udev/rules.d/75-persistent-mac.rules 2>/dev/null || true; " +
               // 先停网卡再改地址。
               $"ip link set wlan0 down; ip link set wlan0 address {sid.Mac2}; ip link set wlan0 up; " +
               $"ip link set eth0 down; ip link set eth0 address {sid.Mac1}; ip link set eth0 up; " +
                "eth=$(cat /sys/class/net/eth0/address); wlan=$(cat /sys/class/net/wlan0/address); echo ETH0_MAC=$eth; echo WLAN0_MAC=$wlan; " +
               $"test \"$eth\" = \"{sid.Mac1}\" && test \"$wlan\" = \"{sid.Mac2}\"";
    }

    /// <summary>
    /// With MAC1 00:11:22:33:44:55 the identity is "001122334455". The expected hostname is the
    /// prefix plus "334455", and the gateway EUI is "001122fdfe334455". Without a log writer the
    /// output goes line by line to the UI log instead.
    /// </summary>
    private async Task<bool> VerifyProvisionedIdentityAfterBootAsync(SidFileInfo sid, CancellationToken cancellationToken, StreamWriter? provisionLog = null)
    {
        // 期望值直接来自已经生成的SID .id。同一条命令一次性获取重启后MAC、Hostname和Gateway EUI，避免串口回显被拆分。
        var expectedEth0 = sid.Mac1.ToLowerInvariant();
        var expectedWan = sid.Mac2.ToLowerInvariant();
        var expectedIdentity = expectedEth0.Replace(":", string.Empty);
        var expectedHostname = "veltevio-" + expectedIdentity[6..];
        var expectedGatewayEui = expectedIdentity[..6] + "fdfe" + expectedIdentity[6..];
        // Every value is lowercased before comparison. The MACs are checked both at runtime and in
        // the SID readback, and the hostname both from hostname and from /etc/hostname. The echo
        // lines exist only as evidence; the chained tests alone decide the exit code.
        var command = "eth=$(cat /sys/class/net/eth0/address 2>/dev/null | tr 'A-F' 'a-f'); wlan=$(cat /sys/class/net/wlan0/address 2>/dev/null | tr 'A-F' 'a-f'); host=$(hostname 2>/dev/null | tr 'A-Z' 'a-z'); hostfile=$(tr -d ' \\r\\n' </etc/hostname 2>/dev/null | tr 'A-Z' 'a-z'); sid1=$(veltevio-sid 2>/dev/null | awk -F'= ' '/MAC1 =/{print tolower($2)}'); sid2=$(veltevio-sid 2>/dev/null | awk -F'= ' '/MAC2 =/{print tolower($2)}'); eui=$(uci get gateway.general.GWID 2>/dev/null | tr 'A-Z' 'a-z'); " +
            "echo EXPECTED_MAC1=" + expectedEth0 + "; echo ACTUAL_ETH0_MAC=$eth; " +
            "echo ACTUAL_SID_MAC1=$sid1; " +
            "echo EXPECTED_MAC2=" + expectedWan + "; echo ACTUAL_WLAN0_MAC=$wlan; echo ACTUAL_SID_MAC2=$sid2; " +
            "echo EXPECTED_HOSTNAME=" + expectedHostname + "; echo ACTUAL_HOSTNAME=$host; echo ACTUAL_ETC_HOSTNAME=$hostfile; " +
            "echo EXPECTED_GATEWAY_EUI=" + expectedGatewayEui + "; echo ACTUAL_GATEWAY_EUI=$eui; " +
            $"test \"$eth\" = \"{expectedEth0}\" && test \"$sid1\" = \"{expectedEth0}\" && " +
            $"test \"$wlan\" = \"{expectedWan}\" && test \"$sid2\" = \"{expectedWan}\" && " +
            $"test \"$host\" = \"{expectedHostname}\" && test \"$hostfile\" = \"{expectedHostname}\" && " +
            "test \"$eui\" = \"" + expectedGatewayEui + "\"";

        var result = await ExecuteShellCommandAsync(command, TimeSpan.FromSeconds(15), cancellationToken);
        // Both branches end with the same PASS/FAIL line, and the return value is the command's
        // success alone.
        if (provisionLog != null)
        {
            WriteProvisionEvidence(provisionLog, "重启后MAC与HOSTNAME强校验", command, result);
        }
        else
        {
            AppendLog("重启后身份复核（服务器ID为期望值）：");
            foreach (var line in result.Output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                AppendLog("  " + line.Trim());
            }
        }
        AppendLog(result.Success ? "重启后MAC/HOSTNAME复核：PASS（" + expectedHostname + "）"
                                 : "重启后MAC/HOSTNAME复核：FAIL（预期HOSTNAME=" + expectedHostname + "，请查看实际值）");
        return result.Success;
    }

    /// <summary>
    /// Returns false at the first failed stage: preparation, reboot login, first-run completion or
    /// the final GPIO toggle. Later stages do not run after a failure.
    /// </summary>
    private async Task<bool> PrepareAndRunFirstRunAsync(StreamWriter log, SidFileInfo sid, CancellationToken cancellationToken, string model)
    {
        // This exits early if the first-run script or template is missing. Otherwise it pulses
        // GPIO11 high for one second, stops the apt update timer and service, and copies the
        // template into place as the first-run flag. The sync flushes the flag to disk before the
        // reboot.
        var prepare = await ExecuteShellCommandAsync(
            // 先确认镜像里确实有一次性配置能力和模板。
            "test -x /usr/lib/armbian/armbian-firstrun-config && test -f /boot/armbian_first_run.txt.template; rc=$?; echo FIRSTRUN_SCRIPT_AND_TEMPLATE=$([ $rc -eq 0 ] && echo READY || echo MISSING); test $rc -eq 0 || exit $rc; test -e /sys/class/gpio/gpio11 || echo 11 > /sys/class/gpio/export; echo out > /sys/class/gpio/gpio11/direction; echo 1 > /sys/class/gpio/gpio11/value; sleep 1; echo 0 > /sys/class/gpio/gpio11/value; echo GPIO11_TOGGLED_BEFORE_REBOOT; systemctl stop armbian-apt-update.timer 2>/dev/null || true; systemctl stop armbian-apt-update 2>/dev/null || true; " +
            // 不改 Armbian 的执行路径，只预置 first-run 标志文件。
            "cp -f /boot/armbian_first_run.txt.template /boot/armbian_first_run.txt; sync; ls -l /boot/armbian_first_run.txt /usr/lib/armbian/armbian-firstrun-config",
            TimeSpan.FromSeconds(15),
            cancellationToken);
        // The evidence text repeats the command verbatim and must be kept in step with it if the
        // command changes.
        WriteProvisionEvidence(log, "准备Armbian first-run", "test -x /usr/lib/armbian/armbian-firstrun-config && test -f /boot/armbian_first_run.txt.template; rc=$?; echo FIRSTRUN_SCRIPT_AND_TEMPLATE=$([ $rc -eq 0 ] && echo READY || echo MISSING); test $rc -eq 0 || exit $rc; test -e /sys/class/gpio/gpio11 || echo 11 > /sys/class/gpio/export; echo out > /sys/class/gpio/gpio11/direction; echo 1 > /sys/class/gpio/gpio11/value; sleep 1; echo 0 > /sys/class/gpio/gpio11/value; echo GPIO11_TOGGLED_BEFORE_REBOOT; systemctl stop armbian-apt-update.timer 2>/dev/null || true; systemctl stop armbian-apt-update 2>/dev/null || true; cp -f /boot/armbian_first_run.txt.template /boot/armbian_first_run.txt; sync; ls -l /boot/armbian_first_run.txt /usr/lib/armbian/armbian-firstrun-config", prepare);
        if (!prepare.Success)
        {
            return false;
        }

        // The reboot is not run through ExecuteShellCommandAsync, so its evidence is written to
        // the log directly.
        log.WriteLine();
        log.WriteLine("===== 重启并等待first-run =====");
        log.WriteLine("Linux CLI 实际下发命令：");
        log.WriteLine("reboot");
        log.WriteLine("等待串口重新出现login并登录root...");
        // Serial text captured before the reboot is discarded under the capture lock.
        lock (_captureSync)
        {
            _recentRawSerial.Clear();
        }
        // The reboot command is sent raw, without waiting for a command result. The 2.5 s delay
        // lets the device go down before the login wait begins.
        SendRaw(Encoding.ASCII.GetBytes("reboot\r"));
        await Task.Delay(2500, cancellationToken);

        // The device gets up to four minutes to reach a usable shell again.
        if (!await EnsureSerialShellReadyAsync(TimeSpan.FromMinutes(4), cancellationToken, model, false))
        {
            return false;
        }
        // 重新登录后最多等待135秒；
        // 以 systemd 的 Result=success、ExecMainStatus=0 和 /boot/armbian_first_run.txt 已被
        // 删除为完成证据，而不是只凭 service=activating/start。
        var verifyCommand = "for i in $(seq 1 60); do active=$(systemctl show armbian-firstrun-config.service -p ActiveState --value); sub=$(systemctl show armbian-firstrun-config.service -p SubState --value); result=$(systemctl show armbian-firstrun-config.service -p Result --value); status=$(systemctl show armbian-firstrun-config.service -p ExecMainStatus --value); test \"$active\" = active && test \"$sub\" = exited && test \"$result\" = success && test \"$status\" = 0 && test ! -e /boot/armbian_first_run.txt && break; sleep 2; done; " +
            "echo FIRSTRUN_ACTIVE=$active; echo FIRSTRUN_SUBSTATE=$sub; echo FIRSTRUN_RESULT=$result; echo FIRSTRUN_EXIT_STATUS=$status; " +
            "test \"$active\" = active && test \"$sub\" = exited && test \"$result\" = success && test \"$status\" = 0 && test ! -e /boot/armbian_first_run.txt";
        var firstRun = await ExecuteShellCommandAsync(verifyCommand, TimeSpan.FromSeconds(135), cancellationToken);
        WriteProvisionEvidence(log, "验证first-run完成", verifyCommand, firstRun);
        if (!firstRun.Success)
        {
            return false;
        }

        // A second GPIO11 pulse, identical to the one before the reboot, marks that first-run has
        // finished. Its success is the method's result.
        var gpio = await ExecuteShellCommandAsync(
            // first-run 完成后再切换一次 GPIO11。
            "test -e /sys/class/gpio/gpio11 || echo 11 > /sys/class/gpio/export; echo out > /sys/class/gpio/gpio11/direction; echo 1 > /sys/class/gpio/gpio11/value; sleep 1; echo 0 > /sys/class/gpio/gpio11/value; echo GPIO11_TOGGLED",
            TimeSpan.FromSeconds(8),
            cancellationToken);
        WriteProvisionEvidence(log, "first-run后GPIO11切换", "test -e /sys/class/gpio/gpio11 || echo 11 > /sys/class/gpio/export; echo out > /sys/class/gpio/gpio11/direction; echo 1 > /sys/class/gpio/gpio11/value; sleep 1; echo 0 > /sys/class/gpio/gpio11/value; echo GPIO11_TOGGLED", gpio);
        return gpio.Success;
    }
}
