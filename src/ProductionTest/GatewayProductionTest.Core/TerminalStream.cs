/*
 * Applies terminal output to an in-memory screen buffer with a cursor. Carriage returns,
 * backspaces and cursor or erase escape sequences overwrite text the way a terminal would, and
 * Text returns the resulting lines. Write reads characters one at a time and keeps an escape
 * sequence in _escape until it is complete, even across calls. ApplyEscape then moves the cursor
 * or erases text. Line bounds are found by searching _screen for '\n' around _cursor.
 */
using System.Text;

namespace GatewayProductionTest;

/// <summary>
/// 将串口终端的字节流还原成屏幕上真正可见的文本。
/// 它保留 ANSI/VT100 常见的光标移动、清除行控制，避免把交互式 shell 编辑中的重绘过程误当成真实输出。
/// </summary>
public sealed class TerminalStream
{
    private readonly StringBuilder _screen = new StringBuilder();
    private readonly StringBuilder _escape = new StringBuilder();
    private int _cursor;
    private bool _inEscape;
    private const int MaxChars = 100_000;

    public string Text => _screen.ToString();

    /// <summary>
    /// 清空本次命令前已经产生的噪声。
    /// 长测试里启动日志可能连续不换行，直接全文匹配会让上一条命令的残留被当成本次结果。
    /// 调用方先 Clear，再按 Enter 发送命令，就能只检查这次输出。
    /// </summary>
    public void Clear()
    {
        _screen.Clear();
        _escape.Clear();
        _cursor = 0;
        _inEscape = false;
    }

    /// <summary>写入一个串口读线程块；未完成的转义序列会跨块延续解析。</summary>
    public void Write(string data)
    {
        foreach (var ch in data)
        {
            if (_inEscape)
            {
                _escape.Append(ch);
                if (EscapeIsComplete())
                    ApplyEscape();
                continue;
            }

            switch (ch)
            {
                case '\0': // NUL 是终端填充字节，不能成为命令结果的一部分。
                case '\a':
                    break;
                // \r moves only to the start of the current line, so the text that follows
                // overwrites it, as when a prompt is redrawn.
                case '\r':
                    _cursor = LineStart();
                    break;
                case '\n':
                    MoveToNextLine();
                    break;
                case '\b':
                    if (_cursor > LineStart())
                        _cursor--;
                    break;
                case '\t':
                case '\v':
                case '\f':
                    if (ch == '\t') Put(ch);
                    break;
                case (char)27:
                    _inEscape = true;
                    _escape.Clear();
                    _escape.Append(ch);
                    break;
                default:
                    if (!char.IsControl(ch)) Put(ch);
                    break;
            }
        }
        Trim();
    }

    private void Put(char ch)
    {
        // shell 的行内编辑需要真正改写光标处的字符，而不是无条件插入；否则按 Home/方向键后，旧提示符会粘到读回行前面。
        if (_cursor < _screen.Length && _screen[_cursor] != '\n') _screen[_cursor] = ch;
        else _screen.Insert(_cursor, ch);
        _cursor++;
    }

    private int LineStart()
    {
        if (_cursor <= 0) return 0;
        // Searches back from the character before the cursor; with no earlier '\n', LastIndexOf
        // returns -1 and the start is 0.
        return _screen.ToString().LastIndexOf('\n', Math.Min(_cursor - 1, _screen.Length - 1)) + 1;
    }

    private void MoveToNextLine()
    {
        // Moves past the '\n' that ends the current line, and appends a new '\n' only when the
        // cursor is on the last line.
        var index = _screen.ToString().IndexOf('\n', _cursor);
        if (index < 0)
        {
            _screen.Append('\n');
            _cursor = _screen.Length;
        }
        else _cursor = index + 1;
    }

    /// <summary>
    /// ESC ] sequences end with BEL or ESC \. ESC followed by any other char except [ is complete
    /// after two chars. ESC [ sequences end at a final byte 0x40–0x7E, so ESC[12D completes at D.
    /// </summary>
    private bool EscapeIsComplete()
    {
        if (_escape.Length < 2) return false;
        if (_escape[1] == ']') return _escape[^1] == '\a' || (_escape.Length >= 2 && _escape[^2] == (char)27 && _escape[^1] == '\\');
        if (_escape[1] != '[') return true;
        if (_escape.Length < 3) return false;
        var finalChar = _escape[^1];
        return finalChar is >= (char)0x40 and <= (char)0x7e;
    }

    private void ApplyEscape()
    {
        var seq = _escape.ToString();
        _inEscape = false;
        _escape.Clear();
        if (!seq.StartsWith("\u001b[", StringComparison.Ordinal) || seq.Length < 3)
            return;
        var final = seq[^1];
        // The parameters lie between ESC[ and the final byte; for ESC[?25h the first one is 25,
        // and a missing one counts as 0.
        var body = seq.Substring(2, seq.Length - 2 - 1);
        var first = body.TrimStart('?').Split(';')[0];
        var number = int.TryParse(first, out var value) ? value : 0;
        // Only D, C, G and K take effect; others, such as colour codes ending in m, are dropped.
        switch (final)
        {
            case 'D': _cursor = Math.Max(LineStart(), _cursor - Math.Max(1, number)); break;
            case 'C': _cursor = Math.Min(LineEnd(), _cursor + Math.Max(1, number)); break;
            // G gives a 1-based column: ESC[5G puts the cursor 4 chars past the line start,
            // clamped to the line end.
            case 'G': _cursor = Math.Min(LineEnd(), LineStart() + Math.Max(0, number - 1)); break;
            case 'K': EraseLine(number); break;
        }
    }

    private int LineEnd()
    {
        var index = _screen.ToString().IndexOf('\n', _cursor);
        return index < 0 ? _screen.Length : index;
    }

    private void EraseLine(int mode)
    {
        // Mode 0 erases from the cursor to the line end, 1 the text before the cursor, and 2 the
        // whole line's text; the '\n' itself stays because LineEnd points at it.
        var start = LineStart();
        var end = LineEnd();
        if (mode == 2)
        {
            _screen.Remove(start, end - start);
            _cursor = start;
        }
        else if (mode == 1)
        {
            _screen.Remove(start, _cursor - start);
            _cursor = start;
        }
        else if (end > _cursor)
        {
            _screen.Remove(_cursor, end - _cursor);
        }
    }

    private void Trim()
    {
        // Above 100,000 chars, drops the oldest text so 80,000 remain and moves the cursor back by
        // the same amount.
        if (_screen.Length <= MaxChars)
            return;
        // 保留最后一段，防止长时间开机日志把本步需要检查的命令输出推出范围。
        var remove = _screen.Length - 80_000;
        _screen.Remove(0, remove);
        _cursor = Math.Max(0, _cursor - remove);
    }
}
