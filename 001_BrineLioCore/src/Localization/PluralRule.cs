/*
 * Two plural rules; OneMany is zero and so the default.
 */
namespace BrineLio.Core.Localization;

public enum PluralRule
{
    OneMany = 0,
    OneFewMany = 1
}
