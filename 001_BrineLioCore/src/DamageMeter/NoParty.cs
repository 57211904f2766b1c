namespace BrineLio.Core.DamageMeter;

/// <summary>Party knowledge for when none arrives: no local player name, no party members,
/// a party of one and no known names.</summary>
public sealed class NoParty : IPartyView
{
    /// <summary>Shared by every meter built without a party source.</summary>
    public static NoParty Instance { get; } = new();

    /// <summary>
    /// Null rather than an empty string, so callers can tell that no name is known.
    /// </summary>
    public string? LocalPlayerName => null;
    public bool IsPartyMember(string name) => false;
    /// <summary>
    /// One, not zero, so code that divides by party size does not divide by zero.
    /// </summary>
    public int PartySize => 1;
    public string? NameOf(long objectId) => null;
}
