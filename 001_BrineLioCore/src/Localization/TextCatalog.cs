using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrineLio.Core.Localization;

/// <summary>
/// Les textes d'une langue, decoupes en cles pointees (<c>profile.total</c>). Rien sur l'interface
/// n'ecrit une phrase en dur : on la demande par sa cle, avec laquelle on veut.
/// </summary>
/// <remarks>
/// Les fichiers JSON sous Core/Localization/Texts sont embarques dans l'assembly : le logiciel ne
/// depend de rien pour afficher son anglais, ou son francais si une cle manque.
/// </remarks>
public sealed partial class TextCatalog
{
    /// <summary>
    /// Catalogs are shared per language code for the life of the process and are never reloaded.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TextCatalog> Loaded = new();

    private readonly IReadOnlyDictionary<string, string> _texts;
    private readonly TextCatalog? _fallback;
    /// <summary>
    /// This is filled lazily by Numbers. Concurrent first calls may each build a copy, and the
    /// results are equivalent.
    /// </summary>
    private NumberFormatInfo? _numbers;

    private TextCatalog(
        AppLanguage language,
        IReadOnlyDictionary<string, string> texts,
        TextCatalog? fallback)
    {
        Language = language;
        _texts = texts;
        _fallback = fallback;
    }

    public AppLanguage Language { get; }

    /// <summary>Les cles presentes dans cette langue. Sert a verifier que le catalogue est complet.</summary>
    public IReadOnlyCollection<string> Keys => (IReadOnlyCollection<string>)_texts.Keys;

    /// <summary>Le catalogue d'une langue, prepare a la demande puis garde pour la suite.</summary>
    public static TextCatalog For(AppLanguage language) =>
        Loaded.GetOrAdd(language.Code, _ =>
        {
            // The fallback chains end at French: every other language falls back to English,
            // English falls back to French, and French has none. Adding a fallback to French would
            // create a cycle.
            var fallback = language == AppLanguage.French
                ? null
                : language == AppLanguage.English
                    ? For(AppLanguage.French)
                    : For(AppLanguage.English);

            // A missing resource throws here, so GetOrAdd stores nothing and the next call tries
            // again.
            return FromJson(language, ReadEmbedded(language.Code), fallback);
        });

    /// <summary>Un catalogue a partir d'un texte JSON.</summary>
    public static TextCatalog FromJson(AppLanguage language, string json, TextCatalog? fallback = null)
    {
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);

        // Only top-level string properties become texts. Nested objects, numbers and arrays are
        // skipped silently, and a later duplicate key overwrites an earlier one.
        using var document = JsonDocument.Parse(json);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.String)
                texts[property.Name] = property.Value.GetString()!;
        }

        return new TextCatalog(language, texts, fallback);
    }

    /// <summary>Le texte d'une cle. S'il manque, on retombe sur la langue de secours, puis sur la cle elle-meme.</summary>
    public string Get(string key) => Find(key) ?? key;

    /// <summary>Un texte avec ses parties variables : <c>{count}</c>, <c>{email}</c>.</summary>
    /// <remarks>
    /// Les chiffres prennent le groupement de la langue : 2258 objets est ecrit <c>2 258</c> ou
    /// <c>2.258</c> selon le pays.
    /// </remarks>
    public string Format(string key, params (string Name, object? Value)[] args) =>
        Parameter().Replace(Get(key), match =>
        {
            // A placeholder takes the first argument with a matching name. A placeholder with no
            // argument stays in the text as it is, braces included.
            foreach (var (name, value) in args)
            {
                if (name == match.Groups[1].Value) return Show(value);
            }

            return match.Value;
        });

    /// <summary>Le texte au nombre qu'il faut pour <paramref name="count"/>, d'apres la regle de la langue.</summary>
    public string Plural(string key, long count)
    {
        // Zero always asks for the ".zero" form, whatever the language's rule. If that key is
        // missing everywhere, the key itself is returned.
        var form = count == 0 ? "zero" : PluralForm(count);
        // A "few" form is optional. Without one, "many" is used.
        if (form == "few" && Find(key + ".few") == null) form = "many";

        return Format(key + "." + form, ("count", count));
    }

    private string PluralForm(long count)
    {
        if (Language.Plurals == PluralRule.OneMany)
            return count == 1 ? "one" : "many";

        // The Russian rule works like this: 21 gives one, 11 gives many, 22 gives few, 12 gives
        // many, and 112 gives many. A negative count gives negative remainders, so it always lands
        // on many.
        var tens = count % 100;
        var units = count % 10;
        return units == 1 && tens != 11 ? "one"
            : units is >= 2 and <= 4 && tens is < 12 or > 14 ? "few"
            : "many";
    }

    /// <summary>
    /// Lookup goes through the whole fallback chain before giving up and returning null.
    /// </summary>
    private string? Find(string key) =>
        _texts.TryGetValue(key, out var text) ? text : _fallback?.Find(key);

    /// <summary>Le format des nombres de la langue, ses espaces comprises.</summary>
    public NumberFormatInfo Numbers => _numbers ??= PlainSpaces(Language.Culture.NumberFormat);

    /// <summary>
    /// Integers and doubles both use N0, so 2258.6 shows as 2,259 with the language's digit
    /// grouping. Other formattable values use the language's number format.
    /// </summary>
    private string Show(object? value) => value switch
    {
        null => string.Empty,
        long or int => string.Format(Numbers, "{0:N0}", value),
        double d => d.ToString("N0", Numbers),
        IFormattable f => f.ToString(null, Numbers),
        var other => other.ToString() ?? string.Empty
    };

    /// <summary>
    /// Certaines cultures separent les milliers par une espace speciale (insecable ou fine).
    /// On la remplace par une espace ordinaire.
    /// </summary>
    private static NumberFormatInfo PlainSpaces(NumberFormatInfo format)
    {
        // The culture's format is read-only, so it must be cloned before it can be changed.
        var plain = (NumberFormatInfo)format.Clone();
        if (string.IsNullOrWhiteSpace(plain.NumberGroupSeparator))
            plain.NumberGroupSeparator = " ";

        return plain;
    }

    /// <summary>
    /// A placeholder is a name made of word characters inside braces. Spaces or punctuation inside
    /// the braces keep the text literal.
    /// </summary>
    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex Parameter();

    private static string ReadEmbedded(string code)
    {
        // The resource name is the default namespace plus the folder path, so moving or renaming
        // the Texts folder breaks this lookup.
        var name = "BrineLio.Core.Localization.Texts." + code + ".json";
        using var stream = typeof(TextCatalog).Assembly.GetManifestResourceStream(name)
                           ?? throw new InvalidOperationException("Textes de la langue « " + code + " » absents de l'assembly.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
