namespace BrineLio.Tests;

/// <summary>Answers of the market-data API, in the shape its parsers read, made for the tests.</summary>
static class MarketJson
{
    public static readonly DateTimeOffset Now = new(2025, 6, 10, 12, 0, 0, TimeSpan.Zero);

    /// <summary>One row of the prices answer; 0 is "no order". Dated an hour before <see cref="Now"/> unless said.</summary>
    public static string Quote(string item, string city, int sell = 0, int buy = 0, int quality = 1, double hoursAgo = 1)
    {
        var date = Now.AddHours(-hoursAgo).UtcDateTime.ToString("s");
        return $$"""{"item_id":"{{item}}","city":"{{city}}","quality":{{quality}},"sell_price_min":{{sell}},"sell_price_min_date":"{{date}}","buy_price_max":{{buy}},"buy_price_max_date":"{{date}}"}""";
    }

    /// <summary>One entry of the history answer: items sold per day, counted back from today (0 is today).</summary>
    public static string History(string item, string location, int quality, params (int DaysAgo, int Count)[] days) =>
        $$"""{"item_id":"{{item}}","location":"{{location}}","quality":{{quality}},"data":[{{string.Join(',', days.Select(d =>
            $$"""{"timestamp":"{{Now.UtcDateTime.Date.AddDays(-d.DaysAgo):s}}","avg_price":100,"item_count":{{d.Count}}}"""))}}]}""";

    public static string Array(params string[] rows) => "[" + string.Join(',', rows) + "]";
}
