namespace BrineLio.Protocol.Albion;

/// <summary>
/// Health of one object changed. Change is negative for damage and positive for a heal; the causer
/// and the spell are null when the message did not carry them.
/// </summary>
public sealed record HealthChanged(
    DateTimeOffset Timestamp,
    long TargetId,
    long? CauserId,
    double NewHealth,
    double Change,
    int? SpellIndex) : GameMessage(Timestamp);
