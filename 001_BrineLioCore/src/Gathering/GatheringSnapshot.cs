using BrineLio.Core.Items;

namespace BrineLio.Core.Gathering;

/// <summary>
/// Record descriptivo: resumen de la sesión de recolección. Una vista inmutable
/// de totales por recurso, tipo, zona, tiempo y tasa. El contador es puramente descriptivo:
/// no clasifica yield bueno o malo, solo agrega.
/// </summary>
/// <param name="Duration">Duración total agregada de los eventos en la vista.</param>
/// <param name="TotalQuantity">Cantidad agregada de todos los eventos en la vista.</param>
/// <param name="HarvestCount">Número de eventos observados en la vista.</param>
/// <param name="DistinctResources">Número de recursos distintos observados en la vista.</param>
/// <param name="TotalValue">Valor mercado ponderado de todo lo agregado en la vista.</param>
/// <param name="ValuePerHour">Valor por hora.</param>
/// <param name="HasUnknownPrices">
/// <see langword="true"/> si el resumen contiene recursos sin precio conocido: el
/// <see cref="TotalValue"/> queda subestimado.
/// </param>
/// <param name="HasEstimatedPrices">
/// <see langword="true"/> si parte del <see cref="TotalValue"/> se basa en precios estimados.
/// </param>
/// <param name="ByKind">Totales por tipo de recurso.</param>
/// <param name="ByResource">Totales por recurso concreto; el primero es el mejor.</param>
/// <param name="ByZone">Totales por zona; la primera es la mejor.</param>
/// <param name="Timeline">Desglose por ventana de tiempo; vacío si no hay eventos.</param>
/// <param name="Recent">Últimas recolecciones visibles; vacío si no hay eventos.</param>
public sealed record GatheringSnapshot(
    TimeSpan Duration,
    int TotalQuantity,
    int HarvestCount,
    int DistinctResources,
    double TotalValue,
    double ValuePerHour,
    bool HasUnknownPrices,
    bool HasEstimatedPrices,
    IReadOnlyList<KindTotal> ByKind,
    IReadOnlyList<ResourceTotal> ByResource,
    IReadOnlyList<ZoneTotal> ByZone,
    IReadOnlyList<TimelineSlice> Timeline,
    IReadOnlyList<RecentHarvest> Recent)
{
    /// <summary>
    /// Snapshot vacío, estado inicial y el devuelto cuando no hay nada que mostrar.
    /// </summary>
    public static GatheringSnapshot Empty { get; } = new GatheringSnapshot(
        TimeSpan.Zero, 0, 0, 0,
        0, 0,
        HasUnknownPrices: false,
        HasEstimatedPrices: false,
        Array.Empty<KindTotal>(),
        Array.Empty<ResourceTotal>(),
        Array.Empty<ZoneTotal>(),
        Array.Empty<TimelineSlice>(),
        Array.Empty<RecentHarvest>());

    /// <summary>Mejor recurso por valor; <see langword="null"/> si no hay eventos.</summary>
    public ResourceTotal? BestResource => ByResource.Count > 0 ? ByResource[0] : null;

    /// <summary>Mejor zona por valor; <see langword="null"/> si no hay eventos.</summary>
    public ZoneTotal? BestZone => ByZone.Count > 0 ? ByZone[0] : null;
}

/// <summary>
/// Fila del desglose por tipo de recurso.
/// </summary>
/// <param name="Kind">Tipo de recurso de la agrupación.</param>
/// <param name="Quantity">Cantidad agregada de eventos de este tipo.</param>
/// <param name="Value">Valor mercado ponderado de este tipo.</param>
/// <param name="Share">Proporción del valor total de la vista.</param>
public sealed record KindTotal(
    ResourceKind Kind,
    int Quantity,
    double Value,
    double Share);

/// <summary>
/// Fila del desglose por recurso concreto.
/// </summary>
/// <param name="Resource">Recurso agregado.</param>
/// <param name="Quantity">Cantidad total ganada de este recurso.</param>
/// <param name="Harvests">Número de recolecciones de este recurso en la vista.</param>
/// <param name="Value">Valor mercado ponderado de este recurso; <see langword="null"/> si no tiene precio.</param>
/// <param name="IsEstimate"><see langword="true"/> si el valor se basa en un precio estimado.</param>
public sealed record ResourceTotal(
    Resource Resource,
    int Quantity,
    int Harvests,
    double? Value,
    bool IsEstimate = false);

/// <summary>
/// Fila del desglose por zona.
/// </summary>
/// <param name="Zone">Nombre del mapa donde se recolectó.</param>
/// <param name="Quantity">Cantidad agregada de la zona.</param>
/// <param name="Harvests">Número de recolecciones en la zona.</param>
/// <param name="Value">Valor mercado ponderado de la zona.</param>
/// <param name="TimeSpent">Tiempo total pasado en la zona.</param>
public sealed record ZoneTotal(
    string Zone,
    int Quantity,
    int Harvests,
    double Value,
    TimeSpan TimeSpent);
