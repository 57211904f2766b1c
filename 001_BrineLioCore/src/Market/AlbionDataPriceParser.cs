using System.Globalization;
using System.Text.Json;
using BrineLio.Core.Settings;

namespace BrineLio.Core.Market;

/// Builds and parses the /prices endpoint of albion-data.com.
public static class AlbionDataPriceParser
{
    /// <summary>
    /// Callers split longer item lists into batches of this size.
    /// </summary>
    public const int MaxItemsPerRequest = 100;

    /// One request for many items in the configured cities, flat prices only.
    public static Uri RequestUri(string apiHost, IEnumerable<string> uniqueNames) =>
        new(
            $"https://{apiHost}/api/v2/stats/prices/" +
            $"{string.Join(',', uniqueNames.Select(Uri.EscapeDataString))}.json" +
            $"?locations={string.Join(',', MarketSettings.Cities.Select(Uri.EscapeDataString))}" +
            "&qualities=1");

    /// One price per item. When a city is given, only its prices count directly; items it
    /// lacks get an estimate averaged from the other configured cities.
    public static Dictionary<string, MarketPrice> Parse(string json, string? city = null)
    {
        Dictionary<string, MarketPrice> prices = new(StringComparer.Ordinal);
        Dictionary<string, List<MarketPrice>> offers = new(StringComparer.Ordinal);

        JsonDocument document;
        // Parsing is done outside the using so malformed JSON can return the empty map.
        try { document = JsonDocument.Parse(json); }
        catch (JsonException) { return prices; }
        using JsonDocument owned = document;

        if (document.RootElement.ValueKind != JsonValueKind.Array)
            return prices;

        foreach (JsonElement entry in document.RootElement.EnumerateArray())
        {
            // GetString throws if item_id is present but is neither a string nor null.
            if (!entry.TryGetProperty("item_id", out JsonElement item) ||
                item.GetString() is not { } name)
                continue;

            // The lowest sell order is preferred; the highest buy order is used only when there is
            // no sell price.
            MarketPrice? price = Price(entry, "sell_price_min") ?? Price(entry, "buy_price_max");
            if (price is null)
                continue;

            // With a missing city, or no wanted city, the entry counts directly. With several such
            // entries the last one wins.
            string? entryCity = entry.TryGetProperty("city", out JsonElement element) &&
                                element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : null;

            // A price in the wanted city counts directly; one in another configured city is
            // only kept as a fallback offer.
            if (entryCity is null || city is null ||
                string.Equals(entryCity, city, StringComparison.OrdinalIgnoreCase))
                prices[name] = price;
            else if (MarketSettings.Cities.Contains(entryCity,
                         StringComparer.OrdinalIgnoreCase))
                (offers.TryGetValue(name, out List<MarketPrice>? list)
                    ? list
                    : offers[name] = []).Add(price);
        }

        // An estimate is made only for items with no direct price. For example, offers of 100 and
        // 140 silver give 120, dated by the newest offer.
        foreach ((string name, List<MarketPrice> cityOffers) in offers)
        {
            if (!prices.ContainsKey(name))
                prices[name] = new MarketPrice(
                    cityOffers.Average(p => p.Silver),
                    cityOffers.Max(p => p.Date),
                    IsEstimate: true);
        }
        return prices;
    }

    /// 0 silver counts as no price; a missing or unreadable date becomes DateTimeOffset.MinValue.
    private static MarketPrice? Price(JsonElement entry, string field)
    {
        if (!entry.TryGetProperty(field, out JsonElement element) ||
            !element.TryGetDouble(out double silver) || silver <= 0)
            return null;

        // Unlike the market parser, a 0001-01-01 date is kept as is, and it equals MinValue
        // anyway.
        DateTimeOffset date = entry.TryGetProperty(field + "_date", out JsonElement d) &&
                              DateTimeOffset.TryParse(
                                  d.GetString(), CultureInfo.InvariantCulture,
                                  DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed)
            ? parsed
            : DateTimeOffset.MinValue;

        return new MarketPrice(silver, date);
    }
}
