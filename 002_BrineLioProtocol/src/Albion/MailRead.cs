namespace BrineLio.Protocol.Albion;

/// <summary>
/// The answer to a mail content request: a single mail's body, matching the requested
/// <see cref="Id"/>.
/// </summary>
/// <param name="Timestamp">When the event was generated.</param>
/// <param name="Id">The requested mail's id.</param>
/// <param name="Body">The mail's body text (empty if absent).</param>
public sealed record MailRead(DateTimeOffset Timestamp, long Id, string Body) : GameMessage(Timestamp);
