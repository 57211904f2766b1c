namespace BrineLio.Protocol.Albion;

/// <summary>
/// Event pushed when another player change his equipment
/// </summary>
public sealed record EquipmentChanged(
    DateTimeOffset Timestamp,
    long ObjectId,
    Equipment? Equipment) : GameMessage(Timestamp)
{
    /// <inheritdoc cref="Equipment.Weapon"/>
    public int? WeaponIndex => Equipment?.Weapon;
}
