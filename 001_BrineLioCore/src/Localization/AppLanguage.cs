/*
 * Describes each interface language as a record pairing a short app code, a .NET culture name, a
 * display name written in the language itself, the game client's language code and a plural rule.
 * Lookups go through All. Find matches the short code and ignores case. FromCulture climbs a
 * culture's parent chain, then falls back on the two-letter language name, and finally on English.
 */
using System.Globalization;

namespace BrineLio.Core.Localization;

/// <summary>Une langue de l'interface et les choses qui en dependent.</summary>
public sealed record AppLanguage(
    string Code,
    string CultureName,
    string NativeName,
    string GameCode,
    PluralRule Plurals = PluralRule.OneMany)
{
    public static AppLanguage English { get; } = new("en", "en-US", "English", "EN-US");
    public static AppLanguage French { get; } = new("fr", "fr-FR", "Français", "FR-FR");
    public static AppLanguage Russian { get; } = new("ru", "ru-RU", "Русский", "RU-RU", PluralRule.OneFewMany);
    public static AppLanguage BrazilianPortuguese { get; } = new("pt-BR", "pt-BR", "Português (Brasil)", "PT-BR");
    public static AppLanguage Spanish { get; } = new("es", "es-ES", "Español", "ES-ES");
    public static AppLanguage German { get; } = new("de", "de-DE", "Deutsch", "DE-DE");

    /// <summary>
    /// Lookups take the first match in this order.
    /// </summary>
    public static IReadOnlyList<AppLanguage> All { get; } =
    [
        English,
        Russian,
        BrazilianPortuguese,
        Spanish,
        German,
        French
    ];

    public CultureInfo Culture => CultureInfo.GetCultureInfo(CultureName);

    /// <summary>La langue qu'un code designe, ou null si le logiciel ne la connait pas.</summary>
    public static AppLanguage? Find(string code) =>
        All.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>La langue a prendre pour cette culture du systeme. L'anglais, a defaut.</summary>
    public static AppLanguage FromCulture(CultureInfo culture)
    {
        // The loop ends at the invariant culture, whose name is empty. For "fr-CA" it tries
        // "fr-CA", which matches nothing, then "fr", which matches French's Code.
        for (var candidate = culture; !string.IsNullOrEmpty(candidate.Name); candidate = candidate.Parent)
        {
            // Unlike Find, this comparison is case-sensitive.
            var exact = All.FirstOrDefault(l => l.CultureName == candidate.Name || l.Code == candidate.Name);
            if (exact is not null) return exact;
        }

        // Reached only when nothing in the parent chain matched. For "pt-PT", both "pt-PT" and its
        // parent "pt" miss, but the two-letter name "pt" matches Brazilian Portuguese.
        return All.FirstOrDefault(l => l.Culture.TwoLetterISOLanguageName == culture.TwoLetterISOLanguageName)
               ?? English;
    }
}
