using BrineLio.Core.Crafting;
using BrineLio.Core.Items;
using BrineLio.Core.Market;
using BrineLio.Core.Settings;
using BrineLio.Protocol.Albion;
using static BrineLio.Tests.MarketJson;

namespace BrineLio.Tests;

public class CraftingTests
{
    static readonly RecipeCatalog Recipes = RecipeCatalog.Default;

    // Bars cheapest in Bridgewatch (a Black Market "sell" is never bought), a sword and a soup to sell in Martlock.
    static readonly string RankQuotes = Array(
        Quote("T4_METALBAR", "Martlock", sell: 120), Quote("T4_METALBAR", "Bridgewatch", sell: 100), Quote("T4_METALBAR", "Black Market", sell: 10),
        Quote("T4_LEATHER", "Martlock", sell: 50), Quote("T4_FARM_CARROT", "Martlock", sell: 10),
        Quote("T4_MAIN_SWORD", "Martlock", sell: 3000), Quote("T4_MAIN_SWORD", "Black Market", buy: 2500),
        Quote("T4_MEAL_SOUP", "Martlock", sell: 40));

    // Today's sales are left out of the rate.
    static readonly string RankHistory = Array(
        History("T4_MAIN_SWORD", "Martlock", 1, (0, 100), (1, 4), (2, 2)), History("T4_MEAL_SOUP", "Martlock", 1, (1, 200)));

    // Lymhurst: bars cheaper in Bridgewatch but no transport; a sword sold to the Black Market, a potion, a soup, farm goods.
    static readonly IReadOnlyDictionary<string, IReadOnlyList<MarketQuote>> LymhurstQuotes = CraftScan.QuotesByItem(CraftScan.Items(Array(
        Quote("T4_METALBAR", "Lymhurst", sell: 100), Quote("T4_METALBAR", "Bridgewatch", sell: 50), Quote("T4_LEATHER", "Lymhurst", sell: 50),
        Quote("T4_MAIN_SWORD", "Lymhurst", sell: 2600, buy: 2000), Quote("T4_MAIN_SWORD", "Black Market", buy: 2500),
        Quote("T4_FARM_HERB", "Lymhurst", sell: 20), Quote("T4_POTION_HEAL", "Lymhurst", buy: 200),
        Quote("T4_FARM_CARROT", "Lymhurst", sell: 100), Quote("T4_MEAL_SOUP", "Lymhurst", buy: 40),
        Quote("T4_FARM_GOAT", "Lymhurst", buy: 1000)), "[]"));

    // Focus, no premium (8% tax), instant sales, station fee 10, sword spec level 10.
    static readonly CraftSettings Focused = new("Lymhurst", Now.AddDays(-1), UseFocus: true, StationFee: 10, Premium: false, SpecLevel: 10);

    static CraftResult Craft(string name, CraftSettings? settings = null) =>
        CraftCalculator.Calculate(name, Recipes, LymhurstQuotes, settings ?? Focused)!;

    static IEnumerable<string> Names(IEnumerable<CraftPick> picks) => picks.Select(p => p.Result.UniqueName);

