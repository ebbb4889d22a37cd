/*
 * Writes the per-device test records. A timestamped test log is opened at test start, and the full
 * terminal transcript is appended to it once before it is closed. Two kinds of production summary
 * follow: a CSV whose columns depend on the product model, and serial-keyed TXT ledgers (one
 * cumulative, one per day) that skip serials already listed and re-read the file to confirm the
 * write. StartTestLogging resets the last-written summary paths and opens the writer that
 * SaveTerminalTranscript and StopTestLogging use later. Both summary writers read the shared
 * _currentDeviceIdentity. A nested adapter lets product test steps use the window's shell, dialogs
 * and log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Renci.SshNet;
using Microsoft.Win32;
using GatewayProductionTest.ProductTests;

namespace GatewayProductionTest;

public partial class MainWindow : Window
{
    /// <summary>
    /// Matches terminal escape sequences: CSI sequences (ESC [ parameters, intermediates, final
    /// byte), OSC strings ended by BEL or ESC \, character-set selections such as ESC ( B, and the
    /// keypad modes ESC = and ESC &gt;.
    /// </summary>
    private static readonly Regex LogAnsiSequence = new(
        @"\x1B(?:\[[0-?]*[ -/]*[@-~]|\][^\x07]*(?:\x07|\x1B\\)|[()][0-2A-Z]|[=>])",
        RegexOptions.Compiled);

    /// <summary>
    /// One shared client with a 15-second timeout, so requests reuse one connection pool instead of
    /// each creating a new HttpClient.
    /// </summary>
    private static readonly HttpClient SidHttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Config files sit under the per-user local application data folder, in a
    /// GatewayProductionTest subfolder shared by all three paths.
    /// </summary>
    private static readonly string SidConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GatewayProductionTest", "sid-config.json");

    private static readonly string FirmwareConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GatewayProductionTest", "firmware-config.json");

    private static readonly string AppConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GatewayProductionTest", "app-config.json");

    private void StartTestLogging(string model, string deviceSerial)
    {
        // Closes any writer left from an earlier run so its file handle is released before the
        // fields are replaced.
        StopTestLogging();
        // Reset so the new session can save its transcript again and the summary paths no longer
        // point at the previous device's results.
        _terminalTranscriptSaved = false;
        _lastProductionTxtPath = null;
        _lastProductionDailyTxtPath = null;
        _lastProductionCsvPath = null;
        _lastProductionSerial = null;
        _lastProductionTxtWasNew = false;
        try
        {
            // Each character that is illegal in file names becomes '_', e.g. model "A/B" becomes
            // "A_B". The sanitized values also go into the log header.
            var fileModel = string.Concat(model.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
            var fileSerial = string.Concat(deviceSerial.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
            // Logs are grouped as root / model / test-log folder / date.
            _currentLogDirectory = Path.Combine(LogRootDirectory, fileModel, "测试日志", DateTime.Now.ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(_currentLogDirectory);
            // UTF-8 with a byte-order mark, so readers can detect the encoding of the non-ASCII
            // header text.
            var encoding = new UTF8Encoding(true);

            // Named from the serial and the start time, e.g. serial "SN01" started at 14:05:09
            // gives "SN01_140509.txt". Because the writer does not append, a second start in the
            // same second overwrites that file.
            var fileName = $"{fileSerial}_{DateTime.Now:HHmmss}.txt";
            _currentLogPath = Path.Combine(_currentLogDirectory, fileName);
            // AutoFlush keeps the file current after every line, so the log survives if the
            // program stops mid-test.
            _testLogWriter = new StreamWriter(_currentLogPath, false, encoding) { AutoFlush = true };
            _testLogWriter.WriteLine("============================================================");
            _testLogWriter.WriteLine("软件版本   : v" + AppVersion);
            _testLogWriter.WriteLine($"             Veltevio {fileModel} 硬件测试报告");
            _testLogWriter.WriteLine("============================================================");
            _testLogWriter.WriteLine("设备序列号 : " + fileSerial);
            _testLogWriter.WriteLine("产品型号   : " + fileModel);
            _testLogWriter.WriteLine($"开始时间   : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // Connection index 0 is logged as serial; any other selection is logged as SSH.
            _testLogWriter.WriteLine("连接方式   : " + (ConnectionTypeBox.SelectedIndex == 0 ? "串口" : "SSH"));
            _testLogWriter.WriteLine("------------------------------------------------------------");
            StatusBarText.Text = "测试日志 · " + _currentLogDirectory;
        }
        catch (Exception ex)
        {
            // Clearing the directory marks that no log is active. The user is warned and the
            // method returns normally, so the caller carries on.
            _currentLogDirectory = null;
            MessageBox.Show(this, "无法创建测试日志：\n" + ex.Message, "日志保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SaveTerminalTranscript()
    {
        // Writes the transcript at most once per session; with no open log it does nothing.
        if (_testLogWriter is null || _terminalTranscriptSaved) return;
        _testLogWriter.WriteLine();
        _testLogWriter.WriteLine("==================== 终端完整会话 ====================");
        // TrimEnd drops trailing blank lines and whitespace from the terminal buffer.
        _testLogWriter.WriteLine(_terminal.Text.TrimEnd());
        _testLogWriter.WriteLine("================== 终端完整会话结束 ==================");
        _testLogWriter.Flush();
        _terminalTranscriptSaved = true;
    }

    private void StopTestLogging()
    {
        // Dispose errors are swallowed so the fields below are always reset.
        try { _testLogWriter?.Dispose(); }
        catch { }
        _testLogWriter = null;
        _currentLogDirectory = null;
        _currentLogPath = null;
    }

    /// <summary>
    /// Returns true when a row was appended. Returns false when there is no device identity or when
    /// any step fails; failures are logged.
    /// </summary>
    private bool AppendProductionSummary(string model, string result)
    {
        // CSV quoting: a value containing a comma, quote, CR or LF is wrapped in quotes with inner
        // quotes doubled, e.g. a"b,c becomes "a""b,c".
        static string Csv(string value)
        {
            if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\r') && !value.Contains('\n'))
            {
                return value;
            }

            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        if (_currentDeviceIdentity is null) return false;
        try
        {
            var dir = Path.Combine(LogRootDirectory, model);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "production-summary.csv");
            var d = _currentDeviceIdentity;
            // Chooses the header and the matching field order by model. Two models record both
            // MACs and take the provision key from Option. One model adds Eth1Mac, with Mac2 as
            // the WiFi MAC and Mac1 as ETH0. All others use Mac2 as the WiFi MAC, Mac1 as the LAN
            // MAC, and LocalKey.
            var (header, fields) = model switch
            {
                "LPS8V2" or "MS48" => ("SN,MAC1,MAC2,GatewayEUI,provisionkey,Result,Time",
                    new[] { d.SerialNumber, d.Mac1, d.Mac2, d.GatewayEui, d.Option, result, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }),
                "LG308N" => ("SN,WiFiMAC,ETH1_MAC,ETH0_MAC,GatewayEUI,LocalKey,Result,Time",
                    new[] { d.SerialNumber, d.Mac2, d.Eth1Mac, d.Mac1, d.GatewayEui, d.LocalKey, result, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }),
                _ => ("SN,WiFiMAC,LAN_MAC,GatewayEUI,LocalKey,Result,Time",
                    new[] { d.SerialNumber, d.Mac2, d.Mac1, d.GatewayEui, d.LocalKey, result, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") })
            };
            // Compares the existing header with its BOM stripped. If it differs, rows go to a
            // version-suffixed file such as production-summary-{AppVersion}.csv, so different
            // column layouts never share one file.
            if (File.Exists(path) && !string.Equals(File.ReadLines(path).FirstOrDefault()?.TrimStart('\uFEFF'), header, StringComparison.Ordinal))
                path = Path.Combine(dir, $"production-summary-{AppVersion}.csv");
            // The header is written with a BOM only when the file is created. Rows are appended
            // without a BOM so none appears in the middle of the file.
            if (!File.Exists(path)) File.AppendAllText(path, header + "\r\n", new UTF8Encoding(true));
            // A PASS row is refused if any field is blank or the "—" placeholder; non-PASS results
            // are still recorded. The header has already been written by this point, so a new file
            // can end up holding only the header.
            if (result == "PASS" && fields.Any(value => string.IsNullOrWhiteSpace(value) || value == "—"))
                throw new InvalidOperationException("设备身份字段不完整，拒绝写入 PASS 汇总");
            File.AppendAllText(path, string.Join(',', fields.Select(Csv)) + "\r\n", new UTF8Encoding(false));
            _lastProductionCsvPath = path;
            AppendLog("产线汇总已更新：" + path);
            return true;
        }
        catch (Exception ex) { AppendLog("产线汇总写入失败：" + ex.Message); return false; }
    }

    /// <summary>
    /// Returns true once both the cumulative and the daily ledger contain the serial, whether newly
    /// written or already present.
    /// </summary>
    private bool AppendProductionTxt(string model)
    {
        if (_currentDeviceIdentity is null) return false;
        try
        {
            var snDirectory = Path.Combine(LogRootDirectory, model, "sn");
            Directory.CreateDirectory(snDirectory);
            var d = _currentDeviceIdentity;
            var fields = model switch
            {
                "LPS8V2" or "MS48" =>
                    new[] { d.SerialNumber, d.Mac1, d.Mac2, d.GatewayEui, d.Option },
                "LG308N" =>
                    new[] { d.SerialNumber, d.Mac2, d.Eth1Mac, d.Mac1, d.GatewayEui, d.LocalKey },
                _ => new[] { d.SerialNumber, d.Mac2, d.Mac1, d.GatewayEui, d.LocalKey }
            };
            // Unlike the CSV, an incomplete identity is rejected whatever the test result is.
            if (fields.Any(value => string.IsNullOrWhiteSpace(value) || value == "—"))
                throw new InvalidOperationException("设备身份字段不完整，拒绝写入号码汇总 TXT");
            // The line is the identity fields joined by commas, followed by "append at" and the
            // current timestamp.
            var line = string.Join(',', fields) + ",append at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var total = Path.Combine(snDirectory, "sn_mac.txt");
            // Only the cumulative ledger's outcome is kept in a field; the daily outcome is only
            // logged.
            _lastProductionTxtWasNew = AppendLineIfSerialMissingAndVerify(total, d.SerialNumber, line);
            _lastProductionTxtPath = total;
            _lastProductionSerial = d.SerialNumber;
            AppendLog(_lastProductionTxtWasNew
                ? "累计号码汇总 TXT 已新增并回读确认：" + d.SerialNumber + " -> " + total
                : "累计号码汇总 TXT 已存在该 SN，未重复写入：" + d.SerialNumber + " -> " + total);
            // The daily file name carries the date, so a serial already in the cumulative ledger
            // can still be new in today's file.
            var daily = Path.Combine(snDirectory, $"sn_mac-{DateTime.Now:yyyy-MM-dd}.txt");
            var wasDailyNew = AppendLineIfSerialMissingAndVerify(daily, d.SerialNumber, line);
            _lastProductionDailyTxtPath = daily;
            AppendLog(wasDailyNew
                ? "当日号码汇总 TXT 已新增并回读确认：" + d.SerialNumber + " -> " + daily
                : "当日号码汇总 TXT 已存在该 SN，未重复写入：" + d.SerialNumber + " -> " + daily);
            return true;
        }
        catch (Exception ex) { AppendLog("号码汇总 TXT 写入失败：" + ex.Message); return false; }
    }

    /// <summary>
    /// Returns true if the line was appended and false if the serial was already present. Throws
    /// IOException if the serial cannot be read back afterwards.
    /// </summary>
    private static bool AppendLineIfSerialMissingAndVerify(string path, string serialNumber, string line)
    {
        var encoding = new UTF8Encoding(false);
        var appended = false;
        // FileShare.Read lets others read the file but not write it while the check and append
        // run, so two writers cannot both miss the serial and both add it.
        using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
        {
            // leaveOpen keeps the stream alive for the writer; encoding detection honours a BOM
            // already in the file.
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, leaveOpen: true))
            {
                var current = reader.ReadToEnd();
                // A line matches when its first comma-separated field, with BOM, spaces and quotes
                // stripped, equals the serial ignoring case. For example, "\"sn01\",AA" matches
                // SN01.
                var exists = current.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                    .Any(existingLine => string.Equals(
                        existingLine.TrimStart('\uFEFF').Split(',', 2)[0].Trim().Trim('"'),
                        serialNumber, StringComparison.OrdinalIgnoreCase));
                if (!exists)
                {
                    // The reader may have buffered ahead, so the position is set to the end
                    // explicitly before writing.
                    stream.Seek(0, SeekOrigin.End);
                    using var writer = new StreamWriter(stream, encoding, 1024, leaveOpen: true);
                    writer.WriteLine(line);
                    writer.Flush();
                    appended = true;
                }
                // Flush(true) asks the OS to write through to disk before the handle is closed and
                // the file is read back.
                stream.Flush(true);
            }
        }
        // Re-reading through a fresh handle after closing checks what actually reached the file,
        // not what is in memory.
        var verified = File.ReadLines(path, Encoding.UTF8).Any(existingLine => string.Equals(
            existingLine.TrimStart('\uFEFF').Split(',', 2)[0].Trim().Trim('"'),
            serialNumber, StringComparison.OrdinalIgnoreCase));
        if (!verified) throw new IOException("号码汇总回读校验失败：" + path);
        return appended;
    }

    /// <summary>
    /// Accepts any string ColorConverter understands, such as "#FF0000" or a named color;
    /// unparsable strings throw.
    /// </summary>
    private static SolidColorBrush BrushFrom(string color) => new((Color)ColorConverter.ConvertFromString(color));

    /// <summary>
    /// Each shell call is also appended to the automation transcript, labelled as a step command or
    /// an interactive command.
    /// </summary>
    private sealed class MainWindowTestContext : ITestContext
    {
        private readonly MainWindow _window;

        public MainWindowTestContext(MainWindow window)
        {
            _window = window;
        }

        /// <summary>
        /// A serial connection is assumed whenever the first connection type is selected.
        /// </summary>
        public bool IsSerialConnection => _window.ConnectionTypeBox.SelectedIndex == 0;
        /// <summary>
        /// Reports false when no port object exists yet.
        /// </summary>
        public bool IsSerialOpen => _window._serialPort?.IsOpen ?? false;

        public async Task<ShellCommandResult> RunShellAsync(string command, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var result = await _window.ExecuteShellCommandAsync(command, timeout, cancellationToken);
            _window.AppendAutomationTranscript("步骤命令", command, result);
            return result;
        }

        public async Task<ShellCommandResult> RunShellUntilAsync(string command, TimeSpan timeout, string expectedText, CancellationToken cancellationToken)
        {
            // Runs until expectedText appears or the timeout expires, then records the exchange.
            var result = await _window.ExecuteInteractiveShellCommandAsync(command, timeout, expectedText, cancellationToken);
            _window.AppendAutomationTranscript("交互命令", command, result);
            return result;
        }

        public Task<bool> EnsureSerialShellReadyAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Passes the model currently selected in the window along with the caller's timeout
            // and token.
            return _window.EnsureSerialShellReadyAsync(timeout, cancellationToken,
                SelectedText(_window.ProductModelBox), false);
        }

        public Task<bool> WaitForRebootEvidenceAsync(TimeSpan timeout, CancellationToken cancellationToken)
            => _window.WaitForRebootEvidenceAsync(timeout, cancellationToken);

        public bool Confirm(string message, string title)
        {
            // Only Yes counts as confirmation; No returns false.
            return MessageBox.Show(_window, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public void Inform(string message, string title)
        {
            MessageBox.Show(_window, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void Log(string message)
        {
            _window.AppendLog(message);
        }

        public void RequireSerialConnection(string reason)
        {
            // Requires both a serial selection and an open port; the step's reason is appended to
            // the error message.
            if (!IsSerialConnection || !IsSerialOpen)
            {
                throw new InvalidOperationException("此步骤需要串口连接。\n\n" + reason);
            }
        }
    }

    /// <summary>U-Boot 各机型的 SN·MAC 写入映射。</summary>
    private static readonly IReadOnlyDictionary<string, UbootModelWriteDefinition> UbootModelWriteDefinitions =
        new Dictionary<string, UbootModelWriteDefinition>
        {
            ["LPS8N"] = new("7073386c", "7073386c",
                raw => new("7073386c", Mid(raw, 7, 2) + Mid(raw, 10, 6), Mid(raw, 16, 2) + Mid(raw, 19, 6), null)),
            ["LG308N"] = new("3330386e", "3330386e",
                raw => new("3330386e", Mid(raw, 7, 2) + Mid(raw, 10, 6), Mid(raw, 16, 2) + Mid(raw, 19, 6), null)),
            ["DLOS8N"] = new("6f73386c", "6f73386c",
                raw => new("6f73386c", Mid(raw, 7, 2) + Mid(raw, 10, 6), Mid(raw, 16, 2) + Mid(raw, 19, 6), null)),
            ["LPS8NP"] = new("6c707338", "6c707338",
                raw => new("6c707338", "6e70" + Mid(raw, 7, 2) + Mid(raw, 10, 2),
                    Mid(raw, 12, 6) + Mid(raw, 19, 2), Mid(raw, 21, 6) + Mid(raw, 28, 2))),
            ["DLOS8NR"] = new("646c6f73", "646c6f73",
                raw => new("646c6f73", "386e72" + Mid(raw, 7, 2), Mid(raw, 10, 8), Mid(raw, 19, 8))),
        };
}
