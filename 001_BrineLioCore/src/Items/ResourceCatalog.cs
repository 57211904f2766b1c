
namespace BrineLio.Core.Items;

/// <summary>
/// Static, read-only lookup over a fixed table. Nothing here adds or removes entries after type
/// initialization, so every query sees the same data.
/// </summary>
public static class ResourceCatalog
{
    /// <summary>
    /// Static field initializers run in the order they are written, and this field comes before
    /// Resources. Resources is still null when this line runs. The Lazy defers the ToDictionary
    /// call until the first Find(string), and by then Resources is set. If this is made eager, or
    /// moved without reordering, type initialization fails on a null dictionary. The default Lazy
    /// mode builds the index once, even if the first lookups come from several threads.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Resource>> ByName = new(() =>
        Resources.Values.GroupBy(r => r.UniqueName)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal));

    /// <summary>
    /// Returns null for any index not in the table, including the gaps between key ranges (for
    /// example 190 or 714). It never throws.
    /// </summary>
    public static Resource? Find(int itemIndex) =>
        Resources.GetValueOrDefault(itemIndex);

    /// <summary>
    /// Counts indices, not distinct names. It can be larger than the number of names reachable
    /// through Find(string) if a UniqueName is ever repeated.
    /// </summary>
    public static int Count => Resources.Count;

    /// <summary>
    /// An unknown name returns null. A null name throws ArgumentNullException, because Dictionary
    /// does not accept null keys, so callers must check before calling.
    /// </summary>
    public static Resource? Find(string uniqueName) =>
        ByName.Value.GetValueOrDefault(uniqueName);

    /// <summary>
    /// Built over the live dictionary each time it is enumerated, so it allocates no list. The
    /// order follows dictionary enumeration and is not sorted by index. Sort explicitly if the
    /// order matters.
    /// </summary>
    public static IEnumerable<(int Index, Resource Resource)> All =>
        Resources.Select(entry => (entry.Key, entry.Value));

    /// <summary>
    /// The keys are the numeric item indices used by Find(int), and each one must be unique. The
    /// [key] = form calls the indexer setter, so a repeated key silently replaces the earlier entry
    /// instead of failing at startup. Each UniqueName must also be unique, or Find(string) returns
    /// only one of the clashing entries. The constructor arguments are the name, kind, tier and
    /// enchantment level. For example, [955] gives tier 4 and level 1 for "T4_WOOD_LEVEL1@1", while
    /// plain "T4_WOOD" uses level 0. Gear and bait entries use ResourceKind.Fish as well, so
    /// filtering by kind alone does not separate catches from equipment.
    /// </summary>
    private static readonly Dictionary<int, Resource> Resources = new()
    {
        [144] = new Resource("T1_FISH_FRESHWATER_ALL_COMMON", ResourceKind.Fish, 1, 0), // freshwater fish
        [145] = new Resource("T2_FISH_FRESHWATER_ALL_COMMON", ResourceKind.Fish, 2, 0), // freshwater fish
        [146] = new Resource("T3_FISH_FRESHWATER_ALL_COMMON", ResourceKind.Fish, 3, 0), // freshwater fish
        [147] = new Resource("T4_FISH_FRESHWATER_ALL_COMMON", ResourceKind.Fish, 4, 0), // freshwater fish
        [148] = new Resource("T5_FISH_FRESHWATER_ALL_COMMON", ResourceKind.Fish, 5, 0), // freshwater fish
        [149] = new Resource("T6_FISH_FRESHWATER_ALL_COMMON", ResourceKind.Fish, 6, 0), // freshwater fish
        [150] = new Resource("T7_FISH_FRESHWATER_ALL_COMMON", ResourceKind.Fish, 7, 0), // freshwater fish
        [151] = new Resource("T8_FISH_FRESHWATER_ALL_COMMON", ResourceKind.Fish, 8, 0), // freshwater fish
        [152] = new Resource("T1_FISH_SALTWATER_ALL_COMMON", ResourceKind.Fish, 1, 0), // saltwater fish
        [153] = new Resource("T2_FISH_SALTWATER_ALL_COMMON", ResourceKind.Fish, 2, 0), // saltwater fish
        [154] = new Resource("T3_FISH_SALTWATER_ALL_COMMON", ResourceKind.Fish, 3, 0), // saltwater fish
        [155] = new Resource("T4_FISH_SALTWATER_ALL_COMMON", ResourceKind.Fish, 4, 0), // saltwater fish
        [156] = new Resource("T5_FISH_SALTWATER_ALL_COMMON", ResourceKind.Fish, 5, 0), // saltwater fish
        [157] = new Resource("T6_FISH_SALTWATER_ALL_COMMON", ResourceKind.Fish, 6, 0), // saltwater fish
        [158] = new Resource("T7_FISH_SALTWATER_ALL_COMMON", ResourceKind.Fish, 7, 0), // saltwater fish
        [159] = new Resource("T8_FISH_SALTWATER_ALL_COMMON", ResourceKind.Fish, 8, 0), // saltwater fish
        [160] = new Resource("T3_FISH_FRESHWATER_FOREST_RARE", ResourceKind.Fish, 3, 0), // freshwater trophy fish
        [161] = new Resource("T5_FISH_FRESHWATER_FOREST_RARE", ResourceKind.Fish, 5, 0), // freshwater trophy fish
        [162] = new Resource("T7_FISH_FRESHWATER_FOREST_RARE", ResourceKind.Fish, 7, 0), // freshwater trophy fish
        [163] = new Resource("T3_FISH_FRESHWATER_MOUNTAIN_RARE", ResourceKind.Fish, 3, 0), // freshwater trophy fish
        [164] = new Resource("T5_FISH_FRESHWATER_MOUNTAIN_RARE", ResourceKind.Fish, 5, 0), // freshwater trophy fish
        [165] = new Resource("T7_FISH_FRESHWATER_MOUNTAIN_RARE", ResourceKind.Fish, 7, 0), // freshwater trophy fish
        [166] = new Resource("T3_FISH_FRESHWATER_HIGHLANDS_RARE", ResourceKind.Fish, 3, 0), // freshwater trophy fish
        [167] = new Resource("T5_FISH_FRESHWATER_HIGHLANDS_RARE", ResourceKind.Fish, 5, 0), // freshwater trophy fish
        [168] = new Resource("T7_FISH_FRESHWATER_HIGHLANDS_RARE", ResourceKind.Fish, 7, 0), // freshwater trophy fish
        [169] = new Resource("T3_FISH_FRESHWATER_STEPPE_RARE", ResourceKind.Fish, 3, 0), // freshwater trophy fish
        [170] = new Resource("T5_FISH_FRESHWATER_STEPPE_RARE", ResourceKind.Fish, 5, 0), // freshwater trophy fish
        [171] = new Resource("T7_FISH_FRESHWATER_STEPPE_RARE", ResourceKind.Fish, 7, 0), // freshwater trophy fish
        [172] = new Resource("T3_FISH_FRESHWATER_SWAMP_RARE", ResourceKind.Fish, 3, 0), // freshwater trophy fish
        [173] = new Resource("T5_FISH_FRESHWATER_SWAMP_RARE", ResourceKind.Fish, 5, 0), // freshwater trophy fish
        [174] = new Resource("T7_FISH_FRESHWATER_SWAMP_RARE", ResourceKind.Fish, 7, 0), // freshwater trophy fish
        [175] = new Resource("T3_FISH_SALTWATER_ALL_RARE", ResourceKind.Fish, 3, 0), // saltwater trophy fish
        [176] = new Resource("T5_FISH_SALTWATER_ALL_RARE", ResourceKind.Fish, 5, 0), // saltwater trophy fish
        [177] = new Resource("T7_FISH_SALTWATER_ALL_RARE", ResourceKind.Fish, 7, 0), // saltwater trophy fish
        [178] = new Resource("T3_FISH_FRESHWATER_AVALON_RARE", ResourceKind.Fish, 3, 0), // avalon trophy fish
        [179] = new Resource("T5_FISH_FRESHWATER_AVALON_RARE", ResourceKind.Fish, 5, 0), // avalon trophy fish
        [180] = new Resource("T7_FISH_FRESHWATER_AVALON_RARE", ResourceKind.Fish, 7, 0), // avalon trophy fish
        [181] = new Resource("T3_FISH_FRESHWATER_DRAGON_AREA_RARE", ResourceKind.Fish, 3, 0), // dragon trophy fish
        [182] = new Resource("T5_FISH_FRESHWATER_DRAGON_AREA_RARE", ResourceKind.Fish, 5, 0), // dragon trophy fish
        [183] = new Resource("T7_FISH_FRESHWATER_DRAGON_AREA_RARE", ResourceKind.Fish, 7, 0), // dragon trophy fish
        [184] = new Resource("T1_SEAWEED", ResourceKind.Fish, 1, 0), // seaweed
        [185] = new Resource("T8_FISH_SALTWATER_ALL_BOSS_SHARK", ResourceKind.Fish, 8, 0), // boss shark
        [186] = new Resource("T1_FISHCHOPS", ResourceKind.Fish, 1, 0), // processed fish
        [187] = new Resource("T1_FISHSAUCE_LEVEL1", ResourceKind.Fish, 1, 0), // processed fish
        [188] = new Resource("T1_FISHSAUCE_LEVEL2", ResourceKind.Fish, 1, 0), // processed fish
        [189] = new Resource("T1_FISHSAUCE_LEVEL3", ResourceKind.Fish, 1, 0), // processed fish
        [710] = new Resource("T1_WORM", ResourceKind.Fish, 1, 0), // craftable item
        [711] = new Resource("T1_FISHINGBAIT", ResourceKind.Fish, 1, 0), // craftable item
        [712] = new Resource("T3_FISHINGBAIT", ResourceKind.Fish, 3, 0), // craftable item
        [713] = new Resource("T5_FISHINGBAIT", ResourceKind.Fish, 5, 0), // craftable item
        [947] = new Resource("T1_WOOD", ResourceKind.Wood, 1, 0), // raw wood
        [948] = new Resource("T2_WOOD", ResourceKind.Wood, 2, 0), // raw wood
        [949] = new Resource("T3_WOOD", ResourceKind.Wood, 3, 0), // raw wood
        [950] = new Resource("T4_WOOD", ResourceKind.Wood, 4, 0), // raw wood
        [951] = new Resource("T5_WOOD", ResourceKind.Wood, 5, 0), // raw wood
        [952] = new Resource("T6_WOOD", ResourceKind.Wood, 6, 0), // raw wood
        [953] = new Resource("T7_WOOD", ResourceKind.Wood, 7, 0), // raw wood
        [954] = new Resource("T8_WOOD", ResourceKind.Wood, 8, 0), // raw wood
        [955] = new Resource("T4_WOOD_LEVEL1@1", ResourceKind.Wood, 4, 1), // raw wood
        [956] = new Resource("T5_WOOD_LEVEL1@1", ResourceKind.Wood, 5, 1), // raw wood
        [957] = new Resource("T6_WOOD_LEVEL1@1", ResourceKind.Wood, 6, 1), // raw wood
        [958] = new Resource("T7_WOOD_LEVEL1@1", ResourceKind.Wood, 7, 1), // raw wood
        [959] = new Resource("T8_WOOD_LEVEL1@1", ResourceKind.Wood, 8, 1), // raw wood
        [960] = new Resource("T4_WOOD_LEVEL2@2", ResourceKind.Wood, 4, 2), // raw wood
        [961] = new Resource("T5_WOOD_LEVEL2@2", ResourceKind.Wood, 5, 2), // raw wood
        [962] = new Resource("T6_WOOD_LEVEL2@2", ResourceKind.Wood, 6, 2), // raw wood
        [963] = new Resource("T7_WOOD_LEVEL2@2", ResourceKind.Wood, 7, 2), // raw wood
        [964] = new Resource("T8_WOOD_LEVEL2@2", ResourceKind.Wood, 8, 2), // raw wood
        [965] = new Resource("T4_WOOD_LEVEL3@3", ResourceKind.Wood, 4, 3), // raw wood
        [966] = new Resource("T5_WOOD_LEVEL3@3", ResourceKind.Wood, 5, 3), // raw wood
        [967] = new Resource("T6_WOOD_LEVEL3@3", ResourceKind.Wood, 6, 3), // raw wood
        [968] = new Resource("T7_WOOD_LEVEL3@3", ResourceKind.Wood, 7, 3), // raw wood
        [969] = new Resource("T8_WOOD_LEVEL3@3", ResourceKind.Wood, 8, 3), // raw wood
        [970] = new Resource("T4_WOOD_LEVEL4@4", ResourceKind.Wood, 4, 4), // raw wood
        [971] = new Resource("T5_WOOD_LEVEL4@4", ResourceKind.Wood, 5, 4), // raw wood
        [972] = new Resource("T6_WOOD_LEVEL4@4", ResourceKind.Wood, 6, 4), // raw wood
        [973] = new Resource("T7_WOOD_LEVEL4@4", ResourceKind.Wood, 7, 4), // raw wood
        [974] = new Resource("T8_WOOD_LEVEL4@4", ResourceKind.Wood, 8, 4), // raw wood
        [975] = new Resource("T1_ROCK", ResourceKind.Rock, 1, 0), // raw rock
        [976] = new Resource("T2_ROCK", ResourceKind.Rock, 2, 0), // raw rock
        [977] = new Resource("T3_ROCK", ResourceKind.Rock, 3, 0), // raw rock
        [978] = new Resource("T4_ROCK", ResourceKind.Rock, 4, 0), // raw rock
        [979] = new Resource("T5_ROCK", ResourceKind.Rock, 5, 0), // raw rock
        [980] = new Resource("T6_ROCK", ResourceKind.Rock, 6, 0), // raw rock
        [981] = new Resource("T7_ROCK", ResourceKind.Rock, 7, 0), // raw rock
        [982] = new Resource("T8_ROCK", ResourceKind.Rock, 8, 0), // raw rock
        [983] = new Resource("T4_ROCK_LEVEL1@1", ResourceKind.Rock, 4, 1), // raw rock
        [984] = new Resource("T5_ROCK_LEVEL1@1", ResourceKind.Rock, 5, 1), // raw rock
        [985] = new Resource("T6_ROCK_LEVEL1@1", ResourceKind.Rock, 6, 1), // raw rock
        [986] = new Resource("T7_ROCK_LEVEL1@1", ResourceKind.Rock, 7, 1), // raw rock
        [987] = new Resource("T8_ROCK_LEVEL1@1", ResourceKind.Rock, 8, 1), // raw rock
        [988] = new Resource("T4_ROCK_LEVEL2@2", ResourceKind.Rock, 4, 2), // raw rock
        [989] = new Resource("T5_ROCK_LEVEL2@2", ResourceKind.Rock, 5, 2), // raw rock
        [990] = new Resource("T6_ROCK_LEVEL2@2", ResourceKind.Rock, 6, 2), // raw rock
        [991] = new Resource("T7_ROCK_LEVEL2@2", ResourceKind.Rock, 7, 2), // raw rock
        [992] = new Resource("T8_ROCK_LEVEL2@2", ResourceKind.Rock, 8, 2), // raw rock
        [993] = new Resource("T4_ROCK_LEVEL3@3", ResourceKind.Rock, 4, 3), // raw rock
        [994] = new Resource("T5_ROCK_LEVEL3@3", ResourceKind.Rock, 5, 3), // raw rock
        [995] = new Resource("T6_ROCK_LEVEL3@3", ResourceKind.Rock, 6, 3), // raw rock
        [996] = new Resource("T7_ROCK_LEVEL3@3", ResourceKind.Rock, 7, 3), // raw rock
        [997] = new Resource("T8_ROCK_LEVEL3@3", ResourceKind.Rock, 8, 3), // raw rock
        [998] = new Resource("T2_ORE", ResourceKind.Ore, 2, 0), // raw ore
        [999] = new Resource("T3_ORE", ResourceKind.Ore, 3, 0), // raw ore
        [1000] = new Resource("T4_ORE", ResourceKind.Ore, 4, 0), // raw ore
        [1001] = new Resource("T5_ORE", ResourceKind.Ore, 5, 0), // raw ore
        [1002] = new Resource("T6_ORE", ResourceKind.Ore, 6, 0), // raw ore
        [1003] = new Resource("T7_ORE", ResourceKind.Ore, 7, 0), // raw ore
        [1004] = new Resource("T8_ORE", ResourceKind.Ore, 8, 0), // raw ore
        [1005] = new Resource("T4_ORE_LEVEL1@1", ResourceKind.Ore, 4, 1), // raw ore
        [1006] = new Resource("T5_ORE_LEVEL1@1", ResourceKind.Ore, 5, 1), // raw ore
        [1007] = new Resource("T6_ORE_LEVEL1@1", ResourceKind.Ore, 6, 1), // raw ore
        [1008] = new Resource("T7_ORE_LEVEL1@1", ResourceKind.Ore, 7, 1), // raw ore
        [1009] = new Resource("T8_ORE_LEVEL1@1", ResourceKind.Ore, 8, 1), // raw ore
        [1010] = new Resource("T4_ORE_LEVEL2@2", ResourceKind.Ore, 4, 2), // raw ore
        [1011] = new Resource("T5_ORE_LEVEL2@2", ResourceKind.Ore, 5, 2), // raw ore
        [1012] = new Resource("T6_ORE_LEVEL2@2", ResourceKind.Ore, 6, 2), // raw ore
        [1013] = new Resource("T7_ORE_LEVEL2@2", ResourceKind.Ore, 7, 2), // raw ore
        [1014] = new Resource("T8_ORE_LEVEL2@2", ResourceKind.Ore, 8, 2), // raw ore
        [1015] = new Resource("T4_ORE_LEVEL3@3", ResourceKind.Ore, 4, 3), // raw ore
        [1016] = new Resource("T5_ORE_LEVEL3@3", ResourceKind.Ore, 5, 3), // raw ore
        [1017] = new Resource("T6_ORE_LEVEL3@3", ResourceKind.Ore, 6, 3), // raw ore
        [1018] = new Resource("T7_ORE_LEVEL3@3", ResourceKind.Ore, 7, 3), // raw ore
        [1019] = new Resource("T8_ORE_LEVEL3@3", ResourceKind.Ore, 8, 3), // raw ore
        [1020] = new Resource("T4_ORE_LEVEL4@4", ResourceKind.Ore, 4, 4), // raw ore
        [1021] = new Resource("T5_ORE_LEVEL4@4", ResourceKind.Ore, 5, 4), // raw ore
        [1022] = new Resource("T6_ORE_LEVEL4@4", ResourceKind.Ore, 6, 4), // raw ore
        [1023] = new Resource("T7_ORE_LEVEL4@4", ResourceKind.Ore, 7, 4), // raw ore
        [1024] = new Resource("T8_ORE_LEVEL4@4", ResourceKind.Ore, 8, 4), // raw ore
        [1025] = new Resource("T1_HIDE", ResourceKind.Hide, 1, 0), // raw hide
        [1026] = new Resource("T2_HIDE", ResourceKind.Hide, 2, 0), // raw hide
        [1027] = new Resource("T3_HIDE", ResourceKind.Hide, 3, 0), // raw hide
        [1028] = new Resource("T4_HIDE", ResourceKind.Hide, 4, 0), // raw hide
        [1029] = new Resource("T5_HIDE", ResourceKind.Hide, 5, 0), // raw hide
        [1030] = new Resource("T6_HIDE", ResourceKind.Hide, 6, 0), // raw hide
        [1031] = new Resource("T7_HIDE", ResourceKind.Hide, 7, 0), // raw hide
        [1032] = new Resource("T8_HIDE", ResourceKind.Hide, 8, 0), // raw hide
        [1033] = new Resource("T4_HIDE_LEVEL1@1", ResourceKind.Hide, 4, 1), // raw hide
        [1034] = new Resource("T5_HIDE_LEVEL1@1", ResourceKind.Hide, 5, 1), // raw hide
        [1035] = new Resource("T6_HIDE_LEVEL1@1", ResourceKind.Hide, 6, 1), // raw hide
        [1036] = new Resource("T7_HIDE_LEVEL1@1", ResourceKind.Hide, 7, 1), // raw hide
        [1037] = new Resource("T8_HIDE_LEVEL1@1", ResourceKind.Hide, 8, 1), // raw hide
        [1038] = new Resource("T4_HIDE_LEVEL2@2", ResourceKind.Hide, 4, 2), // raw hide
        [1039] = new Resource("T5_HIDE_LEVEL2@2", ResourceKind.Hide, 5, 2), // raw hide
        [1040] = new Resource("T6_HIDE_LEVEL2@2", ResourceKind.Hide, 6, 2), // raw hide
        [1041] = new Resource("T7_HIDE_LEVEL2@2", ResourceKind.Hide, 7, 2), // raw hide
        [1042] = new Resource("T8_HIDE_LEVEL2@2", ResourceKind.Hide, 8, 2), // raw hide
        [1043] = new Resource("T4_HIDE_LEVEL3@3", ResourceKind.Hide, 4, 3), // raw hide
        [1044] = new Resource("T5_HIDE_LEVEL3@3", ResourceKind.Hide, 5, 3), // raw hide
        [1045] = new Resource("T6_HIDE_LEVEL3@3", ResourceKind.Hide, 6, 3), // raw hide
        [1046] = new Resource("T7_HIDE_LEVEL3@3", ResourceKind.Hide, 7, 3), // raw hide
        [1047] = new Resource("T8_HIDE_LEVEL3@3", ResourceKind.Hide, 8, 3), // raw hide
        [1048] = new Resource("T4_HIDE_LEVEL4@4", ResourceKind.Hide, 4, 4), // raw hide
        [1049] = new Resource("T5_HIDE_LEVEL4@4", ResourceKind.Hide, 5, 4), // raw hide
        [1050] = new Resource("T6_HIDE_LEVEL4@4", ResourceKind.Hide, 6, 4), // raw hide
        [1051] = new Resource("T7_HIDE_LEVEL4@4", ResourceKind.Hide, 7, 4), // raw hide
        [1052] = new Resource("T8_HIDE_LEVEL4@4", ResourceKind.Hide, 8, 4), // raw hide
        [1053] = new Resource("T2_FIBER", ResourceKind.Fiber, 2, 0), // raw fiber
        [1054] = new Resource("T3_FIBER", ResourceKind.Fiber, 3, 0), // raw fiber
        [1055] = new Resource("T4_FIBER", ResourceKind.Fiber, 4, 0), // raw fiber
        [1056] = new Resource("T5_FIBER", ResourceKind.Fiber, 5, 0), // raw fiber
        [1057] = new Resource("T6_FIBER", ResourceKind.Fiber, 6, 0), // raw fiber
        [1058] = new Resource("T7_FIBER", ResourceKind.Fiber, 7, 0), // raw fiber
        [1059] = new Resource("T8_FIBER", ResourceKind.Fiber, 8, 0), // raw fiber
        [1060] = new Resource("T4_FIBER_LEVEL1@1", ResourceKind.Fiber, 4, 1), // raw fiber
        [1061] = new Resource("T5_FIBER_LEVEL1@1", ResourceKind.Fiber, 5, 1), // raw fiber
        [1062] = new Resource("T6_FIBER_LEVEL1@1", ResourceKind.Fiber, 6, 1), // raw fiber
        [1063] = new Resource("T7_FIBER_LEVEL1@1", ResourceKind.Fiber, 7, 1), // raw fiber
        [1064] = new Resource("T8_FIBER_LEVEL1@1", ResourceKind.Fiber, 8, 1), // raw fiber
        [1065] = new Resource("T4_FIBER_LEVEL2@2", ResourceKind.Fiber, 4, 2), // raw fiber
        [1066] = new Resource("T5_FIBER_LEVEL2@2", ResourceKind.Fiber, 5, 2), // raw fiber
        [1067] = new Resource("T6_FIBER_LEVEL2@2", ResourceKind.Fiber, 6, 2), // raw fiber
        [1068] = new Resource("T7_FIBER_LEVEL2@2", ResourceKind.Fiber, 7, 2), // raw fiber
        [1069] = new Resource("T8_FIBER_LEVEL2@2", ResourceKind.Fiber, 8, 2), // raw fiber
        [1070] = new Resource("T4_FIBER_LEVEL3@3", ResourceKind.Fiber, 4, 3), // raw fiber
        [1071] = new Resource("T5_FIBER_LEVEL3@3", ResourceKind.Fiber, 5, 3), // raw fiber
        [1072] = new Resource("T6_FIBER_LEVEL3@3", ResourceKind.Fiber, 6, 3), // raw fiber
        [1073] = new Resource("T7_FIBER_LEVEL3@3", ResourceKind.Fiber, 7, 3), // raw fiber
        [1074] = new Resource("T8_FIBER_LEVEL3@3", ResourceKind.Fiber, 8, 3), // raw fiber
        [1075] = new Resource("T4_FIBER_LEVEL4@4", ResourceKind.Fiber, 4, 4), // raw fiber
        [1076] = new Resource("T5_FIBER_LEVEL4@4", ResourceKind.Fiber, 5, 4), // raw fiber
        [1077] = new Resource("T6_FIBER_LEVEL4@4", ResourceKind.Fiber, 6, 4), // raw fiber
        [1078] = new Resource("T7_FIBER_LEVEL4@4", ResourceKind.Fiber, 7, 4), // raw fiber
        [1079] = new Resource("T8_FIBER_LEVEL4@4", ResourceKind.Fiber, 8, 4), // raw fiber
        [3015] = new Resource("T3_2H_TOOL_FISHINGROD", ResourceKind.Fish, 3, 0), // craftable item
        [3016] = new Resource("T4_2H_TOOL_FISHINGROD", ResourceKind.Fish, 4, 0), // craftable item
        [3017] = new Resource("T5_2H_TOOL_FISHINGROD", ResourceKind.Fish, 5, 0), // craftable item
        [3018] = new Resource("T6_2H_TOOL_FISHINGROD", ResourceKind.Fish, 6, 0), // craftable item
        [3019] = new Resource("T7_2H_TOOL_FISHINGROD", ResourceKind.Fish, 7, 0), // craftable item
        [3020] = new Resource("T8_2H_TOOL_FISHINGROD", ResourceKind.Fish, 8, 0), // craftable item
        [3021] = new Resource("T4_2H_TOOL_FISHINGROD_AVALON", ResourceKind.Fish, 4, 0), // craftable item
        [3022] = new Resource("T5_2H_TOOL_FISHINGROD_AVALON", ResourceKind.Fish, 5, 0), // craftable item
        [3023] = new Resource("T6_2H_TOOL_FISHINGROD_AVALON", ResourceKind.Fish, 6, 0), // craftable item
        [3024] = new Resource("T7_2H_TOOL_FISHINGROD_AVALON", ResourceKind.Fish, 7, 0), // craftable item
        [3025] = new Resource("T8_2H_TOOL_FISHINGROD_AVALON", ResourceKind.Fish, 8, 0), // craftable item
        [6064] = new Resource("T4_HEAD_GATHERER_FISH", ResourceKind.Fish, 4, 0), // craftable item
        [6065] = new Resource("T4_HEAD_GATHERER_FISH@1", ResourceKind.Fish, 4, 0), // craftable item
        [6066] = new Resource("T4_HEAD_GATHERER_FISH@2", ResourceKind.Fish, 4, 0), // craftable item
        [6067] = new Resource("T4_HEAD_GATHERER_FISH@3", ResourceKind.Fish, 4, 0), // craftable item
        [6068] = new Resource("T4_HEAD_GATHERER_FISH@4", ResourceKind.Fish, 4, 0), // craftable item
        [6069] = new Resource("T5_HEAD_GATHERER_FISH", ResourceKind.Fish, 5, 0), // craftable item
        [6070] = new Resource("T5_HEAD_GATHERER_FISH@1", ResourceKind.Fish, 5, 0), // craftable item
        [6071] = new Resource("T5_HEAD_GATHERER_FISH@2", ResourceKind.Fish, 5, 0), // craftable item
        [6072] = new Resource("T5_HEAD_GATHERER_FISH@3", ResourceKind.Fish, 5, 0), // craftable item
        [6073] = new Resource("T5_HEAD_GATHERER_FISH@4", ResourceKind.Fish, 5, 0), // craftable item
        [6074] = new Resource("T6_HEAD_GATHERER_FISH", ResourceKind.Fish, 6, 0), // craftable item
        [6075] = new Resource("T6_HEAD_GATHERER_FISH@1", ResourceKind.Fish, 6, 0), // craftable item
        [6076] = new Resource("T6_HEAD_GATHERER_FISH@2", ResourceKind.Fish, 6, 0), // craftable item
        [6077] = new Resource("T6_HEAD_GATHERER_FISH@3", ResourceKind.Fish, 6, 0), // craftable item
        [6078] = new Resource("T6_HEAD_GATHERER_FISH@4", ResourceKind.Fish, 6, 0), // craftable item
        [6079] = new Resource("T7_HEAD_GATHERER_FISH", ResourceKind.Fish, 7, 0), // craftable item
        [6080] = new Resource("T7_HEAD_GATHERER_FISH@1", ResourceKind.Fish, 7, 0), // craftable item
        [6081] = new Resource("T7_HEAD_GATHERER_FISH@2", ResourceKind.Fish, 7, 0), // craftable item
        [6082] = new Resource("T7_HEAD_GATHERER_FISH@3", ResourceKind.Fish, 7, 0), // craftable item
        [6083] = new Resource("T7_HEAD_GATHERER_FISH@4", ResourceKind.Fish, 7, 0), // craftable item
        [6084] = new Resource("T8_HEAD_GATHERER_FISH", ResourceKind.Fish, 8, 0), // craftable item
        [6085] = new Resource("T8_HEAD_GATHERER_FISH@1", ResourceKind.Fish, 8, 0), // craftable item
        [6086] = new Resource("T8_HEAD_GATHERER_FISH@2", ResourceKind.Fish, 8, 0), // craftable item
        [6087] = new Resource("T8_HEAD_GATHERER_FISH@3", ResourceKind.Fish, 8, 0), // craftable item
        [6088] = new Resource("T8_HEAD_GATHERER_FISH@4", ResourceKind.Fish, 8, 0), // craftable item
        [6089] = new Resource("T4_ARMOR_GATHERER_FISH", ResourceKind.Fish, 4, 0), // craftable item
        [6090] = new Resource("T4_ARMOR_GATHERER_FISH@1", ResourceKind.Fish, 4, 0), // craftable item
        [6091] = new Resource("T4_ARMOR_GATHERER_FISH@2", ResourceKind.Fish, 4, 0), // craftable item
        [6092] = new Resource("T4_ARMOR_GATHERER_FISH@3", ResourceKind.Fish, 4, 0), // craftable item
        [6093] = new Resource("T4_ARMOR_GATHERER_FISH@4", ResourceKind.Fish, 4, 0), // craftable item
        [6094] = new Resource("T5_ARMOR_GATHERER_FISH", ResourceKind.Fish, 5, 0), // craftable item
        [6095] = new Resource("T5_ARMOR_GATHERER_FISH@1", ResourceKind.Fish, 5, 0), // craftable item
        [6096] = new Resource("T5_ARMOR_GATHERER_FISH@2", ResourceKind.Fish, 5, 0), // craftable item
        [6097] = new Resource("T5_ARMOR_GATHERER_FISH@3", ResourceKind.Fish, 5, 0), // craftable item
        [6098] = new Resource("T5_ARMOR_GATHERER_FISH@4", ResourceKind.Fish, 5, 0), // craftable item
        [6099] = new Resource("T6_ARMOR_GATHERER_FISH", ResourceKind.Fish, 6, 0), // craftable item
        [6100] = new Resource("T6_ARMOR_GATHERER_FISH@1", ResourceKind.Fish, 6, 0), // craftable item
        [6101] = new Resource("T6_ARMOR_GATHERER_FISH@2", ResourceKind.Fish, 6, 0), // craftable item
        [6102] = new Resource("T6_ARMOR_GATHERER_FISH@3", ResourceKind.Fish, 6, 0), // craftable item
        [6103] = new Resource("T6_ARMOR_GATHERER_FISH@4", ResourceKind.Fish, 6, 0), // craftable item
        [6104] = new Resource("T7_ARMOR_GATHERER_FISH", ResourceKind.Fish, 7, 0), // craftable item
        [6105] = new Resource("T7_ARMOR_GATHERER_FISH@1", ResourceKind.Fish, 7, 0), // craftable item
        [6106] = new Resource("T7_ARMOR_GATHERER_FISH@2", ResourceKind.Fish, 7, 0), // craftable item
        [6107] = new Resource("T7_ARMOR_GATHERER_FISH@3", ResourceKind.Fish, 7, 0), // craftable item
        [6108] = new Resource("T7_ARMOR_GATHERER_FISH@4", ResourceKind.Fish, 7, 0), // craftable item
        [6109] = new Resource("T8_ARMOR_GATHERER_FISH", ResourceKind.Fish, 8, 0), // craftable item
        [6110] = new Resource("T8_ARMOR_GATHERER_FISH@1", ResourceKind.Fish, 8, 0), // craftable item
        [6111] = new Resource("T8_ARMOR_GATHERER_FISH@2", ResourceKind.Fish, 8, 0), // craftable item
        [6112] = new Resource("T8_ARMOR_GATHERER_FISH@3", ResourceKind.Fish, 8, 0), // craftable item
        [6113] = new Resource("T8_ARMOR_GATHERER_FISH@4", ResourceKind.Fish, 8, 0), // craftable item
        [6114] = new Resource("T4_SHOES_GATHERER_FISH", ResourceKind.Fish, 4, 0), // craftable item
        [6115] = new Resource("T4_SHOES_GATHERER_FISH@1", ResourceKind.Fish, 4, 0), // craftable item
        [6116] = new Resource("T4_SHOES_GATHERER_FISH@2", ResourceKind.Fish, 4, 0), // craftable item
        [6117] = new Resource("T4_SHOES_GATHERER_FISH@3", ResourceKind.Fish, 4, 0), // craftable item
        [6118] = new Resource("T4_SHOES_GATHERER_FISH@4", ResourceKind.Fish, 4, 0), // craftable item
        [6119] = new Resource("T5_SHOES_GATHERER_FISH", ResourceKind.Fish, 5, 0), // craftable item
        [6120] = new Resource("T5_SHOES_GATHERER_FISH@1", ResourceKind.Fish, 5, 0), // craftable item
        [6121] = new Resource("T5_SHOES_GATHERER_FISH@2", ResourceKind.Fish, 5, 0), // craftable item
        [6122] = new Resource("T5_SHOES_GATHERER_FISH@3", ResourceKind.Fish, 5, 0), // craftable item
        [6123] = new Resource("T5_SHOES_GATHERER_FISH@4", ResourceKind.Fish, 5, 0), // craftable item
        [6124] = new Resource("T6_SHOES_GATHERER_FISH", ResourceKind.Fish, 6, 0), // craftable item
        [6125] = new Resource("T6_SHOES_GATHERER_FISH@1", ResourceKind.Fish, 6, 0), // craftable item
        [6126] = new Resource("T6_SHOES_GATHERER_FISH@2", ResourceKind.Fish, 6, 0), // craftable item
        [6127] = new Resource("T6_SHOES_GATHERER_FISH@3", ResourceKind.Fish, 6, 0), // craftable item
        [6128] = new Resource("T6_SHOES_GATHERER_FISH@4", ResourceKind.Fish, 6, 0), // craftable item
        [6129] = new Resource("T7_SHOES_GATHERER_FISH", ResourceKind.Fish, 7, 0), // craftable item
        [6130] = new Resource("T7_SHOES_GATHERER_FISH@1", ResourceKind.Fish, 7, 0), // craftable item
        [6131] = new Resource("T7_SHOES_GATHERER_FISH@2", ResourceKind.Fish, 7, 0), // craftable item
        [6132] = new Resource("T7_SHOES_GATHERER_FISH@3", ResourceKind.Fish, 7, 0), // craftable item
        [6133] = new Resource("T7_SHOES_GATHERER_FISH@4", ResourceKind.Fish, 7, 0), // craftable item
        [6134] = new Resource("T8_SHOES_GATHERER_FISH", ResourceKind.Fish, 8, 0), // craftable item
        [6135] = new Resource("T8_SHOES_GATHERER_FISH@1", ResourceKind.Fish, 8, 0), // craftable item
        [6136] = new Resource("T8_SHOES_GATHERER_FISH@2", ResourceKind.Fish, 8, 0), // craftable item
        [6137] = new Resource("T8_SHOES_GATHERER_FISH@3", ResourceKind.Fish, 8, 0), // craftable item
        [6138] = new Resource("T8_SHOES_GATHERER_FISH@4", ResourceKind.Fish, 8, 0), // craftable item
        [6139] = new Resource("T4_BACKPACK_GATHERER_FISH", ResourceKind.Fish, 4, 0), // craftable item
        [6140] = new Resource("T4_BACKPACK_GATHERER_FISH@1", ResourceKind.Fish, 4, 0), // craftable item
        [6141] = new Resource("T4_BACKPACK_GATHERER_FISH@2", ResourceKind.Fish, 4, 0), // craftable item
        [6142] = new Resource("T4_BACKPACK_GATHERER_FISH@3", ResourceKind.Fish, 4, 0), // craftable item
        [6143] = new Resource("T4_BACKPACK_GATHERER_FISH@4", ResourceKind.Fish, 4, 0), // craftable item
        [6144] = new Resource("T5_BACKPACK_GATHERER_FISH", ResourceKind.Fish, 5, 0), // craftable item
        [6145] = new Resource("T5_BACKPACK_GATHERER_FISH@1", ResourceKind.Fish, 5, 0), // craftable item
        [6146] = new Resource("T5_BACKPACK_GATHERER_FISH@2", ResourceKind.Fish, 5, 0), // craftable item
        [6147] = new Resource("T5_BACKPACK_GATHERER_FISH@3", ResourceKind.Fish, 5, 0), // craftable item
        [6148] = new Resource("T5_BACKPACK_GATHERER_FISH@4", ResourceKind.Fish, 5, 0), // craftable item
        [6149] = new Resource("T6_BACKPACK_GATHERER_FISH", ResourceKind.Fish, 6, 0), // craftable item
        [6150] = new Resource("T6_BACKPACK_GATHERER_FISH@1", ResourceKind.Fish, 6, 0), // craftable item
        [6151] = new Resource("T6_BACKPACK_GATHERER_FISH@2", ResourceKind.Fish, 6, 0), // craftable item
        [6152] = new Resource("T6_BACKPACK_GATHERER_FISH@3", ResourceKind.Fish, 6, 0), // craftable item
        [6153] = new Resource("T6_BACKPACK_GATHERER_FISH@4", ResourceKind.Fish, 6, 0), // craftable item
        [6154] = new Resource("T7_BACKPACK_GATHERER_FISH", ResourceKind.Fish, 7, 0), // craftable item
        [6155] = new Resource("T7_BACKPACK_GATHERER_FISH@1", ResourceKind.Fish, 7, 0), // craftable item
        [6156] = new Resource("T7_BACKPACK_GATHERER_FISH@2", ResourceKind.Fish, 7, 0), // craftable item
        [6157] = new Resource("T7_BACKPACK_GATHERER_FISH@3", ResourceKind.Fish, 7, 0), // craftable item
        [6158] = new Resource("T7_BACKPACK_GATHERER_FISH@4", ResourceKind.Fish, 7, 0), // craftable item
        [6159] = new Resource("T8_BACKPACK_GATHERER_FISH", ResourceKind.Fish, 8, 0), // craftable item
        [6160] = new Resource("T8_BACKPACK_GATHERER_FISH@1", ResourceKind.Fish, 8, 0), // craftable item
        [6161] = new Resource("T8_BACKPACK_GATHERER_FISH@2", ResourceKind.Fish, 8, 0), // craftable item
        [6162] = new Resource("T8_BACKPACK_GATHERER_FISH@3", ResourceKind.Fish, 8, 0), // craftable item
        [6163] = new Resource("T8_BACKPACK_GATHERER_FISH@4", ResourceKind.Fish, 8, 0), // craftable item
    };
}
