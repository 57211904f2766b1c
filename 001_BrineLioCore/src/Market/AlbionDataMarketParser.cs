/*
 * Builds request URIs for the albion-data prices and history endpoints and turns their JSON
 * responses into records. Both parsers read entries through Entries, which gives the object
 * elements of a top-level array, or nothing when the JSON is malformed. Each entry then needs a
 * non-empty item id, a city from the given list and an accepted quality, or it is skipped. The
 * overloads without a location list use the fixed Cities list.
 */
using System.Globalization;
using System.Text.Json;

namespace BrineLio.Core.Market;

/// A flat offer on the Albion market for one item, city and quality.
public sealed record MarketQuote(
    string UniqueName, string City, int Quality,
    /// null when the city has no sell order
    MarketOffer? Sell,
    /// null when the city has no buy order
    MarketOffer? Buy);

/// One offer — silver and when the city last reported it.
public sealed record MarketOffer(double Silver, DateTimeOffset Date);

/// One day of history — average price and volume sold.
public sealed record MarketDay(DateTimeOffset Date, double AveragePrice, int Count);

/// Daily history of one item in one city.
public sealed record MarketHistory(
    string UniqueName, string City, int Quality, IReadOnlyList<MarketDay> Days);

/// Builds and parses the prices and history endpoints of albion-data.com.
public static class AlbionDataMarketParser
{
    /// <summary>
    /// Default market list, used both to build the locations query and to filter parsed entries by
    /// city.
    /// </summary>
    public static IReadOnlyList<string> Cities { get; } =
        ["Bridgewatch", "Brecilien", "Fort Sterling", "Lymhurst", "Martlock", "Thetford"];

    /// <summary>
    /// Every quotes URI asks for these levels, and Quality rejects any other value, so entries with
    /// a quality outside 1 to 5 are dropped.
    /// </summary>
    public static IReadOnlyList<int> Qualities { get; } = [1, 2, 3, 4, 5];

    public static Uri QuotesUri(string apiHost, IEnumerable<string> uniqueNames) =>
        QuotesUri(apiHost, uniqueNames, Cities);

    /// <summary>
    /// Each name is escaped on its own before joining, so a comma inside a name becomes %2C and
    /// cannot be read as a separator. For example, T4_BAG and T5_BAG give
    /// .../prices/T4_BAG,T5_BAG.json?locations=...&amp;qualities=1,2,3,4,5.
    /// </summary>
    public static Uri QuotesUri(string apiHost, IEnumerable<string> uniqueNames,
                                IReadOnlyList<string> locations) =>
        new(
            $"https://{apiHost}/api/v2/stats/prices/" +
            $"{string.Join(',', uniqueNames.Select(Uri.EscapeDataString))}.json" +
            $"?{LocationsOf(locations)}&qualities={string.Join(',', Qualities)}");

    /// <summary>
    /// Asks for daily points (time-scale=24) for one item and one quality, always across the full
    /// default Cities list.
    /// </summary>
    public static Uri HistoryUri(string apiHost, string uniqueName, int quality) =>
        new($"https://{apiHost}/api/v2/stats/history/{Uri.EscapeDataString(uniqueName)}.json" +
            $"?{Locations}&qualities={quality}&time-scale=24");

    public static IReadOnlyList<MarketQuote> ParseQuotes(string json) =>
        ParseQuotes(json, Cities);

    public static IReadOnlyList<MarketQuote> ParseQuotes(string json,
                                                         IReadOnlyList<string> locations)
    {
        List<MarketQuote> quotes = [];
        foreach (JsonElement entry in Entries(json))
        {
            string? item = Text(entry, "item_id");
            // Price entries name their market in "city", while history entries use "location".
            string? city = Market(entry, "city", locations);
            if (item is null || city is null || Quality(entry) is not { } quality)
                continue;

            // Each side is null when its field is missing, not a number or not above zero, so a
            // quote can have neither offer.
            quotes.Add(new MarketQuote(item, city, quality,
                Offer(entry, "sell_price_min"), Offer(entry, "buy_price_max")));
        }
        return quotes;
    }

    public static IReadOnlyList<MarketHistory> ParseHistory(string json) =>
        ParseHistory(json, Cities);

