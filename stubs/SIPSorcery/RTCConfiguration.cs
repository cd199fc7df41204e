// Stand-in for the SIPSorcery WebRTC library, with no ICE, DTLS or SRTP.
namespace SIPSorcery.Net;

/// <summary>The servers are kept but not used: the stand-in has no ICE.</summary>
public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers = new();
    /// <summary>Announces the RTP/AVPF profile in the SDP instead of RTP/AVP.</summary>
    public bool X_UseRtpFeedbackProfile;
}

public sealed class RTCIceServer
{
    public string urls;
    public string username;
    public string credential;
}

public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }
