using System.Text.Json;
using BrineLio.Protocol.Albion;
using BrineLio.Core.World;
using System.Text.RegularExpressions;
using System.Threading;
namespace BrineLio.Core.Market;
public sealed partial class SeenPrices
{
    readonly Lock _lock=new();
    public const int MaxPendingUploads=50;
    public static readonly TimeSpan KeepFor=TimeSpan.FromDays(30);
    public static readonly TimeSpan BrowsingWindow=TimeSpan.FromMinutes(10);
    readonly Dictionary<(string Name,string City,int Quality),Seen> _seen=[];
    /// <summary>
    /// _version rises on every change to the seen prices, so a reader can compare it to notice new
    /// data.
    /// </summary>
    readonly List<SeenUpload> _uploads=[];string? _zone;long _version;
    public long Version{get{using(_lock.EnterScope())return _version;}}
    public void Apply(GameMessage message)
    {
        // Orders are tied to the last zone entered; a page that arrives before any zone is
        // ignored.
        using(_lock.EnterScope()){if(message is ZoneEntered entered){_zone=entered.Zone;return;}
        if(message is not MarketOrdersReceived page||_zone is not{}zone)return;Add(page,zone);}
    }
    public static string? CityOf(string clusterId)
    {
        var name=ClusterCatalog.NameOf(clusterId);
        // Gives null when the cluster is neither a known city nor its market, so no price is
        // recorded there.
        return AlbionDataMarketParser.Cities.FirstOrDefault(city=>name==city||name==city+" Market");
    }
    void Add(MarketOrdersReceived page,string zone)
    {
        if(CityOf(zone)is{}city)
        {
            // Only orders with no LocationId count toward the local city's prices.
            foreach(var group in page.Orders.Where(o=>o.LocationId is null)
                .GroupBy(o=>(Name:o.ItemId,o.Quality)))
            {
                var key=(group.Key.Name,city,group.Key.Quality);
                var seen=_seen.GetValueOrDefault(key)??new(null,null);
                // Within the browsing window a page widens what was already
                // seen: lowest sell and highest buy of the item/quality.
                var selling=group.Where(o=>!o.IsBuyOrder).ToList();
                var buying=group.Where(o=>o.IsBuyOrder).ToList();
                var low=selling.Count>0?selling.Min(o=>o.Silver):(double?)null;
                var high=buying.Count>0?buying.Max(o=>o.Silver):(double?)null;
                // What this group does not mention says nothing about those
                // listings, so a previously seen price survives.
                if(low is{}l&&seen.Sell is{}sell&&page.Timestamp-sell.Date<=BrowsingWindow)low=Math.Min(l,sell.Silver);
                if(high is{}h&&seen.Buy is{}buy&&page.Timestamp-buy.Date<=BrowsingWindow)high=Math.Max(h,buy.Silver);
                _seen[key]=new(low is{}lo?new(lo,page.Timestamp):seen.Sell,
                               high is{}hi?new(hi,page.Timestamp):seen.Buy);
            }
            // Bumped once per page in a city, even when the page held no local orders.
            _version++;
        }
        // Any zone made only of three to six digits is queued for upload, whether or not it maps
        // to a city.
        if(UploadLocation().IsMatch(zone))
        {
            // The queue holds at most MaxPendingUploads pages; the oldest is dropped to make room.
            if(_uploads.Count>=MaxPendingUploads) _uploads.RemoveAt(0);
            _uploads.Add(new(zone,page.Orders,page.Timestamp));
        }
    }
    static MarketOffer? Newer(MarketOffer? known,MarketOffer? seen)
        =>seen is null||known is not null&&seen.Date<=known.Date?known:seen;
    public IReadOnlyList<MarketQuote> Merge(IEnumerable<MarketQuote> quotes)
    {
        using(_lock.EnterScope())
        {
            return quotes.Select(quote=>
                _seen.TryGetValue((quote.UniqueName,quote.City,quote.Quality),out var seen)
                    ?quote with{Sell=Newer(quote.Sell,seen.Sell),Buy=Newer(quote.Buy,seen.Buy)}
                    :quote).ToList();
        }
    }
    // Per item name in the given city: the lowest seen sell across qualities,
    // else the highest seen buy; it replaces an estimate or an older price.
    public void MergeInto(IDictionary<string,MarketPrice> prices,string city)
    {
        using(_lock.EnterScope())foreach(var group in _seen.Where(s=>s.Key.City==city)
            .GroupBy(s=>s.Key.Name))
        {
            var sells=group.Select(s=>s.Value.Sell).OfType<MarketOffer>().ToList();
            var buys=group.Select(s=>s.Value.Buy).OfType<MarketOffer>().ToList();
            var price=sells.Count>0
                ?new MarketPrice(sells.Min(o=>o.Silver),sells.Max(o=>o.Date),false)
                :buys.Count>0
                    ?new MarketPrice(buys.Max(o=>o.Silver),buys.Max(o=>o.Date),false)
                    :null;
            if(price is not null&&(!prices.TryGetValue(group.Key,out var known)
                ||known.IsEstimate||known.Date<price.Date))prices[group.Key]=price;
        }
    }
    // Sign out: nothing may carry one character's prices to another. The
    // pending batches are dropped too, so they are not posted for the next
    // account.
    public void Clear()
    {
        using(_lock.EnterScope()){_seen.Clear();_uploads.Clear();_version++;}
    }
    // Hands the batches over for upload and empties the queue, so a batch is
    // never sent twice.
    public IReadOnlyList<SeenUpload> TakeUploads()
    {
        using(_lock.EnterScope()){var taken=_uploads.ToList();_uploads.Clear();return taken;}
    }
    // What was seen survives a restart; each side keeps the time it was seen.
    public string Save()
    {
        using(_lock.EnterScope())
            return JsonSerializer.Serialize(_seen.Select(s=>new SavedPrice(
                s.Key.Name,s.Key.City,s.Key.Quality,
                s.Value.Sell?.Silver,s.Value.Sell?.Date,
                s.Value.Buy?.Silver,s.Value.Buy?.Date)));
    }
    public void Load(string json,DateTimeOffset now)
    {
        List<SavedPrice>? saved;
        // Malformed JSON leaves the current prices untouched; a literal null loads nothing but
        // still bumps the version.
        try{saved=JsonSerializer.Deserialize<List<SavedPrice>>(json);}
        catch(JsonException){return;}
        using(_lock.EnterScope()){
        foreach(var entry in saved??[])
        {
            // Each side is kept only when positive and seen within KeepFor of now, so a 31-day-old
            // sell is dropped while its fresh buy stays.
            var sell=entry is{Sell:>0,SellAt:{}sellAt}&&now-sellAt<=KeepFor
                ?new MarketOffer(entry.Sell!.Value,sellAt):null;
            var buy=entry is{Buy:>0,BuyAt:{}buyAt}&&now-buyAt<=KeepFor
                ?new MarketOffer(entry.Buy!.Value,buyAt):null;
            // Entries without a name, a city, or any surviving side are skipped.
            if(entry.Name is{Length:>0}&&entry.City is{Length:>0}&&(sell is not null||buy is not null))
                _seen[(entry.Name,entry.City,entry.Quality)]=new(sell,buy);
        }
        _version++;}
    }
    [GeneratedRegex("^[0-9]{3,6}$")]
    private static partial Regex UploadLocation();
    sealed record Seen(MarketOffer? Sell,MarketOffer? Buy);
    sealed record SavedPrice(string Name,string City,int Quality,
        double? Sell,DateTimeOffset? SellAt,double? Buy,DateTimeOffset? BuyAt);
}
