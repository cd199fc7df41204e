// Stand-in for the SIPSorcery WebRTC library, with no ICE, DTLS or SRTP.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SIPSorcery;

/// <summary>Where the library's log lines go; nowhere until the program sets a factory.</summary>
public static class LogFactory
{
    static ILoggerFactory _factory = NullLoggerFactory.Instance;

    public static void Set(ILoggerFactory factory) => _factory = factory ?? NullLoggerFactory.Instance;

    internal static ILogger CreateLogger(string category) => _factory.CreateLogger(category);
}
