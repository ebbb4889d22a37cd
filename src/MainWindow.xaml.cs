/*
 * Builds the modal firmware-write dialog in code, switches between the production and TFTP pages,
 * runs a standalone TFTP service loop, and checks a series of conditions before SID provisioning
 * starts. The firmware dialog copies its edits back into the main window's firmware boxes and
 * returns true only after TrySaveFirmwareConfiguration accepts them. The standalone TFTP start
 * handler and StopStandaloneTftp share _standaloneTftpCancellation and _standaloneTftpServer. A
 * non-null cancellation source means a service loop is running, and stopping cancels it and
 * disposes the current server so a pending ServeOneAsync ends. Log lines raised on any thread are
 * moved to the UI thread before they are appended.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace GatewayProductionTest;

/// <summary>
/// MainWindow.xaml 的交互逻辑
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when the start button's save succeeds and sets DialogResult to true;
    /// cancel or closing the window gives false. The start handler writes the main window's
    /// firmware boxes before it attempts the save, so those boxes keep the edited text even when
    /// the save refuses and the dialog stays open.
    /// </summary>
    private bool ShowFirmwareConfigurationDialog(string model)
    {
        var dialog = new Window
        {
            Title = model + " 固件写入配置",
            Owner = this,
            Width = 640,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = BrushFrom("#F7F7F5"),
            ShowInTaskbar = false
        };

        var root = new StackPanel { Margin = new Thickness(26, 22, 26, 24) };
        root.Children.Add(new TextBlock
        {
            Text = model + " 固件写入",
            FontSize = 21,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushFrom("#20201E")
        });
        root.Children.Add(new TextBlock
        {
            Text = "选择本机固件文件，由 APP 内置 TFTP 下载并烧录固件。",
            Margin = new Thickness(0, 5, 0, 20),
            Foreground = BrushFrom("#777773")
        });

        root.Children.Add(new TextBlock
        {
            Text = "固件文件",
            FontSize = 12,
            Foreground = BrushFrom("#666662"),
            Margin = new Thickness(0, 0, 0, 6)
        });
        var fileRow = new Grid();
        fileRow.ColumnDefinitions.Add(new ColumnDefinition());
        fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });
        // The box is read-only, so the path changes only through the browse picker; it starts from
        // the main window's current firmware path.
        var fileBox = new TextBox { Text = FirmwareLocalFileBox.Text, IsReadOnly = true, ToolTip = FirmwareLocalFileBox.Text };
        var browseButton = new Button
        {
            Content = "选择文件",
            Padding = new Thickness(10, 8, 10, 8)
        };
        Grid.SetColumn(browseButton, 2);
        browseButton.Click += (_, _) =>
        {
            var picker = new OpenFileDialog
            {
                Title = "选择 sysupgrade 固件",
                Filter = "OpenWrt 固件 (*.bin)|*.bin",
                CheckFileExists = true
            };
            // The start folder is set only when the current text names an existing file, so an
            // empty or stale path leaves the picker at its default folder.
            if (File.Exists(fileBox.Text))
                picker.InitialDirectory = Path.GetDirectoryName(fileBox.Text);
            // The picker is owned by the configuration dialog rather than the main window, so it
            // stays above the modal dialog.
            if (picker.ShowDialog(dialog) == true)
            {
                fileBox.Text = picker.FileName;
                fileBox.ToolTip = picker.FileName;
            }
        };
        fileRow.Children.Add(fileBox);
        fileRow.Children.Add(browseButton);
        root.Children.Add(fileRow);

        var tftpBorder = new Border
        {
            Background = BrushFrom("#FFFFFF"),
            BorderBrush = BrushFrom("#E5E5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(15),
            Margin = new Thickness(0, 16, 0, 0)
        };
        var tftpGrid = new Grid();
        tftpGrid.ColumnDefinitions.Add(new ColumnDefinition());
        tftpGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        tftpGrid.ColumnDefinitions.Add(new ColumnDefinition());
        tftpGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        tftpGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var deviceLabel = new TextBlock
        {
            Text = "网关 U-Boot IP",
            FontSize = 11,
            Foreground = BrushFrom("#777773"),
            Margin = new Thickness(0, 0, 0, 6)
        };
        var serverLabel = new TextBlock
        {
            Text = "本机 TFTP IP",
            FontSize = 11,
            Foreground = BrushFrom("#777773"),
            Margin = new Thickness(0, 0, 0, 6)
        };
        Grid.SetColumn(serverLabel, 2);

        var deviceBox = new TextBox { Text = FirmwareDeviceIpBox.Text };
        Grid.SetRow(deviceBox, 1);

        // The combo box is editable, so an address that is not in the list can still be typed;
        // Text is seeded from the main window before the list is filled.
        var serverBox = new ComboBox { IsEditable = true, Text = FirmwareServerIpBox.Text };
        // Lists each IPv4 unicast address on interfaces whose status is Up; Distinct drops an
        // address that appears on more than one interface.
        foreach (var address in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(item => item.OperationalStatus == OperationalStatus.Up)
                     .SelectMany(item => item.GetIPProperties().UnicastAddresses)
                     .Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork)
                     .Select(item => item.Address.ToString())
                     .Distinct())
            serverBox.Items.Add(address);
        Grid.SetColumn(serverBox, 2);
        Grid.SetRow(serverBox, 1);

        tftpGrid.Children.Add(deviceLabel);
        tftpGrid.Children.Add(serverLabel);
        tftpGrid.Children.Add(deviceBox);
        tftpGrid.Children.Add(serverBox);
        tftpBorder.Child = tftpGrid;
        root.Children.Add(tftpBorder);

        root.Children.Add(new TextBlock
        {
            Text = "内置 TFTP 将在开始后自动监听 UDP 69，并且只提供上面选择的固件。",
            FontSize = 11,
            Foreground = BrushFrom("#777773"),
            Margin = new Thickness(2, 10, 0, 20)
        });

        var actions = new Grid();
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var cancelButton = new Button { Content = "取消", MinWidth = 88 };
        var startButton = new Button
        {
            Content = "确认并开始",
            MinWidth = 118,
            Background = BrushFrom("#078BAF"),
            BorderBrush = BrushFrom("#078BAF"),
            Foreground = Brushes.White
        };
        Grid.SetColumn(cancelButton, 1);
        Grid.SetColumn(startButton, 3);
        // Setting DialogResult closes the modal window and becomes the value that ShowDialog
        // returns below.
        cancelButton.Click += (_, _) => dialog.DialogResult = false;
        startButton.Click += (_, _) =>
        {
            FirmwareLocalFileBox.Text = fileBox.Text.Trim();
            FirmwareDeviceIpBox.Text = deviceBox.Text.Trim();
            FirmwareServerIpBox.Text = serverBox.Text.Trim();
            // Confirming this dialog always switches the main window to the built-in TFTP mode.
            UseBuiltInTftpBox.IsChecked = true;
            // Only the file name is kept as the remote path, for example C:\fw\gw.bin becomes
            // gw.bin; a missing file leaves the previous remote path unchanged.
            if (File.Exists(FirmwareLocalFileBox.Text))
                FirmwareRemotePathBox.Text = Path.GetFileName(FirmwareLocalFileBox.Text);
            // On a refused save the handler returns without a result, so the dialog stays open for
            // correction.
            if (!TrySaveFirmwareConfiguration(false)) return;
            dialog.DialogResult = true;
        };
        actions.Children.Add(cancelButton);
        actions.Children.Add(startButton);
        root.Children.Add(actions);

        dialog.Content = root;
        // ShowDialog returns a nullable bool, and both null and false map to false here.
        return dialog.ShowDialog() == true;
    }

    private void BrowseLogDirectoryButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择测试日志保存目录",
            Multiselect = false
        };

        // The trimmed text is used as the start folder only if it exists.
        if (Directory.Exists(LogDirectoryBox.Text.Trim()))
            dialog.InitialDirectory = LogDirectoryBox.Text.Trim();

        if (dialog.ShowDialog(this) == true)
            LogDirectoryBox.Text = dialog.FolderName;
    }

    private void ProductionPageButton_Click(object sender, RoutedEventArgs e)
    {
        ShowApplicationPage(false);
    }

    private void TftpPageButton_Click(object sender, RoutedEventArgs e)
    {
        ShowApplicationPage(true);
    }

    /// <summary>
    /// The active page's button gets a white background, and each border is set to its own
    /// background so neither button shows a separate outline.
    /// </summary>
    private void ShowApplicationPage(bool showTftp)
    {
        ProductionPage.Visibility = showTftp ? Visibility.Collapsed : Visibility.Visible;
        TftpPage.Visibility = showTftp ? Visibility.Visible : Visibility.Collapsed;
        ProductionPageButton.Background = BrushFrom(showTftp ? "#F0F1EE" : "#FFFFFF");
        ProductionPageButton.BorderBrush = ProductionPageButton.Background;
        TftpPageButton.Background = BrushFrom(showTftp ? "#FFFFFF" : "#F0F1EE");
        TftpPageButton.BorderBrush = TftpPageButton.Background;
    }

    private void LoadStandaloneTftpDefaults()
    {
        // This is the same address query as in the firmware dialog, turned into an array because
        // it is enumerated several times below.
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => item.OperationalStatus == OperationalStatus.Up)
            .SelectMany(item => item.GetIPProperties().UnicastAddresses)
            .Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(item => item.Address.ToString())
            .Distinct()
            .ToArray();

        foreach (var address in addresses)
            StandaloneTftpIpBox.Items.Add(address);

        var preferred = FirmwareServerIpBox.Text.Trim();
        StandaloneTftpIpBox.Text = addresses.Contains(preferred)
            ? preferred
            : addresses.FirstOrDefault(address => address.StartsWith("192.168.255.", StringComparison.Ordinal))
              ?? addresses.FirstOrDefault()
              ?? preferred;

        // Prefills the served file and request name from the firmware page, but only when that
        // file exists.
        if (File.Exists(FirmwareLocalFileBox.Text))
        {
            StandaloneTftpFileBox.Text = FirmwareLocalFileBox.Text;
            StandaloneTftpRequestBox.Text = Path.GetFileName(FirmwareLocalFileBox.Text);
        }
    }

    private void BrowseStandaloneTftpFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择要通过 TFTP 提供的文件",
            Filter = "固件文件 (*.bin)|*.bin|所有文件 (*.*)|*.*",
            CheckFileExists = true
        };

        if (File.Exists(StandaloneTftpFileBox.Text))
            dialog.InitialDirectory = Path.GetDirectoryName(StandaloneTftpFileBox.Text);

        if (dialog.ShowDialog(this) != true)
            return;

        StandaloneTftpFileBox.Text = dialog.FileName;
        StandaloneTftpFileBox.ToolTip = dialog.FileName;
        StandaloneTftpRequestBox.Text = Path.GetFileName(dialog.FileName);
        // The size uses N0 formatting, so 1048576 bytes is logged with group separators, for
        // example 1,048,576.
        AppendStandaloneTftpLog($"已选择文件：{dialog.FileName}（{new FileInfo(dialog.FileName).Length:N0} 字节）");
    }

    private async void StartStandaloneTftpButton_Click(object sender, RoutedEventArgs e)
    {
        // A non-null cancellation source means a service loop is already running, so a second
        // click does nothing.
        if (_standaloneTftpCancellation != null)
            return;

        var bindAddress = StandaloneTftpIpBox.Text.Trim();
        var filePath = StandaloneTftpFileBox.Text.Trim();
        // Normalises the request name: backslashes become slashes and leading slashes are removed,
        // so \fw\gw.bin becomes fw/gw.bin. An empty result is rejected below.
        var requestName = StandaloneTftpRequestBox.Text.Trim().Replace('\\', '/').TrimStart('/');

        // The text must parse as an IP address and also be an IPv4 address present on this
        // machine.
        if (!IPAddress.TryParse(bindAddress, out var listenAddress) ||
            !IsLocalIpv4Address(bindAddress))
        {
            MessageBox.Show(this, "请选择已经配置在本机活动网卡上的 IPv4 地址。",
                "监听 IP 无效", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!File.Exists(filePath) || string.IsNullOrWhiteSpace(requestName))
        {
            MessageBox.Show(this, "请选择存在的文件，并填写网关请求文件名。",
                "TFTP 配置不完整", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The inputs are locked while the service runs, so the values in use cannot drift from
        // what the page shows.
        _standaloneTftpCancellation = new CancellationTokenSource();
        var token = _standaloneTftpCancellation.Token;
        StartStandaloneTftpButton.IsEnabled = false;
        StopStandaloneTftpButton.IsEnabled = true;
        StandaloneTftpIpBox.IsEnabled = false;
        StandaloneTftpFileBox.IsEnabled = false;
        StandaloneTftpRequestBox.IsEnabled = false;
        StandaloneTftpStatusDot.Fill = BrushFrom("#168665");
        StandaloneTftpStatusText.Text = "正在监听 " + bindAddress + ":69";
        AppendStandaloneTftpLog("服务启动：" + bindAddress + ":69，仅提供 " + requestName);

        try
        {
            // Each pass creates a new server, serves one transfer and disposes the server at the
            // end of the pass through using, then waits for the next device. The server is
            // published to the field so StopStandaloneTftp can dispose it while it waits.
            while (!token.IsCancellationRequested)
            {
                using var server = new BuiltInTftpServer(listenAddress, filePath, requestName);
                _standaloneTftpServer = server;
                var result = await server.ServeOneAsync(token, AppendStandaloneTftpLog);
                AppendStandaloneTftpLog(
                    $"传输确认完成：{result.RequestedFile}，{result.BytesSent:N0} 字节；继续等待下一台设备");
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellation and disposal exceptions are ignored only when a stop was requested; the
            // same exceptions raised otherwise reach this handler and are reported as failures.
            AppendStandaloneTftpLog("服务停止：" + ex.Message);
            MessageBox.Show(this, "TFTP 服务无法继续运行：\n" + ex.Message +
                "\n\n请检查 UDP 69 是否被占用及 Windows 防火墙设置。",
                "TFTP 服务异常", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs however the loop ends, clearing the shared fields so the start guard allows a
            // new run, and restoring the idle UI.
            _standaloneTftpServer = null;
            _standaloneTftpCancellation?.Dispose();
            _standaloneTftpCancellation = null;
            StartStandaloneTftpButton.IsEnabled = true;
            StopStandaloneTftpButton.IsEnabled = false;
            StandaloneTftpIpBox.IsEnabled = true;
            StandaloneTftpFileBox.IsEnabled = true;
            StandaloneTftpRequestBox.IsEnabled = true;
            StandaloneTftpStatusDot.Fill = BrushFrom("#A3A39F");
            StandaloneTftpStatusText.Text = "服务未启动";
        }
    }

    private void StopStandaloneTftpButton_Click(object sender, RoutedEventArgs e)
    {
        StopStandaloneTftp();
    }

    private void StopStandaloneTftp()
    {
        if (_standaloneTftpCancellation == null)
            return;
        AppendStandaloneTftpLog("正在停止服务…");
        // Cancel runs before Dispose so that an ObjectDisposedException caused by the dispose
        // already sees a cancelled token and is caught by the quiet filter in the start handler.
        // Disposing also ends a wait that might not be watching the token.
        _standaloneTftpCancellation.Cancel();
        _standaloneTftpServer?.Dispose();
    }

    private void AppendStandaloneTftpLog(string message)
    {
        // ServeOneAsync may call this logger off the UI thread; BeginInvoke queues the same call
        // on the dispatcher without blocking the caller.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => AppendStandaloneTftpLog(message));
            return;
        }
        // The timestamp has millisecond resolution, and each entry ends with CRLF.
        StandaloneTftpLogBox.AppendText($"[{DateTime.Now:HH:mm:ss.fff}]  {message}\r\n");
        StandaloneTftpLogBox.ScrollToEnd();
    }

    private async void ProvisionButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_connected)
        {
            MessageBox.Show(this, "请先连接待写号设备。", "设备未连接",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Index 0 is treated as the serial connection type, and any other connection type is
        // refused.
        if (ConnectionTypeBox.SelectedIndex != 0)
        {
            MessageBox.Show(this, "写号会更新 eth0/wlan0 的实时MAC，SSH连接会因此中断。\n\n请使用串口连接后再执行写号。",
                "写号必须使用串口", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var model = SelectedText(ProductModelBox);
        var profile = ProductTests.ProductTestRegistry.Get(model);
        // The profile checks return without any message when provisioning does not apply or the
        // product cannot run; the save must also succeed before any value is read.
        if (!profile.RequiresSidProvisioning || !profile.IsRunnable ||
            !TrySaveSidConfiguration(false))
            return;
        // int.Parse throws on non-numeric text and is reached only after TrySaveSidConfiguration
        // has returned true.
        var number = int.Parse(SidNumberBox.Text.Trim());
        // A trailing slash is removed, so server/api/ becomes server/api.
        var server = SidServerBox.Text.Trim().TrimEnd('/');

        // A serial ending in _unknown (any letter case) counts as not yet provisioned; any other
        // serial requires an explicit Yes before it is overwritten.
        var oldSerial = await ResolveDeviceSerialAsync(model, CancellationToken.None);
        if (!oldSerial.EndsWith("_unknown", StringComparison.OrdinalIgnoreCase) &&
            MessageBox.Show(this,
                $"设备已经存在有效序列号：{oldSerial}\n\n继续会覆盖设备身份信息。是否仍要写入 {number:D6}？",
                "设备已经写过号", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // D6 pads the number to six digits, so 42 is shown as 000042.
        if (MessageBox.Show(this,
            $"即将执行设备写号：\n\nID：{number:D6}\n服务器：{server}\n\n只有写入和回读校验全部成功，号码才会自动递增。确认继续？",
            "确认写入设备身份", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // The call passes CancellationToken.None, so this path cannot be cancelled once it has
        // started.
        await ProvisionSidAsync(number, server, true, CancellationToken.None, model);
    }
}
