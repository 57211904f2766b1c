/*
 * Tests for market pricing. They cover ranking the trades that pay after tax, finding one item's
 * best buy and sell pair and reading its history, building the price book from the home city with
 * estimates elsewhere, and merging order prices seen in the game.
 */
using BrineLio.Core.Market;
using BrineLio.Protocol.Albion;
using static BrineLio.Tests.MarketJson;

namespace BrineLio.Tests;

public class MarketTests
{
    // The bag: bought at 1000 in Martlock, a 1200 order in Lymhurst, listed at 1300 in Thetford; a 900 offer a month old.
    static readonly string Quotes = Array(
        Quote("T4_BAG", "martlock", sell: 1000), Quote("T4_BAG", "Lymhurst", buy: 1200), Quote("T4_BAG", "Thetford", sell: 1300),
        Quote("T4_BAG", "Bridgewatch", sell: 900, hoursAgo: 31 * 24), Quote("T4_BAG", "Caerleon", sell: 10), Quote("T4_BAG", "Black Market", buy: 9000),
        Quote("T4_CAPE", "Bridgewatch", sell: 100), Quote("T4_CAPE", "Fort Sterling", buy: 130),
        Quote("T4_MAIN_SWORD", "Martlock", sell: 500), Quote("T4_MAIN_SWORD", "Lymhurst", buy: 510),
        Quote("T4_MAIN_SWORD", "Martlock", sell: 400, quality: 2), Quote("T4_CAPE", "Martlock", sell: 200, buy: 150, quality: 2));

    /// <summary>
    /// The order stores the price multiplied by 10 000, so tests can write plain silver.
    /// </summary>
    static MarketOrder Order(string item, long silver, bool buy = false, string? location = null) =>
        new(1, item, 1, 0, silver * 10_000, 1, buy, location, null);

    [Fact]
    public void The_overview_ranks_the_trades_that_pay_after_tax()
    {
        var opportunities = MarketScan.Opportunities(AlbionDataMarketParser.ParseQuotes(Quotes), Now);
        // The lowercase `martlock` quote comes out as `Martlock`. The month-old 900 offer and the
        // Caerleon and Black Market quotes are not used for the bag.
        Assert.Equal(new MarketOpportunity("T4_BAG", 1, "Martlock", 1000, "Lymhurst", 1200), opportunities.Single(o => o.UniqueName == "T4_BAG"));
        Assert.Equal(3, opportunities.Count);  // no order for the quality-2 sword, none above the quality-2 cape's offer
        // Bag 1200 * 0.96 - 1000 = 152, cape 130 * 0.96 - 100 = 24.8 (a share of 0.248), sword 510 * 0.96 below its 500.
        Assert.Equal(["T4_BAG", "T4_CAPE"], MarketScan.Top(opportunities, premium: true, MarketSort.Silver).Select(o => o.UniqueName));
        Assert.Equal(["T4_CAPE", "T4_BAG"], MarketScan.Top(opportunities, premium: true, MarketSort.Share).Select(o => o.UniqueName));
        Assert.Equal(["T4_BAG"], MarketScan.Top(opportunities, premium: false, MarketSort.Silver, 1).Select(o => o.UniqueName));
        // Without premium the tax is 8%: 1200 × 0.92 − 1000 = 104.
        Assert.Equal(104, MarketScan.Top(opportunities, premium: false, MarketSort.Silver)[0].Margin(false), 6);
    }

    [Fact]
    public void One_item_gets_its_best_deal_and_its_history()
    {
        var bag = AlbionDataMarketParser.ParseQuotes(Quotes).Where(q => q.UniqueName == "T4_BAG");
        // Listing at 1300 less 4% and 2.5% beats the 1200 order: 215.5 against 152.
        var deal = MarketAnalysis.BestDeal(bag, Now, premium: true)!;
        Assert.Equal(("Martlock", 1000, "Thetford", 1300, MarketSellMode.Listing), (deal.BuyCity, deal.BuyPrice, deal.SellCity, deal.SellPrice, deal.Mode));
        // 1300 × (1 − 0.04 − 0.025) = 1215.5, less the 1000 buy, gives 215.5. Its share of the buy
        // price is 0.2155.
        Assert.Equal((215.5, 0.2155), (Math.Round(deal.Margin, 6), Math.Round(deal.MarginShare, 6)));
        var instant = MarketAnalysis.BestDeal(bag, Now, true, instantOnly: true)!;
        Assert.Equal(("Lymhurst", 152, MarketSellMode.Instant), (instant.SellCity, Math.Round(instant.Margin, 6), instant.Mode));

        // The history request names six cities, leaving out Caerleon and the Black Market, and
        // asks for daily points.
        Assert.Equal("https://api.test/api/v2/stats/history/T4_BAG.json?locations=Bridgewatch,Brecilien,Fort%20Sterling,Lymhurst,Martlock,Thetford&qualities=2&time-scale=24",
            AlbionDataMarketParser.HistoryUri("api.test", "T4_BAG", 2).AbsoluteUri);
        var history = AlbionDataMarketParser.ParseHistory("""
            [{"item_id":"T4_BAG","location":"Martlock","quality":2,"data":[
              {"timestamp":"2025-06-09T00:00:00","avg_price":1100,"item_count":5},{"timestamp":"2025-06-08T00:00:00","avg_price":0,"item_count":9},
              {"timestamp":"2025-06-06T00:00:00","avg_price":950},{"timestamp":"2025-06-07T00:00:00","avg_price":1000,"item_count":2},
              {"timestamp":"2025-06-05T00:00:00","avg_price":900,"item_count":null}]},
             {"item_id":"T4_BAG","location":"Black Market","quality":2,"data":[]},{"item_id":"T4_BAG","location":"Lymhurst","quality":2},
             {"item_id":"T4_BAG","location":"Thetford","quality":"2","data":[{"timestamp":"2025-06-09T00:00:00","avg_price":1}]}]
            """);
        // Only the Martlock entry survives. The Black Market entry, the entry without data and the
        // entry with a string quality are dropped.
        var days = Assert.Single(history).Days;
        // Days come back sorted by date. The zero-price day is dropped, and a missing or null
        // count reads as 0.
        Assert.Equal([(5, 900d, 0), (6, 950d, 0), (7, 1000d, 2), (9, 1100d, 5)], days.Select(d => (d.Date.Day, d.AveragePrice, d.Count)));
    }

