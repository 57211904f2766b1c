using System.Diagnostics.CodeAnalysis;

namespace BrineLio.Protocol.Albion;

/// <summary>
/// A character (player or mob) entered the visible range,
/// optionally with its equipment and player ID.
/// </summary>
[SuppressMessage("ReSharper", "ConvertToPrimaryConstructor")]
public sealed record CharacterAppeared(
    DateTimeOffset                  Timestamp,
    long                            ObjectId,
    string                          Name,
    Equipment?                      Equipment = null,
    Guid?                           PlayerId  = null)
    : GameMessage(Timestamp)
{
    /// <summary>
    /// The weapon index from <see cref="Equipment"/>, if known.
    /// </summary>
    public int? WeaponIndex => Equipment?.Weapon;

    /// <summary>
    /// True iff <see cref="Name"/> does not look like a character name.
    /// </summary>
    public bool IsAnonymous => !IsPseudo(Name);

    /// <summary>
    /// Returns true when the name looks like a character name, which is why IsAnonymous negates it.
    /// It is static so a raw name can be checked before a message is built.
    /// </summary>
    public static bool IsPseudo(string name) =>
        ParameterReader.LooksLikeCharacterName(name);
}
