/*
 * Holds names that must match the game client's own spelling, keyed by AppLanguage.GameCode rather
 * than by the interface language. Quality names sit in one row per game code. Each category row
 * holds one name per entry of TermLanguages and is read by position, so every row must keep that
 * column order and have six entries. Both lookups fall back on English when the game code is
 * unknown. A category key with no row comes back unchanged, so callers always get some text.
 */
namespace BrineLio.Core.Localization;

/// <summary>
/// Les mots tels que le jeu, lui, les ecrit. La qualite et la categorie des objets gardent la
/// langue du client de jeu.
/// </summary>
/// <remarks>
/// Aussi sacres que ca : modifier une de ces chaines se verifie dans le client.
/// </remarks>
public static class GameTerms
{
    /// <summary>
    /// Each row lists five qualities from lowest to highest, which Quality reads with a one-based
    /// index. Keys are compared ordinally, so a language's GameCode must match a key exactly, case
    /// included, or that language silently gets the English row.
    /// </summary>
    private static readonly Dictionary<string, string[]> Qualities = new(StringComparer.Ordinal)
    {
        ["FR-FR"] = ["Normale", "Acceptable", "Admirable", "Formidable", "Exceptionnelle"],
        ["EN-US"] = ["Normal", "Good", "Outstanding", "Excellent", "Masterpiece"],
        ["RU-RU"] = ["Обычное", "Хорошее", "Выдающееся", "Отличное", "Шедевр"],
        ["PT-BR"] = ["Normal", "Bom", "Excepcional", "Excelente", "Obra-prima"],
        ["ES-ES"] = ["Normal", "Bueno", "Notable", "Sobresaliente", "Obra maestra"],
        ["DE-DE"] = ["Normal", "Gut", "Hervorragend", "Exzellent", "Meisterwerk"]
    };

    // Les noms de categories d'articles, une colonne par langue de TermLanguages.
    private static readonly Dictionary<string, string[]> CraftCategories = new(StringComparer.Ordinal)
    {
        ["arcanestaff"] = ["Bâton ésotérique", "Arcane Staff", "Мистический", "Cajado Arcano", "Bastón arcano", "Arkanstab"],
        ["axe"] = ["Hache", "Axe", "Топоры", "Machado", "Hacha", "Axt"],
        ["bag"] = ["Sac", "Bag", "Сумки", "Bolsa", "Bolsa", "Tasche"],
        ["bow"] = ["Arc", "Bow", "Луки", "Arco", "Arco", "Bogen"],
        ["cape"] = ["Cape", "Cape", "Плащи", "Capa", "Capa", "Umhang"],
        ["cloth_armor"] = ["Robes en Tissu", "Cloth Robes", "Тканевые мантии", "Robes de Tecido", "Túnicas de Tela", "Stoffroben"],
        ["cloth_helmet"] = ["Capuchon en Tissu", "Cloth Cowl", "Тканевый колпак", "Capote de Tecido", "Hábito de Tela", "Stoffgugel"],
        ["cloth_shoes"] = ["Sandales en Tissu", "Cloth Sandals", "Тканевые сандалии", "Sandálias de Tecido", "Sandalias de Tela", "Stoffsandalen"],
        ["crossbow"] = ["Arbalète", "Crossbow", "Арбалеты", "Besta", "Ballesta", "Armbrust"],
        ["cursestaff"] = ["Bâton damné", "Cursed Staff", "Проклятый", "Cajado Amaldiçoado", "Bastón maldito", "Verfluchter Stab"],
        ["dagger"] = ["Dague", "Dagger", "Кинжалы", "Adaga", "Daga", "Dolch"],
        ["fiber"] = ["Tissu", "Cloth", "Ткань", "Tecido", "Tela", "Stoff"],
        ["firestaff"] = ["Bâton de feu", "Fire Staff", "Огненный", "Cajado de Fogo", "Bastón ígneo", "Feuerstab"],
        ["food"] = ["Nourriture", "Food", "Пища", "Comida", "Comida", "Nahrung"],
        ["froststaff"] = ["Bâton de givre", "Frost Staff", "Морозный", "Cajado de Gelo", "Bastón de hielo", "Froststab"],
        ["gatherergear"] = ["Équipement de récolte", "Gathering Gear", "Собирательство", "Equipamento de coleta", "Equipo de recolección", "Sammelausrüstung"],
        ["hammer"] = ["Marteau", "Hammer", "Молоты", "Martelo", "Martillo", "Hammer"],
        ["hide"] = ["Cuir", "Leather", "Кожа", "Couro", "Cuero", "Leder"],
        ["holystaff"] = ["Bâton béni", "Holy Staff", "Священный посох", "Cajado Sagrado", "Bastón sagrado", "Heiligenstab"],
        ["knuckles"] = ["Gants de guerre", "War Gloves", "Боевые перчатки", "Luvas de Guerra", "Guantes de guerra", "Kriegshandschuhe"],
        ["leather_armor"] = ["Vestes en Cuir", "Leather Jackets", "Кожаные куртки", "Casacos de Couro", "Chaquetas de Cuero", "Lederjacken"],
        ["leather_helmet"] = ["Capuche en Cuir", "Leather Hood", "Кожаный капюшон", "Capuz de Couro", "Capucha de Cuero", "Lederkapuze"],
        ["leather_shoes"] = ["Chaussures en cuir", "Leather Shoes", "Кожаная обувь", "Sapatos de Couro", "Zapatos de cuero", "Lederschuhe"],
        ["mace"] = ["Masse", "Mace", "Булавы", "Maça", "Maza", "Keule"],
        ["naturestaff"] = ["Bâton naturel", "Nature Staff", "Древесный посох", "Cajado da Natureza", "Bastón natural", "Naturstab"],
        ["offhand"] = ["Arme secondaire", "Off-Hand", "Левая рука", "Mão sec.", "Arma secundaria", "Zweithand"],
        ["ore"] = ["Barre en métal", "Metal Bar", "Слитки", "Barra de Metal", "Lingote de metal", "Metallbarren"],
        ["plate_armor"] = ["Armure en plaques", "Plate Armor", "Латная броня", "Armadura de Placa", "Armadura de placas", "Plattenrüstung"],
        ["plate_helmet"] = ["Casque en plaques", "Plate Helmet", "Латный шлем", "Elmo de Placa", "Casco de placas", "Plattenhelm"],
        ["plate_shoes"] = ["Bottes de Plaques", "Plate Boots", "Латные сапоги", "Botas de Placa", "Botas de Placas", "Plattenstiefel"],
        ["potion"] = ["Potion", "Potion", "Зелья", "Poção", "Poción", "Trank"],
        ["quarterstaff"] = ["Long bâton", "Quarterstaff", "Шесты", "Bordão", "Vara", "Kampfstab"],
        ["rock"] = ["Bloc de pierre", "Stone Block", "Блоки", "Bloco de Pedra", "Bloque de piedra", "Steinblock"],
        ["shapeshifterstaff"] = ["Bâton de Changeforme", "Shapeshifter Staff", "Посох оборотня", "Cajado Metamorfo", "Bastón de Cambiaformas", "Gestaltwandler- stab"],
        ["spear"] = ["Lance", "Spear", "Копья", "Lança", "Lanza", "Speer"],
        ["sword"] = ["Épée", "Sword", "Мечи", "Espada", "Espada", "Schwert"],
        ["tools"] = ["Outil", "Tool", "Инструменты", "Ferramenta", "Herramienta", "Werkzeuge"],
        ["wood"] = ["Planches", "Planks", "Брусья", "Tábuas", "Tablas", "Planken"]
    };

