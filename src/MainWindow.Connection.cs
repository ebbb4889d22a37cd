/*
 * Runs the main window's link to a gateway over a serial port or an interactive SSH shell, and
 * routes incoming text either to the terminal view or to an active command capture. The
 * constructor prepares the window, loads settings and registers a Closing handler that tears
 * everything down. ConnectButton_Click toggles between closing the current link and opening serial
 * or SSH. Serial data arrives on a port thread and SSH data in a background read loop; both hand
 * it to AppendSerialData on the UI thread, which keeps a bounded raw buffer under _captureSync.
 * Changing the product model or test type rebuilds TestItems and resets the progress display.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GatewayProductionTest.ProductTests;
using Renci.SshNet;

namespace GatewayProductionTest;

public partial class MainWindow : Window
{
    /// <summary>
    /// A non-null value is read by TestProfile_SelectionChanged as a run in progress, and while it
    /// is set the device identity and item list are left alone.
    /// </summary>
    private CancellationTokenSource? _testCancellation;
    private bool _continueNextDevice;
    private bool _nextDevicePassiveStart;
    private bool _exclusiveOperationRunning;
    /// <summary>
    /// Set only after a serial port opens or an SSH shell starts; ConnectButton_Click uses it to
    /// choose between closing and connecting.
    /// </summary>
    private bool _connected;
    private SerialPort? _serialPort;
    private SshClient? _sshClient;
    private ShellStream? _sshShell;
    private CancellationTokenSource? _sshReadCancellation;
    private CancellationTokenSource? _standaloneTftpCancellation;
    private BuiltInTftpServer? _standaloneTftpServer;
    private StringBuilder? _firmwareRawTranscript;
    /// <summary>
    /// Re-read from the text box on each access: a blank box falls back to the fixed path, and
    /// Path.GetFullPath resolves a relative entry against the process working directory.
    /// </summary>
    private string LogRootDirectory => Path.GetFullPath(
        string.IsNullOrWhiteSpace(LogDirectoryBox.Text)
            ? @"D:\GatewayTestLogs"
            : LogDirectoryBox.Text.Trim());
    /// <summary>
    /// While non-null, incoming text is fed to this capture instead of the terminal view; it is
    /// read and replaced only under _captureSync.
    /// </summary>
    private CommandCapture? _activeCapture;
    private StreamWriter? _testLogWriter;
    private string? _currentLogDirectory;
    private string? _currentLogPath;
    private bool _terminalTranscriptSaved;
    private SidFileInfo? _currentSidInfo;
    private DeviceIdentity? _currentDeviceIdentity;
    private string? _lastProductionTxtPath;
    private string? _lastProductionDailyTxtPath;
    private string? _lastProductionCsvPath;
    private string? _lastProductionSerial;
    private bool _lastProductionTxtWasNew;
    private string? _currentUbootProductIdentifier;

    /// <summary>
    /// Default list shown through the DataContext binding; LoadSelectedTestProfile clears and
    /// refills it at the end of construction.
    /// </summary>
    public ObservableCollection<TestItem> TestItems { get; } = new()
    {
        new("设备握手", "检查测试程序与网关通信", "AT+PING"),
        new("读取设备信息", "校验型号、序列号与固件版本", "等待读取"),
        new("以太网接口", "检查链路状态及数据收发", "等待检测"),
        new("4G 模块", "检查 SIM 卡、信号与注册状态", "等待检测"),
        new("Wi-Fi 功能", "扫描指定测试热点并校验信号", "等待检测"),
        new("RS485 回环", "发送测试帧并核对返回数据", "等待检测"),
        new("数字量 IO", "依次检测输入与输出通道", "等待检测"),
        new("RTC 与存储", "校验系统时间和存储读写", "等待检测")
    };

    private readonly DispatcherTimer _clockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly TerminalStream _terminal = new();
    private readonly SemaphoreSlim _commandLock = new(1, 1);
    /// <summary>
    /// Guards _recentRawSerial, _activeCapture and _firmwareRawTranscript, which are touched from
    /// both the serial event thread and the UI thread.
    /// </summary>
    private readonly object _captureSync = new();
    /// <summary>
    /// Rolling copy of recent device output, trimmed in AppendSerialData so it never grows far past
    /// 32000 characters.
    /// </summary>
    private readonly StringBuilder _recentRawSerial = new();
    private const string AppVersion = "0.10.89";

    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "v" + AppVersion;
        // Binding to the window itself lets the XAML reach TestItems and the other public members.
        DataContext = this;
        AdjustWindowToScreen();
        // DispatcherTimer ticks on the UI thread, so the clock text can be set directly.
        _clockTimer.Tick += (_, _) => ClockText.Text = DateTime.Now.ToString("yyyy-MM-dd  HH:mm:ss");
        _clockTimer.Start();
        RefreshPorts();
        AppendLog("系统已启动，等待选择产品型号与测试类型");
        AppendLog("提示：串口和 SSH 均使用真实设备连接；各型号硬件测试已接入独立真实流程");
        LoadSidConfiguration();
        LoadFirmwareConfiguration();
        LoadStandaloneTftpDefaults();
        LoadAppConfiguration();
        // The log root is checked after the configuration loads, so the check applies to whatever
        // path those loads left in LogDirectoryBox; the profile is loaded last to build the item
        // list.
        EnsureLogRootAvailable();
        LoadSelectedTestProfile();
        Closing += (_, _) =>
        {
            // Teardown order on close: the standalone TFTP server first, then the device link,
            // then the test log writer.
            StopStandaloneTftp();
            CloseConnection();
            StopTestLogging();
        };
    }

    private void AdjustWindowToScreen()
    {
        var area = SystemParameters.WorkArea;
        // Each side is 92% of the work area, clamped between the window minimum and 1440×900; for
        // a 1920×1040 work area, 1766.4 and 956.8 clamp to 1440×900.
        Width = Math.Min(1440, Math.Max(MinWidth, area.Width * 0.92));
        Height = Math.Min(900, Math.Max(MinHeight, area.Height * 0.92));
    }

    private void EnsureLogRootAvailable()
    {
        try
        {
            // CreateDirectory does nothing if the folder exists; any failure, such as a missing
            // drive or denied access, goes to the fallback below.
            Directory.CreateDirectory(LogRootDirectory);
        }
        catch
        {
            // Writing the fallback into the box makes LogRootDirectory resolve to it from now on,
            // and the save call persists the change.
            var fallback = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "GatewayProductionTest");
            LogDirectoryBox.Text = fallback;
            AppendLog("当前日志目录不可用，已自动切换到：" + fallback);
            TrySaveSidConfiguration(false);
        }
    }

    /// <summary>
    /// async void because it is an event handler; ConnectSshAsync catches its own connection
    /// errors.
    /// </summary>
    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_connected)
        {
            CloseConnection();
            return;
        }

        // Index 1 selects SSH and any other index serial, matching
        // ConnectionTypeBox_SelectionChanged where index 0 is serial.
        if (ConnectionTypeBox.SelectedIndex == 1)
            await ConnectSshAsync();
        else
            ConnectSerial();
    }

    private void ConnectSerial()
    {
        if (PortBox.SelectedItem is not string portName)
        {
            MessageBox.Show(this, "未检测到可用串口，请检查 USB 串口线后刷新。",
                "没有串口", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var baud = (BaudRateBox.SelectedItem as ComboBoxItem)?.Content?.ToString();
        // If no rate is selected or the text is not a number, 115200 is used.
        if (!int.TryParse(baud, out var baudRate))
            baudRate = 115200;

        try
        {
            AppendLog($"正在实际打开 {portName}，波特率 {baudRate}...");
            // Old output and any pending capture are dropped before the new port can raise
            // DataReceived, so data from an earlier session is not mixed in.
            lock (_captureSync)
            {
                _recentRawSerial.Clear();
                _activeCapture = null;
            }

            // 8 data bits, no parity, one stop bit, no flow control, and DTR and RTS held low;
            // ReadExisting decodes the bytes as UTF-8.
            _serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                Encoding = Encoding.UTF8,
                NewLine = "\r\n",
                ReadTimeout = 500,
                WriteTimeout = 1000,
                DtrEnable = false,
                RtsEnable = false
            };
            // The handlers are attached before Open so the first bytes the device sends are not
            // missed.
            _serialPort.DataReceived += SerialPort_DataReceived;
            _serialPort.ErrorReceived += SerialPort_ErrorReceived;
            _serialPort.Open();

            _connected = true;
            ConnectionDot.Fill = BrushFrom("#22C55E");
            ConnectionText.Text = $"{portName} · 端口已打开";
            ConnectButton.Content = "断开连接";
            PortBox.IsEnabled = false;
            BaudRateBox.IsEnabled = false;
            ConnectionTypeBox.IsEnabled = false;
            StatusBarText.Text = $"真实串口已打开 · {portName} @ {baudRate} · 等待设备数据";
            AppendLog($"{portName} 已真实打开，正在监听网关输出（这仅表示端口打开成功）");
        }
        catch (Exception ex)
        {
            // The partly set up port is disposed and cleared so CloseConnection does not treat it
            // as an open serial link.
            _serialPort?.Dispose();
            _serialPort = null;
            AppendLog("串口打开失败：" + ex.Message);
            MessageBox.Show(this, $"无法打开 {portName}：\n{ex.Message}",
                "串口连接失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task ConnectSshAsync()
    {
        string host = SshHostBox.Text.Trim();
        string user = SshUserBox.Text.Trim();
        // A non-numeric or out-of-range port falls back to 22; for example "70000" becomes 22.
        if (!int.TryParse(SshPortBox.Text, out int port) || port < 1 || port > 65535)
            port = 22;

        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(user))
        {
            MessageBox.Show(this, "请输入设备 IP 地址和用户名。", "SSH 参数不完整",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ConnectButton.IsEnabled = false;
        ConnectButton.Content = "连接中…";
        AppendLog($"正在连接 SSH：{user}@{host}:{port}...");

        try
        {
            // One password serves both methods: the keyboard-interactive handler answers every
            // prompt the server sends with it.
            string password = SshPasswordBox.Password;
            var passwordAuth = new PasswordAuthenticationMethod(user, password);
            var keyboardAuth = new KeyboardInteractiveAuthenticationMethod(user);
            keyboardAuth.AuthenticationPrompt += (_, args) =>
            {
                foreach (var prompt in args.Prompts)
                    prompt.Response = password;
            };

            // The connection attempt gives up after 10 seconds, and once connected the client
            // sends a keep-alive every 15 seconds.
            var connectionInfo = new ConnectionInfo(host, port, user,
                passwordAuth, keyboardAuth)
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            _sshClient = new SshClient(connectionInfo)
            {
                KeepAliveInterval = TimeSpan.FromSeconds(15)
            };

            // Connect blocks, so it runs on the thread pool; the await resumes on the UI thread,
            // which lets the lines below update controls directly.
            await Task.Run(() => _sshClient.Connect());
            // Shell requested as xterm-256color, 120 columns by 40 rows, 1200×800 pixels, with a
            // 16384-byte buffer.
            _sshShell = _sshClient.CreateShellStream("xterm-256color", 120, 40, 1200, 800, 16384);
            _sshReadCancellation = new CancellationTokenSource();
            // The read loop is started without awaiting; it handles its own exceptions and stops
            // when this token is cancelled.
            _ = ReadSshShellAsync(_sshShell, _sshReadCancellation.Token);

            _connected = true;
            ConnectionDot.Fill = BrushFrom("#16A085");
            ConnectionText.Text = "SSH · " + host;
            ConnectButton.Content = "断开";
            ConnectionTypeBox.IsEnabled = false;
            SshSettingsPanel.IsEnabled = false;
            StatusBarText.Text = $"SSH 已连接 · {user}@{host}:{port} · 交互式 Shell";
            AppendLog("SSH 连接成功，交互式 Shell 已打开：" + user + "@" + host);
            CommandBox.Focus();
        }
        catch (Exception ex)
        {
            AppendLog("SSH 连接失败 [" + ex.GetType().Name + "]：" + ex.Message);
            if (ex.InnerException != null)
                AppendLog("详细原因：" + ex.InnerException.Message);
            // updateUi is false here: the half-built client is disposed, but the status controls
            // keep their disconnected state and the finally block restores the button.
            CloseSsh(false);
            MessageBox.Show(this, $"无法连接到 {host}:{port}\n\n{ex.Message}",
                "SSH 连接失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ConnectButton.IsEnabled = true;
            // The label is reset only on failure, because success has already set it to the
            // disconnect text.
            if (!_connected)
                ConnectButton.Content = "连接";
        }
    }

    private async Task ReadSshShellAsync(ShellStream shell, CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        try
        {
            // The loop ends on cancellation, when the stream stops being readable, or when a read
            // returns zero bytes at end of stream.
            while (!cancellationToken.IsCancellationRequested && shell.CanRead)
            {
                int count = await shell.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (count == 0)
                    break;

                string data = Encoding.UTF8.GetString(buffer, 0, count);
                // Awaiting the UI call keeps chunks in order and stops the loop from reading
                // faster than the terminal can show the text.
                await Dispatcher.InvokeAsync(() => AppendSerialData(data));
            }

            // Ending without cancellation means the remote side closed the shell, so the link is
            // closed from the UI thread.
            if (!cancellationToken.IsCancellationRequested)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    AppendLog("SSH Shell 已由远端关闭");
                    CloseConnection();
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors raised after cancellation, such as a read on a stream CloseSsh has disposed,
            // are dropped without logging.
            if (!cancellationToken.IsCancellationRequested)
            {
                await Dispatcher.InvokeAsync(() => AppendLog("SSH 接收错误：" + ex.Message));
            }
        }
    }

    /// <summary>
    /// SerialPort raises this on a worker thread, so the UI is only touched through BeginInvoke.
    /// </summary>
    private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            var port = (SerialPort)sender;
            string data = port.ReadExisting();
            if (!string.IsNullOrEmpty(data))
            {
                // The firmware transcript is appended here on the port thread, so it records
                // serial output even while a capture hides it from the terminal; SSH output never
                // reaches it.
                lock (_captureSync)
                    _firmwareRawTranscript?.Append(data);
                Dispatcher.BeginInvoke(new Action(() => AppendSerialData(data)));
            }
        }
        catch (Exception ex)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                AppendLog("串口读取错误：" + ex.Message)));
        }
    }

    private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
            AppendLog($"串口硬件错误：{e.EventType}")));
    }

    /// <summary>
    /// Always runs on the UI thread, called through the dispatcher by both the serial handler and
    /// the SSH read loop.
    /// </summary>
    private void AppendSerialData(string data)
    {
        bool captureActive = false;
        lock (_captureSync)
        {
            _recentRawSerial.Append(data);
            // Once the buffer passes 32000 characters only the newest 24000 are kept; at 32010,
            // the first 8010 are removed.
            if (_recentRawSerial.Length > 32000)
                _recentRawSerial.Remove(0, _recentRawSerial.Length - 24000);

            if (_activeCapture != null)
            {
                _activeCapture.Feed(data);
                captureActive = true;
            }
        }

        // Output taken by a capture is not echoed to the terminal view.
        if (captureActive)
            return;

        // The whole terminal text is copied back into the box and the caret moved to the end, so
        // the view follows the newest output.
        _terminal.Write(data);
        TerminalBox.Text = _terminal.Text;
        TerminalBox.CaretIndex = TerminalBox.Text.Length;
        TerminalBox.ScrollToEnd();
    }

    private void CloseSerialPort()
    {
        // The name is read before disposal so the closing message can still include it.
        string? portName = _serialPort?.PortName;
        try
        {
            if (_serialPort != null)
            {
                // Unsubscribing first stops further callbacks into a port that is being released.
                _serialPort.DataReceived -= SerialPort_DataReceived;
                _serialPort.ErrorReceived -= SerialPort_ErrorReceived;
                if (_serialPort.IsOpen)
                    _serialPort.Close();
                _serialPort.Dispose();
            }
        }
        catch (Exception ex)
        {
            AppendLog("关闭串口时发生错误：" + ex.Message);
        }
        finally
        {
            // State and controls are reset in finally, so the window returns to the disconnected
            // layout even if Close or Dispose throws.
            _serialPort = null;
            _connected = false;
            ConnectionDot.Fill = BrushFrom("#6B7280");
            ConnectionText.Text = "设备未连接";
            ConnectButton.Content = "连接设备";
            PortBox.IsEnabled = true;
            BaudRateBox.IsEnabled = true;
            ConnectionTypeBox.IsEnabled = true;
            StatusBarText.Text = "就绪 · 串口连接使用真实硬件";
            if (portName != null)
                AppendLog(portName + " 已关闭并释放");
        }
    }

    /// <summary>
    /// updateUi is false only when a failed connect is being cleaned up and the status controls
    /// should stay as they are.
    /// </summary>
    private void CloseSsh(bool updateUi = true)
    {
        string? target = null;
        var info = _sshClient?.ConnectionInfo;
        if (info != null)
            target = info.Username + "@" + info.Host;

        try
        {
            // Cancelling before disposing the shell makes the read loop treat the stream ending as
            // intentional, so it neither logs an error nor calls CloseConnection again.
            _sshReadCancellation?.Cancel();
            _sshShell?.Dispose();
            if (_sshClient?.IsConnected == true)
                _sshClient.Disconnect();
            _sshClient?.Dispose();
        }
        catch (Exception ex)
        {
            AppendLog("关闭 SSH 时发生错误：" + ex.Message);
        }
        finally
        {
            _sshReadCancellation?.Dispose();
            _sshReadCancellation = null;
            _sshShell = null;
            _sshClient = null;

            if (updateUi)
            {
                _connected = false;
                ConnectionDot.Fill = BrushFrom("#A3A39F");
                ConnectionText.Text = "设备未连接";
                ConnectButton.Content = "连接";
                ConnectionTypeBox.IsEnabled = true;
                SshSettingsPanel.IsEnabled = true;
                StatusBarText.Text = "就绪 · 串口与 SSH 使用真实硬件";
                if (target != null)
                    AppendLog("SSH 已断开：" + target);
            }
        }
    }

    private void CloseConnection()
    {
        // The choice depends on which objects exist, not on _connected; the serial port is checked
        // first, and with neither present only the flag and type selector are reset.
        if (_serialPort != null)
            CloseSerialPort();
        else if (_sshClient != null || _sshShell != null)
            CloseSsh();
        else
        {
            _connected = false;
            ConnectionTypeBox.IsEnabled = true;
        }
    }

    private void RefreshPortsButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshPorts();
    }

    private void ConnectionTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips events raised before the window finishes loading, such as those caused by the
        // XAML's initial selections.
        if (!IsLoaded) return;
        bool serial = ConnectionTypeBox.SelectedIndex == 0;
        SerialSettingsPanel.Visibility = serial ? Visibility.Visible : Visibility.Collapsed;
        SshSettingsPanel.Visibility = serial ? Visibility.Collapsed : Visibility.Visible;
        RefreshPortsButton.Visibility = serial ? Visibility.Visible : Visibility.Collapsed;
        if (serial) RefreshPorts();
    }

    private void RefreshPorts()
    {
        // The previous port stays selected if it still exists; otherwise the first port in the
        // sorted list is chosen, or none if the list is empty.
        string? previous = PortBox.SelectedItem as string;
        // Ports sort by the number after the first three characters: "COM3" gives 3 and "COM12"
        // gives 12, so COM3 comes before COM12; names without a number there sort last.
        string[] ports = SerialPort.GetPortNames().OrderBy(ParsePortNumber).ToArray();
        PortBox.ItemsSource = ports;
        PortBox.SelectedItem = ports.Contains(previous) ? previous : ports.FirstOrDefault();
        if (IsLoaded) AppendLog(ports.Length == 0 ? "未检测到串口" : "检测到串口：" + string.Join(", ", ports));
    }

    private static int ParsePortNumber(string name) =>
        int.TryParse(name.AsSpan(3), out var value) ? value : int.MaxValue;


    private void TestProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        var profile = ProductTestRegistry.Get(SelectedText(ProductModelBox));
        // The version-type choice is hidden only for the product-number-write test type.
        VersionTypePanel.Visibility = SelectedText(TestTypeBox) == "产品号写入"
            ? Visibility.Collapsed : Visibility.Visible;
        // The SID provisioning panel needs a profile that both requires SIDs and can run, while
        // the next-SID panel only needs the first.
        SidProvisionPanel.Visibility = profile.RequiresSidProvisioning && profile.IsRunnable
            ? Visibility.Visible : Visibility.Collapsed;
        FirmwarePanel.Visibility = Visibility.Collapsed;
        NextSidPanel.Visibility = profile.RequiresSidProvisioning ? Visibility.Visible : Visibility.Collapsed;
        // While a test runs, the current identity and item list are kept so they still match the
        // device under test.
        if (_testCancellation == null)
            ResetDeviceIdentity();
        if (_testCancellation == null) LoadSelectedTestProfile();
    }

    private void LoadSelectedTestProfile()
    {
        string productModel = SelectedText(ProductModelBox);
        string testType = SelectedText(TestTypeBox);
        var profile = ProductTestRegistry.Get(productModel);

        TestItems.Clear();
        // LPS8NP gets a four-step write, flash and reset sequence; other models get one step whose
        // description shows whether U-Boot model writing is supported.
        if (testType == "产品号写入")
        {
            if (productModel == "LPS8NP")
            {
                TestItems.Add(new("产品号写入", "U-Boot 下写入 " + productModel + " 产品型号并完整回读", "等待执行"));
                TestItems.Add(new("TFTP 下载", "APP 内置 TFTP 提供指定固件", "等待执行"));
                TestItems.Add(new("固件写入", "擦除并写入系统固件区", "等待执行"));
                TestItems.Add(new("完成并重启", "确认 cp.b 写入完成后执行 reset", "等待执行"));
            }
            else if (SupportsUbootModelWrite(productModel))
                TestItems.Add(new("产品号写入", "U-Boot 下写入目标产品型号并回读校验", "等待执行"));
            else
                TestItems.Add(new("产品号写入", "该型号不支持产品号写入", "等待执行"));
        }
        else if (testType == "软件烧录")
        {
            if (productModel == "LPS8NP" || productModel == "LPS8N")
            {
                TestItems.Add(new("进入 U-Boot", "安全停止自动启动并检查网络参数", "等待执行"));
                TestItems.Add(new("TFTP 下载", "下载指定 " + productModel + " 固件并校验文件大小", "等待执行"));
                TestItems.Add(new("固件写入", "擦除固件区并从内存写回 Flash", "等待执行"));
                TestItems.Add(new("完成并重启", "确认 cp.b 写入完成后执行 reset", "等待执行"));
            }
            else
                TestItems.Add(new("软件烧录", "当前仅实现 LPS8NP、LPS8N 的独立真实流程", "等待执行"));
        }
        else if (testType == "硬件测试")
        {
            // Hardware steps come from the model's profile and depend on the selected version
            // type.
            foreach (var step in profile.GetHardwareSteps(SelectedText(VersionTypeBox)))
                TestItems.Add(new(step.Name, step.Description, "等待执行"));
        }
        else
        {
            TestItems.Add(new(testType, "该测试类型尚未实现真实流程", "等待执行"));
        }

        NextSidPanel.Visibility = profile.RequiresSidProvisioning ? Visibility.Visible : Visibility.Collapsed;
        // The progress bar maximum follows the number of rebuilt items, and the counter restarts
        // at zero.
        TestProgress.Maximum = TestItems.Count;
        TestProgress.Value = 0;
        ProgressText.Text = $"0 / {TestItems.Count}";
    }

    /// <summary>
    /// Returns an empty string when nothing is selected, so the comparisons above simply fail to
    /// match instead of throwing.
    /// </summary>
    private static string SelectedText(ComboBox box)
    {
        var item = box.SelectedItem as ComboBoxItem;
        return item?.Content?.ToString() ?? string.Empty;
    }
}
