/*
 * Seventeen weapon families numbered 0 to 16 without gaps; Sword is the default, and explicit
 * values keep casts fixed if members move.
 */
namespace BrineLio.Core.Items;

public enum WeaponFamily
{
    Sword = 0,
    Axe = 1,
    Mace = 2,
    Hammer = 3,
    Crossbow = 4,
    Bow = 5,
    Spear = 6,
    Dagger = 7,
    Quarterstaff = 8,
    WarGloves = 9,
    FireStaff = 10,
    FrostStaff = 11,
    ArcaneStaff = 12,
    HolyStaff = 13,
    NatureStaff = 14,
    CursedStaff = 15,
    Shapeshifter = 16
}
