/*
 * Implements device test steps that work through ITestContext. They run shell commands, wait for
 * expected output, ask the operator to confirm what they see, and recheck the device after a power
 * switch. Each step returns a TestStepResult with a pass flag and the basis text for the verdict,
 * plus an error message or extracted fields. Steps that change device state run an off or cleanup
 * command on both their success and final failure paths, so the next step starts from a known
 * state. Retry loops wait 2 seconds between attempts but not after the last one.
 */
namespace GatewayProductionTest.ProductTests;

/// <summary>在 OpenWrt/Linux 设备上执行一条 Shell 命令。</summary>
public sealed class ShellTestStep : ITestStep
{
    private readonly string _command;
    private readonly TimeSpan _timeout;
    private readonly string? _expectedOutput;
    private readonly int _retryCount;
    private readonly string? _cleanupCommand;
    private readonly string? _promptBefore;
    private readonly string _successBasis;
    /// <summary>
    /// Called only after a successful attempt, with that attempt's raw output. The dictionary it
    /// returns, or null, becomes the result's Fields.
    /// </summary>
    private readonly Func<string, IReadOnlyDictionary<string, string>?>? _fieldsExtractor;

    public ShellTestStep(string name, string description, string command, string successBasis, TimeSpan timeout, string? expectedOutput = null, int retryCount = 1, string? cleanupCommand = null, string? promptBefore = null, string? requiresStepPassed = null, Func<string, IReadOnlyDictionary<string, string>?>? fieldsExtractor = null)
    {
        Name = name; Description = description; _command = command; _successBasis = successBasis;
        // The retry count is clamped to at least 1, so zero or a negative value still runs the
        // command once.
        _timeout = timeout; _expectedOutput = expectedOutput; _retryCount = Math.Max(1, retryCount);
        _cleanupCommand = cleanupCommand; _promptBefore = promptBefore; RequiresStepPassed = requiresStepPassed; _fieldsExtractor = fieldsExtractor;
    }

    public string Name { get; }
    public string Description { get; }
    public string? RequiresStepPassed { get; }

    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        // The preparation prompt is shown once, before the first attempt, and is not repeated on
        // retries.
        if (_promptBefore is not null) context.Inform(_promptBefore, $"{Name} 准备");
        string? lastError = null;
        for (var attempt = 1; attempt <= _retryCount; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // When an expected output is set, success is decided by RunShellUntilAsync waiting for
            // that text. Otherwise the outcome reported by RunShellAsync decides it.
            var result = _expectedOutput is null
                ? await context.RunShellAsync(_command, _timeout, cancellationToken)
                : await context.RunShellUntilAsync(_command, _timeout, _expectedOutput, cancellationToken);
            var output = result.Output;
            if (result.Success)
            {
                await RunCleanupAsync(context, cancellationToken);
                return new TestStepResult(true, _successBasis, Fields: _fieldsExtractor?.Invoke(output));
            }
            // If the context gives no error text, the fallback message depends on which of the two
            // modes was used.
            lastError = result.Error ?? (_expectedOutput is not null ? "未匹配到预期输出" : "命令执行失败");
            context.Log($"{Name} 第 {attempt}/{_retryCount} 次未通过：{lastError}");
            // The pause happens only between attempts. With 3 retries there are at most two
            // 2-second pauses, and cancellation cuts a pause short.
            if (attempt < _retryCount) await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }
        // Cleanup runs once after all attempts have failed, not between attempts, the same as on
        // the success path.
        await RunCleanupAsync(context, cancellationToken);
        return new TestStepResult(false, _successBasis, lastError);
    }

    private async Task RunCleanupAsync(ITestContext context, CancellationToken cancellationToken) {
        // A null or whitespace cleanup command is skipped. The cleanup result is ignored, and it
        // uses a fixed 15-second timeout.
        if (!string.IsNullOrWhiteSpace(_cleanupCommand)) await context.RunShellAsync(_cleanupCommand!, TimeSpan.FromSeconds(15), cancellationToken);
    }
}

