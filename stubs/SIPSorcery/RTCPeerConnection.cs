// Stand-in for the SIPSorcery WebRTC library, with no ICE, DTLS or SRTP.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace SIPSorcery.Net;

/// <summary>
/// One audio session with one other end: plain RTP over UDP on 127.0.0.1. The SDP carries only the
/// address and the port. Both ends send a small keepalive twice a second, so a silent but live end
/// stays connected. States: new → connecting (remote description set) → connected (the other end
/// is heard) → disconnected (silent for 2 s) → failed (silent for 6 s, or never heard within 15 s);
/// closed once closed. Failed and closed are final.
/// </summary>
public sealed class RTCPeerConnection : IDisposable
{
    const byte PayloadType = 111; // opus/48000/2
    const int KeepaliveMs = 500, DisconnectedMs = 2000, FailedMs = 6000, ConnectTimeoutMs = 15000;
    // Not RTP: the first byte doesn't carry version 2.
    static readonly byte[] Keepalive = "ka"u8.ToArray();

    readonly RTCConfiguration _config;
    readonly UdpClient _udp;
    readonly Timer _timer;
    readonly ILogger _log = LogFactory.CreateLogger(nameof(RTCPeerConnection));
    readonly uint _ssrc = (uint)Random.Shared.Next();
    readonly long _session = Random.Shared.NextInt64(1, long.MaxValue);
    readonly object _gate = new();
    IPEndPoint _remote;
    long _heardAt, _sentAt;
    RTCPeerConnectionState _state = RTCPeerConnectionState.@new;

    public RTCPeerConnectionState connectionState => _state;
    public event Action<RTCPeerConnectionState> onconnectionstatechange;
    /// <summary>Each RTP audio packet from the other end: sequence, timestamp, payload.</summary>
    public event Action<ushort, uint, byte[]> OnRtpAudio;

    public RTCPeerConnection(RTCConfiguration configuration = null)
    {
        _config = configuration ?? new RTCConfiguration();
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _timer = new Timer(_ => Tick(), null, 250, 250);
        _ = ReceiveLoopAsync();
    }

    /// <summary>
    /// The offer is returned as a plain SDP string; SIPSorcery's createOffer returns an
    /// RTCSessionDescriptionInit object instead.
    /// </summary>
    public string createOffer() => Description();

    public string createAnswer()
    {
        if (_remote == null) throw new InvalidOperationException("No remote description to answer.");
        return Description();
    }

    string Description()
    {
        int port = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
        string profile = _config.X_UseRtpFeedbackProfile ? "RTP/AVPF" : "RTP/AVP";
        return "v=0\r\n" +
               $"o=- {_session} 1 IN IP4 127.0.0.1\r\n" +
               "s=-\r\n" +
               "c=IN IP4 127.0.0.1\r\n" +
               "t=0 0\r\n" +
               $"m=audio {port} {profile} {PayloadType}\r\n" +
               $"a=rtpmap:{PayloadType} opus/48000/2\r\n" +
               "a=sendrecv\r\n";
    }

    /// <summary>Takes the other end's address and port from its SDP and starts connecting.</summary>
    public void setRemoteDescription(string sdp)
    {
        IPAddress address = null;
        int port = 0;
        foreach (string raw in (sdp ?? "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith("c=IN IP4 ", StringComparison.Ordinal)) IPAddress.TryParse(line.Substring(9), out address);
            else if (line.StartsWith("m=audio ", StringComparison.Ordinal)) int.TryParse(line.Split(' ')[1], out port);
        }
        // Unusable input throws an ArgumentException here. SIPSorcery's setRemoteDescription
        // instead takes an RTCSessionDescriptionInit and reports problems through the
        // SetDescriptionResultEnum it returns.
        if (sdp == null || !sdp.StartsWith("v=0", StringComparison.Ordinal) || address == null || !IPAddress.IsLoopback(address) || port <= 0 || port > 65535)
            throw new ArgumentException("The SDP has no usable 127.0.0.1 audio address.", nameof(sdp));
        lock (_gate)
        {
            if (_state is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed)
                throw new InvalidOperationException("The connection is " + _state + ".");
            _remote = new IPEndPoint(IPAddress.Loopback, port);
            _heardAt = Environment.TickCount64;
        }
        SetState(RTCPeerConnectionState.connecting, RTCPeerConnectionState.@new);
        SendRaw(Keepalive);
    }

    public void SendRtpAudio(ushort sequence, uint timestamp, byte[] payload)
    {
        if (_state is not (RTCPeerConnectionState.connected or RTCPeerConnectionState.disconnected)) return;
        var packet = new byte[12 + payload.Length];
        packet[0] = 0x80; // version 2, no padding, no extension, no CSRC
        packet[1] = PayloadType;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);
        payload.CopyTo(packet, 12);
        SendRaw(packet);
    }