    [Fact]
    public void A_craft_ranking_prices_the_answers_and_ranks_by_profit_per_day()
    {
        var names = CraftScan.ItemsToScan(Recipes.UniqueNames, Recipes);
        Assert.Equal(Recipes.UniqueNames, names);
        Assert.Equal(["T4_MEAL_SOUP", "T4_FARM_CARROT"], CraftScan.ItemsToScan(["T4_MEAL_SOUP", "T2_MEAL_SOUP", "T4_MEAL_SOUP"], Recipes));
        const string Markets = "?locations=Bridgewatch,Brecilien,Fort%20Sterling,Lymhurst,Martlock,Thetford,Black%20Market";
        Assert.StartsWith("https://api.test/api/v2/stats/prices/T4_ORE,T4_FIBER,", CraftScan.QuotesUri("api.test", names).AbsoluteUri);
        Assert.EndsWith(".json" + Markets + "&qualities=1,2,3,4,5", CraftScan.QuotesUri("api.test", names).AbsoluteUri);
        Assert.StartsWith("https://api.test/api/v2/stats/history/T4_ORE,", CraftScan.HistoryUri("api.test", names).AbsoluteUri);
        Assert.EndsWith(".json" + Markets + "&qualities=1&time-scale=24", CraftScan.HistoryUri("api.test", names).AbsoluteUri);

        // Leather was seen in the game at 40, after the answer's 50.
        var seen = new SeenPrices();
        seen.Apply(new ZoneEntered(Now, "3004"));
        seen.Apply(new MarketOrdersReceived(Now, [new MarketOrder(1, "T4_LEATHER", 1, 0, 400_000, 5, false, null, null)]));
        var scan = CraftScan.Items(RankQuotes, RankHistory, seen.Merge);
        var tab = new CraftTabSettings();  // Martlock, listed sales, transport, sorted by profit per day
        var top = CraftScan.Top(scan, Recipes, tab.ToCalculator(Now, premium: true), tab.ToFilter(), tab.Sort, Now);

        // Soup: 16 carrots at 10, 1 - 1/1.18 returned, for 10 soups listed at 40 (4% tax, 2.5% fee): 23.84 an item, 200 a day.
        Assert.Equal(["T4_MEAL_SOUP", "T4_MAIN_SWORD"], Names(top));
        Assert.Equal(4768.135593, top[0].ProfitPerDay, 6);
        // Sword: 16 bars at 100 and 8 leathers at 40 make 1920, 1627.12 after returns; listed at 3000 it nets 2805,
        // the Black Market order 2400; (4 + 2) / 2 sold a day.
        var sword = top[1].Result;
        Assert.Equal(1627.118644, sword.MaterialCost, 6);
        Assert.Equal((2805, 2400), (Math.Round(sword.CitySale!.Value, 6), Math.Round(sword.BlackMarketSale!.Value, 6)));
        Assert.Equal(1177.881356, sword.ProfitPerItem, 6);
        Assert.Equal(3, top[1].CitySales.PerDay);
        Assert.Equal(3533.644068, top[1].ProfitPerDay, 6);
        // Lymhurst's sword bonus returns 1 - 1/1.33: 2805 - 1920 / 1.33.
        Assert.Equal(("Lymhurst", 1361.390977), (sword.BestCity, Math.Round(sword.BestCityProfitPerItem, 6)));
    }

    [Fact]
    public void Only_scopes_the_ranking_and_lifts_its_cuts_while_a_category_narrows_equipment_alone()
    {
        var scan = CraftScan.Items(RankQuotes, RankHistory);
        var tab = new CraftTabSettings { EquipmentCategory = "mace" };
        var settings = tab.ToCalculator(Now, premium: true);
        Assert.Equal(["T4_MEAL_SOUP"], Names(CraftScan.Top(scan, Recipes, settings, tab.ToFilter(), CraftSort.Profit, Now)));
        var sword = tab with { EquipmentCategory = "sword" };
        Assert.Equal(["T4_MAIN_SWORD", "T4_MEAL_SOUP"], Names(CraftScan.Top(scan, Recipes, settings, sword.ToFilter(), CraftSort.Profit, Now)));
        var dear = tab with { MinProfit = 1e9 };
        Assert.Empty(CraftScan.Top(scan, Recipes, settings, dear.ToFilter(), CraftSort.Profit, Now));
        Assert.Equal(["T4_MAIN_SWORD"], Names(CraftScan.Top(scan, Recipes, settings, dear.ToFilter(["T4_MAIN_SWORD"]), CraftSort.Profit, Now)));
    }

    [Fact]
    public void One_craft_costs_its_materials_less_returns_and_sells_where_it_pays_most()
    {
        var sword = Craft("T4_MAIN_SWORD");
        // Focus 0.59, Lymhurst 0.18, its sword bonus 0.15: 1 - 1/1.92 of 16 bars at 100 and 8 leathers at 50 come back.
        Assert.Equal(0.479167, sword.ReturnRate, 6);
        Assert.Equal(1041.666667, sword.MaterialCost, 6);
        Assert.Equal(8.64, sword.StationFee, 6);  // 10% of 9/80 of the item value 768
        Assert.Equal((1840, 2300, CraftSaleSite.BlackMarket), (Math.Round(sword.CitySale!.Value, 6), Math.Round(sword.BlackMarketSale!.Value, 6), sword.SoldAt));
        Assert.Equal(1249.693333, sword.ProfitPerCraft, 6);
        // Without focus 2000 / 1.33 would go: focus saves 462.09 for 540 / 1.00695555^25 focus at spec level 10.
        Assert.Equal(462.092732, sword.FocusGainPerCraft, 6);
        Assert.Equal(454.084064, sword.FocusCost!.Value, 6);
        Assert.Equal(1.017637, sword.SilverPerFocus!.Value, 6);

        // 24 herbs at 20 make 5 potions, 1 - 1/1.77 returned, plus a fee of 1.08; each sold at 200 less 8%.
        var potion = Craft("T4_POTION_HEAL");
        Assert.Equal((CraftFamily.Alchemy, null), (potion.Family, potion.BlackMarketSale));
        Assert.Equal(647.733559, potion.ProfitPerCraft, 6);
    }

