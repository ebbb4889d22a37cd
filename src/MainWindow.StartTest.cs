/*
 * Runs a device test session from the main window and keeps its settings. StartButton_Click checks
 * the busy and connection flags, then takes one of three paths: a U-Boot model write, firmware
 * flashing, or a profile hardware test. The hardware path waits for a serial shell, resolves or
 * provisions the serial number, resets the test items and logging, and hands the run to the
 * profile runner. RunProfileStepAsync runs a single step and merges any returned fields into the
 * shared _currentDeviceIdentity. The hardware path's finally block tears down logging, the
 * terminal and the cancellation source, and it can re-enter StartButton_Click for the next device
 * in passive mode. The remaining methods load and save the app, SID and firmware settings as JSON,
 * checking the input before each write.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GatewayProductionTest.ProductTests;
using Microsoft.Win32;
using Renci.SshNet;

namespace GatewayProductionTest
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a modal dialog in code and returns true only when the continue button closed it.
        /// Closing it with the close button or the title bar leaves the captured continueNext flag
        /// false.
        /// </summary>
        private bool ShowNextDeviceDialog(string message, string title)
        {
            var dialog = new Window
            {
                Title = title,
                Width = 560,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Background = Brushes.White,
                ShowInTaskbar = false
            };

            // The caller's message goes above fixed operator guidance, so callers pass only the
            // text specific to the device.
            var info = new TextBlock
            {
                Text = $"{message}\n\n请在本窗口停留期间接入并上电下一台设备。点击“进入下一台测试”后，程序会先静默监听启动过程，不会发送回车或任何按键；确认 Linux 已启动后才开始测试。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(18, 18, 18, 14),
                FontSize = 13
            };
            var continueButton = new Button
            {
                Content = "进入下一台测试",
                Width = 150,
                Padding = new Thickness(12, 8, 12, 8),
                Background = BrushFrom("#078BAF"),
                Foreground = Brushes.White,
                BorderBrush = BrushFrom("#078BAF")
            };
            var closeButton = new Button
            {
                Content = "关闭",
                Width = 100,
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(10, 0, 0, 0)
            };
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 18, 16)
            };
            actions.Children.Add(continueButton);
            actions.Children.Add(closeButton);

            var content = new StackPanel();
            content.Children.Add(info);
            content.Children.Add(actions);
            dialog.Content = content;

            bool continueNext = false;
            continueButton.Click += (_, _) =>
            {
                // The flag is set before Close, so it is already true when ShowDialog returns
                // below.
                continueNext = true;
                dialog.Close();
            };
            closeButton.Click += (_, _) => dialog.Close();
            // ShowDialog blocks until the window closes, so the returned flag reflects whichever
            // button closed it.
            dialog.ShowDialog();
            return continueNext;
        }

        /// <summary>
        /// Runs steps[index] and reports it on TestItems[index], so the two lists must be
        /// index-aligned. Returns whether the step passed. passedStepNames is shared across calls
        /// and receives only the names of passing steps; later steps with RequiresStepPassed are
        /// checked against it.
        /// </summary>
        private async Task<bool> RunProfileStepAsync(MainWindowTestContext context, IReadOnlyList<ITestStep> steps,
            int index, HashSet<string> passedStepNames, CancellationToken cancellationToken)
        {
            var step = steps[index];
            TestItem item = TestItems[index];
            item.SetRunning();
            AppendLog($"[{index + 1}/{TestItems.Count}] {step.Name}：开始");

            // 处理步骤依赖关系：如果有前置步骤要求，先检查该步骤是否已通过
            if (step.RequiresStepPassed != null && !passedStepNames.Contains(step.RequiresStepPassed))
            {
                // A step whose prerequisite has not passed is marked failed without being
                // executed. Because this returns early, ApplyIdentityFields is not called for it.
                item.SetFailed($"前置步骤“{step.RequiresStepPassed}”未通过，跳过检测");
                AppendLog($"[{index + 1}/{TestItems.Count}] {step.Name}：FAIL（前置步骤未通过）");
                return false;
            }

            TestStepResult result;
            try
            {
                result = await step.ExecuteAsync(context, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unchanged, so Stop ends the whole run instead of being
                // recorded as a failed step.
                throw;
            }
            catch (Exception exception)
            {
                AppendLog($"[{index + 1}/{TestItems.Count}] {step.Name}：异常 {exception.Message}");
                // Any other exception becomes a failed result that carries the exception message,
                // and the run moves on to the next step.
                result = new TestStepResult(false, "检测失败", exception.Message);
            }

            if (result.Passed)
            {
                // Only passing steps are recorded here, which is what lets later dependent steps
                // run.
                passedStepNames.Add(step.Name); // 记录已通过的步骤
                item.SetPassed(result.Value);
                AppendLog($"[{index + 1}/{TestItems.Count}] {step.Name}：PASS（{result.Value}）");
            }
            else
            {
                // A null Error falls back to the same generic failure text in both the item and
                // the log.
                item.SetFailed(result.Error ?? "检测失败");
                AppendLog($"[{index + 1}/{TestItems.Count}] {step.Name}：FAIL（{result.Error ?? "检测失败"}）");
            }

            // Fields are applied whether the step passed or failed, so a failing step can still
            // update the displayed identity.
            ApplyIdentityFields(result.Fields);
            return result.Passed;
        }

        /// <summary>
        /// Merges the recognised keys (SN, MAC1, MAC2, EUI, OPTION, LOCAL_KEY, ETH1_MAC) into the
        /// current identity. With no current identity it starts from one where every field is a
        /// dash placeholder. Absent keys keep the old value and other keys are ignored. For
        /// example, fields {SN: A1} applied to an identity with Mac1 X give SerialNumber A1 and
        /// leave Mac1 X. A null dictionary changes nothing.
        /// </summary>
        private void ApplyIdentityFields(IReadOnlyDictionary<string, string>? fields)
        {
            if (fields == null) return;
            DeviceIdentity identity = _currentDeviceIdentity ?? new DeviceIdentity("—", "—", "—", "—", "—", "—", "—");
            // The record's with-expression produces a new identity instance, which replaces the
            // field before it is displayed.
            _currentDeviceIdentity = identity with
            {
                SerialNumber = fields.TryGetValue("SN", out string? sn) ? sn : identity.SerialNumber,
                Mac1 = fields.TryGetValue("MAC1", out string? mac1) ? mac1 : identity.Mac1,
                Mac2 = fields.TryGetValue("MAC2", out string? mac2) ? mac2 : identity.Mac2,
                GatewayEui = fields.TryGetValue("EUI", out string? eui) ? eui : identity.GatewayEui,
                Option = fields.TryGetValue("OPTION", out string? option) ? option : identity.Option,
                LocalKey = fields.TryGetValue("LOCAL_KEY", out string? key) ? key : identity.LocalKey,
                Eth1Mac = fields.TryGetValue("ETH1_MAC", out string? eth1) ? eth1 : identity.Eth1Mac
            };
            DisplayDeviceIdentity(_currentDeviceIdentity);
        }

        /// <summary>
        /// An async void click handler that the finally block below also calls directly to start
        /// the next device. The guards run in order: busy flag, connection, non-4G support, then
        /// the branch by test type.
        /// </summary>
        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // Set by the model-write and flashing branches, so a second click during those flows
            // does nothing.
            if (_exclusiveOperationRunning)
            {
                AppendLog("已有产品号写入或固件烧录流程正在运行，忽略重复启动");
                return;
            }
            if (!_connected)
            {
                AppendLog("错误：请先连接待测设备");
                MessageBox.Show(this, "请先通过串口或 SSH 连接待测设备。",
                    "尚未连接", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string model = SelectedText(ProductModelBox);
            string version = SelectedText(VersionTypeBox);
            string testType = SelectedText(TestTypeBox);
            // The profile is looked up by the selected model name before any branch, because the
            // non-4G check below needs it.
            IProductTestProfile selectedProfile = ProductTestRegistry.Get(model);

            // The identity is cleared before validation, so even a rejected start blanks the
            // displayed identity.
            ResetDeviceIdentity();
            // Any version text containing the non-4G marker counts as that variant; the profile
            // decides whether it is allowed.
            if (version.Contains("非4G", StringComparison.Ordinal) && !selectedProfile.SupportsNonCellularVariant)
            {
                AppendLog($"{model} 不支持非4G版本测试方案");
                MessageBox.Show(this, $"{model} 当前不支持含“非4G”的版本类型，请选择“标准版本”。",
                    "版本类型不支持", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (testType == "产品号写入")
            {
                if (!SupportsUbootModelWrite(model))
                {
                    AppendLog($"{model} 不支持产品号写入");
                    MessageBox.Show(this, $"{model} 不支持“产品号写入”，该功能仅适用于 LPS8N、LPS8NP、DLOS8N、DLOS8NR、LG308N。",
                        "产品号写入不支持", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Connection index 0 is the serial choice; the selection must be serial and the
                // port must also be open.
                if (ConnectionTypeBox.SelectedIndex != 0 || _serialPort?.IsOpen != true)
                {
                    MessageBox.Show(this, "产品号写入必须在串口连接下执行，U-Boot 控制台只能从串口操作。",
                        "需要串口连接", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The flag is set and Start disabled before any await, so a repeat click hits the
                // guard above. The finally block restores both even on an early return or an
                // exception.
                _exclusiveOperationRunning = true;
                _currentUbootProductIdentifier = null;
                StartButton.IsEnabled = false;
                try
                {
                    // For this model the write and the flash share one U-Boot session: configure
                    // the flash, write with readback, mark the first item passed at progress 1,
                    // then flash with alreadyInUboot set.
                    if (model == "LPS8NP")
                    {
                        if (!ShowFirmwareConfigurationDialog(model))
                        {
                            // Returning inside the try still runs the finally, so the busy flag is
                            // cleared if the operator cancels the configuration dialog.
                            return;
                        }

                        if (!await RunUbootModelWriteAsync(model, true))
                        {
                            return;
                        }

                        TestItems[0].SetPassed($"{model} 产品型号已完整回读确认");
                        TestProgress.Value = 1;
                        ProgressText.Text = $"1 / {TestItems.Count}";
                        await FlashFirmwareAsync(model, integratedHardwareFlow: false,
                            skipConfirmation: true, alreadyInUboot: true);
                        return;
                    }

                    // For other supported models only the write runs, and its boolean result is
                    // not used here.
                    await RunUbootModelWriteAsync(model, false);
                }
                finally
                {
                    _exclusiveOperationRunning = false;
                    StartButton.IsEnabled = true;
                }
                return;
            }

            if (testType == "软件烧录")
            {
                // Flashing is limited to two models; every other model is rejected before the
                // serial check.
                if (model != "LPS8NP" && model != "LPS8N")
                {
                    MessageBox.Show(this, "当前只完成了 LPS8NP、LPS8N 的真实 U-Boot/TFTP 软件烧录流程。",
                        "软件烧录不支持", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (ConnectionTypeBox.SelectedIndex != 0 || _serialPort?.IsOpen != true)
                {
                    MessageBox.Show(this, $"{model} 软件烧录必须使用串口连接。",
                        "需要串口连接", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _exclusiveOperationRunning = true;
                _currentUbootProductIdentifier = null;
                StartButton.IsEnabled = false;
                try
                {
                    // If the configuration dialog returns false, flashing does not start; the
                    // finally block still re-enables Start.
                    if (!ShowFirmwareConfigurationDialog(model))
                    {
                        return;
                    }
                    await FlashFirmwareAsync(model, integratedHardwareFlow: false, skipConfirmation: false);
                }
                finally
                {
                    _exclusiveOperationRunning = false;
                    StartButton.IsEnabled = true;
                }
                return;
            }

            // Any remaining combination must be a runnable profile with the hardware test type.
            // Otherwise the operator is shown the list of runnable models.
            if (!selectedProfile.IsRunnable || testType != "硬件测试")
            {
                AppendLog($"测试方案尚未实现：{model} / {version} / {testType}");
                MessageBox.Show(this,
                    $"当前尚未实现以下真实测试方案：\n\n{model} / {version} / {testType}\n\n目前可运行：{string.Join("、", ProductTestRegistry.Runnable.Select(x => x.Model))} / 标准版本 / 硬件测试、产品号写入。",
                    "测试方案尚未实现", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A new cancellation source is created for each run; Stop cancels it and the finally
            // block disposes and clears it.
            _testCancellation = new CancellationTokenSource();
            // The trimmed SSID text is used, or a built-in default list when the box is blank.
            ProductTestOptions.WifiSsids = string.IsNullOrWhiteSpace(WifiSsidBox.Text)
                ? "Veltevio-Sales,GXHL1,veltevio-RD"
                : WifiSsidBox.Text.Trim();
            StartButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                if (ConnectionTypeBox.SelectedIndex == 0)
                {
                    StartButton.IsEnabled = false;
                    ResetResult("等待设备", "正在等待启动并完成串口登录", "…", "#2563EB", "#EFF6FF");
                    // The passive flag is read and cleared at once, so only the first readiness
                    // wait after an automatic restart listens without sending keystrokes.
                    bool passiveStart = _nextDevicePassiveStart;
                    _nextDevicePassiveStart = false;
                    // Waits up to three minutes for a logged-in shell; the wait is cancelled if
                    // Stop is pressed.
                    bool ready = await EnsureSerialShellReadyAsync(TimeSpan.FromMinutes(3), _testCancellation.Token, model, passiveStart);
                    if (!ready)
                    {
                        // 把诊断信息存盘后再报错，便于排查真实失败原因
                        string diagnostic;
                        // The raw capture buffer is read under _captureSync, because serial
                        // capture writes to it from elsewhere.
                        lock (_captureSync) { diagnostic = _recentRawSerial.ToString(); }
                        if (!string.IsNullOrWhiteSpace(diagnostic))
                        {
                            try
                            {
                                // The dump goes to
                                // LogRoot/model/serial-debug/yyyy-MM-dd/ready-fail-HHmmss.txt. For
                                // example, a failure at 14:05:09 produces ready-fail-140509.txt.
                                string diagDir = System.IO.Path.Combine(LogRootDirectory, model, "serial-debug",
                                    DateTime.Now.ToString("yyyy-MM-dd"));
                                System.IO.Directory.CreateDirectory(diagDir);
                                string diagPath = System.IO.Path.Combine(diagDir, $"ready-fail-{DateTime.Now:HHmmss}.txt");
                                System.IO.File.WriteAllText(diagPath, diagnostic, new UTF8Encoding(false));
                                AppendLog("串口就绪失败诊断已保存：" + diagPath);
                            }
                            catch (Exception exception)
                            {
                                // A failure to save the dump is only logged; the not-ready result
                                // is still shown.
                                AppendLog("串口就绪失败诊断保存失败：" + exception.Message);
                            }
                        }
                        ResetResult("未就绪", "设备未完成启动或登录失败", "!", "#D97706", "#FFFBEB");
                        MessageBox.Show(this,
                            "设备尚未进入可用的root Shell，测试没有启动。\n\n请检查启动状态、串口登录用户名和密码后重试。",
                            "设备未就绪", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // This return is inside the try, so the finally block still saves the
                        // transcript, stops logging and re-enables Start.
                        return;
                    }
                }

                bool requiresSidProvisioning = selectedProfile.RequiresSidProvisioning;
                // Profiles that need SID provisioning resolve the serial differently from older
                // profiles; both calls honour cancellation.
                string deviceSerial = requiresSidProvisioning
                    ? await ResolveDeviceSerialAsync(model, _testCancellation.Token)
                    : await ResolveLegacyDeviceSerialAsync(model, _testCancellation.Token);
                _currentDeviceIdentity = new DeviceIdentity(deviceSerial, "—", "—", "—", "—", "—", "—");
                DisplayDeviceIdentity(_currentDeviceIdentity);

                // A serial ending in _unknown, in any letter case, means the device has no valid
                // SN yet and must be given one first.
                if (requiresSidProvisioning && deviceSerial.EndsWith("_unknown", StringComparison.OrdinalIgnoreCase))
                {
                    // Writing a new number needs serial because it changes the live network MACs,
                    // which would drop an SSH session.
                    if (ConnectionTypeBox.SelectedIndex != 0)
                    {
                        MessageBox.Show(this,
                            "新设备写号需要更新实时网卡MAC，请改用串口连接。SSH写号会中断连接，已禁止继续。",
                            "新机写号必须使用串口", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Validates and saves the SID settings without a success message; invalid
                    // input shows a warning and aborts the run.
                    if (!TrySaveSidConfiguration(false))
                    {
                        return;
                    }
                    // This parse cannot throw here, because TrySaveSidConfiguration has just
                    // accepted this same text as a number from 100000 to 999999.
                    int sid = int.Parse(SidNumberBox.Text.Trim());
                    string server = SidServerBox.Text.Trim().TrimEnd('/');
                    var confirm = MessageBox.Show(this,
                        $"设备未检测到有效 SN。\n\n测试第一步将下载并写入：{sid:D6}\n服务器：{server}\n\n写号和回读校验失败时，硬件测试不会继续。是否开始？",
                        "第一步：设备写号", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (confirm != MessageBoxResult.Yes) return;

                    // Uses CancellationToken.None, so Stop cannot interrupt provisioning part-way.
                    // A null result means writing or readback failed, and the run ends.
                    string? assignedSerial = await ProvisionSidAsync(sid, server, false, CancellationToken.None, model);
                    if (assignedSerial == null)
                    {
                        return;
                    }
                    deviceSerial = assignedSerial;
                    AppendLog("第一步写号完成：" + deviceSerial + "；继续硬件测试");
                }
                else if (requiresSidProvisioning
                         && !await ValidateExistingSidAsync(deviceSerial, _testCancellation.Token, model))
                {
                    // An existing SN that does not match the server's record for that ID also ends
                    // the run before any hardware step.
                    MessageBox.Show(this,
                        "设备虽然存在SN，但与服务器对应ID的 MODULE、MAC或OPTION不一致。\n\n已停止测试，请检查写号记录。",
                        "SID校验失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                StartButton.IsEnabled = false;
                StopButton.IsEnabled = true;
                ResetResult("测试进行中", "正在执行自动测试流程", "●", "#2563EB", "#EFF6FF");
                // Items, progress and logging are reset only after the identity checks, so an
                // aborted start leaves the previous results visible.
                foreach (TestItem item in TestItems)
                    item.Reset();
                TestProgress.Value = 0;
                ProgressText.Text = $"0 / {TestItems.Count} 完成";
                // Logging starts once the serial is final, so the log is opened with the
                // provisioned number rather than the _unknown placeholder.
                StartTestLogging(model, deviceSerial);
                AppendLog($"开始测试：{model} / {version} / {testType}");
                AppendLog("设备序列号：" + deviceSerial);

                await RunProfileHardwareTestAsync(selectedProfile, version, stopwatch,
                    _testCancellation.Token, true);
            }
            catch (OperationCanceledException)
            {
                // The cancellation path records the elapsed time and shows the stopped state
                // instead of a pass or fail verdict.
                stopwatch.Stop();
                DurationText.Text = $"{stopwatch.Elapsed.TotalSeconds:F1} 秒";
                ResetResult("已停止", "测试被操作员终止", "!", "#D97706", "#FFFBEB");
                AppendLog("测试流程已由操作员停止");
            }
            finally
            {
                // The transcript is saved before logging stops and the terminal is cleared, so the
                // saved copy still holds this run's output.
                SaveTerminalTranscript();
                if (_currentLogDirectory != null)
                {
                    AppendLog("日志已保存：" + _currentLogDirectory);
                }
                StopTestLogging();
                _terminal.Clear();
                TerminalBox.Clear();
                StartButton.IsEnabled = true;
                StopButton.IsEnabled = false;
                // After disposal the field is nulled, so StopButton_Click does nothing until the
                // next run creates a new source.
                _testCancellation?.Dispose();
                _testCancellation = null;
                // _continueNextDevice is consumed once and switches on passive start. Start is
                // already enabled and _testCancellation cleared, so the re-entered handler passes
                // its guards like a fresh click. It runs fire-and-forget.
                if (_continueNextDevice)
                {
                    _continueNextDevice = false;
                    _nextDevicePassiveStart = true;
                    StatusBarText.Text = "静默等待下一台设备启动（不会发送串口字符）…";
                    StartButton_Click(this, new RoutedEventArgs());
                }
            }
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no run is active, because the source is null then.
            _testCancellation?.Cancel();
        }

        /// <summary>
        /// Covers three cases. With no config file, it keeps the untrimmed box text or the default
        /// SSIDs. With a file that deserializes to null, it resets to the defaults. Otherwise it
        /// applies the SSIDs and log directory, using defaults for blanks. Read or parse errors are
        /// only logged and leave the fields as they were.
        /// </summary>
        private void LoadAppConfiguration()
        {
            try
            {
                if (!File.Exists(AppConfigPath))
                {
                    ProductTestOptions.WifiSsids = string.IsNullOrWhiteSpace(WifiSsidBox.Text)
                        ? "Veltevio-Sales,GXHL1,veltevio-RD"
                        : WifiSsidBox.Text;
                    return;
                }
                AppRuntimeConfiguration? configuration = JsonSerializer.Deserialize<AppRuntimeConfiguration>(File.ReadAllText(AppConfigPath));
                if (configuration == null)
                {
                    WifiSsidBox.Text = "Veltevio-Sales,GXHL1,veltevio-RD";
                    ProductTestOptions.WifiSsids = "Veltevio-Sales,GXHL1,veltevio-RD";
                    return;
                }
                WifiSsidBox.Text = string.IsNullOrWhiteSpace(configuration.WifiSsids)
                    ? "Veltevio-Sales,GXHL1,veltevio-RD"
                    : configuration.WifiSsids;
                // A blank log directory in the file falls back to a fixed default path.
                LogDirectoryBox.Text = string.IsNullOrWhiteSpace(configuration.LogDirectory)
                    ? "D:\\GatewayTestLogs"
                    : configuration.LogDirectory;
                ProductTestOptions.WifiSsids = WifiSsidBox.Text;
            }
            catch (Exception exception)
            {
                AppendLog("读取应用配置失败：" + exception.Message);
            }
        }

        private bool SaveAppConfiguration()
        {
            // Blank input is rejected with a warning before anything is written.
            string ssids = WifiSsidBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(ssids))
            {
                MessageBox.Show(this, "请输入至少一个 Wi-Fi 扫描 SSID，多个用逗号分隔。",
                    "配置无效", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            try
            {
                // The config directory is created first, because WriteAllText fails when the
                // parent folder is missing.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(AppConfigPath)!);
                File.WriteAllText(AppConfigPath, JsonSerializer.Serialize(
                    new AppRuntimeConfiguration(ssids, LogRootDirectory),
                    new JsonSerializerOptions { WriteIndented = true }));
                // The in-memory SSID option changes only after the file write succeeds.
                ProductTestOptions.WifiSsids = ssids;
                AppendLog("应用配置已保存：Wi-Fi SSID=" + ssids + "；日志目录=" + LogRootDirectory);
                MessageBox.Show(this,
                    "应用配置已保存。\n\nWi-Fi 扫描 SSID：" + ssids + "\n日志目录：" + LogRootDirectory,
                    "应用配置", MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, "保存应用配置失败：\n" + exception.Message,
                    "应用配置", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// The boolean result is ignored; SaveAppConfiguration already shows the outcome to the
        /// operator.
        /// </summary>
        private void SaveAppConfigButton_Click(object sender, RoutedEventArgs e)
        {
            SaveAppConfiguration();
        }

        /// <summary>
        /// A missing file or a null deserialization leaves every box unchanged. Errors are logged,
        /// not shown in a dialog.
        /// </summary>
        private void LoadSidConfiguration()
        {
            try
            {
                if (!File.Exists(SidConfigPath)) return;
                SidConfiguration? configuration = JsonSerializer.Deserialize<SidConfiguration>(File.ReadAllText(SidConfigPath));
                if (configuration == null) return;
                SidServerBox.Text = configuration.ServerDirectory;
                // D6 pads with zeros; a stored 123456 shows as 123456 and a stored 42 as 000042.
                SidNumberBox.Text = configuration.CurrentNumber.ToString("D6");
                LogDirectoryBox.Text = string.IsNullOrWhiteSpace(configuration.LogDirectory)
                    ? "D:\\GatewayTestLogs"
                    : configuration.LogDirectory;
                NextSidText.Text = configuration.CurrentNumber.ToString("D6");
            }
            catch (Exception exception)
            {
                AppendLog("读取写号配置失败：" + exception.Message);
            }
        }

        /// <summary>
        /// Trailing slashes are removed from the server text, then a single slash is added back
        /// only for the absolute-URI check, so the saved value has none. The number must be from
        /// 100000 to 999999; text such as 012345 parses to 12345 and is rejected.
        /// </summary>
        private bool TrySaveSidConfiguration(bool showMessage)
        {
            string server = SidServerBox.Text.Trim().TrimEnd('/');
            bool hasNumber = int.TryParse(SidNumberBox.Text.Trim(), out int number);
            if (!Uri.TryCreate(server + "/", UriKind.Absolute, out _) ||
                !hasNumber || number < 100000 || number > 999999)
            {
                MessageBox.Show(this, "请输入有效的 ID 服务器目录和6位当前号码。",
                    "写号配置无效", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            try
            {
                // The log root is created together with the config folder, because the saved
                // record stores that directory.
                Directory.CreateDirectory(LogRootDirectory);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SidConfigPath)!);
                File.WriteAllText(SidConfigPath, JsonSerializer.Serialize(
                    new SidConfiguration(server, number, LogRootDirectory),
                    new JsonSerializerOptions { WriteIndented = true }));
                // The displayed next number is updated only after a successful write.
                NextSidText.Text = number.ToString("D6");
                if (showMessage)
                {
                    MessageBox.Show(this, $"配置已保存。\n当前号码：{number:D6}",
                        "写号配置", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return true;
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, "保存配置失败：\n" + exception.Message,
                    "写号配置", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void SaveSidConfigButton_Click(object sender, RoutedEventArgs e)
        {
            TrySaveSidConfiguration(true);
        }

        private void LoadFirmwareConfiguration()
        {
            try
            {
                if (!File.Exists(FirmwareConfigPath)) return;
                FirmwareConfiguration? configuration = JsonSerializer.Deserialize<FirmwareConfiguration>(File.ReadAllText(FirmwareConfigPath));
                if (configuration == null) return;
                FirmwareDeviceIpBox.Text = configuration.DeviceIp;
                FirmwareServerIpBox.Text = configuration.ServerIp;
                FirmwareRemotePathBox.Text = configuration.RemotePath;
                UseBuiltInTftpBox.IsChecked = configuration.UseBuiltInServer;
                FirmwareLocalFileBox.Text = configuration.LocalFile;
            }
            catch (Exception exception)
            {
                AppendLog("读取烧录配置失败：" + exception.Message);
            }
        }

        /// <summary>
        /// Backslashes in the remote path become forward slashes, so fw\a.bin is saved as fw/a.bin
        /// and written back to the box. Both IPs must parse, and the path must be non-blank with no
        /// whitespace. A local file must exist only when the built-in TFTP server is selected.
        /// </summary>
        private bool TrySaveFirmwareConfiguration(bool showMessage)
        {
            string deviceIp = FirmwareDeviceIpBox.Text.Trim();
            string serverIp = FirmwareServerIpBox.Text.Trim();
            string remotePath = FirmwareRemotePathBox.Text.Trim().Replace('\\', '/');
            bool useBuiltIn = UseBuiltInTftpBox.IsChecked == true;
            string localFile = FirmwareLocalFileBox.Text.Trim();
            if (!System.Net.IPAddress.TryParse(deviceIp, out _) ||
                !System.Net.IPAddress.TryParse(serverIp, out _) ||
                string.IsNullOrWhiteSpace(remotePath) || remotePath.Any(char.IsWhiteSpace) ||
                (useBuiltIn && !File.Exists(localFile)))
            {
                MessageBox.Show(this, "请输入有效的设备 IP、TFTP 服务器 IP、不含空格的固件路径；使用内置 TFTP 时必须选择存在的本机固件文件。",
                    "烧录配置无效", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FirmwareConfigPath)!);
                File.WriteAllText(FirmwareConfigPath, JsonSerializer.Serialize(
                    new FirmwareConfiguration(deviceIp, serverIp, remotePath, useBuiltIn, localFile),
                    new JsonSerializerOptions { WriteIndented = true }));
                // Writes the normalised path back so the box matches what was saved.
                FirmwareRemotePathBox.Text = remotePath;
                if (showMessage)
                {
                    MessageBox.Show(this, "烧录配置已保存。", "软件烧录", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return true;
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, "保存烧录配置失败：\n" + exception.Message,
                    "软件烧录", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void SaveFirmwareConfigButton_Click(object sender, RoutedEventArgs e)
        {
            TrySaveFirmwareConfiguration(true);
        }

        /// <summary>
        /// Opens the picker in the current file's folder only when that file exists. It fills the
        /// remote path with the bare file name only when that box is empty.
        /// </summary>
        private void BrowseFirmwareFileButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "选择 sysupgrade 固件",
                Filter = "OpenWrt 固件 (*.bin)|*.bin|所有文件 (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            if (File.Exists(FirmwareLocalFileBox.Text))
            {
                dialog.InitialDirectory = System.IO.Path.GetDirectoryName(FirmwareLocalFileBox.Text);
            }
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            FirmwareLocalFileBox.Text = dialog.FileName;
            if (string.IsNullOrWhiteSpace(FirmwareRemotePathBox.Text))
            {
                FirmwareRemotePathBox.Text = System.IO.Path.GetFileName(dialog.FileName);
            }
            // The silent save can still show a warning when other firmware fields are invalid, and
            // then nothing is written.
            TrySaveFirmwareConfiguration(false);
        }
    }
}
