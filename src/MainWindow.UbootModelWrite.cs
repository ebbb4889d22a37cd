/*
 * Writes a product model into the board's flash over a serial U-Boot session, and also provides
 * the window's helpers for device identity, serial lookup, result text and logging.
 * RunUbootModelWriteAsync first probes for the dr_boot> prompt, or checks the model through a
 * Linux shell command. It then interrupts boot and reads the current words with md. Next it copies
 * the flash block to RAM, patches the model words, erases the block, copies it back, and compares
 * a readback. The serial helpers share _recentRawSerial under _captureSync, and each one clears it
 * before sending so it only matches output that follows its own send. For that reason, two of them
 * must not run at the same time.
 */
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using GatewayProductionTest.ProductTests;

namespace GatewayProductionTest;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true when the model is already present, or was written and verified, and, with
    /// continueToFirmware, the operator also accepted the identifier. Any failed step, operator
    /// refusal or exception returns false.
    /// </summary>
    private async Task<bool> RunUbootModelWriteAsync(string model, bool continueToFirmware = false)
    {
        try
        {
            var writeLogPath = CreateUbootWriteLog(model);
            // AutoFlush pushes every trace line to the file as it is written, so a run that stops
            // part way still leaves its log on disk.
            await using var log = new StreamWriter(writeLogPath, false,
                new UTF8Encoding(true))
            { AutoFlush = true };
            ResetResult("等待 U-Boot", "正在等待设备进入 dr_boot>", "…", "#2563EB", "#EFF6FF");
            // Writes only to this run's log file. AppendLog is what feeds the on-screen log.
            void trace(string message) => log.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}");
            trace($"开始量产写入产品型号：{model}");
            // An unmatched model yields an empty string, which turns off the Linux-side check
            // below. The U-Boot-side check at the ExistingHex comparison still runs.
            var modelText = model switch { "LPS8N" => "ps8l", "LPS8NP" => "lps8np", "DLOS8N" => "os8l", "DLOS8NR" => "dlos8nr", "LG308N" => "308n", _ => string.Empty };
            // If U-Boot is already showing its prompt, a Linux shell command would be typed into
            // U-Boot. So the shell probe only runs when this two-second probe fails.
            var alreadyAtUboot = await ProbeUbootPromptAsync(TimeSpan.FromSeconds(2), CancellationToken.None);
            ShellCommandResult? shell = null;
            if (!alreadyAtUboot)
                shell = await ExecuteShellCommandAsync("hexdump -v -e '11/1 \"%_p\"' -s $((0x908)) -n 16 /dev/mtd6 2>/dev/null | tr -d '\\n'; echo", TimeSpan.FromSeconds(8), CancellationToken.None);
            else
                trace("启动时已检测到 dr_boot>，跳过 Linux Shell 探测，避免向 U-Boot 发送 Shell 特殊命令");
            // Counts as a Linux-side hit only when the shell command succeeded and its output
            // contains modelText, ignoring case.
            if (!string.IsNullOrEmpty(modelText) && shell is not null && shell.Success && shell.Output.Contains(modelText, StringComparison.OrdinalIgnoreCase))
            {
                ResetResult("已写入", "该设备已是目标产品型号", "✓", "#168665", "#ECF8F3");
                trace($"Linux 端已检测到产品型号 {modelText}，无需重复写入型号");
                // In a standalone model write, the flow ends here with success. When continuing to
                // firmware, it falls through and waits for the device to reach U-Boot.
                if (!continueToFirmware)
                {
                    MessageBox.Show(this,
                        $"该设备已写入 {modelText} 产品型号，无需重复写入。\n\n流程已终止，不会继续执行。",
                        "型号已存在", MessageBoxButton.OK, MessageBoxImage.Information);
                    return true;
                }
                trace("继续执行同一量产流程中的固件升级；等待设备重启进入 U-Boot");
            }
            else if (!alreadyAtUboot)
                trace("Linux 端未检测到目标产品型号，继续 U-Boot 流程");
            // When alreadyAtUboot is true this returns at once. Otherwise it asks the operator to
            // power the device and waits up to 45 s for the prompt.
            if (!await EnterUbootUsingProductWriteFlowAsync(alreadyAtUboot, TimeSpan.FromSeconds(45), CancellationToken.None, trace))
            {
                ResetResult("未就绪", "未捕获到 U-Boot 提示符", "!", "#D97706", "#FFFBEB");
                trace("失败：未捕获到 dr_boot> 提示符");
                MessageBox.Show(this, "未捕获到 dr_boot> 提示符。\n\n请确认设备已进入 U-Boot，或重启设备后重试。", "U-Boot 未就绪", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            trace("已进入 U-Boot：dr_boot>");

            // null means the echo followed by a fresh prompt never arrived within 15 s. Nothing
            // has been changed on the device at this point.
            var initialMd = await UbootCommandAsync("md 0x9fff0908 4", TimeSpan.FromSeconds(15), CancellationToken.None);
            if (initialMd is null)
            {
                ResetResult("FAIL", "读取当前型号数据失败", "×", "#C44F4F", "#FBEFEF");
                trace("失败：md 0x9fff0908 4 未返回提示符");
                MessageBox.Show(this, "读取当前型号数据失败，未执行任何写入。", "读取失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // before is the md text after the address marker, so the StartsWith checks below
            // compare against its leading hex characters.
            var before = ExtractUbootMdData(initialMd);
            trace($"当前数据：{before}");
            if (before is null)
            {
                ResetResult("FAIL", "无法解析 md 输出", "×", "#C44F4F", "#FBEFEF");
                MessageBox.Show(this, $"无法从 U-Boot 输出解析型号数据：\n\n{initialMd}", "解析失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            var definition = UbootModelWriteDefinitions[model];
            // Already-written path. Standalone runs tell the operator to change device and return
            // true. Continuing runs must have the operator accept the identifier parsed from
            // before.
            if (before.StartsWith(definition.ExistingHex, StringComparison.OrdinalIgnoreCase))
            {
                ResetResult("已写入", "该设备已是目标产品型号", "✓", "#168665", "#ECF8F3");
                trace("设备已写入目标产品型号，无需重复写入");
                if (!continueToFirmware)
                {
                    MessageBox.Show(this, "该设备已写入目标产品型号，请更换设备。", "型号已存在", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                if (continueToFirmware && !ConfirmUbootProductIdentifier(model, before, log, true))
                    return false;
                return true;
            }
            // Writing only goes ahead when the current data begins with this prefix. Any other
            // content stops the run before anything is written.
            if (!before.StartsWith("79756e", StringComparison.OrdinalIgnoreCase))
            {
                ResetResult("FAIL", "未检测到 Yun 模板", "×", "#C44F4F", "#FBEFEF");
                trace("失败：当前数据不以 79756e（Yun）开头，未执行写入");
                MessageBox.Show(this, $"未检测到 Yun 模板（当前数据不以 79756e 开头）：\n\n{before}\n\n未执行任何写入。", "Yun 模板缺失", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // W0914 is optional per definition. When it is null, both the confirmation text and
            // the command list leave that word out.
            var words = definition.Build(before);
            var confirm = MessageBox.Show(this,
                $"当前数据：{before}\n\n将写入以下型号字节：\n0908 = {words.W0908}\n090C = {words.W090C}\n0910 = {words.W0910}{(words.W0914 is null ? string.Empty : $"\n0914 = {words.W0914}")}\n\n随后会 erase + 写回 0x9fff0000 并回读校验。确认继续？",
                "确认写入产品型号", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                trace("操作员取消写入");
                return false;
            }

            // The order matters. The whole 0x10000-byte block is first copied into RAM, so the
            // rest of the block survives the erase. The model words are then patched at matching
            // offsets in RAM, the flash block is erased, and the patched RAM is copied back.
            var commands = new List<string>
            {
                "cp.b 0x9fff0000 0x81000000 0x10000",
                $"mw 0x81000908 {words.W0908}",
                $"mw 0x8100090c {words.W090C}",
                $"mw 0x81000910 {words.W0910}",
            };
            if (words.W0914 is not null)
                commands.Add($"mw 0x81000914 {words.W0914}");
            commands.Add("erase 0x9fff0000 +0x10000");
            commands.Add("cp.b 0x81000000 0x9fff0000 0x10000");
            // Each command gets up to 25 s to echo and return to the prompt. Its full output goes
            // to the log file, whether or not it passed.
            for (var commandIndex = 0; commandIndex < commands.Count; commandIndex++)
            {
                var command = commands[commandIndex];
                trace($"> {command}");
                var output = await UbootCommandAsync(command, TimeSpan.FromSeconds(25), CancellationToken.None);
                log.WriteLine("U-Boot 完整回显：");
                log.WriteLine(output ?? "（命令超时，无完整返回）");
                // A command counts as failed if it timed out or U-Boot printed an unknown-command
                // or usage message.
                var failed = output is null
                    || output.Contains("unknown command", StringComparison.OrdinalIgnoreCase)
                    || output.Contains("Usage:", StringComparison.OrdinalIgnoreCase);
                // The erase also has to print the sector count text, and the final copy-back has
                // to print Done!. Otherwise the step is treated as failed.
                if (!failed && command.StartsWith("erase ", StringComparison.Ordinal))
                    failed = !output!.Contains("Erased sectors: 1", StringComparison.OrdinalIgnoreCase);
                if (!failed && command == "cp.b 0x81000000 0x9fff0000 0x10000")
                    failed = !output!.Contains("Done!", StringComparison.OrdinalIgnoreCase);
                if (failed)
                {
                    ResetResult("FAIL", "U-Boot 命令未返回 VBS 要求的完成证据", "×", "#C44F4F", "#FBEFEF");
                    trace($"失败：命令没有返回 VBS 要求的完成证据：{command}");
                    // A failure may happen after the erase has run, so the message tells the
                    // operator not to cut power.
                    MessageBox.Show(this, $"命令没有返回 VBS 要求的完成证据：\n\n{command}\n\n流程已停止，请不要断电。", "U-Boot 命令失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                // Indexes 0–3 are the RAM copy and the first three mw commands, and each is
                // followed by a 500 ms pause. With W0914 present, index 4 is its mw and gets no
                // pause. Without it, index 4 is the erase.
                if (commandIndex <= 3)
                    await Task.Delay(500);
            }

            // No count is given, so md prints its default length. Only the leading words are
            // compared.
            var afterMd = await UbootCommandAsync("md 0x9fff0908", TimeSpan.FromSeconds(15), CancellationToken.None);
            var after = ExtractUbootMdData(afterMd ?? string.Empty);
            // The expected words are W0908, W090C, W0910 and W0914 in that order, with a null
            // W0914 dropped, giving three or four words.
            var expected = new[] { words.W0908, words.W090C, words.W0910, words.W0914 }.Where(value => value is not null).Cast<string>().ToArray();
            // Takes the first N eight-hex-digit tokens, where N is the expected count. A missing
            // or unparsed readback leaves the array empty, and the length check then fails.
            var readbackWords = after is null ? Array.Empty<string>() : Regex.Matches(after, @"(?i)\b[0-9a-f]{8}\b").Select(match => match.Value).Take(expected.Length).ToArray();
            var verifyOk = readbackWords.Length == expected.Length && readbackWords.Zip(expected).All(pair => string.Equals(pair.First, pair.Second, StringComparison.OrdinalIgnoreCase));
            trace($"回读校验：{(verifyOk ? "PASS" : "FAIL")} {after}");
            ResetResult(verifyOk ? "PASS" : "FAIL", verifyOk ? $"{model} 型号写入成功" : "型号写入后回读不一致", verifyOk ? "✓" : "×", verifyOk ? "#168665" : "#C44F4F", verifyOk ? "#ECF8F3" : "#FBEFEF");
            // On a verified write that continues to firmware, the operator must accept the
            // identifier parsed from the readback, or the run returns false.
            if (continueToFirmware && verifyOk)
            {
                if (!ConfirmUbootProductIdentifier(model, after ?? string.Empty, log, false))
                {
                    return false;
                }
            }
            // Standalone runs and failed verifications always get a final dialog. A verified run
            // that continues to firmware returns without one.
            if (!continueToFirmware || !verifyOk)
            {
                MessageBox.Show(this,
                    verifyOk ? $"{model} 产品型号写入成功并已回读校验。\n\n请重启设备进入系统后继续后续测试。"
                    : $"{model} 型号写入后回读不一致：\n\n{after}\n\n当前设备不得进入下一工序。",
                    verifyOk ? "写入成功" : "写入失败", MessageBoxButton.OK, verifyOk ? MessageBoxImage.Information : MessageBoxImage.Error);
            }
            return verifyOk;
        }
        catch (Exception ex)
        {
            // The per-run log was opened inside the try and is already disposed here, so the error
            // goes only to the window log and a dialog.
            AppendLog($"量产写入型号异常：{ex.Message}");
            MessageBox.Show(this, $"量产写入型号异常：\n\n{ex.Message}", "写入异常", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }
    /// <summary>
    /// The dialog defaults to No, so pressing Enter stops the flow. A parsed identifier is saved to
    /// _currentUbootProductIdentifier only when the operator answers Yes.
    /// </summary>
    private bool ConfirmUbootProductIdentifier(
        string model,
        string readback,
        StreamWriter log,
        bool alreadyWritten)
    {
        // This placeholder is also the value checked below, to avoid storing an unparsed
        // identifier.
        var identifier = ExtractProductIdentifier(model, readback) ?? "（无法从回读中解析）";

        var message = alreadyWritten
            ? $"检测到设备已经写好产品号：\n\n{identifier}\n\n是否跳过产品号写入，直接进行固件烧录？"
            : $"产品号写入并回读成功：\n\n{identifier}\n\n请操作员与设备标签或工单认真核对。\n确认完全一致后，才会继续下载并烧录固件。";

        var confirm = MessageBox.Show(
            this,
            message,
            alreadyWritten ? "产品号已经写入" : $"请核对 {model} 产品号",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        var accepted = confirm == MessageBoxResult.Yes;
        log.WriteLine(
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] 操作员选择：{(accepted ? (alreadyWritten ? "产品号已存在，继续烧录" : "产品号确认无误，继续烧录") : "停止烧录")}；回读={identifier}");
        AppendLog($"操作员选择：{(accepted ? (alreadyWritten ? "跳过写号并继续烧录" : "产品号确认无误") : "停止流程")}（{identifier}）");
        if (accepted && identifier != "（无法从回读中解析）")
            _currentUbootProductIdentifier = identifier;
        return accepted;
    }

    /// <summary>
    /// One model key selects the first pattern, and every other model uses the second. The first
    /// case-insensitive match is returned in lowercase, ending at the first character outside
    /// letters and digits, such as a space. It returns null when nothing matches.
    /// </summary>
    private static string? ExtractProductIdentifier(string model, string value)
    {
        var pattern = model == "LPS8N" ? @"ps8[ln][a-z0-9]+" : @"lps8np[a-z0-9]+";
        var match = Regex.Match(value, $"(?i){pattern}", RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return null;
        }

        return match.Value.ToLowerInvariant();
    }

    /// <summary>
    /// Each pattern is anchored at both ends and ends in exactly six digits. The dlos8nr/os8r
    /// pattern allows any number of letters before them, including none. A model not listed gives a
    /// null pattern, so the result is false.
    /// </summary>
    private static bool IsValidDeviceId(string model, string value)
    {
        var pattern = model switch
        {
            "LPS8N" => "^ps8[ln][a-zA-Z][0-9]{6}$",
            "LPS8NP" => "^lps8np[a-zA-Z][0-9]{6}$",
            "DLOS8N" => "^os8[a-zA-Z]{2}[0-9]{6}$",
            "DLOS8NR" => "^(dlos8nr|os8r)[a-zA-Z]*[0-9]{6}$",
            "LG308N" => "^308n[a-zA-Z][0-9]{6}$",
            _ => null
        };
        return pattern is not null && Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Counts only interfaces that are up, and compares the address text exactly.
    /// IsLocalIpv4Configured below does the same check without the up filter.
    /// </summary>
    private static bool IsLocalIpv4Address(string address)
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.OperationalStatus == OperationalStatus.Up)
            .SelectMany(network => network.GetIPProperties().UnicastAddresses)
            .Any(unicast => unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && unicast.Address.ToString() == address);
    }

    private static bool IsLocalIpv4Configured(string address)
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(network => network.GetIPProperties().UnicastAddresses)
            .Any(unicast => unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && unicast.Address.ToString() == address);
    }

    /// <summary>
    /// The port check comes first, so a closed port returns false even when alreadyAtUboot is true.
    /// The modal prompt blocks until OK, so the timeout only starts after the operator confirms.
    /// </summary>
    private async Task<bool> EnterUbootUsingProductWriteFlowAsync(
        bool alreadyAtUboot,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Action<string>? trace = null)
    {
        if (_serialPort?.IsOpen != true)
            return false;
        if (alreadyAtUboot)
        {
            trace?.Invoke("启动流程时设备已经位于 dr_boot>");
            return true;
        }
        MessageBox.Show(this,
            "请现在给设备上电。APP 将使用与 LPS8NP 产品号写入完全相同的逻辑，自动截停并进入 U-Boot。\n\n等待期间不要操作串口。",
            "等待设备上电", MessageBoxButton.OK, MessageBoxImage.Information);
        trace?.Invoke("等待设备上电；开始执行 LPS8NP 产品号写入共用的 U-Boot 截停逻辑");
        var entered = await WaitForUbootPromptAsync(timeout, cancellationToken);
        trace?.Invoke(entered ? "已捕获 U-Boot 提示符：dr_boot>" : "等待 U-Boot 提示符超时");
        return entered;
    }

    /// <summary>
    /// Clears the capture once and then lets it build up, so a prompt seen at any point since the
    /// start counts. The single byte 0x03 is re-sent every 250 ms once an autoboot banner appears,
    /// and every 500 ms otherwise. Cancellation throws instead of returning false.
    /// </summary>
    private async Task<bool> WaitForUbootPromptAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_serialPort?.IsOpen != true)
            return false;
        var deadline = DateTime.UtcNow + timeout;
        lock (_captureSync)
            _recentRawSerial.Clear();
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string captured;
            lock (_captureSync)
                captured = _recentRawSerial.ToString();
            if (captured.Contains("dr_boot>", StringComparison.Ordinal))
                return true;
            if (captured.Contains("stop autobooting", StringComparison.OrdinalIgnoreCase)
                || captured.Contains("stop booting", StringComparison.OrdinalIgnoreCase)
                || captured.Contains("Hit any key to stop autoboot", StringComparison.OrdinalIgnoreCase))
            {
                SendRaw([0x03]);
                await Task.Delay(250, cancellationToken);
            }
            else
            {
                SendRaw([0x03]);
                await Task.Delay(500, cancellationToken);
            }
        }
        return false;
    }

    /// <summary>
    /// Sends a lone carriage return so that a board sitting in U-Boot prints a fresh prompt. It
    /// then polls the capture every 100 ms until the deadline.
    /// </summary>
    private async Task<bool> ProbeUbootPromptAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_serialPort?.IsOpen != true)
            return false;
        lock (_captureSync)
            _recentRawSerial.Clear();
        SendRaw(Encoding.ASCII.GetBytes("\r"));
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string captured;
            lock (_captureSync)
                captured = _recentRawSerial.ToString();
            if (captured.Contains("dr_boot>", StringComparison.Ordinal))
                return true;
            await Task.Delay(100, cancellationToken);
        }
        return false;
    }

    /// <summary>
    /// Drains the shared buffer into a local builder on each poll. It succeeds only when a
    /// dr_boot&gt; appears after the echoed command, so a prompt printed before the echo cannot end
    /// the wait early. It returns all the captured text, echo included, or null on timeout or a
    /// closed port.
    /// </summary>
    private async Task<string?> UbootCommandAsync(string command, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_serialPort?.IsOpen != true)
            return null;
        lock (_captureSync)
            _recentRawSerial.Clear();
        SendRaw(Encoding.ASCII.GetBytes(command + "\r"));
        var deadline = DateTime.UtcNow + timeout;
        var captured = new StringBuilder();
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string recent;
            lock (_captureSync)
            {
                recent = _recentRawSerial.ToString();
                _recentRawSerial.Clear();
            }
            if (recent.Length > 0)
                captured.Append(recent);
            var text = captured.ToString();
            var echoIndex = text.IndexOf(command, StringComparison.OrdinalIgnoreCase);
            if (echoIndex >= 0 && text.IndexOf("dr_boot>", echoIndex + command.Length, StringComparison.Ordinal) >= 0)
                return text;
            await Task.Delay(100, cancellationToken);
        }
        return null;
    }

    /// <summary>
    /// The marker match ignores case, so lowercase addresses are found. For example, "9fff0908:
    /// aabbccdd 11223344\r\ndr_boot&gt;" yields "aabbccdd 11223344". With no prompt, the text runs
    /// to the end of the output.
    /// </summary>
    private static string? ExtractUbootMdData(string output)
    {
        var marker = "9FFF0908: ";
        var start = output.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
            return null;
        start += marker.Length;
        var end = output.IndexOf("dr_boot>", start, StringComparison.Ordinal);
        if (end < 0)
            end = output.Length;
        var data = output[start..end].Replace("\r", " ").Replace("\n", " ");
        return string.IsNullOrWhiteSpace(data) ? null : data.Trim();
    }

    /// <summary>
    /// Logs are grouped by model, then a fixed folder name, then the day. Each file is named after
    /// the time in seconds.
    /// </summary>
    private string CreateUbootWriteLog(string model)
    {
        var directory = Path.Combine(LogRootDirectory, model, "量产写入型号", DateTime.Now.ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, $"model-write-{DateTime.Now:HHmmss}.txt");
    }

    /// <summary>
    /// Writes a titled block with the command, its full output or a no-output note, the exit code
    /// and PASS/FAIL.
    /// </summary>
    private static void WriteProvisionEvidence(StreamWriter log, string stage, string command, ShellCommandResult result)
    {
        log.WriteLine();
        log.WriteLine($"===== {stage} =====");
        log.WriteLine("Linux CLI 实际下发命令：");
        log.WriteLine(command);
        log.WriteLine("网关完整回显（stdout/stderr）：");
        log.WriteLine(string.IsNullOrWhiteSpace(result.Output) ? "（无输出）" : result.Output);
        log.WriteLine($"退出码：{result.ExitCode}");
        log.WriteLine($"结果：{(result.Success ? "PASS" : "FAIL")}");
    }

    /// <summary>
    /// Builds the gateway EUI by removing the colons from Mac1 and inserting "fdfe" after the first
    /// six characters. For example, "00:11:22:33:44:55" becomes "001122fdfe334455". A Mac1 shorter
    /// than six characters after stripping makes the slice throw.
    /// </summary>
    private void UpdateDeviceSummary(SidFileInfo sidInfo)
    {
        var mac = sidInfo.Mac1.Replace(":", "");
        _currentDeviceIdentity = new DeviceIdentity(
            sidInfo.DeviceSerial,
            sidInfo.Mac1,
            sidInfo.Mac2,
            mac[..6] + "fdfe" + mac[6..],
            sidInfo.Option,
            "—",
            "—");
        DisplayDeviceIdentity(_currentDeviceIdentity);
    }

    /// <summary>
    /// The option text is also set as the tooltip, so a long value that is cut off on screen can
    /// still be read in full. The last two identity fields are not shown.
    /// </summary>
    private void DisplayDeviceIdentity(DeviceIdentity identity)
    {
        DeviceSnText.Text = identity.SerialNumber;
        Mac1Text.Text = identity.Mac1;
        Mac2Text.Text = identity.Mac2;
        GatewayEuiText.Text = identity.GatewayEui;
        OptionText.Text = identity.Option;
        OptionText.ToolTip = identity.Option;
    }

    /// <summary>
    /// Fills every field with the dash placeholder. BuildFinalResultMessage uses that same dash to
    /// hide an empty option.
    /// </summary>
    private void ResetDeviceIdentity()
    {
        _currentSidInfo = null;
        _currentDeviceIdentity = null;
        DisplayDeviceIdentity(new DeviceIdentity("—", "—", "—", "—", "—", "—", "—"));
    }

    /// <summary>
    /// The message lists the verdict, the identity when one is known, and failures only when the
    /// run did not pass. It also gives the duration, the next number for models that need SID
    /// provisioning, and the log folder. The production summary files appear only on a pass.
    /// </summary>
    private string BuildFinalResultMessage(string model, bool passed, string failureSummary, double seconds)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"{model} 生产硬件测试：{(passed ? "PASS" : "FAIL")}").AppendLine();

        if (_currentDeviceIdentity is { } identity)
        {
            builder.AppendLine($"设备序列号：{identity.SerialNumber}");
            builder.AppendLine($"MAC1：{identity.Mac1}");
            builder.AppendLine($"MAC2：{identity.Mac2}");
            builder.AppendLine($"Gateway EUI：{identity.GatewayEui}");
            if (identity.Option != "—") builder.AppendLine($"OPTION：{identity.Option}");
        }

        if (!passed) builder.AppendLine().AppendLine("失败项目：").AppendLine(failureSummary);

        builder.AppendLine().AppendLine($"测试耗时：{seconds:F1} 秒");
        if (ProductTestRegistry.Get(model).RequiresSidProvisioning)
            builder.AppendLine($"下一号码：{SidNumberBox.Text.Trim()}");
        if (_currentLogDirectory != null) builder.AppendLine($"测试日志：{_currentLogDirectory}");
        if (passed && _lastProductionTxtPath != null)
        {
            builder.AppendLine().AppendLine(_lastProductionTxtWasNew
                ? $"号码汇总已确认新增：{_lastProductionSerial}"
                : $"号码汇总已存在，未重复写入：{_lastProductionSerial}");
            builder.AppendLine($"累计 TXT：{_lastProductionTxtPath}");
            if (_lastProductionDailyTxtPath != null) builder.AppendLine($"当日 TXT：{_lastProductionDailyTxtPath}");
            if (_lastProductionCsvPath != null) builder.AppendLine($"汇总 CSV：{_lastProductionCsvPath}");
        }
        builder.AppendLine().Append(passed
            ? "请记录设备标签并接入下一台设备。"
            : "请根据失败项目处理；失败设备不得进入下一工序。");
        return builder.ToString();
    }

    private void ClearLogButton_Click(object sender, RoutedEventArgs e) => LogBox.Clear();

    private void ClearTerminalButton_Click(object sender, RoutedEventArgs e)
    {
        _terminal.Clear();
        TerminalBox.Clear();
        CommandBox.Focus();
    }

    /// <summary>
    /// color tints both the title and the icon, while background fills the card. Callers pass hex
    /// colour strings.
    /// </summary>
    private void ResetResult(string title, string subtitle, string icon, string color, string background)
    {
        ResultTitle.Text = title;
        ResultSubtitle.Text = subtitle;
        ResultIcon.Text = icon;
        ResultTitle.Foreground = BrushFrom(color);
        ResultIcon.Foreground = BrushFrom(color);
        ResultCard.Background = BrushFrom(background);
    }

    private void AppendLog(string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}]  {message}";
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// The shell pipeline extracts the EFUSE_SN value, converts it from hex to bytes and strips NUL
    /// characters. The regex wants exactly six digits not followed by a seventh. Failures and
    /// non-matches fall back to a fixed unknown name for each model.
    /// </summary>
    private async Task<string> ResolveDeviceSerialAsync(string model, CancellationToken cancellationToken)
    {
        try
        {
            var result = await ExecuteShellCommandAsync(
                "veltevio-sid | awk '/EFUSE_SN:/{print $2}' | xxd -r -p | tr -d '\\000'; echo",
                TimeSpan.FromSeconds(8),
                cancellationToken);
            var pattern = model == "MS48" ? @"ms48p\d{6}(?!\d)" : @"lps8v2q\d{6}(?!\d)";
            var match = Regex.Match(result.Output, pattern, RegexOptions.IgnoreCase);
            if (match.Success) return match.Value.ToLowerInvariant();
        }
        catch (Exception exception)
        {
            AppendLog($"读取设备序列号失败：{exception.Message}");
        }

        return model == "MS48" ? "ms48_unknown" : "lps8v2_unknown";
    }

    /// <summary>
    /// Only reads an existing identifier and never writes one. If /dev/mtd6 cannot be read, the
    /// shell exits with code 2 and the fallback is used.
    /// </summary>
    private async Task<string> ResolveLegacyDeviceSerialAsync(string model, CancellationToken cancellationToken)
    {
        try
        {
            var result = await ExecuteShellCommandAsync(
                "test -r /dev/mtd6 || exit 2; dd if=/dev/mtd6 bs=1 skip=$((0x908)) count=16 2>/dev/null | tr -cd 'A-Za-z0-9_-'; echo",
                TimeSpan.FromSeconds(8),
                cancellationToken);
            // tr keeps only letters, digits, '_' and '-', and echo adds one newline. From each
            // line, the first run of 7–16 such characters is taken, and the first run that passes
            // IsValidDeviceId is used.
            var identifier = result.Output
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => Regex.Match(line, @"[A-Za-z0-9_-]{7,16}").Value)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value) && IsValidDeviceId(model, value));
            if (!string.IsNullOrWhiteSpace(identifier))
            {
                AppendLog($"读取设备现有身份：{identifier}（{model} 不执行写号）");
                return identifier.ToLowerInvariant();
            }

            AppendLog($"未从 /dev/mtd6 读取到符合 {model} 的现有序列号；不会执行写号");
        }
        catch (Exception exception)
        {
            AppendLog($"读取 {model} 现有序列号失败：{exception.Message}；不会执行写号");
        }

        // The fallback adds the time in seconds, so unknown devices read in different seconds get
        // different names.
        return $"{model.ToLowerInvariant()}_unknown_{DateTime.Now:HHmmss}";
    }
}