    public static IReadOnlyList<MarketHistory> ParseHistory(string json,
                                                            IReadOnlyList<string> locations)
    {
        List<MarketHistory> histories = [];
        foreach (JsonElement entry in Entries(json))
        {
            string? item = Text(entry, "item_id");
            string? city = Market(entry, "location", locations);
            if (item is null || city is null || Quality(entry) is not { } quality)
                continue;
            // An entry without a data array is skipped, but an empty array still gives a history
            // with no days.
            if (!entry.TryGetProperty("data", out JsonElement data) ||
                data.ValueKind != JsonValueKind.Array)
                continue;

            List<MarketDay> days = [];
            foreach (JsonElement day in data.EnumerateArray())
            {
                if (day.ValueKind != JsonValueKind.Object)
                    continue;
                // Days with no readable timestamp or with a non-positive average price are left
                // out, not zero-filled.
                if (Date(day, "timestamp") is not { } date)
                    continue;
                if (!day.TryGetProperty("avg_price", out JsonElement avg) || avg.ValueKind != JsonValueKind.Number ||
                    !avg.TryGetDouble(out double averagePrice) || averagePrice <= 0)
                    continue;

                // A missing or unreadable item_count becomes 0 instead of dropping the day.
                int count = day.TryGetProperty("item_count", out JsonElement itemCount)
                            && itemCount.ValueKind == JsonValueKind.Number && itemCount.TryGetInt32(out int n)
                    ? n
                    : 0;
                days.Add(new MarketDay(date, averagePrice, count));
            }

            // Days are sorted oldest first, so callers get the same order whatever order the
            // response uses.
            histories.Add(new MarketHistory(item, city, quality,
                [.. days.OrderBy(d => d.Date)]));
        }
        return histories;
    }

    private static string Locations => LocationsOf(Cities);

    /// <summary>
    /// Each city is escaped separately, so "Fort Sterling" goes out as Fort%20Sterling.
    /// </summary>
    private static string LocationsOf(IReadOnlyList<string> locations) =>
        "locations=" + string.Join(',', locations.Select(Uri.EscapeDataString));

    /// Entries of the JSON array; empty on anything unparseable or odd.
    private static List<JsonElement> Entries(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // Clone is needed because the document is disposed when this method returns, and
            // clones stay valid after that. Array items that are not objects are dropped, and a
            // root that is not an array gives an empty list.
            return document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.Object)
                    .Select(e => e.Clone())
                    .ToList()
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// An empty string counts as absent, just like a missing field or a value that is not a string.
    /// </summary>
    private static string? Text(JsonElement entry, string field) =>
        entry.TryGetProperty(field, out JsonElement value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString() is { Length: > 0 } text
                ? text
                : null
            : null;

    private static string? Market(JsonElement entry, string field, IReadOnlyList<string> locations)
    {
        if (Text(entry, field) is not { } name)
            return null;
        // Returns the list's own spelling, so "fort sterling" becomes "Fort Sterling". A name not
        // in the list gives null and the entry is skipped.
        return locations.FirstOrDefault(city =>
            string.Equals(city, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A non-integer number such as 2.5 fails TryGetInt32 and yields null.
    /// </summary>
    private static int? Quality(JsonElement entry) =>
        entry.TryGetProperty("quality", out JsonElement value) &&
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int quality) &&
        Qualities.Contains(quality)
            ? quality
            : null;

    /// One price of the flat endpoint — null when the city has no such order.
    private static MarketOffer? Offer(JsonElement entry, string field)
    {
        if (!entry.TryGetProperty(field, out JsonElement price) || price.ValueKind != JsonValueKind.Number ||
            !price.TryGetDouble(out double silver) || silver <= 0)
            return null;
        // A missing or never-reported date still keeps the offer, with MinValue as its date.
        return new MarketOffer(silver, Date(entry, field + "_date") ?? DateTimeOffset.MinValue);
    }

    /// 0001-01-01 means "never reported", which is null here.
    private static DateTimeOffset? Date(JsonElement entry, string field) =>
        Text(entry, field) is { } text &&
        DateTimeOffset.TryParse(
            text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
            out DateTimeOffset date) &&
        date.Year > 1
            ? date
            : null;
}