    void SendRaw(byte[] datagram)
    {
        IPEndPoint remote = _remote;
        if (remote == null) return;
        try
        {
            _udp.Send(datagram, datagram.Length, remote);
            _sentAt = Environment.TickCount64;
        }
        catch (ObjectDisposedException) { }
        catch (SocketException e) { _log.LogDebug("Send failed: {Error}", e.SocketErrorCode); }
    }

    async Task ReceiveLoopAsync()
    {
        while (true)
        {
            UdpReceiveResult got;
            try { got = await _udp.ReceiveAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { return; }
            // Windows reports an ICMP "port unreachable" from an earlier send on the next receive.
            catch (SocketException) { if (_state == RTCPeerConnectionState.closed) return; continue; }
            if (!got.RemoteEndPoint.Equals(_remote)) continue;
            _heardAt = Environment.TickCount64;
            SetState(RTCPeerConnectionState.connected, RTCPeerConnectionState.connecting, RTCPeerConnectionState.disconnected);
            byte[] d = got.Buffer;
            if (d.Length < 12 || d[0] >> 6 != 2 || (d[1] & 0x7F) != PayloadType) continue;
            int header = 12 + 4 * (d[0] & 0x0F);
            if ((d[0] & 0x10) != 0 && d.Length >= header + 4)
                header += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(header + 2));
            if (d.Length <= header) continue;
            try
            {
                OnRtpAudio?.Invoke(BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(2)),
                                   BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(4)), d[header..]);
            }
            catch (Exception e) { _log.LogWarning(e, "An RTP handler failed."); }
        }
    }

    void Tick()
    {
        RTCPeerConnectionState state = _state;
        if (state is RTCPeerConnectionState.@new or RTCPeerConnectionState.failed or RTCPeerConnectionState.closed) return;
        long now = Environment.TickCount64;
        if (now - _sentAt >= KeepaliveMs) SendRaw(Keepalive);
        long silent = now - _heardAt;
        if (state == RTCPeerConnectionState.connecting && silent > ConnectTimeoutMs)
            SetState(RTCPeerConnectionState.failed, state);
        else if (state == RTCPeerConnectionState.connected && silent > DisconnectedMs)
            SetState(RTCPeerConnectionState.disconnected, state);
        else if (state == RTCPeerConnectionState.disconnected && silent > FailedMs)
            SetState(RTCPeerConnectionState.failed, state);
    }

    /// <summary>Moves to <paramref name="next"/> only from one of <paramref name="from"/>.</summary>
    void SetState(RTCPeerConnectionState next, params RTCPeerConnectionState[] from)
    {
        lock (_gate)
        {
            if (Array.IndexOf(from, _state) < 0) return;
            _state = next;
        }
        if (next == RTCPeerConnectionState.failed) _log.LogWarning("No word from {Remote}: failed.", _remote);
        else _log.LogDebug("State {State} with {Remote}.", next, _remote);
        try { onconnectionstatechange?.Invoke(next); }
        catch (Exception e) { _log.LogWarning(e, "A state handler failed."); }
    }

    public void close()
    {
        lock (_gate)
        {
            if (_state == RTCPeerConnectionState.closed) return;
            _state = RTCPeerConnectionState.closed;
        }
        _timer.Dispose();
        _udp.Dispose();
        try { onconnectionstatechange?.Invoke(RTCPeerConnectionState.closed); } catch { }
    }

    public void Dispose() => close();
}
