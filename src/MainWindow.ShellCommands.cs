/*
 * Sends operator keystrokes, pasted text and automated test commands to a connected device over
 * serial or SSH, and runs the hardware test checklist. Keyboard and paste handlers turn input into
 * raw bytes for SendRaw, which writes to the open serial port first and otherwise to the SSH shell
 * stream. Scripted commands take the shared _commandLock, install a CommandCapture in
 * _activeCapture under _captureSync, poll its Output for end markers, exit codes or expected text,
 * and send Ctrl+C plus a prompt wait on timeout. RunProfileHardwareTestAsync runs the profile's
 * steps in order, offers one retry of failed items, then writes production records, logs and the
 * final result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using Renci.SshNet;

namespace GatewayProductionTest
{
    public partial class MainWindow : Window
    {
        // ========= 键盘输入处理 =========
        // PreviewKeyDown 负责快捷键和组合键，TextInput 负责普通字符；避免两者重复发送。
        private void CommandBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Ctrl+V and Shift+Insert are caught first and return, so they never reach the
            // Ctrl+letter mapping below; byte 0x16 is never sent for Ctrl+V.
            var modifiers = Keyboard.Modifiers;

            // Ctrl+V / Shift+Insert 粘贴到终端。不能交给 WPF 默认粘贴，否则用户仍然看不到输入。
            if ((modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.V) ||
                (modifiers.HasFlag(ModifierKeys.Shift) && e.Key == Key.Insert))
            {
                SendClipboardToTerminal();
                e.Handled = true;
                return;
            }

            // Editing and cursor keys become single control bytes or VT-style escape sequences
            // (ESC [ A for Up and so on); any other key yields null and is left to TextInput.
            byte[]? special = e.Key switch
            {
                Key.Enter => new byte[] { (byte)'\r' },
                Key.Space => new byte[] { (byte)' ' },
                Key.Tab => new byte[] { 0x09 },
                Key.Back => new byte[] { 0x08 },
                Key.Up => Encoding.ASCII.GetBytes("\x1b[A"),
                Key.Down => Encoding.ASCII.GetBytes("\x1b[B"),
                Key.Right => Encoding.ASCII.GetBytes("\x1b[C"),
                Key.Left => Encoding.ASCII.GetBytes("\x1b[D"),
                Key.Home => Encoding.ASCII.GetBytes("\x1b[H"),
                Key.End => Encoding.ASCII.GetBytes("\x1b[F"),
                Key.Delete => Encoding.ASCII.GetBytes("\x1b[3~"),
                _ => null
            };

            // Ctrl+A..Z 映射为控制字符 0x01..0x1A。
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // This relies on Key.A..Key.Z being contiguous in the enum: Ctrl+C gives C - A + 1
                // = 3, the interrupt byte that the command methods also send. A Ctrl+letter
                // replaces whatever the table chose.
                if (e.Key >= Key.A && e.Key <= Key.Z)
                {
                    special = new[] { (byte)(e.Key - Key.A + 1) };
                }
            }

            // Only handled keys are marked Handled, so plain characters still raise TextInput.
            if (special != null)
            {
                SendRaw(special);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Typed characters are sent as UTF-8 and the box is cleared each time, so it never holds
        /// text; what the operator sees comes from the device's echo in the terminal view.
        /// </summary>
        private void CommandBox_TextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Text))
            {
                SendRaw(Encoding.UTF8.GetBytes(e.Text));
            }
            CommandBox.Clear();
            e.Handled = true;
        }

        private void PasteButton_Click(object sender, RoutedEventArgs e)
        {
            SendClipboardToTerminal();
            CommandBox.Focus();
        }

        /// <summary>
        /// CancelCommand stops WPF from inserting the pasted text into the box; only Unicode text
        /// is forwarded, and other formats are dropped.
        /// </summary>
        private void CommandBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                var text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
                if (!string.IsNullOrEmpty(text))
                {
                    SendRaw(Encoding.UTF8.GetBytes(text));
                }
            }
            e.CancelCommand();
            CommandBox.Clear();
        }

        /// <summary>
        /// Clipboard reads happen on the UI thread; with no text on the clipboard nothing is sent
        /// and nothing is logged.
        /// </summary>
        private void SendClipboardToTerminal()
        {
            if (System.Windows.Clipboard.ContainsText())
            {
                SendRaw(Encoding.UTF8.GetBytes(System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.UnicodeText)));
            }
        }

        /// <summary>
        /// Serial takes priority over SSH when both are open. Write errors are logged and never
        /// thrown, so callers such as the Ctrl+C sends in the command methods continue even if the
        /// link has dropped.
        /// </summary>
        private void SendRaw(byte[] bytes)
        {
            try
            {
                if (_serialPort?.IsOpen == true)
                {
                    _serialPort.Write(bytes, 0, bytes.Length);
                    return;
                }
                if (_sshShell?.CanWrite == true)
                {
                    _sshShell.Write(bytes, 0, bytes.Length);
                    // Flush pushes the bytes out at once, so a short keystroke is not held in the
                    // SSH stream's buffer.
                    _sshShell.Flush();
                    return;
                }
                AppendLog("键盘输入失败：尚未连接设备");
            }
            catch (Exception ex)
            {
                AppendLog("终端发送失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Marker protocol used for SSH and for the serial models that keep it: the command runs in
        /// a subshell between a begin line and a done line that carries its exit code.
        /// </summary>
        private async Task<ShellCommandResult> ExecuteShellCommandAsync(string command, TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (UseOpenWrtSerialProtocol())
            {
                return await ExecuteOpenWrtSerialCommandAsync(command, timeout, cancellationToken);
            }
            // _commandLock allows one scripted command at a time; it is taken before the try, so
            // the finally releases it only after a successful wait.
            await _commandLock.WaitAsync(cancellationToken);
            // A new GUID per call keeps output left over from an earlier command from matching
            // this command's marker.
            string marker = $"__GPT_DONE_{Guid.NewGuid():N}__";
            string beginMarker = marker.Replace("__GPT_DONE_", "__GPT_BEGIN_", StringComparison.Ordinal);
            var capture = new CommandCapture(marker);
            try
            {
                lock (_captureSync)
                {
                    _activeCapture = capture;
                }

                // The marker is "__GPT_DONE_" plus 32 hex digits plus "__"; this slice keeps just
                // the hex id.
                string id = marker["__GPT_DONE_".Length..^2];
                // The id is passed as a printf argument, so the shell's echo of this line shows
                // "__GPT_DONE_%s__" rather than the full marker; only printf's real output
                // contains it. The trailing \r acts as Enter.
                var script = $"printf '\\n__GPT_BEGIN_%s__\\n' '{id}'; ( {command} ); __gpt_rc=$?; printf '\\n__GPT_DONE_%s__:%s\\n' '{id}' \"$__gpt_rc\"\r";
                SendRaw(Encoding.UTF8.GetBytes(script));

                string output;
                try
                {
                    // WaitAsync throws TimeoutException when the timeout ends first; cancellation
                    // surfaces as an exception and still runs the finally.
                    output = await capture.Completion.Task.WaitAsync(timeout, cancellationToken);
                }
                catch (TimeoutException)
                {
                    // Byte 3 is Ctrl+C; waiting for the prompt afterwards gives the next command
                    // an idle shell. The partial output is still returned.
                    SendRaw(new byte[] { 3 });
                    await WaitForPromptAfterInterruptAsync(capture, cancellationToken, 0);
                    return new ShellCommandResult(false, -1, CleanCapturedOutput(capture.Output, beginMarker, marker), "等待命令完成超时");
                }

                // The exit code is the digits after "marker:", e.g. "__GPT_DONE_<id>__:2" gives 2,
                // a failed result with the message for exit code 2.
                var match = Regex.Match(output, Regex.Escape(marker) + @":(?<code>\d+)");
                if (!match.Success)
                {
                    return new ShellCommandResult(false, -1, CleanCapturedOutput(output, beginMarker, marker), "未收到命令退出码");
                }

                int exitCode = int.Parse(match.Groups["code"].Value);
                string cleanOutput = CleanCapturedOutput(output, beginMarker, marker);

                return new ShellCommandResult(exitCode == 0, exitCode, cleanOutput, exitCode == 0 ? null : $"退出码 {exitCode}");
            }
            finally
            {
                // The field is cleared only if it still holds this call's capture, so a capture
                // installed by another caller is not removed.
                lock (_captureSync)
                {
                    if (ReferenceEquals(_activeCapture, capture))
                    {
                        _activeCapture = null;
                    }
                }
                _commandLock.Release();
            }
        }

        /// <summary>
        /// Example: raw "…__GPT_BEGIN_x__\nhi\r\n__GPT_DONE_x__:0\n" is cut after the begin marker
        /// and before the done marker, leaving "\nhi\n", which becomes "hi". If a marker is
        /// missing, that side is not cut.
        /// </summary>
        private static string CleanCapturedOutput(string raw, string beginMarker, string endMarker)
        {
            int begin = raw.IndexOf(beginMarker, StringComparison.Ordinal);
            if (begin >= 0)
            {
                raw = raw[(begin + beginMarker.Length)..];
            }
            // The end marker is searched only in the text after the begin marker, so the end
            // marker's name in the echoed command line before it is skipped.
            int end = raw.IndexOf(endMarker, StringComparison.Ordinal);
            if (end >= 0)
            {
                raw = raw[..end];
            }

            // ANSI sequences are removed with the LogAnsiSequence pattern, then CRLF and lone CR
            // become LF before the outer blank lines are trimmed.
            raw = LogAnsiSequence.Replace(raw, string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            return raw.Trim('\n').Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// Like ExecuteShellCommandAsync, but it also succeeds if expectedText appears while the
        /// command is still running; the command is then stopped with Ctrl+C.
        /// </summary>
        private async Task<ShellCommandResult> ExecuteInteractiveShellCommandAsync(string command, TimeSpan timeout, string expectedText, CancellationToken cancellationToken)
        {
            if (UseOpenWrtSerialProtocol())
            {
                return await ExecuteOpenWrtSerialInteractiveCommandAsync(command, timeout, expectedText, cancellationToken);
            }
            await _commandLock.WaitAsync(cancellationToken);
            string marker = $"__GPT_DONE_{Guid.NewGuid():N}__";
            string beginMarker = marker.Replace("__GPT_DONE_", "__GPT_BEGIN_", StringComparison.Ordinal);
            var capture = new CommandCapture(marker);
            try
            {
                lock (_captureSync)
                {
                    _activeCapture = capture;
                }
                string id = marker["__GPT_DONE_".Length..^2];
                string script = $"printf '\\n__GPT_BEGIN_%s__\\n' '{id}'; ( {command} ); __gpt_rc=$?; printf '\\n__GPT_DONE_%s__:%s\\n' '{id}' \"$__gpt_rc\"\r";
                SendRaw(Encoding.UTF8.GetBytes(script));

                // Polling every 100 ms ends at the deadline, on completion, or once expectedText
                // appears anywhere in the raw capture, matched without regard to case.
                var deadline = DateTime.UtcNow + timeout;
                while (DateTime.UtcNow < deadline && !capture.Completion.Task.IsCompleted &&
                       !capture.Output.Contains(expectedText, StringComparison.OrdinalIgnoreCase))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await Task.Delay(100, cancellationToken);
                }

                // If the command finished on its own, the expected text is checked in the cleaned
                // output, between the markers.
                if (capture.Completion.Task.IsCompleted)
                {
                    string completedLater = await capture.Completion.Task;
                    var doneMatch = Regex.Match(completedLater, Regex.Escape(marker) + @":(?<code>\d+)");
                    int exitCode = doneMatch.Success ? int.Parse(doneMatch.Groups["code"].Value) : -1;
                    string cleanOutput = CleanCapturedOutput(completedLater, beginMarker, marker);
                    // Success needs all three: a parsed done marker, exit code 0, and the expected
                    // text. For example, rc 0 without the text fails with the message for exit
                    // code 0.
                    bool success = doneMatch.Success && exitCode == 0 &&
                                   cleanOutput.Contains(expectedText, StringComparison.OrdinalIgnoreCase);
                    return new ShellCommandResult(
                        success,
                        exitCode,
                        cleanOutput,
                        success ? null : $"退出码 {exitCode}");
                }

                // The command is still running, either because the text was seen or because time
                // ran out, so it is interrupted before the result is judged.
                SendRaw(new byte[] { 3 });
                await WaitForPromptAfterInterruptAsync(capture, cancellationToken, 0);
                {
                    string cleanOutput = CleanCapturedOutput(capture.Output, beginMarker, marker);
                    // Here a match in the cleaned output is reported as exit code 0, even though
                    // the command was interrupted and never printed one.
                    return cleanOutput.Contains(expectedText, StringComparison.OrdinalIgnoreCase)
                        ? new ShellCommandResult(true, 0, cleanOutput, null)
                        : new ShellCommandResult(false, -1, cleanOutput, $"等待预期输出“{expectedText}”超时");
                }
            }
            finally
            {
                lock (_captureSync)
                {
                    if (ReferenceEquals(_activeCapture, capture))
                    {
                        _activeCapture = null;
                    }
                }
                _commandLock.Release();
            }
        }

        /// <summary>
        /// SSH always returns false here, since the serial port must be open; for serial, every
        /// model except LPS8V2 and MS48 uses the OpenWrt path.
        /// </summary>
        private bool UseOpenWrtSerialProtocol()
        {
            // SSH 保留 marker 协议；ttyS0 的 OpenWrt 会回显命令并用 > 续行提示符。
            // 串口下 LPS8V2 与 MS48 保留 marker 协议，其余型号通过 OpenWrt shell 执行。
            return _serialPort?.IsOpen == true && SelectedText(ProductModelBox) is not ("LPS8V2" or "MS48");
        }

        /// <summary>
        /// Example: 50 bytes go out as 24, 24 and 2 bytes, with a 4 ms delay after each of the
        /// first two chunks and none after the last.
        /// </summary>
        private async Task SendSerialPacedAsync(string text, CancellationToken cancellationToken)
        {
            // 较小分包和短延时降低 OpenWrt tty 行缓冲导致的空格漏写风险。
            var bytes = Encoding.UTF8.GetBytes(text);
            for (int offset = 0; offset < bytes.Length; offset += 24)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int count = Math.Min(24, bytes.Length - offset);
                _serialPort!.Write(bytes, offset, count);
                if (offset + count < bytes.Length)
                {
                    await Task.Delay(4, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Line breaks become spaces, so the whole command reaches the tty as one line ended by the
        /// single \r added later. An embedded newline would act as Enter partway through.
        /// </summary>
        private static string NormalizeOpenWrtCommand(string command)
        {
            return command.Replace("\r\n", " ", StringComparison.Ordinal).Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        /// <summary>
        /// Unlike CleanCapturedOutput, nothing is cut here: the echoed command line, the
        /// APP_COMMAND_RC line and any prompt text all stay in the result.
        /// </summary>
        private static string CleanOpenWrtCapture(string raw)
        {
            var text = LogAnsiSequence.Replace(raw, string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim('\n');
            return text.Replace("\n", Environment.NewLine, StringComparison.Ordinal);
        }

        private async Task<ShellCommandResult> ExecuteOpenWrtSerialCommandAsync(string command, TimeSpan timeout, CancellationToken cancellationToken)
        {
            await _commandLock.WaitAsync(cancellationToken);
            // This pattern matches an OpenWrt root prompt ending a line, e.g. "root@host:/#".
            var prompt = new Regex(@"(?m)root@[^\r\n]*:[^\r\n]*#\s*$", RegexOptions.Compiled);
            string normalized = NormalizeOpenWrtCommand(command);
            // The command runs from / in a subshell, so a cd or exit inside it cannot change the
            // interactive shell; its status is echoed on a separate line.
            string wrapped = $"cd /; ( {normalized} ); app_rc=$?; echo APP_COMMAND_RC=$app_rc";
            // The echoed command line contains "APP_COMMAND_RC=$app_rc", which fails this pattern
            // because it does not start the line and "$app_rc" is not digits. Only the real echo
            // output matches.
            var exitPattern = new Regex(@"(?m)^APP_COMMAND_RC=(?<code>\d+)\s*$", RegexOptions.Compiled);
            var capture = new CommandCapture($"__unused_{Guid.NewGuid():N}__");
            try
            {
                lock (_captureSync)
                {
                    // With no capture installed for 160 ms, serial data arriving in that window
                    // goes into no capture, so late output from the previous command is not
                    // attributed to this one.
                    _activeCapture = null;
                }
                await Task.Delay(160, cancellationToken);
                lock (_captureSync)
                {
                    _activeCapture = capture;
                }

                await SendSerialPacedAsync(wrapped + "\r", cancellationToken);
                var deadline = DateTime.UtcNow + timeout;
                // Polling every 80 ms ends when a full APP_COMMAND_RC line appears or the timeout
                // passes.
                while (DateTime.UtcNow < deadline && !exitPattern.IsMatch(capture.Output))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await Task.Delay(80, cancellationToken);
                }
                var match = exitPattern.Match(capture.Output);
                if (!match.Success)
                {
                    // The prompt search starts at the length recorded before Ctrl+C, so an earlier
                    // prompt in the capture cannot end the wait at once.
                    int interruptStart = capture.Output.Length;
                    SendRaw(new byte[] { 3 });
                    await WaitForPromptAfterInterruptAsync(capture, cancellationToken, interruptStart);
                    return new ShellCommandResult(false, -1, CleanOpenWrtCapture(capture.Output), "等待 APP_COMMAND_RC 退出码超时");
                }

                // The output is taken before the prompt wait, so prompt text that arrives later is
                // left out of the result.
                string cleanOutput = CleanOpenWrtCapture(capture.Output);
                // 退出码可能先于最终提示符进入串口数据；证据必须截至本次 wrapper。
                var interruptDeadline = DateTime.UtcNow + TimeSpan.FromSeconds(3);
                // The prompt is searched only from the RC line onward, for up to 3 s, so the shell
                // is back at its prompt before the lock is released; if no prompt arrives, the
                // result stands anyway.
                while (DateTime.UtcNow < interruptDeadline)
                {
                    if (prompt.IsMatch(capture.Output[match.Index..]))
                    {
                        break;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    await Task.Delay(60, cancellationToken);
                }

                int exitCode = int.Parse(match.Groups["code"].Value);
                return new ShellCommandResult(exitCode == 0, exitCode, cleanOutput, exitCode == 0 ? null : $"退出码 {exitCode}");
            }
            finally
            {
                lock (_captureSync)
                {
                    _activeCapture = null;
                }
                _commandLock.Release();
            }
        }

        /// <summary>
        /// No wrapper and no exit code: success means only that expectedText was seen before the
        /// timeout. The command is always sent Ctrl+C, so one that keeps running is stopped before
        /// the lock is released.
        /// </summary>
        private async Task<ShellCommandResult> ExecuteOpenWrtSerialInteractiveCommandAsync(string command, TimeSpan timeout, string expectedText, CancellationToken cancellationToken)
        {
            await _commandLock.WaitAsync(cancellationToken);
            string normalized = "cd /; " + NormalizeOpenWrtCommand(command);
            var capture = new CommandCapture($"__unused_{Guid.NewGuid():N}__");
            try
            {
                // Same 160 ms gap with no active capture as in ExecuteOpenWrtSerialCommandAsync,
                // so output from the previous command is not captured.
                lock (_captureSync) { _activeCapture = null; }
                await Task.Delay(160, cancellationToken);
                lock (_captureSync) { _activeCapture = capture; }
                await SendSerialPacedAsync(normalized + "\r", cancellationToken);
                var deadline = DateTime.UtcNow + timeout;
                while (DateTime.UtcNow < deadline && !capture.Output.Contains(expectedText, StringComparison.OrdinalIgnoreCase))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await Task.Delay(80, cancellationToken);
                }
                // found is taken before the interrupt, so text that arrives after the timeout does
                // not count.
                bool found = capture.Output.Contains(expectedText, StringComparison.OrdinalIgnoreCase);
                int interruptStart = capture.Output.Length;
                SendRaw(new byte[] { 3 });
                await WaitForPromptAfterInterruptAsync(capture, cancellationToken, interruptStart);
                string cleanOutput = CleanOpenWrtCapture(capture.Output);
                return found ? new ShellCommandResult(true, 0, cleanOutput, null)
                             : new ShellCommandResult(false, -1, cleanOutput, $"等待预期输出“{expectedText}”超时");
            }
            finally
            {
                lock (_captureSync) { _activeCapture = null; }
                _commandLock.Release();
            }
        }

        // 中断长探针后等提示符/空闲；不修改探针返回值。
        private async Task WaitForPromptAfterInterruptAsync(CommandCapture capture, CancellationToken cancellationToken, int searchFrom = 0)
        {
            // The wait returns once a prompt-like line has been seen and the output has stopped
            // growing for 400 ms; after 4 s it gives up without an error.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(4);
            bool promptFound = false;
            int lastLength = -1;
            var quietSince = DateTime.UtcNow;
            // 中断提示符只需要判断最后一行是否回到 shell prompt；仅扫描尾部，
            // 避免外部磁盘遍历的大日志导致每 80 ms 对整段终端文本做正则而拖慢测试时间。
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string raw = capture.Output;
                // Only text after searchFrom, and at most its last 200 characters, is scanned. If
                // searchFrom is at or past the end, the tail is empty and cannot match.
                string tail = searchFrom >= raw.Length ? string.Empty : raw[searchFrom..];
                if (tail.Length > 200)
                {
                    tail = tail[^200..];
                }
                // An OpenWrt root prompt or any line ending in # or $ at the end of the tail
                // counts. Once seen, promptFound stays true even if more text follows.
                if (Regex.IsMatch(tail, @"(?m)(?:root@[^\r\n]*:[^\r\n]*#|[^\r\n]*[#$])\s*$"))
                {
                    promptFound = true;
                }
                // Quiet time is measured by the capture's length not changing between 80 ms polls,
                // so any new byte restarts the 400 ms window.
                if (raw.Length != lastLength)
                {
                    lastLength = raw.Length;
                    quietSince = DateTime.UtcNow;
                }
                if (promptFound && DateTime.UtcNow - quietSince >= TimeSpan.FromMilliseconds(400))
                {
                    return;
                }
                await Task.Delay(80, cancellationToken);
            }
        }

        /// <summary>
        /// Writes a labelled block to the shared terminal buffer, with the test name, the command,
        /// its output or a no-output note, and the PASS/FAIL line. It then copies the whole buffer
        /// into TerminalBox and scrolls to the end.
        /// </summary>
        private void AppendAutomationTranscript(string name, string command, ShellCommandResult result)
        {
            var builder = new StringBuilder()
                .AppendLine()
                .AppendLine($"[自动测试] {name}")
                .AppendLine($"> {command}");
            if (string.IsNullOrWhiteSpace(result.Output))
            {
                builder.AppendLine("（设备无输出）");
            }
            else
            {
                builder.AppendLine(result.Output);
            }
            builder.AppendLine($"结果：{(result.Success ? "PASS" : "FAIL")}  退出码：{result.ExitCode}");
            _terminal.Write(builder.ToString());
            TerminalBox.Text = _terminal.Text;
            TerminalBox.CaretIndex = TerminalBox.Text.Length;
            TerminalBox.ScrollToEnd();
        }

        // ================= 硬件测试：单项清单 + 失败项单次重测 =================
        private async Task RunProfileHardwareTestAsync(ProductTests.IProductTestProfile profile, string versionType, System.Diagnostics.Stopwatch stopwatch, CancellationToken cancellationToken, bool allowRetry = true, IReadOnlyList<ProductTests.ITestStep>? stepsOverride = null)
        {
            // Precondition: TestItems index i corresponds to steps[i]; the retry uses TestItems
            // indexes directly as step indexes.
            var context = new MainWindowTestContext(this);
            var steps = stepsOverride ?? profile.GetHardwareSteps(versionType);
            // This one set is shared by the first pass and the retry, so RunProfileStepAsync sees
            // the names of steps that have passed so far.
            var passedStepNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool overallPass = true;

            for (int i = 0; i < steps.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Steps run in list order and each is awaited before the next. A false result
                // clears overallPass, but the loop continues through all steps.
                bool stepResult = await RunProfileStepAsync(context, steps, i, passedStepNames, cancellationToken);
                overallPass &= stepResult;
                TestProgress.Value = i + 1;
                // The displayed total is TestItems.Count, not steps.Count.
                ProgressText.Text = $"{i + 1} / {TestItems.Count}";
            }

            // Failed items are chosen by their StatusText, not by the step results; items in
            // neither PASS nor FAIL are not listed.
            TestItem[] failed = TestItems.Where(item => item.StatusText == "FAIL").ToArray();
            string failedSummary = failed.Length == 0
                ? string.Empty
                : string.Join(Environment.NewLine, failed.Select(item => "• " + item.Name + "：" + item.Value));
            // The operator is asked at most once per run; the retry is not offered again after it.
            if (!overallPass && allowRetry)
            {
                string failedNames = string.Join("、", failed.Select(item => item.Name));
                var retryChoice = MessageBox.Show(
                    this,
                    $"{profile.Model} 硬件测试未通过。\n\n失败项目：\n{failedSummary}\n\n{(failed.Length == 1 ? $"是否仅重新测试一次“{failedNames}”？" : $"是否仅重新测试一次以下 {failed.Length} 个失败项目？")}\n其他已通过项目不会重复测试。",
                    failed.Length == 1 ? failedNames + " 测试失败" : "部分项目测试失败",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (retryChoice == MessageBoxResult.Yes)
                {
                    // All failed items are reset before any is rerun, so the display shows them as
                    // pending together.
                    int[] failedIndexes = TestItems
                        .Select((item, index) => new { item, index })
                        .Where(x => x.item.StatusText == "FAIL")
                        .Select(x => x.index)
                        .ToArray();
                    AppendLog("操作员选择单项重测：" + string.Join("、", failedIndexes.Select(i => TestItems[i].Name)));
                    foreach (int failedIndex in failedIndexes)
                    {
                        TestItems[failedIndex].Reset();
                    }
                    foreach (int index in failedIndexes)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await RunProfileStepAsync(context, steps, index, passedStepNames, cancellationToken);
                        // During the retry, progress is the number of PASS items. Example: 10
                        // items, 8 passed first time; one retried pass makes it 9 / 10.
                        TestProgress.Value = TestItems.Count(item => item.StatusText == "PASS");
                        ProgressText.Text = $"{(int)TestProgress.Value} / {TestItems.Count}";
                    }
                    // After the retry, the run passes only if every item reads PASS.
                    overallPass = TestItems.All(item => item.StatusText == "PASS");
                    failed = TestItems.Where(item => item.StatusText == "FAIL").ToArray();
                    failedSummary = failed.Length == 0
                        ? string.Empty
                        : string.Join(Environment.NewLine, failed.Select(item => "• " + item.Name + "：" + item.Value));
                    AppendLog("单项重测完成：" + (overallPass ? "PASS" : "仍有失败项目"));
                }
                else
                {
                    AppendLog("操作员放弃重新测试");
                }
            }

            stopwatch.Stop();
            DurationText.Text = $"{stopwatch.Elapsed.TotalSeconds:F1} 秒";
            if (overallPass)
            {
                // 硬件全部通过后立即记录生产汇总；若写入失败则结果不能判为 PASS。
                if (!AppendProductionTxt(profile.Model) || !AppendProductionSummary(profile.Model, "PASS"))
                {
                    // AppendProductionTxt is called first and short-circuits: if it fails, no PASS
                    // summary is written, and the FAIL record below is added instead. If only the
                    // summary write fails, the FAIL record is also attempted.
                    overallPass = false;
                    failedSummary = "• 生产汇总：sn_mac.txt 或 production-summary.csv 写入失败，身份字段不完整";
                }
            }

            if (overallPass)
            {
                ResetResult("PASS", profile.Model + " 硬件测试通过", "✓", "#168665", "#ECF8F3");
            }
            else
            {
                ResetResult("FAIL", "存在未通过的硬件项目", "×", "#C44F4F", "#FBEFEF");
            }
            // 失败记录写入失败不打断测试。
            if (!overallPass)
            {
                // The FAIL summary's return value is ignored, so a failed write does not change
                // the result.
                AppendProductionSummary(profile.Model, "FAIL");
            }

            AppendLog($"{profile.Model} 硬件测试完成：{(overallPass ? "PASS" : "FAIL")}，耗时 {stopwatch.Elapsed.TotalSeconds:F1} 秒");
            _testLogWriter?.WriteLine("============================================================");
            _testLogWriter?.WriteLine($"最终结果   : {(overallPass ? "PASS" : "FAIL")}");
            _testLogWriter?.WriteLine($"测试耗时   : {stopwatch.Elapsed.TotalSeconds:F1} 秒");
            _testLogWriter?.WriteLine("============================================================");
            // The log writer's closing lines and the saved transcript come after the result is
            // decided and before the next-device prompt.
            SaveTerminalTranscript();
            StatusBarText.Text = overallPass ? "测试完成：PASS" : "测试完成：FAIL（请查看失败项目）";

            string resultMessage = BuildFinalResultMessage(profile.Model, overallPass, failedSummary, stopwatch.Elapsed.TotalSeconds);
            // The recent raw serial buffer is cleared under _captureSync, the same lock that
            // guards the active capture, before the dialog asks about the next device. Its answer
            // is stored in _continueNextDevice.
            lock (_captureSync)
            {
                _recentRawSerial.Clear();
            }
            // 等最终 PASS/FAIL 记录完成以后询问下一台。
            _continueNextDevice = ShowNextDeviceDialog(resultMessage, overallPass ? "生产测试通过" : "生产测试不通过");
        }
    }
}
