using BrineLio.Core.Items;

namespace BrineLio.Core.Performance;

/// <summary>
/// Was eine Waffe hier wert ist. Maßstab ist die Rolle, die der Spieler für sie gewählt hat,
/// und die steht nicht im Katalog — der sagt nur, was die Waffe sein kann.
/// </summary>
public static class CombatRoles
{
   public const string UnknownWeapon = "UNKNOWN";

   /// <summary>
   /// Der gemeinsame Schlüssel ohne Stufe und Enchantment, damit eine Wahl für jede Stufe
   /// der Waffe gilt.
   /// </summary>
   public static string Key(string? weapon)
   {
      if (string.IsNullOrEmpty(weapon))
         return UnknownWeapon;

      // Anything after '@' is dropped. For example, "T4_MAIN_SWORD@2" becomes "T4_MAIN_SWORD" and
      // then "MAIN_SWORD".
      string unenchanted = weapon.Split('@')[0];

      // The tier prefix is removed only when it has the exact form 'T', one digit, '_'. Otherwise
      // the name is kept as it is.
      return unenchanted.Length > 3 && unenchanted[0] == 'T' && char.IsAsciiDigit(unenchanted[1]) && unenchanted[2] == '_'
         ? unenchanted[3..]
         : unenchanted;
   }

   public static CombatRole Default(string? weapon)
   {
      int? index = weapon is null
         ? null
         : WeaponCatalog.IndexOf(weapon) ?? WeaponCatalog.IndexOf(weapon.Split('@')[0]);

      // Unknown weapons and any role other than tank or healer count as DPS.
      return (index is null ? null : WeaponCatalog.Find(index.Value)?.Role) switch
      {
         WeaponRole.Tank => CombatRole.Tank,
         WeaponRole.Healer => CombatRole.Healer,
         _ => CombatRole.Dps,
      };
   }

   public static CombatRole For(string? weapon, IReadOnlyDictionary<string, CombatRole> chosen) =>
      chosen.TryGetValue(Key(weapon), out CombatRole role) ? role : Default(weapon);
}
