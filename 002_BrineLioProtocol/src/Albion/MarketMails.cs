namespace BrineLio.Protocol.Albion;

/// <summary>
/// One mail from the game's market mail inbox: a market order that the game's servers
/// report as fulfilled. <see cref="Type"/> is either <c>"buy"</c> (a fulfilled buy order)
/// or <c>"sell"</c> (a fulfilled sell order), and <see cref="LocationId"/> is the order's
/// city id as a string. The mail's body text travels separately, as a
/// <see cref="MailRead"/>.
/// </summary>
/// <param name="Id">The mail's id.</param>
/// <param name="LocationId">The order's city id (null if absent).</param>
/// <param name="Type">The order's mail type: <c>"buy"</c> for a fulfilled buy order,
/// <c>"sell"</c> for a fulfilled sell order.</param>
public sealed record MarketMail(long Id, string? LocationId, string Type);

/// <summary>
/// The answer to a market mail list request. Carries the caller's (possibly filtered)
/// mail inbox list.
/// </summary>
/// <param name="Timestamp">When the event was generated.</param>
/// <param name="Mails">The returned mails.</param>
public sealed record MarketMailsListed(
    DateTimeOffset Timestamp,
    IReadOnlyList<MarketMail> Mails)
    : GameMessage(Timestamp)
{
    /// <summary>Structural equality so two identical inboxes compare equal.</summary>
    public bool Equals(MarketMailsListed? other)
        => other is not null
           && Timestamp == other.Timestamp
           && Mails.SequenceEqual(other.Mails);

    /// <summary>
    /// Hashes only the timestamp and the mail count, so two equal instances always hash alike under
    /// the sequence comparison in Equals; inboxes of the same size at the same moment collide but
    /// still compare by content.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Timestamp, Mails.Count);
}
