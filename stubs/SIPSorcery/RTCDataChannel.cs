// Stand-in for SIPSorcery's RTCDataChannel (the SIPSorcery package is not served here): one data
// channel carried over a loopback TCP connection between two processes, each message framed by
// its length so that it arrives whole.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SIPSorcery.Net;

public enum RTCDataChannelState { open, closed }

/// <summary>The payload kind handed to onmessage; this channel carries text only.</summary>
public enum RTCDataChannelPayload { Text }

public sealed class RTCDataChannel
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly object _sendLock = new();
    private Action<RTCDataChannel, RTCDataChannelPayload, byte[]>? _onmessage;
    private int _receiving;

    private RTCDataChannel(TcpClient tcp)
    {
        _tcp = tcp;
        _stream = tcp.GetStream();
    }

    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.open;

    /// <summary>Receiving starts with the first handler, so no message arrives before anyone listens.</summary>
    public event Action<RTCDataChannel, RTCDataChannelPayload, byte[]>? onmessage
    {
        add
        {
            _onmessage += value;
            if (Interlocked.Exchange(ref _receiving, 1) == 0)
                new Thread(Receive) { IsBackground = true, Name = "data channel" }.Start();
        }
        remove => _onmessage -= value;
    }

    /// <summary>Waits for one peer on 127.0.0.1:port and opens the channel to it.</summary>
    public static async Task<RTCDataChannel> AcceptAsync(int port, CancellationToken cancel = default)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try { return new RTCDataChannel(await listener.AcceptTcpClientAsync(cancel)); }
        finally { listener.Stop(); }
    }

    /// <summary>Opens the channel to the peer waiting on 127.0.0.1:port.</summary>
    public static async Task<RTCDataChannel> ConnectAsync(int port)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        return new RTCDataChannel(tcp);
    }

    public void send(string message)
    {
        var payload = Encoding.UTF8.GetBytes(message);
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        lock (_sendLock)
        {
            if (readyState != RTCDataChannelState.open)
                throw new InvalidOperationException("Data channel is not open.");
            try { _stream.Write(frame); }
            catch { close(); throw; }
        }
    }

    public void close()
    {
        readyState = RTCDataChannelState.closed;
        _tcp.Dispose();
    }

    private void Receive()
    {
        var header = new byte[4];
        try
        {
            while (true)
            {
                _stream.ReadExactly(header);
                var data = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
                _stream.ReadExactly(data);
                _onmessage?.Invoke(this, RTCDataChannelPayload.Text, data);
            }
        }
        catch { /* the connection ended or broke: the channel closes */ }
        finally { close(); }
    }
}
