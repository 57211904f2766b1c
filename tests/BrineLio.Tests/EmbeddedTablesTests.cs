/*
 * Loads each built-in table (items, spells, recipes, focus specs, spec fame, farm goods,
 * festivities, weapons and resources) and checks that the tables agree with one another by unique
 * name and index. It then covers the recipe depth cap on item value, item names that fall back
 * across languages, and the damage meter naming a weapon from an equipment slot index.
 */
using BrineLio.Core.Crafting;
using BrineLio.Core.DamageMeter;
using BrineLio.Core.Items;
using BrineLio.Core.Localization;
using BrineLio.Protocol.Albion;

namespace BrineLio.Tests;

public class EmbeddedTablesTests
{
    [Fact]
    public void Every_embedded_table_loads_and_the_tables_agree()
    {
        Assert.Equal("T4_MAIN_SWORD", ItemCatalog.Find(2001)?.UniqueName);
        Assert.Equal(SpellEffect.CrowdControl, SpellCatalog.Find(2)?.Effect);
        Assert.Equal(SpellEffect.Debuff, SpellCatalog.Find(4)?.Effect);
        // 16 bars and 8 leather, each made of 2 raw pieces worth 16.
        Assert.Equal(768, RecipeCatalog.Default.ItemValue("T4_MAIN_SWORD"));
        // The enchanted name T4_MAIN_SWORD@1 still resolves to the sword and smith nodes, whose
        // levels of 10 each come to 25 + 3 efficiency.
        Assert.Equal(25 + 3, FocusSpecs.Default.Efficiency("T4_MAIN_SWORD@1", new Dictionary<string, int> { ["sword"] = 10, ["smith"] = 10 }), 6);
        Assert.True(SpecFameCatalog.Default.Find("sword")?.Counts("T4_MAIN_SWORD", 0));
        Assert.Contains(FarmCatalog.Default.Items, f => f is { UniqueName: "T4_FARM_GOAT", Kind: FarmKind.Animal });
        Assert.Equal(new DailyCraftBonus("food", 0.20), FestivityCatalog.Default.Find("FESTIVAL_HARVEST"));
        Assert.Equal(WeaponRole.Healer, WeaponCatalog.Find(2008)?.Role);
        Assert.Equal(WeaponRole.Tank, WeaponCatalog.Find(2007)?.Role);

        // Every recipe, ingredient, weapon and resource names an item of items.tsv, under the same index.
        var recipes = RecipeCatalog.Default;
        Assert.All(recipes.UniqueNames.SelectMany(n => recipes.Find(n)!.Resources.Concat(recipes.Find(n)!.Upgrade).Select(r => r.UniqueName).Append(n)),
            name => Assert.NotNull(ItemCatalog.Find(name)));
        Assert.All(WeaponCatalog.All, w => Assert.Equal(w.Weapon.UniqueName, ItemCatalog.Find(w.Index)?.UniqueName));
        Assert.All(ItemCatalog.All.Where(i => ResourceCatalog.Find(i.Index) is not null),
            i => Assert.Equal(ResourceCatalog.Find(i.Index)!.UniqueName, i.UniqueName));
        // Both spec tables list the same node ids in the same order, so a node id taken from one
        // can be looked up in the other.
        Assert.Equal(FocusSpecs.Default.Nodes.Select(n => n.Id), SpecFameCatalog.Default.Nodes.Select(n => n.Id));
    }

    [Fact]
    public void An_item_past_the_depth_cap_is_unknown_only_from_that_far_up()
    {
        // L0 is made of L1, and so on down to L8, which is worth 5.
        var chain = RecipeCatalog.Parse(string.Join('\n', Enumerable.Range(0, 8).Select(i => $"L{i}\t\t\t1\t\tL{i + 1}:1").Append("L8\t5")));
        // Eight steps above the leaf, L0 is past the cap and gets no value, while L1, seven steps
        // above it, still inherits L8's 5.
        Assert.Null(chain.ItemValue("L0"));
        Assert.Equal(5, chain.ItemValue("L1"));
        Assert.Equal(5, chain.ItemValue("L8"));
    }

    [Fact]
    public void Item_names_fall_back_to_english_then_to_the_unique_name()
    {
        var sword = ItemCatalog.Find(2001)!;
        Assert.Equal("Épée de rang 4", sword.Name(AppLanguage.French));
        // German has no entry for either item: the sword falls back to its English name, and the
        // token, which has no English name, to its unique name.
        Assert.Equal("Tier 4 Sword", sword.Name(AppLanguage.German));
        var token = ItemCatalog.Find(2901)!;
        Assert.Equal("Jeton de quête", token.Name(AppLanguage.French));
        Assert.Equal("QUESTITEM_TOKEN", token.Name(AppLanguage.German));
    }

    [Fact]
    public void A_character_holding_a_weapon_of_the_table_shows_it_on_the_meter()
    {
        var meter = new BrineLio.Core.DamageMeter.DamageMeter();
        // Slot index 2007 resolves through the weapon table to T4_2H_HAMMER, which the party view
        // then reports by character name.
        meter.Apply(new CharacterAppeared(DateTimeOffset.UnixEpoch, 7, "Alice", Equipment.FromSlots([2007])));
        Assert.Equal("T4_2H_HAMMER", ((IPartyView)meter).WeaponOf("Alice"));
    }
}
