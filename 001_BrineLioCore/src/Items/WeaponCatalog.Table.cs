/*
 * Fills the weapon table once, in the static constructor, which runs before the class is first
 * used: each item index maps to a weapon built from its item name and its weapon family.
 */
namespace BrineLio.Core.Items;

public static partial class WeaponCatalog
{
    /// <summary>
    /// The weapons of items.tsv, under the same item indices.
    /// </summary>
    static WeaponCatalog()
    {
        // Twelve entries with keys 2001 to 2012. The family is set per entry rather than read from
        // the name, so the two-handed claymore is filed under Sword.
        Weapons = new()
        {
            [2001] = new Weapon("T4_MAIN_SWORD", WeaponFamily.Sword),
            [2002] = new Weapon("T4_MAIN_SWORD@1", WeaponFamily.Sword),
            [2003] = new Weapon("T4_MAIN_SWORD@2", WeaponFamily.Sword),
            [2004] = new Weapon("T4_MAIN_SWORD@3", WeaponFamily.Sword),
            [2005] = new Weapon("T4_2H_CLAYMORE", WeaponFamily.Sword),
            [2006] = new Weapon("T4_MAIN_MACE", WeaponFamily.Mace),
            [2007] = new Weapon("T4_2H_HAMMER", WeaponFamily.Hammer),
            [2008] = new Weapon("T4_MAIN_HOLYSTAFF", WeaponFamily.HolyStaff),
            [2009] = new Weapon("T4_MAIN_NATURESTAFF", WeaponFamily.NatureStaff),
            [2010] = new Weapon("T4_2H_BOW", WeaponFamily.Bow),
            [2011] = new Weapon("T4_MAIN_DAGGER", WeaponFamily.Dagger),
            [2012] = new Weapon("T4_MAIN_FIRESTAFF", WeaponFamily.FireStaff),
        };
    }
}
