namespace BrineLio.Protocol.Albion;

/// <summary>The three kinds of Photon message that carry a game code.</summary>
public enum MessageKind
{
    Event,
    Response,
    Request,
}
