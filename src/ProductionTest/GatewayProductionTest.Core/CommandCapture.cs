/*
 * Gathers streamed text until the line holding the marker has fully arrived, then completes a task
 * with all text kept so far.
 */
using System.Text;

namespace GatewayProductionTest;

/// <summary>有界命令输出捕获。串口/SSH 读线程逐块写入，输出中出现哨兵标记时完成。</summary>
public sealed class CommandCapture
{
    public TaskCompletionSource<string> Completion { get; }
    private readonly StringBuilder _output;
    private string _marker;
    public CommandCapture(string marker)
    {
        _marker = marker;
        _output = new StringBuilder();
        // Continuations run asynchronously, so code awaiting Completion does not run on the reader
        // thread that calls Feed.
        Completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    /// <summary>当前已捕获输出的快照。</summary>
    public string Output => _output.ToString();
    /// <summary>追加一个读线程块；输出过长时只保留尾部，以便仍能匹配跨块出现的返回标记。完成后忽略后续串口噪声。</summary>
    public void Feed(string data)
    {
        if (Completion.Task.IsCompleted)
            return;
        _output.Append(data);
        // Above 256,000 chars, only the last 200,000 are kept.
        if (_output.Length > 256_000)
            _output.Remove(0, _output.Length - 200_000);
        var text = _output.ToString();
        int at = text.IndexOf(_marker, StringComparison.Ordinal);
        // Completes only once a newline follows the marker, so the marker's whole line is in the
        // result.
        if (at >= 0 && text.IndexOf('\n', at) >= 0)
            Completion.TrySetResult(text);
    }
}
