/*
 * Checks text lookup and formatting: per-language catalogs and ones built from JSON with a
 * fallback chain, digit grouping in Format, plural choice in Plural, mapping a culture to a
 * language, game term tables, and patch notes parsing, ordering and the after-update display rule.
 * Most tests build tiny catalogs with TextCatalog.FromJson so each case controls exactly which
 * keys exist, while the bundled catalogs are checked against the Asked table. That table is the
 * only shared state and is read-only.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BrineLio.Core.Localization;
using BrineLio.Core.Loot;
using BrineLio.Core.Support;

namespace BrineLio.Tests;

public class TextsTests
{
    // Every key the code asks for, with the placeholders its caller fills.
    private static readonly Dictionary<string, string> Asked = new()
    {
        ["share.meter"] = "mode ranking", ["share.meter.none"] = "", ["meter.tanking"] = "",
        ["share.gains"] = "gains", ["common.perHourValue"] = "value",
        ["common.fame"] = "", ["common.fameCredits"] = "", ["common.silver"] = "",
        ["share.profits"] = "charges earned period profit spent", ["share.payout"] = "perPlayer total",
        ["share.loot.title"] = "", ["share.loot.player"] = "count name value", ["share.loot.player.one"] = "count name value",
        ["share.loot.total"] = "value", ["hotkeys.error.noKey"] = "", ["hotkeys.error.noModifier"] = "",
        ["item.short.metalbar"] = "", ["item.short.planks"] = "", ["item.short.cloth"] = "",
        ["item.short.leather"] = "", ["item.short.stoneblock"] = "",
        // The start's report.
        ["report.whatsNew"] = "date version", ["report.history"] = "period", ["history.session"] = "",
        ["history.today"] = "", ["history.week"] = "", ["history.month"] = "",
        ["history.all"] = "", ["report.bonuses"] = "bonuses until", ["report.capture"] = "datagrams errors",
        ["report.parser"] = "duplicates malformed messages packets side", ["report.side.server"] = "", ["report.side.client"] = "", ["report.decoder"] = "failures ignored messages", ["report.recording"] = "path",
        ["report.recordingError"] = "error", ["report.recorded"] = "packets path", ["report.waitingForGame"] = "",
        ["report.deviceOpened"] = "device", ["report.deviceError"] = "error", ["report.libraryMissing"] = "",
        ["report.noDevice"] = "", ["report.gathering"] = "perHour quantity value", ["report.kills"] = "deaths killed kills lost",
        ["report.dungeon"] = "duration fame name",
    };

    [Fact]
    public void A_share_text_reads_in_the_language_with_its_digit_grouping()
    {
        // The record's third value is the total: 2258.4 shows as 2.258, and split over the 2
        // players it is 1129.2, shown as 1.129 with German dot grouping.
        var loot = new LootSnapshot([new("Aldric", 2, 2258.4)], [], []);
        Assert.Equal("Aufteilung: 2.258 insgesamt, 1.129 pro Spieler", loot.ToPayoutText(2, TextCatalog.For(AppLanguage.German)));
    }

    [Fact]
    public void The_loot_text_takes_the_one_item_form_for_exactly_one_item()
    {
        // Only Aldric's count of 1 takes the one-item form; zero takes the plural form like 3, and
        // the total is the sum 0 + 20 + 10.
        var loot = new LootSnapshot([new("Isolde", 0, 0), new("Aldric", 1, 20), new("Brin", 3, 10)], [], []);
        Assert.Equal("Party loot:\nIsolde: 0 items, 0 silver\nAldric: 1 item, 20 silver\nBrin: 3 items, 10 silver\nTotal: 30 silver",
            loot.ToShareText(TextCatalog.For(AppLanguage.English)));
    }

    [Fact]
    public void Every_language_has_every_key_with_its_placeholders()
    {
        Assert.All(AppLanguage.All, language =>
        {
            var texts = TextCatalog.For(language);
            Assert.All(Asked, pair =>
            {
                Assert.Contains(pair.Key, texts.Keys);
                // The pattern pulls each name out of braces, so a text reading "{b} {a}" yields "a
                // b"; a repeated placeholder would appear twice and fail the match.
                var names = Regex.Matches(texts.Get(pair.Key), @"\{(\w+)\}").Select(m => m.Groups[1].Value).Order(StringComparer.Ordinal);
                Assert.Equal(pair.Value, string.Join(' ', names));
            });
        });
    }

    [Fact]
    public void Format_groups_digits_per_language_and_keeps_unknown_placeholders()
    {
        // The template has three placeholders but only n and x are supplied, so {left} must come
        // back literally.
        string Show(AppLanguage language, object value) =>
            TextCatalog.FromJson(language, """{"t":"{n} {x} {left}"}""").Format("t", ("n", value), ("x", "ok"));
        Assert.Equal("2,258 ok {left}", Show(AppLanguage.English, 2258));
        // 2258.6 rounds up to 2,259 rather than being cut to 2,258.
        Assert.Equal("2,259 ok {left}", Show(AppLanguage.English, 2258.6));
        // A long and a double with no fraction format the same way as an int.
        Assert.Equal("2.258 ok {left}", Show(AppLanguage.German, 2258L));
        Assert.Equal("2.258 ok {left}", Show(AppLanguage.BrazilianPortuguese, 2258.0));
        // Special spaces of French and Russian become plain ones.
        Assert.Equal("2 258 ok {left}", Show(AppLanguage.French, 2258));
        Assert.Equal("2 258 ok {left}", Show(AppLanguage.Russian, 2258));
    }

    [Fact]
    public void Plural_follows_the_language_rule_and_zero_asks_its_own_form()
    {
        // Zero goes to the zero form before the language rule applies; a last digit of 1 except 11
        // gives one (1, 21), 2 to 4 except 12 to 14 gives few (22, 1004), everything else many,
        // and -1 also lands on many. The count is grouped as in Format, so 1004 shows as "1 004".
        var ru = TextCatalog.FromJson(AppLanguage.Russian, """{"k.zero":"0","k.one":"one {count}","k.few":"few {count}","k.many":"many {count}"}""");
        Assert.Equal(
            ["0", "one 1", "one 21", "many 11", "few 22", "many 12", "many 112", "many 14", "few 1 004", "many 5", "many -1"],
            new long[] { 0, 1, 21, 11, 22, 12, 112, 14, 1004, 5, -1 }.Select(n => ru.Plural("k", n)));

        // Without a few form, many; without a zero form, the key comes back.
        var ruNoFew = TextCatalog.FromJson(AppLanguage.Russian, """{"k.many":"many {count}"}""");
        // 3 would be few, but with that form absent it falls to many.
        Assert.Equal("many 3", ruNoFew.Plural("k", 3));
        // An absent zero form does not fall to many; the missing key itself is returned.
        Assert.Equal("k.zero", ruNoFew.Plural("k", 0));

        var en = TextCatalog.FromJson(AppLanguage.English, """{"k.one":"one","k.few":"few","k.many":"{count} many"}""");
        // English picks one only for 1; 3 and 21 both take many although a few form exists.
        Assert.Equal(["one", "3 many", "21 many"], new long[] { 1, 3, 21 }.Select(n => en.Plural("k", n)));
    }

    [Fact]
    public void A_missing_key_falls_back_along_the_chain_then_shows_itself()
    {
        // Each catalog takes an optional fallback, forming the chain Russian, then English, then
        // French.
        var fr = TextCatalog.FromJson(AppLanguage.French, """{"a":"fr a","b":"fr b","c":"fr c"}""");
        var en = TextCatalog.FromJson(AppLanguage.English, """{"a":"en a","b":"en b","n":1}""", fr);
        var ru = TextCatalog.FromJson(AppLanguage.Russian, """{"a":"ru a"}""", en);
        // "d" is in no catalog and "n" is only a JSON number in the English one, so both come back
        // as their own keys.
        Assert.Equal(["ru a", "en b", "fr c", "d", "n"], new[] { "a", "b", "c", "d", "n" }.Select(ru.Get));
        // Keys lists only the catalog's own string entries: neither the fallback's "c" nor the
        // numeric "n".
        Assert.Equal(["a", "b"], en.Keys.Order());
    }

    [Fact]
    public void FromCulture_walks_parents_then_the_two_letter_code_then_english()
    {
        AppLanguage From(string name) => AppLanguage.FromCulture(CultureInfo.GetCultureInfo(name));
        Assert.Same(AppLanguage.BrazilianPortuguese, From("pt-BR"));
        // Portugal's culture has no exact match and reaches Brazilian Portuguese through the
        // two-letter code "pt".
        Assert.Same(AppLanguage.BrazilianPortuguese, From("pt-PT"));
        Assert.Same(AppLanguage.French, From("fr-CA"));
        Assert.Same(AppLanguage.German, From("de"));
        Assert.Same(AppLanguage.Spanish, From("es-MX"));
        Assert.Same(AppLanguage.Russian, From("ru-RU"));
        // Japanese matches nothing and ends at English, as does the invariant culture below.
        Assert.Same(AppLanguage.English, From("ja-JP"));
        Assert.Same(AppLanguage.English, AppLanguage.FromCulture(CultureInfo.InvariantCulture));
    }

    [Fact]
    public void GameTerms_name_qualities_and_categories_in_the_game_language()
    {
        // A language absent from the term tables, used to show the English fallback.
        var unknown = new AppLanguage("it", "it-IT", "Italiano", "IT-IT");
        Assert.Equal("Normale", GameTerms.Quality(1, AppLanguage.French));
        Assert.Equal("Обычное", GameTerms.Quality(0, AppLanguage.Russian));
        Assert.Equal("Meisterwerk", GameTerms.Quality(7, AppLanguage.German));
        Assert.Equal("Good", GameTerms.Quality(2, unknown));

        Assert.Equal("Metallbarren", GameTerms.CraftCategory("ore", AppLanguage.German));
        Assert.Equal("Tábuas", GameTerms.CraftCategory("wood", AppLanguage.BrazilianPortuguese));
        Assert.Equal("Metal Bar", GameTerms.CraftCategory("ore", unknown));
        // An unknown category key comes back unchanged.
        Assert.Equal("gun", GameTerms.CraftCategory("gun", AppLanguage.French));
        // Each row holds a name for each language.
        Assert.All(GameTerms.CraftCategoryKeys, key =>
            Assert.All(AppLanguage.All, l => Assert.NotEmpty(GameTerms.CraftCategory(key, l))));
    }

    [Fact]
    public void Bundled_patch_notes_load_newest_first()
    {
        // For takes a language code rather than an AppLanguage.
        var notes = PatchNotes.For("de");
        Assert.Equal(new Version(1, 0, 0), notes[0].Version);
        Assert.True(notes.Count > 1 && notes.All(n => n.Notes.Count > 0));
        // The newest German notes equal the English ones and differ from the French, so German
        // falls back to English for that version.
        Assert.Equal(PatchNotes.For("en")[0].Notes, notes[0].Notes);
        Assert.NotEqual(PatchNotes.For("fr")[0].Notes, notes[0].Notes);
    }

    [Fact]
    public void Patch_notes_read_newest_first_in_the_language()
    {
        // The document lists the older version first; For must reorder, and "1.1" stays a two-part
        // Version distinct from 1.1.0.
        var entries = PatchNotes.Parse("""
            {"versions":[{"version":"1.1","date":"2026-11-01","notes":{"fr":["Un"]}},
                         {"version":"1.2.0","date":"2026-12-01","notes":{"fr":["Deux"]}}]}
            """);
        var notes = PatchNotes.For(entries, "fr");
        Assert.Equal([new Version(1, 2, 0), new Version(1, 1)], notes.Select(n => n.Version));
        Assert.Equal(new DateOnly(2026, 12, 1), notes[0].Date);
        Assert.Equal(["Deux"], notes[0].Notes);
    }

    [Fact]
    public void Parse_skips_bad_entries_and_gives_nothing_for_a_bad_document()
    {
        // The first three entries fail on a non-numeric version, a date not in year-month-day form
        // and notes given as an array, so only the last survives; its "EN" key is lowercased and
        // the empty string and the number 3 are dropped.
        var entries = PatchNotes.Parse("""
            {"versions":[{"version":"x","date":"2026-01-01","notes":{}},
                         {"version":"1.0","date":"01/02/2026","notes":{}},
                         {"version":"1.0","date":"2026-01-01","notes":[]},
                         {"version":"1.0","date":"2026-01-01","notes":{"EN":["a","",3]}}]}
            """);
        Assert.Equal(["a"], Assert.Single(entries).Notes["en"]);
        // A truncated document gives an empty list, not an exception, as does one without
        // "versions".
        Assert.Empty(PatchNotes.Parse("""{"versions":[{"version":"1.0","date":"2026-01-01","notes":{}},"""));
        Assert.Empty(PatchNotes.Parse("""{"other":[]}"""));
    }

    [Fact]
    public void For_falls_back_to_english_then_french_then_nothing()
    {
        var entries = PatchNotes.Parse("""
            {"versions":[{"version":"3.0","date":"2026-03-01","notes":{"de":[],"en":["en"],"fr":["fr"]}},
                         {"version":"2.0","date":"2026-02-01","notes":{"fr":["fr"]}},
                         {"version":"1.0","date":"2026-01-01","notes":{"ru":["ru"]}}]}
            """);
        // For German, version 3.0's empty German list is passed over for English, 2.0 has only
        // French, and 1.0 has neither, so it stays listed with no notes.
        Assert.Equal(["en", "fr", ""], PatchNotes.For(entries, "de").Select(v => string.Concat(v.Notes)));
        // Language codes match regardless of case.
        Assert.Equal("ru", string.Concat(PatchNotes.For(entries, "RU")[2].Notes));
    }

    [Fact]
    public void Notes_show_after_an_update_but_not_on_the_first_launch()
    {
        var current = new Version(1, 3, 3, 0);
        // The first argument marks a first launch, which never shows notes; with no earlier
        // version recorded otherwise, they show.
        Assert.False(PatchNotes.ShowAfterUpdate(true, null, current));
        Assert.True(PatchNotes.ShowAfterUpdate(false, null, current));
        Assert.True(PatchNotes.ShowAfterUpdate(false, new Version(1, 3, 2), current));
        Assert.False(PatchNotes.ShowAfterUpdate(false, new Version(1, 3, 3), current));
        Assert.False(PatchNotes.ShowAfterUpdate(false, new Version(1, 4), current));
    }
}