    /// <summary>
    /// Gives the column order of every CraftCategories row, with French at index 0 and English at
    /// index 1. This order differs from AppLanguage.All, which plays no part in it. Adding a
    /// language means adding its code here and a name in the same position on every row.
    /// </summary>
    private static readonly string[] TermLanguages = ["FR-FR", "EN-US", "RU-RU", "PT-BR", "ES-ES", "DE-DE"];

    /// <summary>Le nom d'une qualite dans la langue du jeu, l'anglais a defaut.</summary>
    public static string Quality(int quality, AppLanguage language)
    {
        // For a game code with no row, GetValueOrDefault returns null, so the English row is used
        // instead.
        var words = Qualities.GetValueOrDefault(language.GameCode) ?? Qualities[AppLanguage.English.GameCode];
        // Out-of-range qualities are clamped rather than rejected. With the five English names, 3
        // gives index 2, "Outstanding"; 0 or a negative value gives "Normal"; 9 gives
        // "Masterpiece".
        return words[Math.Clamp(quality, 1, words.Length) - 1];
    }

    /// <summary>Les categories d'article dont le jeu sait donner un nom.</summary>
    public static IReadOnlyCollection<string> CraftCategoryKeys => CraftCategories.Keys;

    /// <summary>Le nom d'une categorie d'article dans la langue du jeu, la cle elle-meme a defaut.</summary>
    public static string CraftCategory(string category, AppLanguage language)
    {
        // Keys are matched ordinally, so "Sword" finds no row and is returned as is, while "sword"
        // is translated.
        if (!CraftCategories.TryGetValue(category, out var words)) return category;

        // IndexOf returns -1 when the game code has no column.
        var column = Array.IndexOf(TermLanguages, language.GameCode);
        // "DE-DE" is at column 5, so "axe" gives "Axt". A missing column falls back to English at
        // column 1, giving "Axe".
        return words[column >= 0 ? column : Array.IndexOf(TermLanguages, AppLanguage.English.GameCode)];
    }
}
