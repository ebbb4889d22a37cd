/*
 * Serves one configured local file in answer to a TFTP read request over UDP. ServeOneAsync
 * listens on port 69 and drops anything that is not a read request. It answers requests for any
 * other name with an error sent from the listener socket, then runs the accepted transfer on a new
 * socket with an OS-chosen port. Options are negotiated first through an OACK. After that the file
 * goes out block by block, and SendAndWaitForAckAsync holds each block until its matching ACK
 * arrives. The method returns after the first completed transfer, and the listener stays bound
 * until Dispose.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GatewayProductionTest;

/// <summary>
/// 纯 C# 实现的最小 TFTP 读请求服务（支持 RFC 2348 blksize）。它只读取测试配置的一个本机文件，不提供目录访问或文件写入能力。
/// 传输只服务网关的一次合法读请求；拒绝非预期文件，忽略写请求。
/// </summary>
public sealed class BuiltInTftpServer : IDisposable
{
    /// <summary>
    /// Stays bound to UDP port 69 for the object's lifetime; it only receives requests and sends
    /// rejections, while each transfer uses its own socket.
    /// </summary>
    private readonly UdpClient _listener;
    private readonly IPAddress _bindAddress;
    private readonly string _localFile;
    private readonly string _allowedRequest;

    public BuiltInTftpServer(IPAddress bindAddress, string localFile, string allowedRequest)
    {
        if (!File.Exists(localFile))
            throw new FileNotFoundException("找不到本机固件文件", localFile);
        _bindAddress = bindAddress;
        // Stored as a full path so the file opened later does not depend on the current directory
        // at that time.
        _localFile = Path.GetFullPath(localFile);
        // Normalised once here so the comparison in ServeOneAsync puts both names in the same
        // form.
        _allowedRequest = NormalizeRequest(allowedRequest);
        // UDP 69 是标准 TFTP 端口。这个类只创建一个监听器，不暴露目录或写入能力。
        _listener = new UdpClient(new IPEndPoint(bindAddress, 69));
    }

    public async Task<TftpTransferResult> ServeOneAsync(CancellationToken cancellationToken, Action<string> log)
    {
        log($"等待网关请求 {_allowedRequest}");
        while (true)
        {
            var request = await _listener.ReceiveAsync(cancellationToken);
            // The opcode is the first big-endian ushort, and only 1 (read request) is handled, so
            // write requests and stray packets are dropped without a reply.
            if (request.Buffer.Length < 4 || ReadUInt16(request.Buffer, 0) != 1)
                continue;
            // Fields after the opcode are NUL-terminated: "gw.bin\0octet\0blksize\01468\0" splits
            // into gw.bin, octet, blksize, 1468 and a trailing empty string; the mode at index 1
            // is not checked.
            var parts = Encoding.ASCII.GetString(request.Buffer, 2, request.Buffer.Length - 2).Split('\0');
            var requested = parts.Length > 0 ? NormalizeRequest(parts[0]) : string.Empty;
            // 只接受配置的文件名，不猜测其它固件名；拒绝后继续等待下一次请求。
            if (!string.Equals(requested, _allowedRequest, StringComparison.OrdinalIgnoreCase))
            {
                await SendErrorAsync(request.RemoteEndPoint, 1, $"Only {_allowedRequest} is available", cancellationToken);
                log($"拒绝未配置的文件请求：{requested}");
                continue;
            }

            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Options start at index 2 as name/value pairs; in the example above only blksize=1468
            // is read, because at i=4 the test i+1<5 fails.
            for (var i = 2; i + 1 < parts.Length; i += 2)
            {
                // 空字符串表示报文末尾。RFC 2347 选项需要成对出现，不能把未完成尾巴当作有效选项。
                if (string.IsNullOrEmpty(parts[i]))
                    break;
                options[parts[i]] = parts[i + 1];
            }

            var blockSize = 512;
            // An absent or unparseable blksize keeps 512; parsed values are clamped, so 65464
            // becomes 1468 and 4 becomes 8.
            if (options.TryGetValue("blksize", out var requestedBlock) && int.TryParse(requestedBlock, out var negotiatedBlock))
                blockSize = Math.Clamp(negotiatedBlock, 8, 1468);

            // 为客户端创建独立 TID；有协商选项时，先收到客户端对 OACK 的 ACK 0 再开始传文件。
            using var transferClient = new UdpClient(new IPEndPoint(_bindAddress, 0));
            // Connecting limits this socket to datagrams from the requesting endpoint, so packets
            // from other hosts are not read as ACKs.
            transferClient.Connect(request.RemoteEndPoint);
            // If the client sent only unrecognised options, no OACK is sent and data starts at
            // block 1 with 512-byte blocks.
            if (options.Count > 0)
            {
                var responseOptions = new List<(string Name, string Value)>();
                if (options.ContainsKey("blksize"))
                    responseOptions.Add(("blksize", blockSize.ToString()));
                if (options.ContainsKey("tsize"))
                    responseOptions.Add(("tsize", new FileInfo(_localFile).Length.ToString()));
                if (options.TryGetValue("timeout", out var requestedTimeout) && int.TryParse(requestedTimeout, out var timeout))
                    responseOptions.Add(("timeout", Math.Clamp(timeout, 1, 5).ToString()));
                if (responseOptions.Count > 0)
                {
                    var acknowledgement = BuildOptionAck(responseOptions);
                    // The client confirms the OACK with ACK block 0, which must arrive before DATA
                    // block 1 is sent.
                    await SendAndWaitForAckAsync(transferClient, acknowledgement, 0, cancellationToken);
                    log($"协商完成：block={blockSize}，size={new FileInfo(_localFile).Length}");
                }
            }

            await using var input = new FileStream(_localFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            var buffer = new byte[blockSize];
            ushort block = 1;
            long bytesSent = 0;
            var lastPercent = -1;
            while (true)
            {
                // A read that returns 0 still sends an empty DATA block: a 1024-byte file with
                // 512-byte blocks ends with empty block 3, and an empty file sends only empty
                // block 1.
                var length = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                // Byte 0 stays 0 and byte 1 holds opcode 3; bytes 2–3 carry the big-endian block
                // number, followed by the data bytes.
                var dataPacket = new byte[length + 4];
                dataPacket[1] = 3; // DATA
                dataPacket[2] = (byte)(block >> 8);
                dataPacket[3] = (byte)block;
                Buffer.BlockCopy(buffer, 0, dataPacket, 4, length);
                await SendAndWaitForAckAsync(transferClient, dataPacket, block, cancellationToken);
                bytesSent += length;
                // Logs about every 10 percent: a 1000-byte file with 512-byte blocks logs 51%
                // after block 1 and 100% after block 2.
                var percent = input.Length == 0 ? 100 : (int)(bytesSent * 100 / input.Length);
                if (percent >= lastPercent + 10 || percent == 100)
                {
                    lastPercent = percent;
                    log($"传输进度 {percent}%（{bytesSent:N0}/{input.Length:N0} 字节）");
                }
                // TFTP 以短块结束传输；最后一块小于 blksize 后才算文件发送完成。
                if (length < blockSize)
                {
                    log($"文件传输完成：{bytesSent:N0} 字节，客户端={request.RemoteEndPoint}");
                    return new TftpTransferResult(true, bytesSent, requested);
                }
                block++;
            }
        }
    }

    /// <summary>
    /// Sends the packet and waits up to 3 seconds for an ACK carrying expectedBlock, resending it
    /// up to 6 times (about 18 seconds) before throwing TimeoutException. Within a round, ACKs for
    /// other blocks and other packets are ignored, while a client ERROR (opcode 5) ends the
    /// transfer with an IOException holding its message.
    /// </summary>
    private static async Task SendAndWaitForAckAsync(UdpClient client, byte[] packet, ushort expectedBlock, CancellationToken cancellationToken)
    {
        int attempts = 6;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            await client.SendAsync(packet, cancellationToken);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // 每轮最多等待 3 秒确认；超时就取消本轮等待并重传同一块。
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            try
            {
                while (true)
                {
                    var received = await client.ReceiveAsync(timeout.Token);
                    if (received.Buffer.Length >= 4 && ReadUInt16(received.Buffer, 0) == 4 && ReadUInt16(received.Buffer, 2) == expectedBlock)
                        return;
                    if (received.Buffer.Length >= 4 && ReadUInt16(received.Buffer, 0) == 5)
                        throw new IOException("TFTP 客户端返回错误：" + Encoding.ASCII.GetString(received.Buffer, 4, received.Buffer.Length - 4).TrimEnd('\0'));
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the per-round timeout is swallowed here; cancellation of the caller's token
                // fails the filter and propagates.
                continue;
            }
        }
        throw new TimeoutException($"等待 TFTP ACK block {expectedBlock} 超时");
    }

    /// <summary>
    /// Builds an ERROR packet (opcode 5, big-endian code, ASCII message) with one extra zero byte
    /// at the end. It is sent from the listener, so the reply comes from port 69.
    /// </summary>
    private async Task SendErrorAsync(IPEndPoint target, ushort errorCode, string message, CancellationToken cancellationToken)
    {
        var bytes = Encoding.ASCII.GetBytes(message);
        var data = new byte[bytes.Length + 5];
        data[1] = 5;
        data[2] = (byte)(errorCode >> 8);
        data[3] = (byte)errorCode;
        Buffer.BlockCopy(bytes, 0, data, 4, bytes.Length);
        await _listener.SendAsync(data, target, cancellationToken);
    }

    /// <summary>
    /// Writes opcode 6 followed by each name and value as NUL-terminated ASCII, in the order given.
    /// </summary>
    private static byte[] BuildOptionAck(IEnumerable<(string Name, string Value)> options)
    {
        using var stream = new MemoryStream();
        stream.WriteByte(0);
        stream.WriteByte(6); // OACK
        foreach (var option in options)
        {
            var name = Encoding.ASCII.GetBytes(option.Name);
            var value = Encoding.ASCII.GetBytes(option.Value);
            stream.Write(name); stream.WriteByte(0);
            stream.Write(value); stream.WriteByte(0);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Big-endian: bytes 0x00 0x04 give 4. Callers check the buffer length before calling.
    /// </summary>
    private static ushort ReadUInt16(byte[] data, int offset) => (ushort)((data[offset] << 8) | data[offset + 1]);
    /// <summary>
    /// Backslashes become slashes, surrounding whitespace is trimmed and leading slashes are
    /// removed, so "\fw\gw.bin" becomes "fw/gw.bin".
    /// </summary>
    private static string NormalizeRequest(string value) => value.Replace('\\', '/').Trim().TrimStart('/');
    /// <summary>释放 TFTP 监听器</summary>
    public void Dispose() => _listener.Dispose();
}
