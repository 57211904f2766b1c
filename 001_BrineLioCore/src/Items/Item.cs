using BrineLio.Core.Localization;

namespace BrineLio.Core.Items;

/// <summary>Entrée du catalogue (<c>items.tsv</c>).</summary>
/// <param name="Index">Index numérique de l'item.</param>
/// <param name="UniqueName">Identifiant de jeu (<c>T4_MOUNT_HORSE</c>…).</param>
/// <param name="Names">Noms localisés : un pour chaque code dans <see cref="Languages"/>. Une chaîne vide = pas de nom dans cette langue.</param>
/// <param name="Languages">Les codes de langue du TSV, dans l'ordre des colonnes.</param>
public sealed record Item(int Index, string UniqueName, IReadOnlyList<string> Names, IReadOnlyList<string> Languages)
{
    /// <summary>Nom localisé : cherche d'abord le code de la langue (<see cref="AppLanguage.GameCode"/>), puis l'anglais,
    /// puis l'identifiant.</summary>
    public string Name(AppLanguage language)
        => NameIn(language.GameCode) ?? NameIn(AppLanguage.English.GameCode) ?? UniqueName;

    /// <summary>
    /// Scans only up to the shorter of the two lists, so a row with fewer names than language codes
    /// simply has no name in the missing languages.
    /// </summary>
    private string? NameIn(string gameCode)
    {
        for (var i = 0; i < Languages.Count && i < Names.Count; i++)
        {
            if (Languages[i] != gameCode) continue;
            // The first column with a matching code decides. An empty name returns null, so Name
            // falls through to English, then to the identifier.
            return Names[i].Length > 0 ? Names[i] : null;
        }
        return null;
    }
}

/// <summary>Le catalogue statique embarqué (<c>Items/items.tsv</c>, régénéré par <c>tools/GenerateItems.cs</c>).</summary>
public static class ItemCatalog
{
    private const string ResourceName = "BrineLio.Core.Items.items.tsv";

    /// <summary>
    /// Lazy is thread-safe by default, so the resource is read and parsed only once, on first
    /// access.
    /// </summary>
    private static readonly Lazy<(Dictionary<int, Item> ByIndex, Dictionary<string, Item> ByName, IReadOnlyList<string> Languages)> Items = new(Load);

    public static Item? Find(int index) => Items.Value.ByIndex.GetValueOrDefault(index);
    public static Item? Find(string uniqueName) => Items.Value.ByName.GetValueOrDefault(uniqueName);

    public static int Count => Items.Value.ByIndex.Count;
    public static IReadOnlyCollection<Item> All => Items.Value.ByIndex.Values;

    /// <summary>Les langues des noms, dans l'ordre des colonnes du TSV.</summary>
    public static IReadOnlyList<string> Languages => Items.Value.Languages;

    private static (Dictionary<int, Item> ByIndex, Dictionary<string, Item> ByName, IReadOnlyList<string> Languages) Load()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Ressource {ResourceName} absente : régénérer avec tools/GenerateItems.cs.");
        using var reader = new StreamReader(stream);

        var byIndex = new Dictionary<int, Item>();
        var byName = new Dictionary<string, Item>(StringComparer.Ordinal);
        // Rows read before any '#' header line use this list. After a header, every later row
        // shares the header's codes.
        IReadOnlyList<string> languages = ["FR-FR", "EN-US"];   // secours : format des premières versions

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var columns = line.Split('\t');
            // « # Index <TAB> UniqueName <TAB> <langues> » : les codes viennent du fichier, ils pourraient un jour changer.
            if (line.StartsWith('#')) { languages = columns[2..]; continue; }
            // Rows with fewer than three columns, or whose first column is not an integer, are
            // skipped without error.
            if (columns.Length < 3 || !int.TryParse(columns[0], out int index)) continue;
            var item = new Item(index, columns[1], columns[2..], languages);
            // When an index repeats, the last row wins.
            byIndex[index] = item;
            // When a name repeats, the first row wins, so ByName can point to an item that ByIndex
            // no longer holds.
            byName.TryAdd(item.UniqueName, item);
        }
        // The languages returned are those of the last header read, or the fallback list if the
        // file has no header.
        return (byIndex, byName, languages);
    }
}
