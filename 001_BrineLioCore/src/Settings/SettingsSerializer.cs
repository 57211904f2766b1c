/*
 * Converts an AppSettings object to indented JSON text and back. Serialize writes a version number
 * and then each settings section in a fixed order using one Utf8JsonWriter. Deserialize parses the
 * text with JsonDocument and passes the root to a Read helper for each section. Those helpers
 * check JSON kinds, ranges and membership in known value sets, and use defaults for anything
 * missing or out of bounds. The shared helpers Number, NullableNumber, Boolean and TryGetObject
 * treat a value of the wrong JSON kind as if the property were absent. Enum values are written as
 * camelCase names or fixed strings that the matching reader maps back, so the writer and its
 * reader have to change together.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BrineLio.Core.Crafting;
using BrineLio.Core.DamageMeter;
using BrineLio.Core.Localization;
using BrineLio.Core.Market;
using BrineLio.Core.Onboarding;
using BrineLio.Core.Performance;
using BrineLio.Core.Support;

namespace BrineLio.Core.Settings;

/// <summary>
/// Versioned JSON persistence for <see cref="AppSettings"/>. <see cref="Serialize"/>
/// writes the current <c>version</c> field; <see cref="Deserialize"/> fills a missing
/// version with 1, older settings with defaults, and malformed input with
/// <see cref="AppSettings.Default"/>.
/// </summary>
public static class SettingsSerializer
{
    /// <summary>
    /// Format version stamped into every file by Serialize. A file without a version field reads as
    /// 1. ReadOverlay honours showDamage only when the stored version is 2 or higher, so a
    /// version-1 file gets the OverlaySettings default even when the key is present.
    /// </summary>
    private const int CurrentVersion = 2;

    /// <summary>Serializes settings to camelCase JSON with a leading version field.</summary>
    public static string Serialize(AppSettings settings)
    {
        // The stream outlives the writer. The writer has its own using block, so disposing it
        // flushes its buffered bytes into the stream before stream.ToArray runs at the end.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            writer.WriteStartObject();
            // Written first so the version sits at the top of the object. Deserialize reads it
            // with ReadVersion and passes it only to ReadOverlay.
            writer.WriteNumber("version", CurrentVersion);
            // Damage and any unlisted mode share the last branch. ReadMeterMode also maps
            // "damage", unknown text or a missing key to Damage, so this value round-trips.
            writer.WriteString("meterMode", settings.MeterMode switch
            {
                MeterMode.Healing => "healing",
                MeterMode.Tanking => "tanking",
                MeterMode.Pierce => "pierce",
                _ => "damage",
            });
            // A null string is left out instead of being written as JSON null. On reading, a
            // missing key and a non-string value both leave the property null.
            if (settings.Language is not null)
                writer.WriteString("language", settings.Language);
            if (settings.Theme is not null)
                writer.WriteString("theme", settings.Theme);
            if (settings.GradeBadges is not null)
                writer.WriteString("gradeBadges", settings.GradeBadges);
            // Always written, even when false. Boolean reads it back and uses false when the key
            // is missing or is not a JSON true or false.
            writer.WriteBoolean("navCollapsed", settings.NavCollapsed);
            if (settings.LastSeenVersion is not null)
                writer.WriteString("lastSeenVersion", settings.LastSeenVersion);
            // Enum members are written as their names in camelCase, for example StartTab.Market
            // becomes "market". The reader uses Enum.TryParse with ignoreCase, so the round trip
            // depends only on the member name staying the same.
            writer.WriteString("startTab", JsonNamingPolicy.CamelCase.ConvertName(settings.StartTab.ToString()));

            OverlaySettings overlay = settings.Overlay;
            writer.WriteStartObject("overlay");
            writer.WriteBoolean("isVisible", overlay.IsVisible);
            // WriteNullable writes JSON null for an unset position. NullableNumber reads both null
            // and a missing key back as null, so an unset position never turns into 0.
            WriteNullable(writer, "left", overlay.Left);
            WriteNullable(writer, "top", overlay.Top);
            writer.WriteNumber("width", overlay.Width);
            // Stored as a plain number. ReadOverlay rounds it to an int when reading it back.
            writer.WriteNumber("maxRows", overlay.MaxRows);
            writer.WriteBoolean("onlyLocalPlayer", overlay.OnlyLocalPlayer);
            writer.WriteBoolean("showDamage", overlay.ShowDamage);
            writer.WriteBoolean("showDps", overlay.ShowDps);
            writer.WriteBoolean("showShare", overlay.ShowShare);
            writer.WriteBoolean("showDuration", overlay.ShowDuration);
            writer.WriteNumber("backgroundOpacity", overlay.BackgroundOpacity);
            writer.WriteNumber("scale", overlay.Scale);
            writer.WriteBoolean("showGains", overlay.ShowGains);
            WriteNullable(writer, "gainsLeft", overlay.GainsLeft);
            WriteNullable(writer, "gainsTop", overlay.GainsTop);
            writer.WriteNumber("gainsWidth", overlay.GainsWidth);
            writer.WriteBoolean("showGathering", overlay.ShowGathering);
            WriteNullable(writer, "gatheringLeft", overlay.GatheringLeft);
            WriteNullable(writer, "gatheringTop", overlay.GatheringTop);
            writer.WriteNumber("gatheringWidth", overlay.GatheringWidth);
            // Only two strings are written: "top" for TopResources and "kind" for every other
            // mode. The reader looks only for "kind", so "top", any other text and a missing key
            // all come back as TopResources.
            writer.WriteString("gatheringMode", overlay.GatheringMode == GatheringOverlayMode.TopResources ? "top" : "kind");
            writer.WriteNumber("gatheringTopCount", overlay.GatheringTopCount);
            // Control and Shift get their own strings, and every other key is written as "alt".
            // ReadOverlay also turns unknown text into Alt.
            writer.WriteString("expandKey", overlay.ExpandKey switch { ExpandKey.Control => "ctrl", ExpandKey.Shift => "shift", _ => "alt" });
            writer.WriteBoolean("hideOutsideGame", overlay.HideOutsideGame);
            writer.WriteEndObject();
            if (settings.LastCharacterName is not null)
                writer.WriteString("lastCharacterName", settings.LastCharacterName);
            if (settings.LastCharacterWeapon is not null)
                writer.WriteString("lastCharacterWeapon", settings.LastCharacterWeapon);

            // Market section. Its reader, ReadMarket, checks the city against
            // MarketSettings.Cities rather than the list used for the black market and crafting
            // sections.
            MarketSettings market = settings.Market;
            writer.WriteStartObject("market");
            // Europe and any unlisted server are written as "europe". ReadMarket maps unknown text
            // to Europe as well.
            writer.WriteString("server", market.Server switch
            {
                MarketServer.Americas => "americas",
                MarketServer.Asia => "asia",
                _ => "europe",
            });
            writer.WriteString("city", market.City);
            writer.WriteBoolean("premium", market.HasPremium);
            writer.WriteBoolean("shareWithAlbionData", market.ShareWithAlbionData);
            // Each favorite is written as an object with a unique name and a numeric quality.
            // ReadFavorites drops any entry that fails its name or quality checks, so only entries
            // that pass those checks survive a save and load.
            writer.WriteStartArray("favorites");
            foreach (MarketFavorite favorite in market.Favorites)
            {
                writer.WriteStartObject();
                writer.WriteString("item", favorite.UniqueName);
                writer.WriteNumber("quality", favorite.Quality);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();

            // Black market scan filters. Each numeric field here is re-validated against
            // BlackMarketScan lists or fixed ranges when it is read back.
            BlackMarketSettings bm = settings.BlackMarket;
            writer.WriteStartObject("blackMarket");
            writer.WriteString("city", bm.City);
            writer.WriteNumber("maxAgeHours", bm.MaxAgeHours);
            writer.WriteNumber("minTier", bm.MinTier);
            writer.WriteNumber("maxTier", bm.MaxTier);
            writer.WriteNumber("minEnchantment", bm.MinEnchantment);
            writer.WriteNumber("maxEnchantment", bm.MaxEnchantment);
            writer.WriteStartArray("categories");
            // Categories are written as camelCase enum names. ReadBlackMarket parses them ignoring
            // case and drops repeats.
            foreach (EquipmentCategory category in bm.Categories)
                writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(category.ToString()));
            writer.WriteEndArray();
            // The budget is left out when unset. The reader keeps only a positive number, so a
            // budget of 0 or less would come back unset.
            if (bm.Budget is { } budget)
                writer.WriteNumber("budget", budget);
            writer.WriteNumber("minProfit", bm.MinProfit);
            writer.WriteNumber("scanDepth", bm.ScanDepth);
            writer.WriteNumber("salesPeriodDays", bm.SalesPeriodDays);
            writer.WriteNumber("minSalesPerDay", bm.MinSalesPerDay);
            // ReadBlackMarket matches these exact strings. Changing one on this side alone would
            // make the stored sort read back as Silver.
            writer.WriteString("sort", bm.Sort switch
            {
                MarketSort.Share => "share",
                MarketSort.Sales => "sales",
                MarketSort.BuyPrice => "buyPrice",
                MarketSort.BlackMarketPrice => "blackMarketPrice",
                _ => "silver",
            });
            writer.WriteEndObject();

            CraftTabSettings craft = settings.Craft;
            writer.WriteStartObject("craft");
            writer.WriteString("city", craft.City);
            // Shares WriteFamilies with the focus section, which writes the same "families" array
            // into whichever object is currently open.
            WriteFamilies(writer, craft.Families);
            writer.WriteNumber("minTier", craft.MinTier);
            writer.WriteNumber("maxTier", craft.MaxTier);
            writer.WriteNumber("minProfit", craft.MinProfit);
            writer.WriteBoolean("useFocus", craft.UseFocus);
            writer.WriteNumber("stationFee", craft.StationFee);
            // CraftSort is written as its camelCase member name. ReadCraft parses it back with
            // Enum.TryParse, ignoring case.
            writer.WriteString("sort", JsonNamingPolicy.CamelCase.ConvertName(craft.Sort.ToString()));
            writer.WriteNumber("scanDepth", craft.ScanDepth);
            writer.WriteNumber("salesPeriodDays", craft.SalesPeriodDays);
            writer.WriteNumber("quantity", craft.Quantity);
            writer.WriteBoolean("transport", craft.Transport);
            writer.WriteNumber("specLevel", craft.SpecLevel);
            writer.WriteBoolean("unitPrices", craft.UnitPrices);
            // The category key is left out when null. ReadCraft keeps it only if
            // GameTerms.CraftCategoryKeys contains it.
            if (craft.EquipmentCategory is not null)
                writer.WriteString("equipmentCategory", craft.EquipmentCategory);
            // Each bonus is written as a category and a numeric bonus. ReadDailyBonuses keeps an
            // entry only when the bonus matches a value in DailyCraftBonuses.Values exactly.
            writer.WriteStartArray("dailyBonuses");
            foreach (DailyCraftBonus entry in craft.DailyBonuses)
            {
                writer.WriteStartObject();
                writer.WriteString("category", entry.Category);
                writer.WriteNumber("bonus", entry.Bonus);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            // Both timestamps are left out when unset. ReadCraft parses them back with
            // TryGetDateTimeOffset and uses null when the text does not parse.
            if (craft.DailyBonusesUntil is { } dailyBonusesUntil)
                writer.WriteString("dailyBonusesUntil", dailyBonusesUntil);
            if (craft.DailyBonusesChosenAt is { } dailyBonusesChosenAt)
                writer.WriteString("dailyBonusesChosenAt", dailyBonusesChosenAt);
            writer.WriteEndObject();

            FocusTabSettings focus = settings.Focus;
            writer.WriteStartObject("focus");
            writer.WriteNumber("points", focus.Points);
            writer.WriteNumber("cropPlots", focus.CropPlots);
            writer.WriteNumber("animalPlots", focus.AnimalPlots);
            writer.WriteNumber("minSales", focus.MinSales);
            WriteFamilies(writer, focus.Families);
            writer.WriteStartObject("levels");
            // Keys are written sorted by ordinal comparison. The same dictionary therefore always
            // produces the same text, whatever order it enumerates in.
            foreach ((string key, int level) in focus.Levels.OrderBy(l => l.Key, StringComparer.Ordinal))
                writer.WriteNumber(key, level);
            writer.WriteEndObject();
            writer.WriteEndObject();

            SpecTabSettings spec = settings.Spec;
            writer.WriteStartObject("spec");
            writer.WriteString("node", spec.Node);
            writer.WriteNumber("level", spec.Level);
            writer.WriteNumber("target", spec.Target);
            writer.WriteNumber("masteryLevel", spec.MasteryLevel);
            // Left out when null. On reading, a missing key counts as 0, and anything below 1
            // gives null again.
            if (spec.MaxCraftsPerItem is { } maxCrafts)
                writer.WriteNumber("maxCraftsPerItem", maxCrafts);
            // Each stock report becomes an object with name, available count and timestamp.
            // ReadStockReports applies length, character and range checks to these fields.
            writer.WriteStartArray("stock");
            foreach (SpecStockReport report in spec.StockReports)
            {
                writer.WriteStartObject();
                writer.WriteString("name", report.Name);
                writer.WriteNumber("available", report.Available);
                writer.WriteString("at", report.At);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
            // Stored as a camelCase enum name. A missing or unknown value reads back as
            // SalesUnit.Day.
            writer.WriteString("salesUnit", JsonNamingPolicy.CamelCase.ConvertName(settings.SalesUnit.ToString()));

            // Five tray and game-window flags. The reader uses false for each flag that is missing
            // or not a boolean.
            StartupSettings startup = settings.Startup;
            writer.WriteStartObject("startup");
            writer.WriteBoolean("startInTray", startup.StartInTray);
            writer.WriteBoolean("minimizeToTray", startup.MinimizeToTray);
            writer.WriteBoolean("showWithGame", startup.ShowWithGame);
            writer.WriteBoolean("hideWithGame", startup.HideWithGame);
            writer.WriteBoolean("captureWithGame", startup.CaptureWithGame);
            writer.WriteEndObject();
            // Read back with Enum.TryParse and Enum.IsDefined. Anything unknown becomes
            // GradeReference.Personal.
            writer.WriteString("gradeReference", JsonNamingPolicy.CamelCase.ConvertName(settings.GradeReference.ToString()));
            writer.WriteStartObject("combatRoles");
            // Weapons are sorted by ordinal key so the output is stable. Each role is written as
            // its camelCase enum name.
            foreach ((string weapon, CombatRole role) in settings.CombatRoles.ByWeapon.OrderBy(r => r.Key, StringComparer.Ordinal))
                writer.WriteString(weapon, JsonNamingPolicy.CamelCase.ConvertName(role.ToString()));
            writer.WriteEndObject();

            TourSettings tour = settings.Tour;
            writer.WriteStartObject("tour");
            writer.WriteBoolean("introDone", tour.IntroDone);
            writer.WriteStartArray("seenTabs");
            // Tab names are written as they are. ReadTour keeps only names listed in
            // TourScript.Tabs.
            foreach (string seen in tour.SeenTabs) writer.WriteStringValue(seen);
            writer.WriteEndArray();
            writer.WriteEndObject();

            DonationSettings donation = settings.Donation;
            writer.WriteStartObject("donation");
            writer.WriteBoolean("donated", donation.Donated);
            // Left out when unset. The count is always written, and the reader raises a negative
            // count to 0.
            if (donation.DismissedAt is { } dismissedAt)
                writer.WriteString("dismissedAt", dismissedAt);
            writer.WriteNumber("dismissCount", donation.DismissCount);
            writer.WriteEndObject();

            writer.WriteStartObject("hotkeys");
            // Every HotkeyAction value gets a key, and an unbound action is written as JSON null.
            // The reader can then tell a cleared hotkey (null) from a key that is absent, which
            // keeps the starting binding. PropertyName throws for an action it has no case for.
            foreach (HotkeyAction action in Enum.GetValues<HotkeyAction>())
            {
                HotkeyBinding? binding = settings.Hotkeys.Get(action);
                if (binding is null) writer.WriteNull(PropertyName(action));
                else writer.WriteString(PropertyName(action), binding.ToString());
            }

            writer.WriteEndObject();

            writer.WriteEndObject();
        }
        // Decodes the bytes of the stream, which is complete once the writer was disposed, into
        // the returned JSON text.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Reads settings from JSON. Missing properties and malformed values fall back to defaults;
    /// invalid syntax returns defaults.
    /// </summary>
    public static AppSettings Deserialize(string json)
    {
        // Empty or whitespace-only input returns the defaults without any parsing.
        if (string.IsNullOrWhiteSpace(json))
            return AppSettings.Default;
        // Invalid JSON makes JsonDocument.Parse throw JsonException. The catch below turns that
        // into AppSettings.Default, discarding the whole input.
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // Valid JSON whose root is an array, string, number or literal is treated the same as
            // unreadable input.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return AppSettings.Default;

            // Each property is read on its own from the root, so a malformed section falls back to
            // its own defaults and does not affect the others. Language, Theme and GradeBadges
            // keep only the Code returned by their Find lookup, so unknown text becomes null.
            // LastSeenVersion keeps the original string only if Version.TryParse accepts it:
            // "1.4.2" is kept and "latest" is dropped.
            var settings = new AppSettings
            {
                Overlay = ReadOverlay(document.RootElement, ReadVersion(document.RootElement)),
                MeterMode = ReadMeterMode(document.RootElement),
                Language = document.RootElement.TryGetProperty("language", out JsonElement languageElement)
                    && languageElement.ValueKind == JsonValueKind.String
                        ? AppLanguage.Find(languageElement.GetString())?.Code
                        : null,
                Market = ReadMarket(document.RootElement),
                BlackMarket = ReadBlackMarket(document.RootElement),
                Craft = ReadCraft(document.RootElement),
                Focus = ReadFocus(document.RootElement),
                Spec = ReadSpec(document.RootElement),
                SalesUnit = document.RootElement.TryGetProperty("salesUnit", out JsonElement salesUnitElement)
                    && salesUnitElement.ValueKind == JsonValueKind.String
                    && Enum.TryParse(salesUnitElement.GetString(), ignoreCase: true, out SalesUnit salesUnit)
                    && Enum.IsDefined(salesUnit)
                        ? salesUnit
                        : SalesUnit.Day,
                Donation = ReadDonation(document.RootElement),
                Tour = ReadTour(document.RootElement),
                CombatRoles = new CombatRoleSettings { ByWeapon = ReadCombatRoles(document.RootElement) },
                GradeReference = document.RootElement.TryGetProperty("gradeReference", out JsonElement gradeReferenceElement)
                    && gradeReferenceElement.ValueKind == JsonValueKind.String
                    && Enum.TryParse(gradeReferenceElement.GetString(), ignoreCase: true, out GradeReference gradeReference)
                    && Enum.IsDefined(gradeReference)
                        ? gradeReference
                        : GradeReference.Personal,
                Startup = TryGetObject(document.RootElement, "startup", out JsonElement startup)
                    ? new StartupSettings
                    {
                        StartInTray = Boolean(startup, "startInTray", false),
                        MinimizeToTray = Boolean(startup, "minimizeToTray", false),
                        ShowWithGame = Boolean(startup, "showWithGame", false),
                        HideWithGame = Boolean(startup, "hideWithGame", false),
                        CaptureWithGame = Boolean(startup, "captureWithGame", false),
                    }
                    : new StartupSettings(),
                Theme = document.RootElement.TryGetProperty("theme", out JsonElement themeElement)
                    && themeElement.ValueKind == JsonValueKind.String
                        ? AppTheme.Find(themeElement.GetString())?.Code
                        : null,
                GradeBadges = document.RootElement.TryGetProperty("gradeBadges", out JsonElement gradeBadgesElement)
                    && gradeBadgesElement.ValueKind == JsonValueKind.String
                        ? GradeBadgeStyle.Find(gradeBadgesElement.GetString())?.Code
                        : null,
                NavCollapsed = Boolean(document.RootElement, "navCollapsed", false),
                LastSeenVersion = document.RootElement.TryGetProperty("lastSeenVersion", out JsonElement lastSeenElement)
                    && lastSeenElement.ValueKind == JsonValueKind.String
                    && Version.TryParse(lastSeenElement.GetString(), out _)
                        ? lastSeenElement.GetString() : null,
                StartTab = document.RootElement.TryGetProperty("startTab", out JsonElement startTabElement)
                    && startTabElement.ValueKind == JsonValueKind.String
                    && Enum.TryParse(startTabElement.GetString(), ignoreCase: true, out StartTab startTab)
                    && Enum.IsDefined(startTab)
                        ? startTab
                        : StartTab.Market,
                LastCharacterName = document.RootElement.TryGetProperty("lastCharacterName", out JsonElement charNameElement)
                    && charNameElement.ValueKind == JsonValueKind.String
                        ? charNameElement.GetString() : null,
                LastCharacterWeapon = document.RootElement.TryGetProperty("lastCharacterWeapon", out JsonElement charWeaponElement)
                    && charWeaponElement.ValueKind == JsonValueKind.String
                        ? charWeaponElement.GetString() : null,
                Hotkeys = ReadHotkeys(document.RootElement),
            };
            return settings;
        }
        catch (JsonException)
        {
            return AppSettings.Default;
        }
    }

    /// <summary>
    /// Builds overlay settings from the "overlay" object, or returns a fresh OverlaySettings when
    /// the object is missing or is not an object. Every fallback comes from that fresh instance, so
    /// each missing key gets the OverlaySettings default. The only exceptions are gatheringMode,
    /// which falls back to TopResources, and positions, which fall back to null.
    /// </summary>
    private static OverlaySettings ReadOverlay(JsonElement root, int version)
    {
        OverlaySettings defaults = new OverlaySettings();
        if (!TryGetObject(root, "overlay", out JsonElement element))
            return defaults;
        // Row and top counts are read as doubles and rounded with Math.Round, which rounds halves
        // to the even number: 12.5 becomes 12 and 13.5 becomes 14. The expand key checks
        // "expandKey" and falls back to "scrollModifier" only if "expandKey" is absent. A
        // non-string "expandKey" therefore goes straight to the default without looking at
        // "scrollModifier".
        var settings = new OverlaySettings
        {
            IsVisible = Boolean(element, "isVisible", defaults.IsVisible),
            Left = NullableNumber(element, "left"),
            Top = NullableNumber(element, "top"),
            Width = Number(element, "width", defaults.Width),
            MaxRows = (int)Math.Round(Number(element, "maxRows", defaults.MaxRows)),
            OnlyLocalPlayer = Boolean(element, "onlyLocalPlayer", defaults.OnlyLocalPlayer),
            ShowDamage = version < 2 ? defaults.ShowDamage : Boolean(element, "showDamage", defaults.ShowDamage),
            ShowDps = Boolean(element, "showDps", defaults.ShowDps),
            ShowShare = Boolean(element, "showShare", defaults.ShowShare),
            ShowDuration = Boolean(element, "showDuration", defaults.ShowDuration),
            BackgroundOpacity = Number(element, "backgroundOpacity", defaults.BackgroundOpacity),
            Scale = Number(element, "scale", defaults.Scale),
            ShowGains = Boolean(element, "showGains", defaults.ShowGains),
            GainsLeft = NullableNumber(element, "gainsLeft"),
            GainsTop = NullableNumber(element, "gainsTop"),
            GainsWidth = Number(element, "gainsWidth", defaults.GainsWidth),
            ShowGathering = Boolean(element, "showGathering", defaults.ShowGathering),
            GatheringLeft = NullableNumber(element, "gatheringLeft"),
            GatheringTop = NullableNumber(element, "gatheringTop"),
            GatheringWidth = Number(element, "gatheringWidth", defaults.GatheringWidth),
            GatheringMode = element.TryGetProperty("gatheringMode", out JsonElement gatheringModeElement)
                && gatheringModeElement.ValueKind == JsonValueKind.String
                && gatheringModeElement.GetString() == "kind"
                    ? GatheringOverlayMode.ByKind
                    : GatheringOverlayMode.TopResources,
            ExpandKey = (element.TryGetProperty("expandKey", out JsonElement expandKeyElement)
                || element.TryGetProperty("scrollModifier", out expandKeyElement))
                && expandKeyElement.ValueKind == JsonValueKind.String
                    ? expandKeyElement.GetString() switch { "ctrl" => ExpandKey.Control, "shift" => ExpandKey.Shift, _ => ExpandKey.Alt }
                    : defaults.ExpandKey,
            GatheringTopCount = (int)Math.Round(Number(element, "gatheringTopCount", defaults.GatheringTopCount)),
            HideOutsideGame = Boolean(element, "hideOutsideGame", defaults.HideOutsideGame),
        };
        // Normalize runs on the fully built object, so its result, not the raw values read above,
        // is what Deserialize stores.
        return settings.Normalize();
    }

    /// <summary>
    /// A missing or non-numeric version counts as 1. The double is truncated toward zero, so 2.7
    /// reads as 2.
    /// </summary>
    private static int ReadVersion(JsonElement root) => (int)Number(root, "version", 1);

    /// <summary>
    /// Only the three listed strings pick a non-default mode. Any other string, a non-string value
    /// or a missing key gives Damage.
    /// </summary>
    private static MeterMode ReadMeterMode(JsonElement root) =>
        root.TryGetProperty("meterMode", out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() switch
            {
                "healing" => MeterMode.Healing,
                "tanking" => MeterMode.Tanking,
                "pierce" => MeterMode.Pierce,
                _ => MeterMode.Damage,
            }
            : MeterMode.Damage;

    /// <summary>
    /// Reads the "market" object, or returns a new MarketSettings when it is absent. Server and
    /// premium fall back to that instance's values, but sharing falls back to a literal true.
    /// Favorites always go through ReadFavorites's checks.
    /// </summary>
    private static MarketSettings ReadMarket(JsonElement root)
    {
        var defaults = new MarketSettings();
        if (!TryGetObject(root, "market", out JsonElement element))
            return defaults;
        MarketServer server = element.TryGetProperty("server", out JsonElement serverElement)
            && serverElement.ValueKind == JsonValueKind.String
                ? serverElement.GetString() switch
                {
                    "americas" => MarketServer.Americas,
                    "asia" => MarketServer.Asia,
                    _ => MarketServer.Europe,
                }
                : defaults.Server;
        // The city is kept only if MarketSettings.Cities contains it. Otherwise the default city
        // is used.
        string city = element.TryGetProperty("city", out JsonElement cityElement)
            && cityElement.ValueKind == JsonValueKind.String
            && MarketSettings.Cities.Contains(cityElement.GetString())
            ? cityElement.GetString()!
            : defaults.City;
        // Only a JSON true or false is accepted. Any other kind keeps the default premium flag.
        bool premium = element.TryGetProperty("premium", out JsonElement premiumElement)
            && premiumElement.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? premiumElement.GetBoolean()
            : defaults.HasPremium;
        bool share = Boolean(element, "shareWithAlbionData", true);
        List<MarketFavorite> favorites = ReadFavorites(element);
        return new MarketSettings
        {
            Server = server,
            City = city,
            HasPremium = premium,
            ShareWithAlbionData = share,
            Favorites = favorites,
        };
    }

    /// <summary>
    /// Reads favorite items from a settings object. Each entry must carry an
    /// <c>item</c> that looks like an Albion unique name (ASCII letters, digits,
    /// <c>@</c> and <c>_</c>) and an integer <c>quality</c> 1..5; anything else
    /// is dropped. Duplicates are removed and the list is capped at 50 entries.
    /// </summary>
    private static List<MarketFavorite> ReadFavorites(JsonElement market)
    {
        // Returns an empty list when "favorites" is missing or is not an array, so a bad array
        // clears favorites instead of failing the load.
        var favorites = new List<MarketFavorite>();
        if (!market.TryGetProperty("favorites", out JsonElement favoritesElement)
            || favoritesElement.ValueKind != JsonValueKind.Array)
            return favorites;
        foreach (JsonElement entry in favoritesElement.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object
                || !entry.TryGetProperty("item", out JsonElement itemElement)
                || itemElement.ValueKind != JsonValueKind.String)
                continue;
            string? item = itemElement.GetString();
            // Names must be 1 to 64 characters of ASCII letters, digits, '@' or '_'. An empty
            // name, a 65-character name or one containing a space skips the entry.
            if (item is null || item.Length is 0 or > 64
                || !item.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '@' or '_'))
                continue;
            // Quality must be a whole number that fits an int and lies between 1 and 5. For
            // example 3 passes, while 0, 6 or 3.5 skip the entry.
            if (!entry.TryGetProperty("quality", out JsonElement qualityElement)
                || !qualityElement.TryGetInt32(out int quality)
                || quality is < 1 or > 5)
                continue;
            var favorite = new MarketFavorite(item, quality);
            // The duplicate check uses MarketFavorite equality and runs before the cap. Once
            // MaxFavorites entries are held, every later entry is ignored.
            if (!favorites.Contains(favorite) && favorites.Count < MarketSettings.MaxFavorites)
                favorites.Add(favorite);
        }
        return favorites;
    }

    /// <summary>
    /// Starts from a new HotkeySettings and replaces one action at a time with the settings
    /// returned by With. A missing key keeps the starting binding and an explicit null clears it. A
    /// string replaces the binding only when HotkeyBinding.TryParse accepts it and
    /// HotkeyRules.Validate returns null; anything else keeps the starting binding.
    /// </summary>
    private static HotkeySettings ReadHotkeys(JsonElement root)
    {
        var hotkeys = new HotkeySettings();
        if (!TryGetObject(root, "hotkeys", out JsonElement element))
            return hotkeys;
        foreach (HotkeyAction action in Enum.GetValues<HotkeyAction>())
        {
            if (!element.TryGetProperty(PropertyName(action), out JsonElement value))
                continue;
            if (value.ValueKind == JsonValueKind.Null)
            {
                hotkeys = hotkeys.With(action, null);
            }
            else if (
                value.ValueKind == JsonValueKind.String
                && HotkeyBinding.TryParse(value.GetString(), out HotkeyBinding? binding)
                && HotkeyRules.Validate(binding) is null)
            {
                hotkeys = hotkeys.With(action, binding);
            }
        }

        return hotkeys;
    }

    /// <summary>
    /// Fixed JSON key for each action, shared by Serialize and ReadHotkeys so both sides agree. An
    /// action with no case throws ArgumentOutOfRangeException, and Deserialize catches only
    /// JsonException.
    /// </summary>
    private static string PropertyName(HotkeyAction action) =>
        action switch
        {
            HotkeyAction.ToggleOverlay => "toggleOverlay",
            HotkeyAction.ToggleOverlayLock => "toggleOverlayLock",
            HotkeyAction.ResetDamageMeter => "resetDamageMeter",
            HotkeyAction.ToggleMeterMode => "toggleMeterMode",
            HotkeyAction.ResetGains => "resetGains",
            HotkeyAction.CopyMeterRanking => "copyMeterRanking",
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
        };
    /// <summary>
    /// Writes the number when it has a value and JSON null otherwise. This keeps the key present so
    /// a reader sees an explicit null instead of a missing property.
    /// </summary>
    private static void WriteNullable(Utf8JsonWriter writer, string name, double? value)
    {
        if (value is { } number)
        {
            writer.WriteNumber(name, number);
        }
        else
        {
            writer.WriteNull(name);
        }
    }

    /// <summary>
    /// Reads the "blackMarket" object, validating each value against fixed ranges or the lists in
    /// BlackMarketScan. An invalid value falls back to the BlackMarketSettings default instead of
    /// being clamped.
    /// </summary>
    private static BlackMarketSettings ReadBlackMarket(JsonElement root)
    {
        var defaults = new BlackMarketSettings();
        if (!TryGetObject(root, "blackMarket", out JsonElement element))
            return defaults;
        // The city must appear in AlbionDataMarketParser.Cities. Otherwise the default city is
        // used.
        string city = element.TryGetProperty("city", out JsonElement cityElement)
            && cityElement.ValueKind == JsonValueKind.String
            && AlbionDataMarketParser.Cities.Contains(cityElement.GetString())
            ? cityElement.GetString()!
            : defaults.City;
        // The value is truncated to whole hours and kept only if that many hours appears in
        // BlackMarketScan.MaxAges. For example 23.9 becomes 23 and is then kept only if 23 hours
        // is listed.
        int maxAgeHours = (int)Number(element, "maxAgeHours", defaults.MaxAgeHours);
        if (!BlackMarketScan.MaxAges.Contains(TimeSpan.FromHours(maxAgeHours)))
            maxAgeHours = defaults.MaxAgeHours;
        int minTier = (int)Number(element, "minTier", defaults.MinTier);
        int maxTier = (int)Number(element, "maxTier", defaults.MaxTier);
        // Both tiers must lie in 4..8 and min must not be above max. Any failure resets the pair
        // together, so min 6 with max 5 gives both defaults rather than a swap.
        if (minTier is < 4 or > 8
            || maxTier is < 4 or > 8
            || minTier > maxTier)
            (minTier, maxTier) = (defaults.MinTier, defaults.MaxTier);
        // Enchantments are 0..4.
        int minEnchantment = (int)Number(element, "minEnchantment", 0);
        // A missing max reads as 4, so an object with no enchantment keys gives the pair 0 and 4.
        // The pair rule then applies the same way as for tiers.
        int maxEnchantment = (int)Number(element, "maxEnchantment", 4);
        if (minEnchantment is < 0 or > 4 || maxEnchantment is < 0 or > 4 || minEnchantment > maxEnchantment)
            (minEnchantment, maxEnchantment) = (defaults.MinEnchantment, defaults.MaxEnchantment);
        // Unknown names, numeric strings that are not defined members, and repeats are skipped.
        // The list keeps distinct categories in file order.
        var categories = new List<EquipmentCategory>();
        if (element.TryGetProperty("categories", out JsonElement categoriesElement)
            && categoriesElement.ValueKind == JsonValueKind.Array)
            foreach (JsonElement entry in categoriesElement.EnumerateArray())
                if (entry.ValueKind == JsonValueKind.String
                    && Enum.TryParse(entry.GetString(), ignoreCase: true, out EquipmentCategory category)
                    && Enum.IsDefined(category) && !categories.Contains(category))
                    categories.Add(category);
        // Only a positive number survives. Zero, negative values, null or a missing key leave the
        // budget unset.
        double? budget = NullableNumber(element, "budget") is > 0 and var value ? value : null;
        // These strings mirror the ones Serialize writes. An unknown string or a missing key gives
        // Silver.
        MarketSort sort = element.TryGetProperty("sort", out JsonElement sortElement)
            && sortElement.ValueKind == JsonValueKind.String
                ? sortElement.GetString() switch
                {
                    "share" => MarketSort.Share,
                    "sales" => MarketSort.Sales,
                    "buyPrice" => MarketSort.BuyPrice,
                    "blackMarketPrice" => MarketSort.BlackMarketPrice,
                    _ => MarketSort.Silver,
                }
                : MarketSort.Silver;
        // The depth must be one of BlackMarketScan.ScanDepths, and the sales period one of
        // BlackMarketScan.SalesPeriodDays. Other values, including fractions truncated to a value
        // that is not listed, use the defaults.
        int scanDepth = (int)Number(element, "scanDepth", defaults.ScanDepth);
        if (!BlackMarketScan.ScanDepths.Contains(scanDepth)) scanDepth = defaults.ScanDepth;
        int salesPeriodDays = (int)Number(element, "salesPeriodDays", defaults.SalesPeriodDays);
        if (!BlackMarketScan.SalesPeriodDays.Contains(salesPeriodDays))
            salesPeriodDays = defaults.SalesPeriodDays;
        // MinProfit and MinSalesPerDay default to 0, and negative values are raised to 0. No upper
        // limit is applied to either.
        return new BlackMarketSettings
        {
            City = city,
            MaxAgeHours = maxAgeHours,
            MinTier = minTier,
            MaxTier = maxTier,
            MinEnchantment = minEnchantment,
            MaxEnchantment = maxEnchantment,
            Categories = categories,
            Budget = budget,
            MinProfit = Math.Max(0, Number(element, "minProfit", 0)),
            SalesPeriodDays = salesPeriodDays,
            MinSalesPerDay = Math.Max(0, Number(element, "minSalesPerDay", 0)),
            Sort = sort,
            ScanDepth = scanDepth,
        };
    }

    /// <summary>
    /// Returns a new FocusTabSettings when the "focus" object is absent. Otherwise points default
    /// to FocusTabSettings.MaxPoints and minSales to 20.
    /// </summary>
    private static FocusTabSettings ReadFocus(JsonElement root)
    {
        if (!TryGetObject(root, "focus", out JsonElement element))
            return new FocusTabSettings();
        var levels = new Dictionary<string, int>(StringComparer.Ordinal);
        // Only whole numbers from 1 to 100 are kept, so 0, 101 or 2.5 drop that key. If a key
        // repeats, the later value overwrites the earlier one.
        if (TryGetObject(element, "levels", out JsonElement levelsElement))
            foreach (JsonProperty property in levelsElement.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.Number
                    && property.Value.TryGetInt32(out int level)
                    && level is >= 1 and <= 100)
                    levels[property.Name] = level;
        // Values are clamped as doubles before the int cast: points of 2,500,000 become 1,000,000
        // and -5 become 0. A missing families array means Refining only, while a present but empty
        // array stays empty.
        return new FocusTabSettings
        {
            Points = (int)Math.Clamp(Number(element, "points", FocusTabSettings.MaxPoints),
                0, 1_000_000),
            CropPlots = (int)Math.Clamp(Number(element, "cropPlots", 0), 0, 10000),
            AnimalPlots = (int)Math.Clamp(Number(element, "animalPlots", 0), 0, 10000),
            MinSales = (int)Math.Clamp(Number(element, "minSales", 20),
                0, 1_000_000),
            Families = ReadFamilies(element) ?? [CraftFamily.Refining],
            Levels = levels,
        };
    }

    /// <summary>
    /// Returns a new SpecTabSettings when the "spec" object is absent. Level is clamped to
    /// 0..MaxLevel before the initializer because Target uses it as a lower bound.
    /// </summary>
    private static SpecTabSettings ReadSpec(JsonElement root)
    {
        if (!TryGetObject(root, "spec", out JsonElement element))
            return new SpecTabSettings();
        // Clamping level to MaxLevel here means level can never exceed MaxLevel. Math.Clamp for
        // Target would throw if its minimum were above its maximum.
        int level = (int)Math.Clamp(Number(element, "level", 0), 0, SpecTabSettings.MaxLevel);
        double maxCrafts = Number(element, "maxCraftsPerItem", 0);
        // Target is raised to at least level: with level 40 and a stored target of 10, Target
        // becomes 40. MaxCraftsPerItem is null below 1 (a missing key reads as 0), 3.7 becomes 3,
        // and large values stop at 1,000,000.
        return new SpecTabSettings
        {
            Node = element.TryGetProperty("node", out JsonElement node) && node.ValueKind == JsonValueKind.String
                ? node.GetString() ?? string.Empty : string.Empty,
            Level = level,
            Target = (int)Math.Clamp(Number(element, "target", SpecTabSettings.MaxLevel), level, SpecTabSettings.MaxLevel),
            MasteryLevel = (int)Math.Clamp(Number(element, "masteryLevel", 0), 0, 100),
            MaxCraftsPerItem = maxCrafts >= 1 ? (int)Math.Min(maxCrafts, 1_000_000) : null,
            StockReports = ReadStockReports(element),
        };
    }

    /// <summary>
    /// Reads spec stock reports. Take(50) runs before filtering, so only the first 50 array entries
    /// are considered, and invalid ones still use up that window.
    /// </summary>
    private static IReadOnlyList<SpecStockReport> ReadStockReports(JsonElement section)
    {
        var reports = new List<SpecStockReport>();
        if (section.TryGetProperty("stock", out JsonElement array) && array.ValueKind == JsonValueKind.Array)
            foreach (JsonElement entry in array.EnumerateArray().Take(50))
            {
                // An entry is kept only with a name of 1 to 80 ASCII letters, digits, '@' or '_',
                // an int count from 0 to 10,000,000, and an "at" value that parses as a
                // DateTimeOffset. Failing any check skips the entry.
                if (entry.ValueKind != JsonValueKind.Object
                    || !entry.TryGetProperty("name", out JsonElement name)
                    || name.ValueKind != JsonValueKind.String
                    || name.GetString() is not { Length: > 0 and <= 80 } value
                    || !value.All(c => char.IsAsciiLetterOrDigit(c) || c is '@' or '_')
                    || !entry.TryGetProperty("available", out JsonElement available)
                    || !available.TryGetInt32(out int count) || count is < 0 or > 10_000_000
                    || !entry.TryGetProperty("at", out JsonElement at)
                    || !at.TryGetDateTimeOffset(out DateTimeOffset when))
                    continue;
                reports.Add(new SpecStockReport(value, count, when));
            }

        return reports;
    }

    /// <summary>
    /// Reads the "craft" object, or returns a new CraftTabSettings when it is absent. City, tier,
    /// sort, scan depth and sales period fall back to that instance's values, while the remaining
    /// fields use the literals below.
    /// </summary>
    private static CraftTabSettings ReadCraft(JsonElement root)
    {
        var defaults = new CraftTabSettings();
        if (!TryGetObject(root, "craft", out JsonElement element))
            return defaults;
        string city = element.TryGetProperty("city", out JsonElement cityElement)
            && cityElement.ValueKind == JsonValueKind.String
            && AlbionDataMarketParser.Cities.Contains(cityElement.GetString())
            ? cityElement.GetString()!
            : defaults.City;
        // A missing families array gives an empty list here, unlike ReadFocus, which falls back to
        // Refining.
        List<CraftFamily> families = ReadFamilies(element) ?? [];
        int minTier = (int)Number(element, "minTier", defaults.MinTier);
        int maxTier = (int)Number(element, "maxTier", defaults.MaxTier);
        // Same pair rule as the black market, but bounded by CraftScan.MinTier and
        // CraftScan.MaxTier. An out-of-range or reversed pair resets both tiers.
        if (minTier is < CraftScan.MinTier or > CraftScan.MaxTier
            || maxTier is < CraftScan.MinTier or > CraftScan.MaxTier
            || minTier > maxTier)
            (minTier, maxTier) = (defaults.MinTier, defaults.MaxTier);
        // Enum.IsDefined rejects numeric strings that Enum.TryParse would accept as undefined
        // values, so "99" falls back to the default sort.
        CraftSort sort = element.TryGetProperty("sort", out JsonElement sortElement)
            && sortElement.ValueKind == JsonValueKind.String
            && Enum.TryParse(sortElement.GetString(), ignoreCase: true, out CraftSort parsedSort)
            && Enum.IsDefined(parsedSort)
                ? parsedSort : defaults.Sort;
        // Uses the same allowed depth and period lists as the black market section.
        int scanDepth = (int)Number(element, "scanDepth", defaults.ScanDepth);
        if (!BlackMarketScan.ScanDepths.Contains(scanDepth)) scanDepth = defaults.ScanDepth;
        int salesPeriodDays = (int)Number(element, "salesPeriodDays", defaults.SalesPeriodDays);
        if (!BlackMarketScan.SalesPeriodDays.Contains(salesPeriodDays))
            salesPeriodDays = defaults.SalesPeriodDays;
        // Quantity is clamped to 1..CraftTabSettings.MaxQuantity, so 0 becomes 1. StationFee is
        // clamped to 0..100000 and SpecLevel to 0..100. EquipmentCategory is kept only if
        // GameTerms.CraftCategoryKeys contains it.
        return new CraftTabSettings
        {
            City = city,
            Families = families,
            MinTier = minTier,
            MaxTier = maxTier,
            MinProfit = Math.Max(0, Number(element, "minProfit", 0)),
            UseFocus = Boolean(element, "useFocus", false),
            StationFee = Math.Clamp(Number(element, "stationFee", 0), 0, 100000),
            Sort = sort,
            ScanDepth = scanDepth,
            SalesPeriodDays = salesPeriodDays,
            Quantity = (int)Math.Clamp(Number(element, "quantity", 1), 1, CraftTabSettings.MaxQuantity),
            Transport = Boolean(element, "transport", false),
            SpecLevel = (int)Math.Clamp(Number(element, "specLevel", 0), 0, 100),
            UnitPrices = Boolean(element, "unitPrices", false),
            EquipmentCategory = element.TryGetProperty("equipmentCategory", out JsonElement categoryElement)
                && categoryElement.ValueKind == JsonValueKind.String
                && GameTerms.CraftCategoryKeys.Contains(categoryElement.GetString())
                    ? categoryElement.GetString()
                    : null,
            DailyBonuses = ReadDailyBonuses(element),
            DailyBonusesUntil = element.TryGetProperty("dailyBonusesUntil", out JsonElement bonusesUntilElement)
                && bonusesUntilElement.ValueKind == JsonValueKind.String
                && bonusesUntilElement.TryGetDateTimeOffset(out DateTimeOffset bonusesUntil)
                    ? bonusesUntil : null,
            DailyBonusesChosenAt = element.TryGetProperty("dailyBonusesChosenAt", out JsonElement bonusesChosenElement)
                && bonusesChosenElement.ValueKind == JsonValueKind.String
                && bonusesChosenElement.TryGetDateTimeOffset(out DateTimeOffset bonusesChosenAt)
                    ? bonusesChosenAt : null,
        };
    }

    /// <summary>Reads the cached daily bonus list, keeping only well-formed, unique, in-range entries.</summary>
    private static List<DailyCraftBonus> ReadDailyBonuses(JsonElement section)
    {
        // Returns an empty list when "dailyBonuses" is missing or is not an array.
        var entries = new List<DailyCraftBonus>();
        if (!section.TryGetProperty("dailyBonuses", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
            return entries;
        foreach (JsonElement entry in list.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object
                || !entry.TryGetProperty("category", out JsonElement categoryElement)
                || categoryElement.ValueKind != JsonValueKind.String)
                continue;
            string? category = categoryElement.GetString();
            // The category must be a known key, and the bonus (0 when missing) must equal one of
            // DailyCraftBonuses.Values exactly. The first entry for a category wins, and once
            // MaxCount entries are held the rest are skipped.
            if (category is null
                || !GameTerms.CraftCategoryKeys.Contains(category)
                || !DailyCraftBonuses.Values.Contains(Number(entry, "bonus", 0))
                || entries.Any(b => b.Category == category)
                || entries.Count >= DailyCraftBonuses.MaxCount)
                continue;
            // The bonus is read again with the same fallback, so it is the value that passed the
            // Values check above.
            entries.Add(new DailyCraftBonus(category, Number(entry, "bonus", 0)));
        }

        return entries;
    }

    /// <summary>
    /// Writes the "families" array into the object currently open on the writer, using camelCase
    /// enum names.
    /// </summary>
    private static void WriteFamilies(Utf8JsonWriter writer, IReadOnlyList<CraftFamily> families)
    {
        writer.WriteStartArray("families");
        foreach (CraftFamily family in families)
            writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(family.ToString()));
        writer.WriteEndArray();
    }

    /// <summary>Reads a "families" array of names; null when absent (so callers keep their default).</summary>
    private static List<CraftFamily>? ReadFamilies(JsonElement section)
    {
        // Returns null only when the array is missing or not an array, so callers can tell
        // "absent" from "present but empty" and pick their own default.
        if (!section.TryGetProperty("families", out JsonElement element) || element.ValueKind != JsonValueKind.Array)
            return null;
        var families = new List<CraftFamily>();
        // Entries that are unknown, not strings or repeated are dropped. The list keeps distinct
        // families in file order.
        foreach (JsonElement entry in element.EnumerateArray())
            if (entry.ValueKind == JsonValueKind.String
                && Enum.TryParse(entry.GetString(), ignoreCase: true, out CraftFamily parsed)
                && Enum.IsDefined(parsed) && !families.Contains(parsed))
                families.Add(parsed);
        return families;
    }

    /// <summary>
    /// A property that exists but is not a JSON object is treated as missing, so the caller takes
    /// its default path.
    /// </summary>
    private static bool TryGetObject(JsonElement parent, string name, out JsonElement value) =>
        parent.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.Object;

    /// <summary>
    /// Reads the weapon-to-role map from "combatRoles", or returns an empty map when it is absent.
    /// </summary>
    private static Dictionary<string, CombatRole> ReadCombatRoles(JsonElement root)
    {
        var roles = new Dictionary<string, CombatRole>(StringComparer.Ordinal);
        if (!TryGetObject(root, "combatRoles", out JsonElement element)) return roles;
        foreach (JsonProperty property in element.EnumerateObject())
        {
            // Weapon keys must be 1 to 64 ASCII letters, digits or '_'. Unlike item names, '@' is
            // not allowed here.
            if (property.Name is not { Length: > 0 and <= 64 } weapon
                || !weapon.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                continue;
            // The 200 cap is checked before each assignment. Once 200 weapons are held, even a key
            // already in the map is not updated.
            if (property.Value.ValueKind == JsonValueKind.String
                && Enum.TryParse(property.Value.GetString(), ignoreCase: true, out CombatRole role)
                && Enum.IsDefined(role)
                && roles.Count < 200)
                roles[weapon] = role;
        }

        return roles;
    }

    /// <summary>
    /// Returns a new TourSettings when the "tour" object is absent. Otherwise it keeps only known
    /// tab names, each at most once.
    /// </summary>
    private static TourSettings ReadTour(JsonElement root)
    {
        if (!TryGetObject(root, "tour", out JsonElement element))
            return new TourSettings();
        var seen = new List<string>();
        if (element.TryGetProperty("seenTabs", out JsonElement seenElement) && seenElement.ValueKind == JsonValueKind.Array)
            foreach (JsonElement entry in seenElement.EnumerateArray())
                if (entry.ValueKind == JsonValueKind.String && entry.GetString() is { } tab
                    && TourScript.Tabs.Contains(tab) && !seen.Contains(tab))
                    seen.Add(tab);
        return new TourSettings { IntroDone = Boolean(element, "introDone", false), SeenTabs = seen };
    }

    /// <summary>
    /// Only the JSON literals true and false count. The string "true", numbers and null all return
    /// the fallback.
    /// </summary>
    private static bool Boolean(JsonElement element, string name, bool fallback) =>
        element.TryGetProperty(name, out JsonElement value)
        && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : fallback;

    /// <summary>
    /// Returns a new DonationSettings when the "donation" object is absent.
    /// </summary>
    private static DonationSettings ReadDonation(JsonElement root)
    {
        if (!TryGetObject(root, "donation", out JsonElement element))
            return new DonationSettings();
        // Donated is true only for a JSON true. DismissCount must be an int-sized number and is
        // raised to 0 if negative. DismissedAt is null unless its text parses as a DateTimeOffset.
        return new DonationSettings
        {
            Donated = element.TryGetProperty("donated", out JsonElement donatedElement) && donatedElement.ValueKind == JsonValueKind.True,
            DismissedAt = element.TryGetProperty("dismissedAt", out JsonElement dismissedElement)
                && dismissedElement.ValueKind == JsonValueKind.String
                && dismissedElement.TryGetDateTimeOffset(out DateTimeOffset dismissedAt)
                    ? dismissedAt : null,
            DismissCount = element.TryGetProperty("dismissCount", out JsonElement countElement)
                && countElement.ValueKind == JsonValueKind.Number
                && countElement.TryGetInt32(out int count) ? Math.Max(count, 0) : 0,
        };
    }

    /// <summary>
    /// Only JSON numbers count. A numeric string such as "5", null or a missing key returns the
    /// fallback.
    /// </summary>
    private static double Number(JsonElement element, string name, double fallback) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : fallback;

    /// <summary>
    /// Same rule as Number, but it returns null instead of a fallback, so callers can tell "unset"
    /// from 0.
    /// </summary>
    private static double? NullableNumber(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : null;

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