    [Fact]
    public void The_price_book_takes_the_city_price_an_estimate_elsewhere_and_what_the_game_showed()
    {
        // Unlike the history request, the prices request includes Caerleon.
        Assert.Equal("https://api.test/api/v2/stats/prices/T4_BAG,T4_CAPE.json?locations=Bridgewatch,Brecilien,Caerleon,Fort%20Sterling,Lymhurst,Martlock,Thetford&qualities=1",
            AlbionDataPriceParser.RequestUri("api.test", ["T4_BAG", "T4_CAPE"]).AbsoluteUri);
        var prices = AlbionDataPriceParser.Parse(Array(
            Quote("T4_BAG", "Martlock", sell: 1000), Quote("T4_BAG", "Lymhurst", sell: 5000),
            Quote("T4_CAPE", "Lymhurst", sell: 100), Quote("T4_CAPE", "Thetford", sell: 140, hoursAgo: 3),
            Quote("T4_ORE", "Martlock", buy: 30, hoursAgo: -0.5), Quote("T4_HIDE", "Nowhere", sell: 10)), "Martlock");
        // With Martlock as home, the bag takes Martlock's 1000 and ignores Lymhurst's 5000.
        Assert.Equal(new MarketPrice(1000, Now.AddHours(-1)), prices["T4_BAG"]);
        // The cape has no Martlock price, so 120 is estimated from the other cities' 100 and 140
        // and dated by the newer of the two.
        Assert.Equal(new MarketPrice(120, Now.AddHours(-1), IsEstimate: true), prices["T4_CAPE"]);
        // A buy price alone is kept, even when it is dated half an hour after now. The quote from
        // an unknown city is dropped.
        Assert.Equal(new MarketPrice(30, Now.AddHours(0.5)), prices["T4_ORE"]);
        Assert.False(prices.ContainsKey("T4_HIDE"));

        // Seen in Martlock's market: capes at 90 and 95 (another quality) replace the estimate, a bag order the older price;
        // ore seen before its price does not.
        var seen = new SeenPrices();
        seen.Apply(new ZoneEntered(Now, "3008"));
        seen.Apply(new MarketOrdersReceived(Now, [Order("T4_CAPE", 90), Order("T4_CAPE", 95) with { Quality = 2 }, Order("T4_ORE", 25), Order("T4_BAG", 800, buy: true)]));
        seen.MergeInto(prices, "Martlock");
        var book = new PriceBook(prices);
        // The seen quality-1 cape at 90 replaces the estimate, and the quality-2 order at 95 is
        // ignored. The ore price of 30 stays, because it is dated after the order was seen.
        Assert.Equal((3, new MarketPrice(90, Now), 30d), (book.Count, book.Find("T4_CAPE"), book.Find("T4_ORE")!.Silver));
        // The bag's buy order at 800, seen now, beats the 1000 price from an hour earlier.
        Assert.Equal(new MarketPrice(800, Now), book.Find("T4_BAG"));
        Assert.Null(book.Find("T4_HIDE"));
    }

    [Fact]
    public void Seen_orders_count_only_in_a_market_city_and_widen_within_the_browsing_window()
    {
        var seen = new SeenPrices();
        var quote = new MarketQuote("T4_BAG", "Martlock", 1, new MarketOffer(1000, Now.AddHours(-1)), null);
        // Orders seen before any zone is entered, and those seen in zone `0201`, are not merged.
        seen.Apply(new MarketOrdersReceived(Now, [Order("T4_BAG", 10)]));
        seen.Apply(new ZoneEntered(Now, "0201"));
        seen.Apply(new MarketOrdersReceived(Now, [Order("T4_BAG", 20)]));
        seen.Apply(new ZoneEntered(Now, "3004"));
        // In zone `3004`, an order carrying its own location `1002` is skipped, leaving a sell of
        // 500 and a buy of 400.
        seen.Apply(new MarketOrdersReceived(Now, [Order("T4_BAG", 30, location: "1002"), Order("T4_BAG", 500), Order("T4_BAG", 400, buy: true)]));
        seen.Apply(new MarketOrdersReceived(Now.AddMinutes(5), [Order("T4_BAG", 600)]));
        // Five minutes later, within the same browsing window, the sell stays at the lower 500 but
        // takes the later time.
        Assert.Equal(quote with { Sell = new(500, Now.AddMinutes(5)), Buy = new(400, Now) }, seen.Merge([quote])[0]);
        seen.Apply(new MarketOrdersReceived(Now.AddMinutes(20), [Order("T4_BAG", 700)]));
        // By minute 20 a new window has started, so 700 replaces 500.
        Assert.Equal(new MarketOffer(700, Now.AddMinutes(20)), seen.Merge([quote])[0].Sell);
        var fresher = quote with { Sell = new(1000, Now.AddHours(1)) };
        // A quote dated after the seen orders keeps its own sell price.
        Assert.Equal(fresher.Sell, seen.Merge([fresher])[0].Sell);
    }
}