    [Fact]
    public void Transport_buys_the_cheapest_fresh_city_offer_and_only_an_unreturned_material_may_fall_back()
    {
        var quotes = CraftScan.QuotesByItem(CraftScan.Items(Array(
            Quote("T4_METALBAR", "Bridgewatch", sell: 50), Quote("T4_METALBAR", "Lymhurst", sell: 100), Quote("T4_METALBAR", "Black Market", sell: 10),
            Quote("T4_LEATHER", "Lymhurst", sell: 50), Quote("T4_LEATHER", "Thetford", sell: 30, hoursAgo: 72),
            Quote("T4_ARTEFACT_2H_CLAYMORE", "Martlock", sell: 1000, hoursAgo: 120), Quote("T4_2H_CLAYMORE", "Black Market", buy: 5000)), "[]"));
        var settings = new CraftSettings("Lymhurst", Now.AddDays(-1), Transport: true);
        var claymore = CraftCalculator.Calculate("T4_2H_CLAYMORE", Recipes, quotes, settings)!;
        Assert.Equal([("T4_METALBAR", "Bridgewatch", false), ("T4_LEATHER", "Lymhurst", false), ("T4_ARTEFACT_2H_CLAYMORE", "", true)],
            claymore.Ingredients.Select(i => (i.UniqueName, i.City, i.Approximate)));
        // 20 bars at 50 and 12 leathers at 50, 1 - 1/1.33 returned, and the hilt's 1000 never returned.
        Assert.Equal(2203.007519, claymore.MaterialCost, 6);
        // Bridgewatch has no leather, and a returned material must be bought fresh there.
        Assert.Null(CraftCalculator.Calculate("T4_2H_CLAYMORE", Recipes, quotes, settings with { City = "Bridgewatch", Transport = false }));
    }

    [Fact]
    public void A_focus_plan_spends_on_the_best_silver_per_focus_first_within_plots_sales_and_focus()
    {
        var farm = FarmCatalog.Default.Options(LymhurstQuotes, Focused);
        // Nine yields a use, with the bonus: carrots and herbs at their sell offer, goats at their buy order less 8%.
        Assert.Equal([450d, 90d, 2070d], farm.Select(o => Math.Round(o.ProfitPerUse, 6)));
        var sword = new CraftPick(Craft("T4_MAIN_SWORD"), default, new SalesRate(3, SalesTrend.Flat));
        var levels = new Dictionary<string, int> { ["sword"] = 10, ["smith"] = 10, ["crops"] = 20 };
        var plan = FocusPlanner.Plan([sword], FocusSpecs.Default, levels, 1000, farm, cropPlots: 2, animalPlots: 1);
        // Goat 2070 for 240 focus, carrots 450 for 120 / 2^0.5, herbs left without a plot, the sword's 462.09 for 540 / 2^0.28;
        // after 1 goat and 2 carrots, 590.29 focus pays for 1 sword of the 3 sold a day.
        Assert.Equal([("T4_FARM_GOAT", 1), ("T4_FARM_CARROT", 2), ("T4_MAIN_SWORD", 1)], plan.Steps.Select(s => (s.UniqueName, s.Count)));
        Assert.Equal(854.444777, plan.FocusUsed, 6);
        Assert.Equal(3432.092732, plan.Profit, 6);
        Assert.Equal(4219.693333, plan.TotalProfit, 6);
        // With focus to spare, crafts stop at the batches sold a day, and none run below one batch.
        Assert.Equal(3, FocusPlanner.Plan([sword], FocusSpecs.Default, levels, 1e6).Steps.Single().Count);
        Assert.Empty(FocusPlanner.Plan([sword with { BlackMarketSales = new SalesRate(0.5, SalesTrend.Flat) }], FocusSpecs.Default, levels, 1e6).Steps);
    }

