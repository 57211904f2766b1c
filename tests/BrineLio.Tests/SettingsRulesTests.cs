/*
 * Checks the small rules behind the settings: which tab opens at launch, when a page tour is
 * offered, how overlay bounds are normalized, how tab settings turn into market filters and
 * calculator input, when announced daily craft bonuses still hold, and how settings without a
 * version number are read. The variants each case compares are built with with-expressions from
 * one base value.
 */
using BrineLio.Core.Crafting;
using BrineLio.Core.Market;
using BrineLio.Core.Onboarding;
using BrineLio.Core.Settings;

namespace BrineLio.Tests;

public class SettingsRulesTests
{
    [Fact]
    public void The_first_launch_opens_settings_and_later_ones_the_chosen_tab()
    {
        // The first launch wins over the chosen tab.
        Assert.Equal(StartTab.Settings, StartTabs.ToOpen(true, StartTab.Kills));
        Assert.Equal(StartTab.Kills, StartTabs.ToOpen(false, StartTab.Kills));
    }

    [Fact]
    public void A_page_tour_is_offered_once_after_the_intro_and_only_known_tabs_are_kept()
    {
        var tour = new TourSettings();
        // Nothing is offered before the intro is done.
        Assert.False(tour.ShouldOfferTab("Loot"));
        tour = tour with { IntroDone = true };
        Assert.True(tour.ShouldOfferTab("Loot"));

        var seen = tour.WithSeen("Loot");
        Assert.False(seen.ShouldOfferTab("Loot"));
        // WithSeen returns a new value and leaves the old one untouched.
        Assert.True(tour.ShouldOfferTab("Loot"));
        // Marking a tab that is already seen gives back the same instance.
        Assert.Same(seen, seen.WithSeen("Loot"));

        var read = SettingsSerializer.Deserialize("""{"tour":{"introDone":true,"seenTabs":["Loot","Bogus","Loot",3,"Kills"]}}""").Tour;
        // Reading drops the unknown name, the repeated Loot and the number, keeping the first-seen
        // order.
        Assert.Equal(["Loot", "Kills"], read.SeenTabs);
        Assert.All(read.SeenTabs, tab => Assert.Contains(tab, TourScript.Tabs));
    }

    [Fact]
    public void Overlay_bounds_fall_back_when_not_finite_and_clamp_otherwise()
    {
        var normal = new OverlaySettings
        {
            Left = double.NaN, Top = 12, GainsLeft = double.PositiveInfinity, Width = 50, GainsWidth = double.NaN, GatheringWidth = 5000,
            MaxRows = 0, GatheringTopCount = 99, BackgroundOpacity = double.NaN, Scale = 3,
        }.Normalize();
        // Non-finite positions become null, while a finite one is kept.
        Assert.Equal((null, 12, null), (normal.Left, normal.Top, normal.GainsLeft));
        // Width 50 rises to the lower bound 180 and 5000 is cut to 900, while the NaN width falls
        // back to 240.
        Assert.Equal((180, 240, 900), (normal.Width, normal.GainsWidth, normal.GatheringWidth));
        // MaxRows 0 rises to 1 and 99 falls to 20; the NaN opacity falls back to 0.82 and scale 3
        // is cut to 1.6.
        Assert.Equal((1, 20, 0.82, 1.6), (normal.MaxRows, normal.GatheringTopCount, normal.BackgroundOpacity, normal.Scale));
    }

