/*
 * Runs a production firmware flash over a serial U-Boot console and defines the bindable rows that
 * show each step's status. FlashFirmwareAsync reads its settings from the window's text boxes and
 * opens a log for the run. It gets the device to the dr_boot> prompt and can start a one-shot
 * built-in TFTP server. It then sends setenv, tftpboot, erase and cp.b commands and finally reset,
 * moving TestItems 0 to 3 through the local Step and Fail helpers. The raw serial transcript is
 * shared through _firmwareRawTranscript under _captureSync and is appended to the log in the
 * finally block.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json;
using static System.Environment;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Window = System.Windows.Window;

namespace GatewayProductionTest;
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only after reset has been sent. It returns false if the confirmation is
        /// declined, the log cannot be created, any step fails or a non-cancellation exception
        /// occurs. With alreadyInUboot set, the progress bar and items are not reset and step 0 is
        /// never marked running or passed, though the early checks still report against step 1.
        /// </summary>
        private async Task<bool> FlashFirmwareAsync(
            string model,
            bool integratedHardwareFlow,
            bool skipConfirmation,
            bool alreadyInUboot = false)
        {
            var deviceIp = FirmwareDeviceIpBox.Text.Trim();
            var serverIp = FirmwareServerIpBox.Text.Trim();
            // Backslashes become forward slashes because this path goes straight into the tftpboot
            // command and is the only name the built-in server is told to serve.
            var firmware = FirmwareRemotePathBox.Text.Trim().Replace('\\', '/');
            bool useBuiltInTftp = UseBuiltInTftpBox.IsChecked == true;
            string localFile = FirmwareLocalFileBox.Text.Trim();
            // Only the integrated flow is cancellable; a standalone run uses
            // CancellationToken.None, so its delays and commands are never cancelled.
            CancellationToken operationToken = integratedHardwareFlow && _testCancellation != null ? _testCancellation.Token : CancellationToken.None;
            if (!skipConfirmation && MessageBox.Show(
                this,
                $"即将执行 {model} 固件烧录。\n\n设备 IP：{deviceIp}\nTFTP 服务器：{serverIp}\n固件：{firmware}\nTFTP 模式：{(useBuiltInTftp ? "APP 内置服务器" : "外部服务器")}\n{(useBuiltInTftp ? $"本机文件：{localFile}\n" : string.Empty)}\nTFTP 下载并验证文件大小成功后，程序才会擦除 0x9f040000 固件区。烧录期间禁止断电。确认继续？",
                $"确认 {model} 软件烧录",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }

            // Logs go under root/model/软件烧录/date, and the file name uses HHmmss with append off,
            // so two runs started in the same second write to the same file and the later one
            // overwrites it.
            var logDir = Path.Combine(LogRootDirectory, model, "软件烧录", DateTime.Now.ToString("yyyy-MM-dd"));
            var logPath = Path.Combine(logDir, $"firmware-flash-{DateTime.Now:HHmmss}.txt");
            StreamWriter log;
            try
            {
                Directory.CreateDirectory(logDir);
                // AutoFlush keeps each trace line on disk as it is written, and the true argument
                // makes the encoding emit a UTF-8 byte order mark.
                log = new StreamWriter(logPath, false, new UTF8Encoding(true)) { AutoFlush = true };
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法创建烧录日志：\n" + ex.Message, "日志保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // The writer is disposed when the method exits, which happens after the finally block
            // has written the transcript, so those last writes still succeed.
            await using var logScope = log;
            var rawTranscript = new StringBuilder();
            void Trace(string message)
            {
                log.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
            }

            // Publishing the builder under the shared lock is what lets serial capture elsewhere
            // append received data to this run's transcript.
            lock (_captureSync) _firmwareRawTranscript = rawTranscript;
            StartButton.IsEnabled = false;
            StopButton.IsEnabled = integratedHardwareFlow;
            if (!alreadyInUboot)
            {
                TestProgress.Value = 0;
                foreach (var item in TestItems) item.Reset();
            }
            ResetResult("烧录进行中", "等待进入 U-Boot", "…", "#2563EB", "#EFF6FF");
            BuiltInTftpServer? tftp = null;
            CancellationTokenSource? transferCancellation = null;
            Task<TftpTransferResult>? tftpDownload = null;
            try
            {
                try
                {
                    Trace($"开始 {model} 软件烧录；设备IP={deviceIp}；服务器IP={serverIp}；固件={firmware}；TFTP={(useBuiltInTftp ? "内置" : "外部")}");
                    // The built-in server cannot share the TFTP setup with the standalone TFTP
                    // page, so the run stops before touching the device.
                    if (useBuiltInTftp && _standaloneTftpCancellation != null)
                    {
                        Fail(alreadyInUboot ? 1 : 0, "独立 TFTP 页面正在运行，请先停止该服务再开始量产写入");
                        return false;
                    }
                    if (useBuiltInTftp && !IsLocalIpv4Configured(serverIp))
                    {
                        Fail(alreadyInUboot ? 1 : 0, $"TFTP 服务器 IP {serverIp} 未配置在本机网卡上");
                        return false;
                    }

                    if (!alreadyInUboot) Step(0, null, "等待 dr_boot>");
                    // When the caller says the device is already in U-Boot, the 2-second probe is
                    // skipped and the prompt is assumed present.
                    bool promptAlreadyPresent = alreadyInUboot || await ProbeUbootPromptAsync(TimeSpan.FromSeconds(2), operationToken).ConfigureAwait(true);
                    bool canEnterUboot = await EnterUbootUsingProductWriteFlowAsync(
                        promptAlreadyPresent,
                        TimeSpan.FromSeconds(90),
                        operationToken,
                        Trace).ConfigureAwait(true);
                    if (!canEnterUboot)
                    {
                        Fail(0);
                        return false;
                    }
                    Trace("已进入 U-Boot：dr_boot>");
                    Trace("按 LPS8NP VBS 时序等待 3 秒，使 U-Boot 网口链路稳定");
                    // Fixed 3-second settle before any network command; it still honours
                    // cancellation.
                    await Task.Delay(TimeSpan.FromSeconds(3), operationToken).ConfigureAwait(true);
                    if (useBuiltInTftp)
                    {
                        // A linked source lets the finally block stop the server without
                        // cancelling the whole operation, while cancelling the operation also
                        // stops the server.
                        transferCancellation = CancellationTokenSource.CreateLinkedTokenSource(operationToken);
                        tftp = new BuiltInTftpServer(IPAddress.Parse(serverIp), localFile, firmware);
                        // The server is started before tftpboot is sent so it is already
                        // listening. Its log callback is marshalled through Dispatcher.Invoke so
                        // it writes to the log on the UI thread like every other Trace call.
                        tftpDownload = tftp.ServeOneAsync(transferCancellation.Token, message => Dispatcher.Invoke(() => Trace(message)));
                        Trace($"内置 TFTP 已监听 {serverIp}:69，仅允许读取 {firmware}");
                    }

                    // The product identifier is read from flash only if no earlier step already
                    // set it. An empty extraction at either stage aborts, and the value is reused
                    // in the PASS banner and the final message.
                    if (string.IsNullOrWhiteSpace(_currentUbootProductIdentifier))
                    {
                        var before = await UbootCommandAsync("md 0x9fff0908 4", TimeSpan.FromSeconds(10), operationToken).ConfigureAwait(true);
                        _currentUbootProductIdentifier = ExtractProductIdentifier(model, ExtractUbootMdData(before ?? string.Empty) ?? string.Empty);
                        if (string.IsNullOrWhiteSpace(_currentUbootProductIdentifier))
                        {
                            Fail(0, $"未能从 Flash 回读到 {model} 完整产品号，停止烧录");
                            return false;
                        }
                        Trace($"固件烧录前产品号回读：{_currentUbootProductIdentifier}");
                    }

                    // A null reply means UbootCommandAsync got no valid answer. Short-circuiting
                    // means serverip is not set if setting ipaddr fails.
                    if (await UbootCommandAsync($"setenv ipaddr {deviceIp}", TimeSpan.FromSeconds(10), operationToken).ConfigureAwait(true) == null
                        || await UbootCommandAsync($"setenv serverip {serverIp}", TimeSpan.FromSeconds(10), operationToken).ConfigureAwait(true) == null)
                    {
                        Fail(0);
                        return false;
                    }

                    if (!alreadyInUboot) Step(0, true, $"dr_boot>；{deviceIp} -> {serverIp}");
                    Step(1, null, "正在从 TFTP 下载固件");
                    string downloadCommand = $"tftpboot 0x81000000 {firmware}";
                    var download = await UbootCommandAsync(downloadCommand, TimeSpan.FromMinutes(6), operationToken).ConfigureAwait(true);
                    // The byte count is taken from the U-Boot output. For example, "Bytes
                    // transferred = 7340032 (700000 hex)" yields 7340032, which passes, while a
                    // missing match or anything under 1,000,000 fails step 1 before any erase.
                    var bytesMatch = download == null ? Match.Empty : Regex.Match(download, @"Bytes transferred\s*[:=]\s*(?<bytes>\d+)", RegexOptions.IgnoreCase);
                    if (!bytesMatch.Success
                        || !long.TryParse(bytesMatch.Groups["bytes"].Value, out long downloadedBytes)
                        || downloadedBytes < 1_000_000)
                    {
                        Fail(1);
                        return false;
                    }
                    // With the built-in server, three counts must agree before flash is touched:
                    // the gateway's reported bytes, the bytes the server sent and the local file
                    // length. A server that has not finished within 5 seconds throws from
                    // WaitAsync and counts as a failure.
                    if (tftpDownload != null)
                    {
                        TftpTransferResult tftpResult;
                        try
                        {
                            tftpResult = await tftpDownload.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(true);
                        }
                        catch (Exception ex)
                        {
                            Fail(1, $"内置 TFTP 未确认完整传输：{ex.Message}");
                            return false;
                        }
                        if (!tftpResult.Success || tftpResult.BytesSent != downloadedBytes || tftpResult.BytesSent != new FileInfo(localFile).Length)
                        {
                            Fail(1, $"TFTP 字节数校验不一致：网关={downloadedBytes}，服务器={tftpResult.BytesSent}，文件={new FileInfo(localFile).Length}");
                            return false;
                        }
                    }
                    Step(1, true, $"下载完成：{downloadedBytes:N0} 字节");

                    Step(2, null, "正在擦除并写入固件区，禁止断电");
                    // $filesize is the U-Boot variable that tftpboot sets, so only as many bytes
                    // as were downloaded are erased. Either an "Erased sectors" count or a
                    // standalone "done" word is accepted.
                    var erase = await UbootCommandAsync("erase 0x9f040000 +$filesize", TimeSpan.FromMinutes(1), operationToken).ConfigureAwait(true);
                    if (erase == null || !Regex.IsMatch(erase, @"(Erased sectors\s*:\s*\d+|\b[Dd]one\b)", RegexOptions.IgnoreCase))
                    {
                        Fail(2);
                        return false;
                    }
                    // This copies from the same load address used by tftpboot into the firmware
                    // area, and the reply must contain the word "done".
                    var write = await UbootCommandAsync("cp.b 0x81000000 0x9f040000 $filesize", TimeSpan.FromMinutes(2), operationToken).ConfigureAwait(true);
                    if (write == null || !Regex.IsMatch(write, "\\bdone\\b", RegexOptions.IgnoreCase))
                    {
                        Fail(2);
                        return false;
                    }

                    Step(2, true, "Flash 擦除及写入完成");
                    Step(3, null, "写入完成，正在执行 reset");
                    Trace($"> reset");
                    // This line explains in the log that success is judged only by the byte-count
                    // match, the erase reply and the cp.b reply, with no read-back compare.
                    log.WriteLine("固件写入判定：TFTP 字节数一致、erase 成功、cp.b 返回 Done!；该 U-Boot 不支持 cmp.b，按原 VBS 流程结束。");
                    // Reset is written raw, without waiting for any reply; the following 800 ms
                    // pause is cancellable.
                    SendRaw(Encoding.ASCII.GetBytes("reset\r"));
                    await Task.Delay(800, operationToken).ConfigureAwait(true);
                    Step(3, true, "cp.b Done!；已发送 reset");
                    ResetResult("PASS", $"{_currentUbootProductIdentifier} 固件烧录完成，设备已重启", "✓", "#168665", "#ECF8F3");
                    Trace($"{model} 软件烧录完成：PASS；产品号={_currentUbootProductIdentifier}；已自动执行 reset");
                    if (!integratedHardwareFlow) MessageBox.Show(this, $"{model} 固件写入完成。\n\n产品号：{_currentUbootProductIdentifier}\nTFTP：{downloadedBytes:N0} 字节\nFlash：erase 成功、cp.b 返回 Done!\n设备已自动执行 reset。\n\n日志：{logPath}", "写入完成", MessageBoxButton.OK, MessageBoxImage.Information);
                    return true;
                }
                catch (OperationCanceledException) when (integratedHardwareFlow)
                {
                    Trace("集成固件烧录已由操作员停止；未再发送任何串口命令");
                    throw;
                }
                catch (Exception ex)
                {
                    Trace($"软件烧录异常：{ex.Message}");
                    ResetResult("FAIL", "软件烧录发生异常", "×", "#C44F4F", "#FBEFEF");
                    MessageBox.Show(this, $"软件烧录异常：\n{ex.Message}\n\n日志：{logPath}", "软件烧录异常", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            finally
            {
                // The server is cancelled before it is disposed, and the token source is disposed
                // last, after the server no longer uses its token.
                transferCancellation?.Cancel();
                tftp?.Dispose();
                transferCancellation?.Dispose();
                string capturedBytes;
                // The shared field is cleared only if it still points at this run's builder, so a
                // newer run's transcript is left in place.
                lock (_captureSync)
                {
                    capturedBytes = rawTranscript.ToString();
                    if (ReferenceEquals(_firmwareRawTranscript, rawTranscript)) _firmwareRawTranscript = null;
                }
                log.WriteLine();
                log.WriteLine("==================== 串口原始会话 ====================");
                log.WriteLine(string.IsNullOrEmpty(capturedBytes) ? "（本次流程未收到串口数据）" : capturedBytes.TrimEnd());
                log.WriteLine("================== 串口原始会话结束 ==================");
                await log.FlushAsync().ConfigureAwait(true);
                // Start comes back only for standalone runs, leaving the integrated flow in
                // control of its own buttons.
                StartButton.IsEnabled = !integratedHardwareFlow;
                StopButton.IsEnabled = integratedHardwareFlow;
                StatusBarText.Text = $"{model} 烧录日志 · {logPath}";
            }

            // passed null marks the item running. true marks it passed and sets progress to index
            // + 1; for example, Step(2, true, …) shows 3 of TestItems.Count. false marks it
            // failed, with "检测失败" when no text is given.
            void Step(int index, bool? passed, string? value = null)
            {
                if (passed is null)
                {
                    TestItems[index].SetRunning();
                }
                else if (passed.Value)
                {
                    TestItems[index].SetPassed(value ?? string.Empty);
                    TestProgress.Value = index + 1;
                    ProgressText.Text = $"{index + 1} / {TestItems.Count}";
                }
                else
                {
                    TestItems[index].SetFailed(value ?? "检测失败");
                }
            }

            // The reason goes to the log and result banner but not to the item, which gets the
            // default failure text; a null reason is logged and shown as a serial timeout or
            // invalid reply.
            void Fail(int step, string? reason = null)
            {
                Step(step, false);
                Trace($"{model} 软件烧录失败 step={step} reason={reason ?? "缺少有效串口回复"}");
                ResetResult("FAIL", reason == null ? "串口超时或响应无效" : reason, "×", "#C44F4F", "#FBEFEF");
            }
        }
    }

    /// <summary>
    /// A bindable row whose four status properties raise PropertyChanged when set; Name and
    /// Description are fixed at construction.
    /// </summary>
    public sealed class TestItem : INotifyPropertyChanged
    {
        private string _value;
        private string _statusText = "待测试";
        private string _statusIcon = "·";
        /// <summary>
        /// RGB 148, 163, 184 equals #94A3B8, the color Reset uses, so a new item looks the same as
        /// a reset one; only its Value text differs.
        /// </summary>
        private System.Windows.Media.Brush _statusBrush =
            new SolidColorBrush(Color.FromRgb(148, 163, 184));
        public TestItem(string name, string description, string value)
        {
            Name = name;
            Description = description;
            _value = value;
        }
        public string Name { get; }
        public string Description { get; }
        public string Value { get => _value; private set { _value = value; Notify(); } }
        public string StatusText { get => _statusText; private set { _statusText = value; Notify(); } }
        public string StatusIcon { get => _statusIcon; private set { _statusIcon = value; Notify(); } }
        public System.Windows.Media.Brush StatusBrush { get => _statusBrush; private set { _statusBrush = value; Notify(); } }
        public void Reset() => Set("待测试", "·", "#94A3B8", "等待执行");
        public void SetRunning() => Set("测试中", "…", "#2563EB", "正在检测...");
        public void SetPassed(string value) => Set("PASS", "✓", "#059669", value);
        public void SetFailed(string value) => Set("FAIL", "×", "#C44F4F", value);
        /// <summary>
        /// Each assignment raises its own notification, so one call sends four PropertyChanged
        /// events and creates a new brush from the hex string.
        /// </summary>
        private void Set(string status, string icon, string color, string value)
        {
            StatusText = status;
            StatusIcon = icon;
            StatusBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
            Value = value;
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each private setter notifies
        /// for itself without passing a string.
        /// </summary>
        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