/// <summary>点亮 LED，由操作员现场确认，并在完成后执行熄灭命令。</summary>
public sealed class LedConfirmStep : ITestStep
{
    private readonly string _onCommand;
    private readonly string? _offCommand;
    private readonly string _prompt;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// When this is false, a failed on-command is ignored and the operator is still asked to
    /// confirm.
    /// </summary>
    private readonly bool _requireCommandSuccess;

    public LedConfirmStep(string name, string description, string onCommand, string? offCommand, string prompt, TimeSpan timeout, bool requireCommandSuccess = false)
    {
        Name = name; Description = description; _onCommand = onCommand; _offCommand = offCommand; _prompt = prompt; _timeout = timeout; _requireCommandSuccess = requireCommandSuccess;
    }

    public string Name { get; }
    public string Description { get; }
    public string? RequiresStepPassed => null;

    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        var on = await context.RunShellAsync(_onCommand, _timeout, cancellationToken);
        // The off command runs before the early return so a partly lit LED is not left on.
        if (_requireCommandSuccess && !on.Success) {
            if (!string.IsNullOrWhiteSpace(_offCommand)) await context.RunShellAsync(_offCommand, _timeout, cancellationToken);
            return new TestStepResult(false, "LED 点亮命令失败", on.Error ?? "LED 点亮命令失败");
        }
        var confirmed = context.Confirm(_prompt, $"{Name} 人工确认");
        // The off command runs whatever the operator answers, and its own result does not change
        // the verdict.
        if (!string.IsNullOrWhiteSpace(_offCommand)) await context.RunShellAsync(_offCommand, _timeout, cancellationToken);
        return confirmed ? new TestStepResult(true, "操作员确认全部点亮") : new TestStepResult(false, "未确认全部点亮", "操作员未确认全部点亮");
    }
}

/// <summary>提示操作员按指定机箱按键，并在固定 15 秒采集窗口内检测输入事件。</summary>
public sealed class ButtonPressStep : ITestStep
{
    private readonly string _prompt;
    private readonly string _device;
    private readonly string _expectedKey;

    public ButtonPressStep(string name, string description, string prompt, string device, string expectedKey)
    {
        Name = name; Description = description; _prompt = prompt; _device = device; _expectedKey = expectedKey;
    }

    public string Name { get; }
    public string Description { get; }
    public string? RequiresStepPassed => null;

    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        context.Inform(_prompt, $"{Name} 准备");
        // The 15-second window is fixed. The step passes only if RunShellUntilAsync reports the
        // expected key text from the dump of the given input device.
        var result = await context.RunShellUntilAsync($"thd --dump {_device}", TimeSpan.FromSeconds(15), _expectedKey, cancellationToken);
        return result.Success ? new TestStepResult(true, $"检测到 {_expectedKey}") : new TestStepResult(false, $"未检测到 {_expectedKey}", result.Error);
    }
}

/// <summary>
/// Stops the lora_gw service, runs fwd and waits for the expected output, and retries up to the
/// retry count (default 3, minimum 1). CleanupCommand runs on both the success path and after the
/// final failure.
/// </summary>
public sealed class PacketForwarderStep : ITestStep
{
    /// <summary>
    /// The pkill pattern matches only a process whose full command line is exactly fwd. Each part
    /// ends in "|| true" so cleanup does not fail when there is nothing to kill or no service
    /// script.
    /// </summary>
    private const string CleanupCommand = "pkill -f '^fwd$' 2>/dev/null || true; /etc/init.d/lora_gw restart 2>/dev/null || true";
    private readonly string _expectedOutput;
    private readonly string _successBasis;
    private readonly TimeSpan _timeout;
    private readonly int _retryCount;

    public PacketForwarderStep(string name, string description, string expectedOutput, string successBasis, TimeSpan timeout, int retryCount = 3)
    {
        Name = name; Description = description; _expectedOutput = expectedOutput; _successBasis = successBasis; _timeout = timeout; _retryCount = Math.Max(1, retryCount);
    }