    [Fact]
    public void Tab_settings_turn_into_the_filters_and_calculator_input()
    {
        List<EquipmentCategory> categories = [EquipmentCategory.Head];
        var market = new BlackMarketSettings { City = "Thetford", MaxAgeHours = 6, MinTier = 5, MaxTier = 7, MinEnchantment = 1, MaxEnchantment = 3,
            Categories = categories, Budget = 5000, MinProfit = 20, MinSalesPerDay = 2, SalesPeriodDays = 3 };
        // Hours and days become TimeSpans, and the minimum sales per day moves to the last
        // argument.
        Assert.Equal(new BlackMarketFilter("Thetford", TimeSpan.FromHours(6), 5, 7, 1, 3, categories, 5000, 20, 0, TimeSpan.FromDays(3), 2), market.ToFilter());

        var now = new DateTimeOffset(2026, 12, 1, 15, 0, 0, TimeSpan.Zero);
        List<DailyCraftBonus> bonuses = [new("ore", 0.10)];
        var craft = new CraftTabSettings { City = "Lymhurst", SalesPeriodDays = 14, UseFocus = true, StationFee = 300, SpecLevel = 40, Transport = false,
            EquipmentCategory = "cloth_armor", DailyBonuses = bonuses, DailyBonusesChosenAt = now.AddHours(-2) };
        var calculator = craft.ToCalculator(now, premium: false);
        // NotBefore is now minus the 14-day sales period, and Premium comes from the argument, not
        // from the settings.
        Assert.Equal(("Lymhurst", now.AddDays(-14), true, 300.0, false, MarketSellMode.Listing, false, 40),
            (calculator.City, calculator.NotBefore, calculator.UseFocus, calculator.StationFee, calculator.Premium, calculator.SellMode, calculator.Transport, calculator.SpecLevel));
        // Chosen two hours ago, after today's reset, the bonuses still hold.
        Assert.Equal(bonuses, calculator.DailyBonuses);
        var filter = craft.ToFilter(["T4_BAG"]);
        // The tiers stay at their defaults, 4 to 8; the item list becomes Only and the equipment
        // category the single category.
        Assert.Equal((4, 8, TimeSpan.FromDays(14), "T4_BAG", "cloth_armor"), (filter.MinTier, filter.MaxTier, filter.SalesPeriod, filter.Only!.Single(), filter.Categories!.Single()));
        // Without an equipment category there is no category filter at all.
        Assert.Null(new CraftTabSettings().ToFilter().Categories);

        // Chosen before today's reset, or the announced end passed: nothing holds.
        Assert.Empty((craft with { DailyBonusesChosenAt = now.AddHours(-6) }).CurrentDailyBonuses(now));
        // With no choice time, an announced end still ahead is enough.
        Assert.Equal(bonuses, (craft with { DailyBonusesChosenAt = null, DailyBonusesUntil = now.AddHours(1) }).CurrentDailyBonuses(now));
        // An end equal to now counts as passed.
        Assert.Empty((craft with { DailyBonusesUntil = now }).CurrentDailyBonuses(now));
        // With no announced end ahead, the bonuses count as missed even though chosen after the
        // reset; an end one minute ahead clears that.
        Assert.True(craft.DailyBonusesMissed(now));
        Assert.False((craft with { DailyBonusesUntil = now.AddMinutes(1) }).DailyBonusesMissed(now));
    }

    [Fact]
    public void Settings_of_version_one_keep_the_default_damage_column_and_read_the_old_scroll_modifier()
    {
        const string json = """{"overlay":{"showDamage":false,"scrollModifier":"ctrl","width":5000,"maxRows":7}}""";
        var old = SettingsSerializer.Deserialize(json).Overlay;
        // Without a version, showDamage false is ignored and the default true kept, ctrl is read
        // as ExpandKey.Control, and width 5000 is clamped to 900.
        Assert.Equal((true, ExpandKey.Control, 900, 7), (old.ShowDamage, old.ExpandKey, old.Width, old.MaxRows));

        // Inserting a version field right after the opening brace makes the same json count as
        // current, so showDamage false now holds.
        var current = SettingsSerializer.Deserialize(json.Insert(1, "\"version\":2,")).Overlay;
        Assert.False(current.ShowDamage);
        // A json array is not a settings object, so the defaults come back.
        Assert.Equal(AppSettings.Default, SettingsSerializer.Deserialize("[1]"));
    }
}
