/*
 * Tests three kinds of market flip built from one shared scan of quotes and history: buying in a
 * city and selling to the Black Market, enchanting a blank with runes and souls, and rerolling a
 * sword's quality. Each kind builds offers from the scan and ranks them through Top with a filter,
 * the current time, a premium flag and a sort. Upgrade and reroll rankings also take a sales rate
 * per offer from the caller. The last tests cover each cut the filter makes and how result pages
 * are clamped.
 */
using BrineLio.Core.Items;
using BrineLio.Core.Market;
using BrineLio.Core.Settings;
using static BrineLio.Tests.MarketJson;

namespace BrineLio.Tests;

public class FlipTests
{
    // Martlock sells swords of three qualities, runes, souls and a cape; the Black Market buys swords at every quality,
    // enchanted swords and the cape; a bag is sold in Lymhurst only. The quality-3 sword sold 7 a day lately.
    static readonly IReadOnlyList<BlackMarketItemScan> Scan = BlackMarketScan.Items(Array(
        Quote("T4_MAIN_SWORD", "Martlock", sell: 5000), Quote("T4_MAIN_SWORD", "Martlock", sell: 9000, quality: 2),
        Quote("T4_MAIN_SWORD", "Martlock", sell: 20000, quality: 3), Quote("T4_MAIN_SWORD", "Black Market", buy: 10000),
        Quote("T4_MAIN_SWORD", "Black Market", buy: 12000, quality: 2), Quote("T4_MAIN_SWORD", "Black Market", buy: 30000, quality: 3),
        Quote("T4_MAIN_SWORD", "Black Market", buy: 32000, quality: 4), Quote("T4_MAIN_SWORD", "Black Market", buy: 40000, quality: 5),
        Quote("T4_MAIN_SWORD@1", "Black Market", buy: 15000), Quote("T4_MAIN_SWORD@2", "Black Market", buy: 25000),
        Quote("T4_RUNE", "Martlock", sell: 100), Quote("T4_SOUL", "Martlock", sell: 200),
        Quote("T4_CAPE", "Martlock", sell: 1000), Quote("T4_CAPE", "Black Market", buy: 3000),
        Quote("T4_BAG", "Lymhurst", sell: 500), Quote("T4_BAG", "Black Market", buy: 10000)),
        Array(History("T4_MAIN_SWORD", "Black Market", 3, (0, 50), (1, 7), (2, 7))));

    /// <summary>
    /// MinProfit 1000 still lets the quality-1 and quality-2 sword flips (4600 and 2520) through,
    /// so only the best-of-each-item rule removes them.
    /// </summary>
    static readonly BlackMarketSettings Settings = new() { MinEnchantment = 0, MinProfit = 1000 };
    /// <summary>
    /// The one-a-day minimum can only be met by an item with history, and the scan holds history
    /// for the sword alone.
    /// </summary>
    static readonly BlackMarketFilter Selling = (Settings with { MinSalesPerDay = 1 }).ToFilter();

    [Fact]
    public void Black_market_flips_rank_the_best_of_each_item_bought_in_the_city()
    {
        // The bag is missing even though 10000 * 0.96 - 500 would net 9100, because it is sold in
        // Lymhurst only.
        var top = BlackMarketScan.Top(Scan, Settings.ToFilter(), Now, premium: true, MarketSort.Silver);
        // Sword: 30000 * 0.96 - 20000 = 8800 beats 4600 and 2520; cape: 3000 * 0.96 - 1000 = 1880, a larger share.
        Assert.Equal([("T4_MAIN_SWORD", 3, 3, 8800d), ("T4_CAPE", 1, 1, 1880d)],
            top.Select(p => (p.Offer.UniqueName, p.Offer.Quality, p.Offer.BlackMarketQuality, Math.Round(p.Offer.Profit(true), 6))));
        Assert.Equal(new SalesRate(2, SalesTrend.Up), top[0].Sales);  // 14 over 7 days, all in the later half
        // The cape's 1880 on a 1000 outlay is a larger share than the sword's 8800 on 20000, so it
        // ranks first by share.
        Assert.Equal(["T4_CAPE", "T4_MAIN_SWORD"], BlackMarketScan.Top(Scan, Settings.ToFilter(), Now, true, MarketSort.Share).Select(p => p.Offer.UniqueName));
        // With a one-a-day minimum the cape, which has no history, drops out, and the sword's 2 a
        // day passes.
        Assert.Equal(["T4_MAIN_SWORD"], BlackMarketScan.Top(Scan, Selling, Now, true, MarketSort.Silver).Select(p => p.Offer.UniqueName));
        // Two results at one a page: the requested page 5 clamps to page 2 of 2, skipping 1 and
        // taking 1.
        Assert.Equal(new ResultPage(2, 2, 1, 1, 2), ResultPage.Of(top.Count, 5, 1));
    }

