using System.Text;
using BrineLio.Core.Localization;

namespace BrineLio.Core.Loot;

/// <summary>
/// Le butin d'une session, plus tout ce qu'on peut en deduire : la valeur totale et le partage
/// entre les joueurs.
/// </summary>
public sealed record LootSnapshot(
    IReadOnlyList<LootPlayerTotal> Players,
    IReadOnlyList<LootEntry> Entries,
    IReadOnlyList<string> ItemsToPrice)
{
    /// <summary>Vide. C'est et ca reste le seul etat du logiciel tant qu'il n'y a pas de butin.</summary>
    public static LootSnapshot Empty { get; } =
        new([], [], []);

    /// <summary>La valeur totale du butin.</summary>
    public double TotalItemsValue => Players.Sum(p => p.ItemsValue);

    /// <summary>La duree de jeu de la session, si elle est connue.</summary>
    public TimeSpan? PlayTime { get; init; }

    /// <summary>Le nombre de joueurs du groupe.</summary>
    public int PartySize { get; init; } = 1;

    /// <summary>La somme a partager, arrondie a l'unite inferieure.</summary>
    public double PayoutTotal => Math.Floor(TotalItemsValue);

    /// <summary>La part de chacun, au moins un joueur.</summary>
    public double PayoutPerPlayer(int players) => Math.Floor(PayoutTotal / Math.Max(1, players));

    /// <summary>Le texte du partage : la somme totale et la part de chacun.</summary>
    public string ToPayoutText(int players, TextCatalog texts) =>
        texts.Format("share.payout", ("total", PayoutTotal), ("perPlayer", PayoutPerPlayer(players)));

    /// <summary>Le butin de chaque joueur puis le total, une ligne chacun, pret a etre partage.</summary>
    public string ToShareText(TextCatalog texts)
    {
        // Each player and the total go on lines of their own, separated by a bare newline, under
        // the title line.
        var text = new StringBuilder(texts.Get("share.loot.title"));
        foreach (var player in Players)
        {
            // The single form applies only to exactly one item. A player with zero items gets the
            // plural text.
            text.Append('\n').Append(texts.Format(
                player.Items != 1 ? "share.loot.player" : "share.loot.player.one",
                ("name", player.Name),
                ("count", player.Items),
                ("value", Math.Round(player.ItemsValue))));
        }

        // The total is rounded to the nearest unit here, while PayoutTotal floors it. For example,
        // 1000.7 shows as 1001 in this text and 1000 in the payout.
        return text.Append('\n')
            .Append(texts.Format("share.loot.total", ("value", Math.Round(TotalItemsValue))))
            .ToString();
    }
}
