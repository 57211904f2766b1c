/*
 * Serializes settings and reads them back, expecting an equal value: once for the defaults and
 * once with every section moved away from its default, so a field dropped or renamed on either
 * side shows up as a mismatch. The last test checks how FightPerformance grades a fight against
 * the player's own earlier fights and when that grade still counts as calibrating.
 */
using BrineLio.Core.Crafting;
using BrineLio.Core.Market;
using BrineLio.Core.Performance;
using BrineLio.Core.Settings;
using BrineLio.Core.Support;

namespace BrineLio.Tests;

public class SettingsTests
{
    [Fact]
    public void Default_survives_a_save_and_load()
    {
        var back = SettingsSerializer.Deserialize(SettingsSerializer.Serialize(AppSettings.Default));
        Assert.Equal(AppSettings.Default, back);
        // A language left unset stays null after the trip instead of being filled in.
        Assert.Null(back.Language);
    }

    [Fact]
    public void Every_section_survives_a_save_and_load()
    {
        var at = new DateTimeOffset(2026, 12, 1, 9, 30, 0, TimeSpan.Zero);
        // Lists, a dictionary, enums, dates and a combined hotkey modifier flag are all set, so
        // each kind of value makes the trip.
        var settings = AppSettings.Default with
        {
            Overlay = new OverlaySettings { IsVisible = true, Left = 10, Top = 20, Width = 300, MaxRows = 8, ShowGains = true, GatheringMode = GatheringOverlayMode.ByKind, ExpandKey = ExpandKey.Shift, Scale = 1.5 },
            MeterMode = BrineLio.Core.DamageMeter.MeterMode.Healing,
            Language = "fr",
            Theme = AppTheme.Forge.Code,
            GradeBadges = GradeBadgeStyle.Medallion.Code,
            NavCollapsed = true,
            LastSeenVersion = "1.2.0",
            StartTab = StartTab.Kills,
            LastCharacterName = "Aldric",
            LastCharacterWeapon = "T4_MAIN_SWORD",
            Donation = new DonationSettings { Donated = true, DismissedAt = at, DismissCount = 2 },
            Market = new MarketSettings { Server = MarketServer.Asia, City = "Lymhurst", HasPremium = false, Favorites = [new("T4_BAG", 2)], ShareWithAlbionData = false },
            BlackMarket = new BlackMarketSettings { City = "Bridgewatch", MaxAgeHours = 6, MinTier = 5, MaxTier = 7, MinEnchantment = 1, MaxEnchantment = 3, Categories = [EquipmentCategory.Head], Budget = 500_000, MinProfit = 20_000, MinSalesPerDay = 2, SalesPeriodDays = 3, Sort = MarketSort.Sales, ScanDepth = 50 },
            Craft = new CraftTabSettings { City = "Thetford", Quantity = 5, SpecLevel = 40, UnitPrices = true, Families = [CraftFamily.Cooking], MinTier = 5, MaxTier = 6, MinProfit = 1000, UseFocus = true, StationFee = 300, Sort = CraftSort.Profit, ScanDepth = 100, SalesPeriodDays = 14, Transport = false, EquipmentCategory = "cloth_armor", DailyBonuses = [new("ore", 0.10)], DailyBonusesChosenAt = at, DailyBonusesUntil = at.AddDays(1) },
            Focus = new FocusTabSettings { Points = 10_000, CropPlots = 3, AnimalPlots = 2, Families = [CraftFamily.Alchemy], MinSales = 5, Levels = new Dictionary<string, int> { ["ore"] = 50 } },
            Spec = new SpecTabSettings { Node = "sword", Level = 10, Target = 60, MasteryLevel = 20, MaxCraftsPerItem = 30, StockReports = [new("T4_MAIN_SWORD", 7, at)] },
            SalesUnit = SalesUnit.Week,
            Startup = new StartupSettings { StartInTray = true, MinimizeToTray = true, ShowWithGame = true, HideWithGame = true, CaptureWithGame = true },
            CombatRoles = new CombatRoleSettings().With("T4_MAIN_SWORD", CombatRole.Tank),
            GradeReference = GradeReference.Group,
            Tour = new TourSettings { IntroDone = true, SeenTabs = [nameof(StartTab.Loot)] },
            Hotkeys = new HotkeySettings { ResetGains = new(HotkeyModifiers.Control | HotkeyModifiers.Shift, "F7") },
        };

        // Assert.Equal compares through the settings' own equality, so every nested value has to
        // come back equal.
        Assert.Equal(settings, SettingsSerializer.Deserialize(SettingsSerializer.Serialize(settings)));
    }

    [Fact]
    public void A_fight_graded_by_its_own_history_reads_as_personal_and_calibrates_below_five()
    {
        var start = new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
        // The samples differ only in time and dps; role, weapon and every other number are shared.
        FightSample Fight(int minute, double dps) => new(start.AddMinutes(minute), CombatRole.Dps, "T4_MAIN_SWORD", 60, dps, 0, 50, 0, 0.5, 0, 0.2, 900, 2000);
        // Four earlier fights at 300 dps, at minutes 0 to 3.
        var history = Enumerable.Range(0, 4).Select(i => Fight(i, 300)).ToList();

        var graded = FightPerformance.Evaluate(Fight(10, 400), history);
        // Graded against its own history, the fight reads as personal.
        Assert.Equal(GradeReference.Personal, graded.Reference);
        // Four past fights are fewer than five, so the grade is still calibrating; a fifth earlier
        // fight ends that.
        Assert.True(graded.IsCalibrating);
        Assert.False(FightPerformance.Evaluate(Fight(10, 400), [.. history, Fight(5, 300)]).IsCalibrating);
        // Grading against the group is not calibrating, even without any history.
        Assert.False(FightPerformance.EvaluateAgainstGroup(Fight(10, 400)).IsCalibrating);
    }
}
