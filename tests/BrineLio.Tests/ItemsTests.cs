/*
 * Tests for the item catalog. Search matches any localized name, ignoring case and accents, and
 * ranks names that start with the query first. Families expose their tiers and enchantments. Short
 * names drop the tier affix of their language, and refined resource names parse into tier,
 * enchantment and a text key.
 */
using BrineLio.Core.Items;
using BrineLio.Core.Market;

namespace BrineLio.Tests;

public class ItemsTests
{
    [Fact]
    public void The_catalog_search_finds_an_item_by_any_of_its_names_with_its_family()
    {
        // An uppercase, accented query still finds the sword.
        var sword = Assert.Single(ItemSearch.Catalog.Find("ÉPÉE"));
        Assert.Equal(("MAIN_SWORD", "T4_MAIN_SWORD", 4), (sword.Family.Key, sword.Item.UniqueName, Assert.Single(sword.Family.Tiers)));
        // Tier 4 of the sword family has enchantments 0 to 3, which is why `Find(5, 0)` below
        // gives null.
        Assert.Equal([0, 1, 2, 3], sword.Family.EnchantmentsOf(4));
        Assert.Equal("T4_MAIN_SWORD@2", sword.Family.Find(4, 2)?.UniqueName);
        Assert.Null(sword.Family.Find(5, 0));
        // Looking up an enchanted variant returns the same family instance as the search.
        Assert.Same(sword.Family, ItemSearch.Catalog.Lookup("T4_MAIN_SWORD@3")?.Family);
        Assert.Null(ItemSearch.Catalog.Lookup("T4_NOTHING"));
    }

    [Fact]
    public void Search_puts_names_that_start_with_the_query_first_then_shorter_ones()
    {
        // "Bouclier", "Bourse d'argent", "Bottes en plaques" start with it; "Tier 4 Bow" only holds it.
        Assert.Equal(["OFF_SHIELD", "SILVERBAG_SMALL", "SHOES_PLATE_SET1", "2H_BOW"], ItemSearch.Catalog.Find("bo").Select(m => m.Family.Key));
        // A tier with only an enchanted variant is still found through it; ties go by family key.
        Assert.Equal(["ORE", "ORE_LEVEL1", "2H_CLAYMORE", "ARTEFACT_2H_CLAYMORE"], ItemSearch.Catalog.Find("ore").Select(m => m.Family.Key));
        // This padded one-letter query finds nothing.
        Assert.Empty(ItemSearch.Catalog.Find(" a "));
    }

    [Fact]
    public void Short_names_drop_the_tier_affix_of_their_language()
    {
        var sword = ItemCatalog.Find("T4_MAIN_SWORD")!;
        Assert.Equal(("Sword", "Épée"), (ItemShortNames.WithoutTier(sword, "EN-US"), ItemShortNames.WithoutTier(sword, "FR-FR")));
        // An item with no tier affix has no short name.
        Assert.Null(ItemShortNames.WithoutTier(ItemCatalog.Find("QUESTITEM_TOKEN")!, "FR-FR"));
        Assert.Equal((4, 2, "item.short.metalbar"), ResourceShortName.Parse("T4_METALBAR@2"));
        Assert.Equal((5, 1, "item.short.planks"), ResourceShortName.Parse("T5_PLANKS_LEVEL1@1"));
        // Raw ore, enchantment 5 and tier 9 cloth all fall outside what `Parse` accepts.
        Assert.All(new[] { "T4_ORE", "T4_METALBAR@5", "T9_CLOTH" }, name => Assert.Null(ResourceShortName.Parse(name)));
    }
}