    [Fact]
    public void A_spec_plan_sells_while_sales_last_then_studies_and_carries_fame_over()
    {
        var node = SpecFameCatalog.Default.Find("sword")!;
        var sword = new CraftPick(Craft("T4_MAIN_SWORD"), new SalesRate(5, SalesTrend.Flat), new SalesRate(2, SalesTrend.Flat));
        var soup = new CraftPick(Craft("T4_MEAL_SOUP"), new SalesRate(25, SalesTrend.Flat), default);
        // 16 bars and 8 leathers of 22.5 fame, 1.5 with premium: 810 a craft; studying 4.025 times that. Selling to the
        // Black Market at 2300 gains 1249.69 a craft, 2 crafts a day; studying costs the 1050.31 a craft takes.
        var ranked = Assert.Single(SpecLeveling.Rank(node, [sword, soup], Recipes, premium: true));
        Assert.Equal((SpecUse.Sell, 810, 2, CraftSaleSite.BlackMarket), (ranked.Use, ranked.FamePerCraft, ranked.MaxCrafts, ranked.SoldAt));
        // Levels need 250, 300, 350, 400, 450: 2 sold crafts reach level 4, one study the last.
        var plan = SpecLeveling.Plan(node, 0, 5, [sword], Recipes, premium: true);
        Assert.Equal([(0, 4, SpecUse.Sell, 2), (4, 5, SpecUse.Study, 1)], plan.Steps.Select(s => (s.FromLevel, s.ToLevel, s.Option.Use, s.Crafts)));
        Assert.Equal((1750, (int?)null), (plan.FameNeeded, plan.StuckAtLevel));
        Assert.Equal(-1449.08, plan.Cost, 6);
    }

    [Fact]
    public void A_spec_plan_gets_stuck_where_sales_run_out_unless_crafts_per_item_are_set()
    {
        // Soup: 16 carrots of 2 fame, no premium, 32 a craft; 25 sold a day at 10 a craft allow 2 crafts, and food cannot be studied.
        var node = SpecFameCatalog.Default.Find("food")!;
        var soup = new CraftPick(Craft("T4_MEAL_SOUP"), new SalesRate(25, SalesTrend.Flat), default);
        var plan = SpecLeveling.Plan(node, 0, 2, [soup], Recipes, premium: false);
        Assert.Equal((550, 0), (plan.FameNeeded, plan.StuckAtLevel));
        Assert.Equal(2, plan.Steps.Single().Crafts);
        var held = SpecLeveling.Plan(node, 0, 1, [soup], Recipes, premium: false, maxCraftsPerItem: 8);
        Assert.Equal((8, (int?)null), (held.Crafts, held.StuckAtLevel));
    }

    [Fact]
    public void Announced_festivities_become_the_day_bonuses_the_craft_settings_apply()
    {
        var watch = new FestivityWatch();
        var until = Now.AddHours(5);
        watch.Apply(new FestivitiesUpdated(Now.AddHours(-1), [
            new Festivity(1, "sword", "FESTIVAL_BLADES", Now.AddHours(-2), until),
            new Festivity(1, "food", "FESTIVAL_HARVEST", Now.AddHours(-2), until.AddDays(1)),
            new Festivity(1, "bow", "FESTIVAL_UNKNOWN", Now.AddHours(-2), Now.AddHours(1)),
            new Festivity(1, "potion", "FESTIVAL_BREWERS", Now.AddHours(1), Now.AddHours(2))]));
        var game = watch.Current(Now)!;
        Assert.Equal([new DailyCraftBonus("sword", 0.10), new("food", 0.20)], game.Bonuses);
        Assert.Equal((until, Now.AddHours(-1)), (game.Until, game.ReceivedAt));

        var tab = new CraftTabSettings { City = "Lymhurst", DailyBonuses = game.Bonuses, DailyBonusesUntil = game.Until };
        Assert.Equal(game.Bonuses, tab.CurrentDailyBonuses(Now));
        // Lymhurst 0.18, its sword bonus 0.15 and the festivity's 0.10: 1 - 1/1.43.
        Assert.Equal(0.300699, tab.ToCalculator(Now, premium: true).ReturnRate("Lymhurst", "sword", false), 6);
        Assert.Empty(tab.CurrentDailyBonuses(until));
    }

    [Fact]
    public void Chosen_bonuses_hold_until_the_next_ten_o_clock_reset_and_add_up_per_category()
    {
        var reset = new DateTimeOffset(2025, 6, 10, 10, 0, 0, TimeSpan.Zero);
        Assert.Equal(reset, DailyCraftBonuses.DayStart(reset));
        Assert.Equal(reset.AddDays(-1), DailyCraftBonuses.DayStart(new DateTimeOffset(2025, 6, 10, 11, 30, 0, TimeSpan.FromHours(2))));
        List<DailyCraftBonus> chosen = [new("ore", 0.10), new("ore", 0.15), new("wood", 0.20)];
        Assert.Equal(chosen, DailyCraftBonuses.Current(chosen, reset, reset.AddHours(23.9)));
        Assert.Empty(DailyCraftBonuses.Current(chosen, reset.AddMinutes(-1), reset.AddHours(1)));
        Assert.Empty(DailyCraftBonuses.Current(chosen, reset, reset.AddDays(1)));
        Assert.Equal(0.25, DailyCraftBonuses.For(chosen, "ore"), 9);
    }
}