    [Fact]
    public void Upgrade_flips_enchant_a_blank_step_by_step_with_materials_bought_beside_it()
    {
        var offers = UpgradeFlip.Offers(Scan, "Martlock", RecipeCatalog.Default, Now.AddDays(-1));
        Assert.Equal(6, offers.Count);  // three blanks, each to @1 and @2; no relic for @3
        // The @2 steps are given half a sale a day so that the one-a-day filter further down
        // rejects them.
        Func<UpgradeOffer, SalesRate> sales = o => new SalesRate(o.SaleName.EndsWith("@2") ? 0.5 : 3, SalesTrend.Flat);
        // The 5000 blank with 24 runes at 100 and 24 souls at 200, sold at 25000 less 4%; at @1, 15000 * 0.96 - 7400.
        var best = Assert.Single(UpgradeFlip.Top(offers, Settings.ToFilter(), Now, true, MarketSort.Silver, sales)).Offer;
        // Cost 12200 is the 5000 blank plus 24 runes at 100 and 24 souls at 200, and 25000 * 0.96
        // - 12200 = 11800.
        Assert.Equal(("T4_MAIN_SWORD@2", 1, 12200d, 11800d), (best.SaleName, best.Quality, best.Cost, Math.Round(best.Profit(true), 6)));
        var sold = Assert.Single(UpgradeFlip.Top(offers, Selling, Now, true, MarketSort.Silver, sales)).Offer;
        // Without the @2 step, the @1 sale wins: 15000 * 0.96 - (5000 + 2400 runes) = 7000.
        Assert.Equal(("T4_MAIN_SWORD@1", 1, 7000d), (sold.SaleName, sold.Quality, Math.Round(sold.Profit(true), 6)));
    }

    [Fact]
    public void Reroll_flips_roll_a_bought_sword_up_to_the_rung_that_sells_best()
    {
        // Orders less 4%: 9600, 11520, 28800, 30720, 38400. From 3 up selling wins; from 2 a roll (5.5 * 768, 30% stays) is
        // worth 23048, from 1 (4.4 * 768) 20919, both above selling there.
        var offers = RerollFlip.Offers(Scan, "Martlock", premium: true, RecipeCatalog.Default, Now.AddDays(-1));
        // Quality 3 already sells best where it stands, so only the swords bought at 1 and 2 get
        // offers, and both aim for 3.
        Assert.Equal([(1, 3), (2, 3)], offers.Select(o => (o.Quality, o.TargetQuality)));
        Assert.Equal((2.142857, 8206.628571, 30339.428571),
            (Math.Round(offers[0].ExpectedRerolls, 6), Math.Round(offers[0].ExpectedRerollCost, 6), Math.Round(offers[0].SalePrice, 6)));
        Func<RerollOffer, SalesRate> sales = o => new SalesRate(o.Quality == 1 ? 0.5 : 3, SalesTrend.Flat);
        var best = Assert.Single(RerollFlip.Top(offers, Settings.ToFilter(), Now, true, MarketSort.Silver, sales)).Offer;
        // The sale price of 30339.428571 less 4% is 29125.851429; taking away the 8206.628571 of
        // rolls and the 5000 paid for the sword leaves 15919.222857.
        Assert.Equal((1, 15919.222857), (best.Quality, Math.Round(best.Profit(true), 6)));
        var sold = Assert.Single(RerollFlip.Top(offers, Selling, Now, true, MarketSort.Silver, sales)).Offer;
        // The quality-1 offer sells only half a day, so under the one-a-day filter the offer
        // starting from quality 2 is left.
        Assert.Equal((2, 14048.228571), (sold.Quality, Math.Round(sold.Profit(true), 6)));
    }

    [Fact]
    public void A_flip_passes_only_fresh_in_its_tier_enchantment_category_and_budget_and_at_a_gain()
    {
        // A tier-5 @2 head piece bought at 1000 in Martlock, with a Black Market order of 2000.
        var offer = new BlackMarketOffer("T5_HEAD_PLATE_SET1@2", "Martlock", 1, 1000, Now, 1, 2000, Now);
        var filter = new BlackMarketFilter("Martlock", Categories: [EquipmentCategory.Head], Budget: 1000, MinProfit: -500);
        // Even at 24 hours old the offer passes the base filter.
        Assert.True(filter.Accepts(offer, Now.AddHours(24), premium: true));
        // At two hours old each changed filter rejects it: enchantment below 3, tier above 4,
        // armor only, a budget under the 1000 price, or a one-hour freshness limit.
        Assert.All(new[] { filter with { MinEnchantment = 3 }, filter with { MaxTier = 4 }, filter with { Categories = [EquipmentCategory.Armor] },
                           filter with { Budget = 999 }, filter with { MaxAge = TimeSpan.FromHours(1) } },
            f => Assert.False(f.Accepts(offer, Now.AddHours(2), true)));
        // A 1000 order nets 960, a loss of 40, which stays above the -500 floor and is still
        // rejected.
        Assert.False(filter.Accepts(offer with { BlackMarketPrice = 1000 }, Now, true));  // a loss never passes
    }

    [Fact]
    public void A_page_is_clamped_onto_the_pages_there_are()
    {
        // The fields read page, page count, skip, take and total: page 99 of 21 results at 10 a
        // page clamps to 3, skipping 20 to take the last 1.
        Assert.Equal(new ResultPage(3, 3, 20, 1, 21), ResultPage.Of(21, 99, 10));
        // A negative page clamps to the first page, which takes a full 10.
        Assert.Equal(new ResultPage(1, 3, 0, 10, 21), ResultPage.Of(21, -4, 10));
        // No results still give one empty page.
        Assert.Equal(new ResultPage(1, 1, 0, 0, 0), ResultPage.Of(0, 2, 10));
        // A page size of zero is out of range and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => ResultPage.Of(5, 1, 0));
    }
}
