/*
 * Decides when a device on the serial console is ready for hardware testing by repeatedly reading
 * the shared text buffer _recentRawSerial, always under the _captureSync lock.
 * EnsureSerialShellReadyAsync follows the boot from bootloader to kernel to late OpenWrt output,
 * and stays silent until it is allowed to send carriage returns. From there it either logs in (two
 * models) or checks uptime and prompt stability, then hands off to WaitForOpenWrtBootReadyAsync
 * for storage, serial-quiet and service checks. WaitForAnyAsync is the polling primitive: it
 * returns the matched regex's pattern text, and callers compare that with each pattern's
 * ToString(). Callers clear the buffer before sending input so that old output cannot satisfy the
 * next wait.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace GatewayProductionTest
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true once a usable root shell is confirmed, and false if the port is not open,
        /// the deadline passes, a prompt confirmation times out or login fails on the second
        /// attempt. Cancellation throws rather than returning false.
        /// </summary>
        private async Task<bool> EnsureSerialShellReadyAsync(TimeSpan timeout, CancellationToken cancellationToken, string? model = null, bool passiveBootObservation = false)
        {
            if (_serialPort?.IsOpen != true) return false;

            // Only these two model names take the login path; a null or any other model is treated
            // as an OpenWrt image with a shell that needs no login.
            var requiresLogin = model is "LPS8V2" or "MS48";
            // A blank user box falls back to root; the password is sent exactly as typed, even if
            // empty.
            var user = string.IsNullOrWhiteSpace(SerialUserBox.Text) ? "root" : SerialUserBox.Text.Trim();
            var password = SerialPasswordBox.Password;
            var deadline = DateTime.UtcNow + timeout;
            var loginAttempts = 0;
            var ubootObserved = false;
            var linuxKernelObserved = false;
            DateTime? linuxKernelStartedAt = null;
            // Multiline mode, so any buffered line ending in # or $ plus trailing whitespace
            // counts as a shell prompt, for example "root@host:~# ".
            var shellPrompt = new Regex(@"(?m)[^\r\n]*[#$]\s*$", RegexOptions.Compiled);
            var loginPrompt = new Regex(@"(?im)login:\s*$", RegexOptions.Compiled);
            var passwordPrompt = new Regex(@"(?im)password:\s*$", RegexOptions.Compiled);
            var loginIncorrect = new Regex(@"(?im)login incorrect", RegexOptions.Compiled);
            var openWrtLateBootMarker = new Regex(@"(?im)ratelimiting", RegexOptions.Compiled);
            var openWrtConsoleReady = new Regex(@"(?im)(please\s+press\s+enter\s+to\s+activate\s+this\s+console|procd:\s*-\s*init complete\s*-)", RegexOptions.Compiled);
            var linuxKernelMarker = new Regex(@"(?im)(starting kernel|booting linux|linux version)", RegexOptions.Compiled);
            var ubootMarker = new Regex(@"(?im)(dr_boot>|u-boot|\bSPL\b|hit any key|stop autoboot|autobooting)", RegexOptions.Compiled);
            // MaxValue keeps Enter disabled until a late-boot marker is seen or the 90-second
            // fallback below sets this to the current time.
            var enterAllowedFrom = DateTime.MaxValue;
            // MinValue lets the first Enter go out on the very first pass after sending is
            // allowed.
            var lastEnter = DateTime.MinValue;
            var ubootNoticeWritten = false;

            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string startup;
                // These substring checks scan the whole accumulated buffer every pass, independent
                // of which pattern WaitForAnyAsync reports later.
                lock (_captureSync) startup = _recentRawSerial.ToString();
                if (startup.Contains("dr_boot>", StringComparison.Ordinal)
                    || startup.Contains("U-Boot", StringComparison.OrdinalIgnoreCase)
                    || startup.Contains("SPL", StringComparison.OrdinalIgnoreCase)
                    || startup.Contains("Hit any key", StringComparison.OrdinalIgnoreCase)
                    || startup.Contains("stop autoboot", StringComparison.OrdinalIgnoreCase)
                    || startup.Contains("Autobooting", StringComparison.OrdinalIgnoreCase))
                {
                    ubootObserved = true;
                }
                // Only the first kernel sighting records the start time that the 90-second
                // fallback is measured from.
                if ((startup.Contains("Starting kernel", StringComparison.OrdinalIgnoreCase)
                        || startup.Contains("Booting Linux", StringComparison.OrdinalIgnoreCase)
                        || startup.Contains("Linux version", StringComparison.OrdinalIgnoreCase))
                    && !linuxKernelObserved)
                {
                    linuxKernelObserved = true;
                    linuxKernelStartedAt = DateTime.UtcNow;
                    StatusBarText.Text = "已越过 U-Boot，静默等待 Linux 启动完成…";
                }

                // While the bootloader is seen but no kernel yet, nothing is sent; the log notice
                // is written only once per call.
                if (ubootObserved && !linuxKernelObserved)
                {
                    StatusBarText.Text = "检测到 U-Boot，保持静默，等待 Linux 内核启动…";
                    if (!ubootNoticeWritten)
                    {
                        AppendLog("检测到下一台处于 U-Boot 阶段：程序保持静默，不发送回车或任何按键。");
                        ubootNoticeWritten = true;
                    }
                }
                if (linuxKernelObserved)
                {
                    if (openWrtLateBootMarker.IsMatch(startup) || openWrtConsoleReady.IsMatch(startup))
                    {
                        // Clearing drops the marker so it is not found again, while
                        // enterAllowedFrom stays set. The prompts produced by the following Enters
                        // are then matched against fresh output.
                        lock (_captureSync) _recentRawSerial.Clear();
                        StatusBarText.Text = "检测到 OpenWrt 启动末段…";
                        enterAllowedFrom = DateTime.UtcNow;
                    }
                }
                // Fallback: 90 seconds after the kernel was first seen, Enter is allowed even if
                // no late-boot marker appeared.
                if (linuxKernelObserved && linuxKernelStartedAt.HasValue && DateTime.UtcNow - linuxKernelStartedAt.Value >= TimeSpan.FromSeconds(90))
                {
                    enterAllowedFrom = DateTime.UtcNow;
                }
                // At most one carriage return every 3 seconds. The wait below lasts 3.2 seconds,
                // so this is roughly one per loop pass.
                if (DateTime.UtcNow >= enterAllowedFrom && DateTime.UtcNow - lastEnter >= TimeSpan.FromSeconds(3))
                {
                    SendRaw(new[] { (byte)13 });
                    lastEnter = DateTime.UtcNow;
                }

                // Pattern order matters: WaitForAnyAsync returns the first pattern in this list
                // that matches. A prompt already in the buffer therefore wins over a kernel or
                // bootloader marker that is also present.
                var waiting = await WaitForAnyAsync(TimeSpan.FromSeconds(3.2), shellPrompt, loginPrompt, linuxKernelMarker, openWrtLateBootMarker, openWrtConsoleReady, ubootMarker);
                // A null result (timeout) matches none of these comparisons and falls through to
                // the final else branch.
                if (waiting == linuxKernelMarker.ToString())
                {
                    linuxKernelObserved = true;
                    linuxKernelStartedAt ??= DateTime.UtcNow;
                    StatusBarText.Text = "已越过 U-Boot，静默等待 Linux 启动完成…";
                }
                else if (waiting == ubootMarker.ToString())
                {
                    ubootObserved = true;
                    StatusBarText.Text = "检测到 U-Boot，保持静默，等待 Linux 内核启动…";
                    if (!ubootNoticeWritten)
                    {
                        AppendLog("检测到下一台处于 U-Boot 阶段：程序保持静默，不发送回车或任何按键。");
                        ubootNoticeWritten = true;
                    }
                }
                else if (waiting == openWrtLateBootMarker.ToString() || waiting == openWrtConsoleReady.ToString())
                {
                    linuxKernelObserved = true;
                    linuxKernelStartedAt ??= DateTime.UtcNow;
                    // Still silent. Interrupt only at the later OpenWrt stage.
                    StatusBarText.Text = "检测到 OpenWrt 启动末段…";
                    enterAllowedFrom = DateTime.UtcNow;
                }
                else if (waiting == shellPrompt.ToString())
                {
                    linuxKernelObserved = true;
                    linuxKernelStartedAt ??= DateTime.UtcNow;
                    // Login-free images: require 70 seconds of uptime, confirm the prompt twice,
                    // then run the full readiness checks.
                    if (!requiresLogin)
                    {
                        StatusBarText.Text = "确认 OpenWrt 已运行满 70 秒…";
                        if (!await WaitForOpenWrtMinimumUptimeAsync(70, cancellationToken)) return false;
                        StatusBarText.Text = "确认 OpenWrt Root 提示符…";
                        // Require the prompt to survive two idle returns; one early
                        // prompt from a partially initialized image is not ready.
                        for (var confirm = 1; confirm <= 2; confirm++)
                        {
                            lock (_captureSync) _recentRawSerial.Clear();
                            // A harmless command whose only purpose is to produce a fresh prompt
                            // on a buffer that was just cleared.
                            SendRaw(Encoding.ASCII.GetBytes("cd ~\r"));
                            // A missing prompt here ends the whole call with false instead of
                            // going back to the outer loop.
                            if (await WaitForAnyAsync(TimeSpan.FromSeconds(8), shellPrompt) != shellPrompt.ToString())
                                return false;
                        }
                        return await WaitForOpenWrtBootReadyAsync(model, cancellationToken, TimeSpan.FromSeconds(90));
                    }

                    // A login-model device already showing a prompt is accepted only if the shell
                    // runs as uid 0. Otherwise the loop keeps waiting.
                    var probe = await ExecuteShellCommandAsync("test \"$(id -u)\" = 0 && echo SHELL_READY", TimeSpan.FromSeconds(6), cancellationToken);
                    if (probe.Success && probe.Output.Contains("SHELL_READY", StringComparison.Ordinal)) return true;
                    StatusBarText.Text = "等待设备启动并出现串口登录提示…";
                }
                else
                {
                    if (waiting == loginPrompt.ToString() && requiresLogin)
                    {
                        linuxKernelObserved = true;
                        linuxKernelStartedAt ??= DateTime.UtcNow;
                        // The pre-increment shows the current attempt number. loginAttempts lives
                        // across loop passes, so there are at most two login tries per call.
                        StatusBarText.Text = $"正在进行串口登录（第 {++loginAttempts}/2 次）…";
                        lock (_captureSync) _recentRawSerial.Clear();
                        SendRaw(Encoding.UTF8.GetBytes(user + "\r"));
                        // A reply of login incorrect, a repeated login prompt or a 6-second
                        // timeout all count as a failed attempt.
                        if (await WaitForAnyAsync(TimeSpan.FromSeconds(6), passwordPrompt, loginIncorrect, loginPrompt) != passwordPrompt.ToString())
                        {
                            if (loginAttempts >= 2) return false;
                            lock (_captureSync) _recentRawSerial.Clear();
                            continue;
                        }
                        // The buffer is cleared again so the earlier password prompt cannot be
                        // mistaken for the result of sending the password.
                        lock (_captureSync) _recentRawSerial.Clear();
                        SendRaw(Encoding.UTF8.GetBytes(password + "\r"));
                        if (await WaitForAnyAsync(TimeSpan.FromSeconds(8), shellPrompt, loginIncorrect, loginPrompt) == shellPrompt.ToString())
                        {
                            var postLogin = await ExecuteShellCommandAsync("test \"$(id -u)\" = 0 && echo SHELL_READY", TimeSpan.FromSeconds(6), cancellationToken);
                            // Only the two login models reach this branch, and
                            // WaitForOpenWrtBootReadyAsync returns true at once for them. So a
                            // uid-0 probe here effectively means success.
                            if (postLogin.Success && postLogin.Output.Contains("SHELL_READY", StringComparison.Ordinal))
                            {
                                // A successful login after Linux begins to boot can still
                                // appear just before OpenWrt finishes procd initialization.
                                if (!await WaitForOpenWrtBootReadyAsync(model, cancellationToken, TimeSpan.FromSeconds(60))) return false;
                                return true;
                            }
                        }
                        // A failed password step uses up the same attempt budget as a failed
                        // user-name step.
                        if (loginAttempts >= 2) return false;
                        lock (_captureSync) _recentRawSerial.Clear();
                    }
                    else
                    {
                        // Any other result, including a timeout or a login prompt on a model that
                        // needs no login, only updates the status and loops.
                        StatusBarText.Text = requiresLogin ? "等待设备启动并出现串口登录提示…" : "等待 OpenWrt 串口 Shell…";
                    }

                }
            }
            return false;
        }

        /// <summary>
        /// Reads whole seconds from /proc/uptime and, if below the minimum, counts down one second
        /// at a time. For example, 52 seconds with a minimum of 70 gives 18 one-second delays.
        /// </summary>
        private async Task<bool> WaitForOpenWrtMinimumUptimeAsync(int minimumSeconds, CancellationToken cancellationToken)
        {
            var uptime = await ExecuteShellCommandAsync("cut -d. -f1 /proc/uptime", TimeSpan.FromSeconds(8), cancellationToken);
            // Takes the first output line made up only of digits. Anything else, or a failed
            // command, stops the test with false.
            var match = Regex.Match(uptime.Output, @"(?m)^\s*(?<seconds>\d+)\s*$");
            if (!uptime.Success || !match.Success)
            {
                AppendLog("无法读取 OpenWrt 运行时间，未开始硬件测试");
                return false;
            }

            var seconds = int.Parse(match.Groups["seconds"].Value);
            if (seconds < minimumSeconds)
            {
                var remaining = minimumSeconds - seconds;
                AppendLog($"OpenWrt 已运行 {seconds} 秒，等待剩余 {remaining} 秒后开始测试");
                for (var second = remaining; second > 0; second--)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    StatusBarText.Text = $"等待设备运行满 70 秒（剩余 {second} 秒）…";
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                }
            }
            return true;
        }

        /// <summary>
        /// For models other than the two login ones: pad uptime to 70 seconds, require two
        /// consecutive storage passes within 150 seconds, require 5 quiet seconds within 45, then
        /// poll services for up to timeout.
        /// </summary>
        private async Task<bool> WaitForOpenWrtBootReadyAsync(string? model, CancellationToken cancellationToken, TimeSpan timeout)
        {
            // Shared OpenWrt images require 70 seconds of uptime before the
            // storage and service checks below are run.
            if (model is "LPS8V2" or "MS48") return true;

            var uptime = await ExecuteShellCommandAsync("cut -d. -f1 /proc/uptime", TimeSpan.FromSeconds(8), cancellationToken);
            var uptimeMatch = Regex.Match(uptime.Output, @"(?m)^\s*(?<seconds>\d+)\s*$");
            if (!uptime.Success || !uptimeMatch.Success)
            {
                AppendLog("无法读取 OpenWrt 运行时间，未开始硬件测试");
                return false;
            }
            var uptimeSeconds = int.Parse(uptimeMatch.Groups["seconds"].Value);
            if (uptimeSeconds < 70)
            {
                // A single delay, unlike the countdown above. For example, uptime 40 waits 30
                // seconds.
                var requiredWait = 70 - uptimeSeconds;
                AppendLog($"OpenWrt 当前运行 {uptimeSeconds} 秒，等待启动稳定窗口 {requiredWait} 秒");
                await Task.Delay(TimeSpan.FromSeconds(requiredWait), cancellationToken);
            }

            // Require the filesystem markers to remain good for two consecutive
            // polls, then wait for the serial output to go quiet.
            var storageDeadline = DateTime.UtcNow + TimeSpan.FromSeconds(150);
            var consecutiveReady = 0;
            var storageAttempt = 0;
            while (DateTime.UtcNow < storageDeadline && consecutiveReady < 2)
            {
                cancellationToken.ThrowIfCancellationRequested();
                StatusBarText.Text = $"等待 JFFS2/Overlay 稳定（第 {++storageAttempt} 次）…";
                // The echoed values are diagnostics. The final test chain requires an /overlay
                // mount of type jffs2, at least one jffs2 xattr-completion line in dmesg, cd /
                // resolving to /, and a ubus call exiting with 0.
                var storage = await ExecuteShellCommandAsync(
                    "overlay_fs=$(awk '$2==\"/overlay\"{print $3;exit}' /proc/mounts); " +
                    "jffs_done=$(dmesg | grep -c 'jffs2_build_xattr_subsystem: complete'); " +
                    "cwd=$(cd / 2>/dev/null && pwd -P); " +
                    "echo OVERLAY_FS=${overlay_fs:-NONE}; echo JFFS2_COMPLETE_COUNT=$jffs_done; echo CWD=${cwd:-INVALID}; " +
                    "ubus -S call system board >/dev/null 2>&1; ubus_rc=$?; echo UBUS_EXIT_CODE=$ubus_rc; " +
                    "test \"$overlay_fs\" = jffs2 && test \"$jffs_done\" -gt 0 && test \"$cwd\" = / && test $ubus_rc -eq 0",
                    TimeSpan.FromSeconds(10), cancellationToken);
                if (storage.Success)
                {
                    consecutiveReady++;
                    AppendLog($"OpenWrt 存储就绪确认 {consecutiveReady}/2：JFFS2、cwd、ubus 正常");
                }
                else
                {
                    // Any failing poll resets the count, so the two successes must come from
                    // adjacent polls.
                    consecutiveReady = 0;
                    AppendLog($"OpenWrt 存储尚未稳定（第 {storageAttempt} 次），继续等待 JFFS2 完成");
                }
                // No delay is added after the second success, so the quiet check starts
                // immediately.
                if (consecutiveReady < 2)
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            }
            if (consecutiveReady < 2)
            {
                AppendLog("OpenWrt JFFS2/Overlay 在150秒内未连续稳定，未开始硬件测试");
                return false;
            }

            // Fails if output never pauses for 5 seconds within 45. This step also drains the
            // capture buffer.
            if (!await WaitForSerialQuietAsync(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(45), cancellationToken))
            {
                AppendLog("JFFS2 已完成，但串口仍持续输出，未开始硬件测试");
                return false;
            }

            // Wait at most another timeout for the board services before
            // rejecting the device.
            var serviceDeadline = DateTime.UtcNow + timeout;
            var attempt = 0;
            while (DateTime.UtcNow < serviceDeadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                StatusBarText.Text = $"等待 OpenWrt 核心服务就绪（第 {++attempt} 次）…";
                // Ready means a fwd process exists and iwinfo can query radio0. Failed polls
                // repeat every 3 seconds plus command time.
                var services = await ExecuteShellCommandAsync(
                    "pidof fwd>/dev/null&&iwinfo radio0 info>/dev/null 2>&1&&echo SERVICES_READY",
                    TimeSpan.FromSeconds(8), cancellationToken);
                if (services.Success && services.Output.Contains("SERVICES_READY", StringComparison.Ordinal))
                {
                    // uptimeSeconds is the reading taken before padding, so Math.Max reports 70
                    // when the padding raised it.
                    AppendLog($"OpenWrt 已运行 {Math.Max(uptimeSeconds, 70)} 秒，ubus/overlay/fwd/radio0 均已就绪");
                    return true;
                }
                await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
            }

            AppendLog($"OpenWrt 已达到70秒，但 fwd 或 radio0 在额外{timeout.TotalSeconds:F0}秒内仍未就绪，未开始硬件测试");
            return false;
        }

        /// <summary>
        /// Every 200 ms this takes and clears the buffer; any new text restarts the quiet timer.
        /// Returns true after quietTime with no output, and false on maxWait or if the port is
        /// closed. Output taken here is no longer visible to later pattern waits.
        /// </summary>
        private async Task<bool> WaitForSerialQuietAsync(TimeSpan quietTime, TimeSpan maxWait, CancellationToken cancellationToken)
        {
            if (_serialPort?.IsOpen != true) return false;
            var deadline = DateTime.UtcNow + maxWait;
            var quietSince = DateTime.UtcNow;
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string chunk;
                lock (_captureSync)
                {
                    chunk = _recentRawSerial.ToString();
                    _recentRawSerial.Clear();
                }
                if (!string.IsNullOrEmpty(chunk)) quietSince = DateTime.UtcNow;
                if (DateTime.UtcNow - quietSince >= quietTime) return true;
                await Task.Delay(200, cancellationToken);
            }
            return false;
        }

        /// <summary>
        /// Polls every 100 ms and takes no cancellation token, so cancellation is seen only by the
        /// caller after this returns. It does not clear the buffer, so output from before the call
        /// can match.
        /// </summary>
        private async Task<string?> WaitForAnyAsync(TimeSpan timeout, params Regex[] patterns)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
                string captured;
                lock (_captureSync) captured = _recentRawSerial.ToString();
                // The first pattern in argument order that matches anywhere in the buffer wins,
                // and its pattern text is returned as the result.
                var matched = patterns.FirstOrDefault(pattern => pattern.IsMatch(captured));
                if (matched != null) return matched.ToString();
            }

            return null;
        }

        /// <summary>
        /// Clears the buffer first so only output arriving after the call counts as evidence of a
        /// reboot.
        /// </summary>
        private async Task<bool> WaitForRebootEvidenceAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (_serialPort?.IsOpen != true) return false;

            var deadline = DateTime.UtcNow + timeout;
            lock (_captureSync) _recentRawSerial.Clear();
            string[] bootMarkers = ["U-Boot", "random: crng init done", "Starting kernel", "Booting Linux", "Linux version", "login:"];

            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The port closing during the wait is treated as reboot evidence and returns true.
                if (!_serialPort.IsOpen) return true;

                string chunk;
                lock (_captureSync) chunk = _recentRawSerial.ToString();
                // Ordinal, case-sensitive substring search for any of the fixed boot markers.
                if (bootMarkers.Any(chunk.Contains)) return true;
                await Task.Delay(200, cancellationToken);
            }

            return false;
        }

        /// <summary>
        /// A model supports this only if it is a key in UbootModelWriteDefinitions.
        /// </summary>
        private static bool SupportsUbootModelWrite(string model)
        {
            return UbootModelWriteDefinitions.ContainsKey(model);
        }

        /// <summary>
        /// One-based substring: start 1 is the first character, a start outside the string yields
        /// an empty string, and length is clipped to the end. For example, Mid("ABCDEF", 3, 10)
        /// gives index 2, count 4, "CDEF".
        /// </summary>
        private static string Mid(string value, int start, int length)
        {
            var index = start - 1;
            if (index < 0 || index >= value.Length) return string.Empty;
            var count = Math.Min(length, value.Length - index);
            return value.Substring(index, count);
        }
    }
}
