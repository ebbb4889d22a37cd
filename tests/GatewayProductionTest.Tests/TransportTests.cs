/*
 * Checks the built-in TFTP server with a raw UDP client on loopback, and checks the terminal text
 * model and command-capture parsing by feeding them text in pieces.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GatewayProductionTest.Tests;

public class TransportTests
{
    [Fact]
    public async Task TftpServerRefusesOtherNamesThenServesTheConfiguredFileInNegotiatedBlocks()
    {
        var file = Path.GetTempFileName();
        // 1300 bytes at a block size of 512 give blocks of 512, 512 and 276.
        var content = Enumerable.Range(0, 1300).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(file, content);
        // The server takes a local file path and the single name that clients may request.
        using var server = new BuiltInTftpServer(IPAddress.Loopback, file, "fw/firmware.bin");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var serving = server.ServeOneAsync(timeout.Token, _ => { });
        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var listener = new IPEndPoint(IPAddress.Loopback, 69);

        await client.SendAsync(Request("other.bin"), listener, timeout.Token);
        var error = (await client.ReceiveAsync(timeout.Token)).Buffer;
        // A TFTP ERROR packet is opcode 5; error code 1 is "file not found".
        Assert.Equal(new byte[] { 0, 5, 0, 1 }, error[..4]);

        // A leading '/' on the requested name is still accepted. Asking for blksize makes the
        // server answer with an OACK (opcode 6) that echoes the option.
        await client.SendAsync(Request("/fw/firmware.bin", "blksize", "512"), listener, timeout.Token);
        var oack = await client.ReceiveAsync(timeout.Token);
        Assert.Equal("\0\u0006blksize\0512\0", Encoding.ASCII.GetString(oack.Buffer));
        // Acknowledging block 0 accepts the OACK and starts the data transfer.
        await client.SendAsync(new byte[] { 0, 4, 0, 0 }, oack.RemoteEndPoint, timeout.Token);
        var received = new List<byte>();
        var blockSizes = new List<int>();
        // A transfer ends with the first block shorter than the block size.
        while (blockSizes.Count == 0 || blockSizes[^1] == 512)
        {
            var data = (await client.ReceiveAsync(timeout.Token)).Buffer;
            // Block numbers start at 1. Comparing only the low byte is enough for three blocks.
            Assert.Equal(new byte[] { 0, 3, 0, (byte)(blockSizes.Count + 1) }, data[..4]);
            received.AddRange(data[4..]);
            blockSizes.Add(data.Length - 4);
            await client.SendAsync(new byte[] { 0, 4, data[2], data[3] }, oack.RemoteEndPoint, timeout.Token);
        }

        Assert.Equal(new TftpTransferResult(true, 1300, "fw/firmware.bin"), await serving);
        Assert.Equal([512, 512, 276], blockSizes);
        Assert.Equal(content, received);
        File.Delete(file);
    }

    [Fact]
    public async Task TftpServerGivesUpWithATimeoutWhenTheGatewayStopsAcknowledging()
    {
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[100]);
        using var server = new BuiltInTftpServer(IPAddress.Loopback, file, "firmware.bin");
        // No token is passed, so only the server's own timeout can end the wait.
        var serving = server.ServeOneAsync(CancellationToken.None, _ => { });
        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await client.SendAsync(Request("firmware.bin"), new IPEndPoint(IPAddress.Loopback, 69));
        // The client never acknowledges, so the server gives up with a TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => serving);
        File.Delete(file);
    }

    private static byte[] Request(string name, params string[] options) =>
        [0, 1, .. Encoding.ASCII.GetBytes(string.Join('\0', [name, "octet", .. options]) + "\0")];

    [Fact]
    public void TerminalShowsTheLineLeftByCarriageReturnBackspaceEraseAndCursorMoves()
    {
        var terminal = new TerminalStream();
        // Tracing the writes: '\r' returns to column 0 and "HELLO" overwrites, giving "HELLO
        // world". ESC[K cuts it to "HELLO", two '\b' move to column 3, and "XY" gives "HELXY". The
        // split ESC[4D moves back to column 1, ESC[C moves to column 2, and 'e' gives "HEeXY".
        terminal.Write("old line\nhello world\rHELLO");
        terminal.Write("\x1b[K\b\bXY\x1b[4");
        terminal.Write("D\x1b[Ce");
        Assert.Equal("old line\nHEeXY", terminal.Text);
    }

    [Fact]
    public async Task CaptureCompletesWhenTheMarkerArrivesSplitAndIgnoresWhatFollows()
    {
        var capture = new CommandCapture("__GPT_DONE_1__");
        capture.Feed("output\n__GPT_DO");
        Assert.False(capture.Completion.Task.IsCompleted);
        capture.Feed("NE_1__");
        // The full marker alone does not complete the capture; it completes only when the rest of
        // the line, ":0\n", arrives.
        Assert.False(capture.Completion.Task.IsCompleted);
        capture.Feed(":0\n");
        capture.Feed("late noise");
        // Text fed after completion does not appear in the captured output.
        Assert.Equal("output\n__GPT_DONE_1__:0\n", await capture.Completion.Task);
        Assert.Equal("output\n__GPT_DONE_1__:0\n", capture.Output);
    }
}
