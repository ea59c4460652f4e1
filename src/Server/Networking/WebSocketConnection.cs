/*
 * Carries the same length-prefixed frames as the TCP connection inside WebSocket binary messages.
 * Receiving treats the WebSocket as a byte stream: it builds a 4-byte big-endian length and then
 * the payload from as many receive calls as needed, ignoring message boundaries. SendAsync does
 * not touch the socket; it queues a framed byte array, and one background loop started in the
 * constructor drains the queue, so WebSocket sends never overlap. Closing happens once, and
 * dispose closes before releasing the socket.
 */
using System.Net;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace Server.Networking
{
    /// <summary>
    /// WebSocket client connection. Each text/binary message is a single frame with the 4-byte length header prepended.
    /// This keeps parity with TCP framing when using binary messages.
    /// </summary>
    public sealed class WebSocketConnection : IConnection, IAsyncDisposable
    {
        private readonly WebSocket _webSocket;
        private readonly EndPoint? _remoteEndPoint;
        private volatile bool _isClosed;

        /// <summary>
        /// Holds at most 256 framed messages. With DropOldest, a writer never waits when the queue
        /// is full; the oldest queued frame is discarded instead. The single reader matches the one
        /// sender loop, while any thread may write.
        /// </summary>
        private readonly Channel<byte[]> _outboundQueue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(256)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest
        });
        private readonly Task _senderLoopTask;

        public Guid Id { get; } = Guid.NewGuid();
        public EndPoint? RemoteEndPoint => _remoteEndPoint;
        public bool IsAlive => !_isClosed && _webSocket.State == WebSocketState.Open;
        public DateTime LastSeenUtc { get; private set; } = DateTime.UtcNow;

        public WebSocketConnection(WebSocket webSocket, EndPoint? remoteEndPoint)
        {
            _webSocket = webSocket;
            _remoteEndPoint = remoteEndPoint;
            // The sender loop starts as soon as the object exists and runs until the channel stops
            // yielding or a send throws.
            _senderLoopTask = Task.Run(SenderLoopAsync);
        }

        public async ValueTask<ReadOnlyMemory<byte>?> ReceiveAsync(CancellationToken cancellationToken = default)
        {
            // WebSockets can fragment messages. Read frame headers first: [len][payload...]
            var headerBuffer = new byte[4];
            // Read header exactly 4 bytes
            var headerFilled = 0;
            // A receive may return fewer bytes than asked for, so the header is filled across
            // calls, for example 1 byte and then 3.
            while (headerFilled < 4)
            {
                var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(headerBuffer, headerFilled, 4 - headerFilled), cancellationToken);
                // A close message or an empty read before the header is complete is reported as
                // null, which ends the caller's receive loop.
                if (result.MessageType == WebSocketMessageType.Close || result.Count == 0) return null;
                headerFilled += result.Count;
            }
            // Same decode and limits as TCP: 00 00 10 00 is 4096 bytes, and lengths outside 1..4
            // MiB throw.
            var payloadLength = (headerBuffer[0] << 24) | (headerBuffer[1] << 16) | (headerBuffer[2] << 8) | headerBuffer[3];
            if (payloadLength <= 0 || payloadLength > (4 * 1024 * 1024)) throw new InvalidOperationException("Invalid frame length.");

            // Now read payload, which may also be fragmented across multiple WebSocket messages
            var payloadBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(payloadLength);
            var filled = 0;
            while (filled < payloadLength)
            {
                var segment = new ArraySegment<byte>(payloadBuffer, filled, payloadLength - filled);
                var result = await _webSocket.ReceiveAsync(segment, cancellationToken);
                // The rented buffer goes back to the pool on this path because no data is handed
                // to the caller.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    System.Buffers.ArrayPool<byte>.Shared.Return(payloadBuffer);
                    return null;
                }
                // An empty result that is not a close is skipped and the read is retried.
                if (result.Count == 0)
                {
                    // Continue reading until we have the full payload or the socket closes
                    continue;
                }
                filled += result.Count;
            }

            // LastSeenUtc is updated only after a complete frame, so partial data does not keep a
            // connection from being pruned.
            LastSeenUtc = DateTime.UtcNow;
            // The returned memory references our buffer; caller must copy if needed beyond handler scope.
            return new ReadOnlyMemory<byte>(payloadBuffer, 0, payloadLength);
        }

        public async ValueTask SendAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
        {
            var messageLength = payload.Length;
            // Prepend 4-byte length header to keep parity with TCP framing
            var framed = new byte[messageLength + 4];
            framed[0] = (byte)((messageLength >> 24) & 0xFF);
            framed[1] = (byte)((messageLength >> 16) & 0xFF);
            framed[2] = (byte)((messageLength >> 8) & 0xFF);
            framed[3] = (byte)(messageLength & 0xFF);
            payload.CopyTo(framed.AsMemory(4));
            // Because of DropOldest, this write completes without waiting even when the queue is
            // full.
            await _outboundQueue.Writer.WriteAsync(framed, cancellationToken);
        }

        private async Task SenderLoopAsync()
        {
            try
            {
                // Each wake-up drains every queued frame. Frames are sent one after another with
                // CancellationToken.None, since there is a single loop.
                while (await _outboundQueue.Reader.WaitToReadAsync())
                {
                    while (_outboundQueue.Reader.TryRead(out var framed))
                    {
                        await _webSocket.SendAsync(framed, WebSocketMessageType.Binary, endOfMessage: true, CancellationToken.None);
                    }
                }
            }
            catch { /* swallow on close */ }
        }

        public async ValueTask CloseAsync(string reason, CancellationToken cancellationToken = default)
        {
            // The flag means repeated calls, such as CloseAsync from cleanup followed by
            // DisposeAsync, send only one close, and IsAlive turns false at once.
            if (_isClosed) return;
            _isClosed = true;
            try
            {
                await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, cancellationToken);
            }
            catch { /* ignore */ }
        }

        public async ValueTask DisposeAsync()
        {
            await CloseAsync("dispose");
            _webSocket.Dispose();
        }
    }
}
