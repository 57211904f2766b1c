using System.Linq;

namespace BrineLio.Core.Crafting;

/// <summary>
/// Everything known about crafting <paramref name="UniqueName"/> with one engine: what it
/// costs, what it sells for, and the figures derived from both.
/// </summary>
public sealed record CraftResult(
	string UniqueName,
	CraftFamily Family,
	string City,
	int Amount,
	IReadOnlyList<CraftIngredient> Ingredients,
	double ReturnRate,
	double MaterialCost,
	double StationFee,
	double? CitySale,
	DateTimeOffset? CitySaleDate,
	double? BlackMarketSale,
	DateTimeOffset? BlackMarketSaleDate,
	int? Focus,
	string BestCity,
	double BestReturnRate,
	double BestCityProfitPerItem)
{
	/// <summary>What an item costs to make: materials after returns, plus the station fee.</summary>
	public double CostPerItem => (MaterialCost + StationFee) / Amount;

	/// <summary>Where the better sale stands.</summary>
	public CraftSaleSite SoldAt
		=> (BlackMarketSale ?? double.MinValue) >= (CitySale ?? double.MinValue)
			? CraftSaleSite.BlackMarket
			: CraftSaleSite.City;

	/// <summary>The better of the two sales.</summary>
	public double SalePerItem => Math.Max(CitySale ?? double.MinValue, BlackMarketSale ?? double.MinValue);

	/// <summary>What an item nets once made and sold at the better point.</summary>
	public double ProfitPerItem => SalePerItem - CostPerItem;

	/// <summary>What one craft yields.</summary>
	public double ProfitPerCraft => ProfitPerItem * Amount;

	/// <summary>The profit per item as a share of its cost.</summary>
	public double ProfitShare => ProfitPerItem / CostPerItem;

	/// <summary>What <paramref name="crafts"/> crafts cost to run.</summary>
	public double InvestmentFor(int crafts) => (MaterialCost + StationFee) * crafts;

	/// <summary>What <paramref name="crafts"/> crafts net.</summary>
	public double ProfitFor(int crafts) => ProfitPerCraft * crafts;

	/// <summary>What the item is for, as the source names it. Empty when it names none.</summary>
	public string Category { get; init; } = string.Empty;

	/// <summary>The daily bonus that applies to this craft.</summary>
	public double DailyBonus { get; init; }

	/// <summary>Focus gained per craft.</summary>
	public double FocusGainPerCraft { get; init; }

	/// <summary>What one craft costs in focus.</summary>
	public double? FocusCost { get; init; }

	/// <summary>Silver per focus point: what one craft nets, over the focus it burns.</summary>
	public double? SilverPerFocus { get; init; }

	/// <summary>The oldest of the prices behind it; the answer is only as fresh as that.</summary>
	public DateTimeOffset OldestDate => Ingredients.Select(i => i.Date)
		.Append(SoldAt == CraftSaleSite.City ? CitySaleDate!.Value : BlackMarketSaleDate!.Value)
		.Min();
}
