namespace BrineLio.Protocol.Albion;

/// <summary>Base of every decoded game message; Timestamp is the capture time of its datagram.</summary>
public abstract record GameMessage(DateTimeOffset Timestamp);
