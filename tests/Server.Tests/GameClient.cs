using System.Buffers.Binary;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Server.Tests;

/// <summary>
/// A client of the framed protocol: 4-byte big-endian length, then the JSON envelope
/// {"opCode":N,"payload":"base64"}. Over TCP, or over the /ws WebSocket (one binary message a frame).
/// </summary>
public sealed class GameClient : IAsyncDisposable
{
    public static readonly JsonSerializerOptions Camel = new(JsonSerializerDefaults.Web);
    private readonly TcpClient? _tcp;
    private readonly Stream? _stream;
    private readonly ClientWebSocket? _ws;
    private readonly List<(int op, JsonElement payload)> _pending = new();

    private GameClient(TcpClient tcp) { _tcp = tcp; _stream = tcp.GetStream(); }
    private GameClient(ClientWebSocket ws) { _ws = ws; }

    public static async Task<GameClient> ConnectAsync(ServerFixture f)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync("127.0.0.1", f.TcpPort);
        return new GameClient(tcp);
    }

    public static async Task<GameClient> ConnectWebSocketAsync(ServerFixture f)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{f.HttpPort}/ws"), CancellationToken.None);
        return new GameClient(ws);
    }

    /// <summary>Sends the payload as camelCase JSON (the form IMessageSerializer reads).</summary>
    public Task SendAsync(int opCode, object payload) => SendRawAsync(opCode, JsonSerializer.SerializeToUtf8Bytes(payload, Camel));

    /// <summary>Sends the payload with the C# property names as written (plain JsonSerializer reads).</summary>
    public Task SendPascalAsync(int opCode, object payload) => SendRawAsync(opCode, JsonSerializer.SerializeToUtf8Bytes(payload));

    public async Task SendRawAsync(int opCode, byte[] payload)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(new { opCode, payload = Convert.ToBase64String(payload) });
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        if (_ws != null) await _ws.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None);
        else await _stream!.WriteAsync(frame);
    }

    private async Task ReadExactAsync(byte[] buf, CancellationToken ct)
    {
        int read = 0;
        while (read < buf.Length)
        {
            int n = await _stream!.ReadAsync(buf.AsMemory(read), ct);
            if (n == 0) throw new EndOfStreamException("connection closed");
            read += n;
        }
    }

    private async Task<byte[]> ReadFrameAsync(CancellationToken ct)
    {
        if (_ws != null)
        {
            var ms = new MemoryStream();
            var buf = new byte[64 * 1024];
            WebSocketReceiveResult r;
            do
            {
                r = await _ws.ReceiveAsync(buf, ct);
                if (r.MessageType == WebSocketMessageType.Close) throw new EndOfStreamException("closed");
                ms.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            return ms.ToArray()[4..];
        }
        var len = new byte[4];
        await ReadExactAsync(len, ct);
        var body = new byte[BinaryPrimitives.ReadInt32BigEndian(len)];
        await ReadExactAsync(body, ct);
        return body;
    }

    /// <summary>Next message of any opcode.</summary>
    public async Task<(int op, JsonElement payload)> ReceiveAsync(int timeoutMs = 10000)
    {
        if (_pending.Count > 0) { var p = _pending[0]; _pending.RemoveAt(0); return p; }
        return await ReadAsync(timeoutMs);
    }

    /// <summary>Next message from the connection, past the kept ones.</summary>
    private async Task<(int op, JsonElement payload)> ReadAsync(int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        var body = await ReadFrameAsync(cts.Token);
        using var doc = JsonDocument.Parse(body);
        int op = doc.RootElement.GetProperty("opCode").GetInt32();
        var raw = doc.RootElement.GetProperty("payload").GetBytesFromBase64();
        var payload = raw.Length == 0 ? default : JsonDocument.Parse(raw).RootElement.Clone();
        return (op, payload);
    }

    /// <summary>Waits for a message of the opcode, keeping the others for later reads.</summary>
    public async Task<JsonElement> WaitForAsync(int opCode, int timeoutMs = 10000, Func<JsonElement, bool>? match = null)
    {
        var idx = _pending.FindIndex(p => p.op == opCode && (match == null || match(p.payload)));
        if (idx >= 0) { var p = _pending[idx]; _pending.RemoveAt(idx); return p.payload; }
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            if (left <= 0) throw new TimeoutException($"no message {opCode}; pending: {string.Join(",", _pending.Select(p => p.op).Distinct())}");
            (int op, JsonElement payload) m;
            try { m = await ReadAsync(left); }
            catch (OperationCanceledException) { throw new TimeoutException($"no message {opCode}; pending: {string.Join(",", _pending.Select(p => p.op).Distinct())}"); }
            if (m.op == opCode && (match == null || match(m.payload))) return m.payload;
            if (m.op != 401) _pending.Add(m); // state ticks are not kept
        }
    }

    public async Task<JsonElement> RequestAsync(int opCode, object payload, int replyOpCode, int timeoutMs = 10000)
    {
        await SendAsync(opCode, payload);
        return await WaitForAsync(replyOpCode, timeoutMs);
    }

    /// <summary>Registers a new account and logs in on this connection; returns (token, accountId).</summary>
    public async Task<(string token, ulong accountId)> RegisterAndLoginAsync(string? username = null, string password = "password123")
    {
        username ??= "u" + Guid.NewGuid().ToString("N")[..10];
        var reg = await RequestAsync(100, new { username, password, email = username + "@example.com" }, 101);
        if (!reg.GetProperty("ok").GetBoolean()) throw new InvalidOperationException("register failed: " + reg);
        var login = await RequestAsync(110, new { usernameOrEmail = username, password }, 111);
        if (!login.GetProperty("ok").GetBoolean()) throw new InvalidOperationException("login failed: " + login);
        return (login.GetProperty("token").GetString()!, login.GetProperty("accountId").GetUInt64());
    }

    public async ValueTask DisposeAsync()
    {
        if (_ws != null)
        {
            try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
            _ws.Dispose();
        }
        _tcp?.Dispose();
    }
}