    public string Name { get; }
    public string Description { get; }
    public string? RequiresStepPassed => null;

    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        string? lastError = null;
        for (var attempt=1; attempt<=_retryCount; attempt++) {
            cancellationToken.ThrowIfCancellationRequested();
            // The service is stopped before every attempt, and any failure is ignored. Only the
            // cleanup command starts it again.
            await context.RunShellAsync("/etc/init.d/lora_gw stop 2>/dev/null || true", TimeSpan.FromSeconds(15), cancellationToken);
            var result = await context.RunShellUntilAsync("fwd", _timeout, _expectedOutput, cancellationToken);
            // On success the cleanup runs before returning, so the fwd process does not outlive
            // the step.
            if (result.Success) { await context.RunShellAsync(CleanupCommand, TimeSpan.FromSeconds(15), cancellationToken); return new TestStepResult(true, _successBasis); }
            lastError = result.Error;
            context.Log($"{Name} 第 {attempt}/{_retryCount} 次未检测到集中器：{lastError}");
            if (attempt < _retryCount) await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }
        await context.RunShellAsync(CleanupCommand, TimeSpan.FromSeconds(15), cancellationToken);
        return new TestStepResult(false, _successBasis, lastError);
    }
}

/// <summary>提示操作员切换供电，捕获到设备重启后重新执行下载命令进行判定。</summary>
public sealed class PowerReconnectStep : ITestStep
{
    private readonly string _downloadCommand;
    private readonly string _prompt;
    private readonly string _successBasis;

    public PowerReconnectStep(string name, string description, string downloadCommand, string prompt, string successBasis)
    {
        Name = name; Description = description; _downloadCommand = downloadCommand; _prompt = prompt; _successBasis = successBasis;
    }

    public string Name { get; }
    public string Description { get; }
    public string? RequiresStepPassed => null;

    public async Task<TestStepResult> ExecuteAsync(ITestContext context, CancellationToken cancellationToken)
    {
        context.RequireSerialConnection("此步骤需要切换供电并捕获设备重启过程，请改用串口连接");
        context.Inform(_prompt, $"{Name} 准备");
        // The step needs boot output caused by this power switch within 60 seconds. Otherwise it
        // fails instead of judging from the shell that was open before.
        if (!await context.WaitForRebootEvidenceAsync(TimeSpan.FromSeconds(60), cancellationToken))
            return new TestStepResult(false, _successBasis, "未捕获到本次供电切换产生的启动信息，禁止沿用旧 Shell 判定 PoE");
        // Allows up to three rounds to regain a usable shell. A round where the serial port is
        // closed or the shell is not ready only shows a message and moves on, and that still uses
        // up the round. After three such rounds the step falls through to the final failure.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!context.IsSerialOpen)
            {
                context.Inform("串口已断开。请重新连接设备串口，等待设备启动后再点击确定。", "串口断开");
                continue;
            }
            if (!await context.EnsureSerialShellReadyAsync(TimeSpan.FromMinutes(4), cancellationToken))
            {
                context.Inform("设备尚未就绪。请检查供电与串口连接后点击确定重试。", "等待设备重启");
                continue;
            }
            string? lastError = null;
            // Once the shell is ready, the download is tried up to 3 times with 2-second pauses.
            // The step returns from inside this round either way, so a download failure does not
            // lead to another reconnect round.
            for (var retry = 1; retry <= 3; retry++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var download = await context.RunShellAsync(_downloadCommand, TimeSpan.FromSeconds(30), cancellationToken);
                if (download.Success) return new TestStepResult(true, _successBasis);
                lastError = download.Error;
                if (retry < 3) await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            }
            return new TestStepResult(false, _successBasis, lastError);
        }
        return new TestStepResult(false, _successBasis, "设备重启后未恢复可用 Shell");
    }
}
