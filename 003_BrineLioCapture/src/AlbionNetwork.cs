namespace BrineLio.Capture;

/// <summary>Facts about the Photon traffic of Albion Online.</summary>
public static class AlbionNetwork
{
    /// <summary>The game server's UDP port — all traffic in both directions uses this port.</summary>
    public const int GameServerPort = 5056;

    /// <summary>
    /// BPF filter for the capture: UDP on the server port. It filters both directions
    /// (port 5056 as source or destination) in one go.
    /// </summary>
    public const string CaptureFilter = "udp port 5056";
}
