using BrineLio.Core.History;
using BrineLio.Core.Market;
using BrineLio.Core.World;
using BrineLio.Protocol.Albion;

namespace BrineLio.Core.Profits;

/// <summary>
/// Kauf und Verkauf auf dem Marktplatz gehen über die Aufträge. Fallen sie auf eine Antwort
/// des Servers hin aus, wurde gehandelt. Der Preis kommt aus dem Auftrag, nicht aus dem, was der
/// Charakter hineingetippt hat — und eine Antwort ohne Auftrag wird nicht geraten.
/// </summary>
public sealed class ProfitTracker
{
   private readonly Lock _lock = new();
   private readonly Dictionary<long, (MarketOrder Order, string Location)> _orders = [];
   private readonly Queue<long> _orderAge = [];
   private readonly List<Pending> _pending = [];
   private readonly Dictionary<long, MarketMail> _mails = [];
   private readonly HashSet<long> _readMails = [];
   private readonly List<HistoryRecord> _outbox = [];
   private string? _zone;

   public Guid Session { get; private set; } = Guid.NewGuid();

   /// <summary>Mit Premium ist die Steuer am Marktplatz niedriger.</summary>
   public bool HasPremium { get; set; }

   /// <summary>
   /// Postfächer, die schon abgerechnet sind — sonst wird eine längst bezahlte Auftragsmail
   /// mit der nächsten Liste noch einmal gezählt.
   /// </summary>
   public void KnowMails(IEnumerable<long> mailIds)
   {
      lock (_lock)
         _readMails.UnionWith(mailIds);
   }

   /// <summary>Wie lange eine Antwort auf eine Aufforderung gezählt wird.</summary>
   public static readonly TimeSpan AnswerWindow = TimeSpan.FromSeconds(10);

   public void Apply(GameMessage message)
   {
      lock (_lock)
      {
         switch (message)
         {
            case ZoneEntered entry:
               _zone = entry.Zone;
               break;

            case MarketOrdersReceived list:
               foreach (MarketOrder order in list.Orders)
               {
                  string location = !string.IsNullOrEmpty(order.LocationId)
                     ? order.LocationId
                     : _zone ?? string.Empty;

                  Remember(order, location);
               }
               break;

            case AuctionTradeRequested request:
               Request(request);
               break;

            case AuctionTradeAnswered answer:
               Answer(answer);
               break;

            case MarketMailsListed list:
               foreach (MarketMail mail in list.Mails)
                  _mails[mail.Id] = mail;
               break;

            case MailRead read:
               ReadMail(read);
               break;
         }
      }
   }

   public IReadOnlyList<HistoryRecord> TakeRecords()
   {
      lock (_lock)
      {
         List<HistoryRecord> records = [.. _outbox];
         _outbox.Clear();

         return records;
      }
   }

   public void Reset()
   {
      lock (_lock)
         Session = Guid.NewGuid();
   }

   /// <summary>
   /// Orders are evicted oldest-first by when they were first seen. Seeing an order again updates
   /// its data and location but does not refresh its age, so once 5,000 IDs are known a listing
   /// order can still drop out.
   /// </summary>
   private void Remember(MarketOrder order, string location)
   {
      if (!_orders.ContainsKey(order.Id))
      {
         _orderAge.Enqueue(order.Id);

         if (_orderAge.Count > MaxKnownOrders)
            _orders.Remove(_orderAge.Dequeue());
      }

      _orders[order.Id] = (order, location);
   }

   private void Request(AuctionTradeRequested request)
   {
      // Stale requests are pruned only when a new request arrives, using the request's timestamp.
      // An old pending request can therefore linger until the next request.
      _pending.RemoveAll(p => request.Timestamp - p.Time > AnswerWindow);

      if (!_orders.TryGetValue(request.OrderId, out (MarketOrder Order, string Location) known))
         return;

      // Kaufauftrag heißt: der Charakter verkauft. Stimmt das nicht überein, wurde ein anderer
      // Auftrag gerufen, zu dem es den hier gemerkten nicht gibt.
      if (known.Order.IsBuyOrder == request.IsBuy)
         return;

      // The price comes from the remembered order, not from the request. Only the amount is taken
      // from the request.
      _pending.Add(new Pending(request.Timestamp, request.IsBuy, known.Order, known.Location, request.Amount));
   }

   private void Answer(AuctionTradeAnswered answer)
   {
      // This takes the first pending request in the same direction, which is the oldest one still
      // inside the window. Answers carry no order ID, so two overlapping requests in one direction
      // are paired by order.
      int index = _pending.FindIndex(p =>
         p.IsBuy == answer.IsBuy && answer.Timestamp - p.Time <= AnswerWindow);

      if (index < 0)
         return;

      Pending pending = _pending[index];
      // The request is consumed even when the trade failed, so a failed answer cannot later be
      // matched to a success.
      _pending.RemoveAt(index);

      if (!answer.Succeeded)
         return;

      MarketOrder order = pending.Order;
      // For example, 12 items at 1,000 each give a total of 12,000. Selling without premium then
      // records a tax of 960.
      double total = order.Silver * pending.Amount;

      bool black = IsBlackMarket(pending.Location);

      _outbox.Add(new TradeRecord(
         answer.Timestamp,
         Session,
         black ? TradeSource.BlackMarket : TradeSource.Market,
         CityOf(pending.Location),
         pending.IsBuy,
         order.ItemId,
         order.Quality,
         pending.Amount,
         order.Silver,
         // Steuer fällt nur beim Verkauf an — der Kaufpreis steht schon im Auftrag.
         pending.IsBuy ? 0 : Silver(total * TaxRate),
         0,
         null));
   }

   private void ReadMail(MailRead read)
   {
      // Mails already known or settled are never recorded twice.
      if (_readMails.Contains(read.Id))
         return;

      if (!_mails.TryGetValue(read.Id, out MarketMail? mail))
         return;

      // If a type contains both markers, it counts as sold.
      bool sold = mail.Type.Contains("SELLORDER_FINISHED", StringComparison.Ordinal);
      bool bought = mail.Type.Contains("BUYORDER_FINISHED", StringComparison.Ordinal);

      if (!sold && !bought)
         return;

      string[] parts = read.Body.Split('|');

      // The body must have at least four '|'-separated fields. Only the first three are read:
      // amount, item and silver.
      if (parts.Length < 4)
         return;

      if (!int.TryParse(parts[0], out int amount) || amount <= 0)
         return;

      if (parts[1].Length == 0)
         return;

      if (!long.TryParse(parts[2], out long silver) || silver <= 0)
         return;

      // The mail is marked read only after it has parsed. A malformed body is not marked and will
      // be tried again if it is read again.
      _readMails.Add(read.Id);

      // For example, 250,000 here gives a total of 25. With an amount of 5, that is 5 each.
      double total = silver / 10_000.0;
      double each = total / amount;

      // A location on the mail takes precedence. Otherwise the zone the character is in when
      // reading the mail is used.
      string location = mail.LocationId ?? _zone ?? string.Empty;

      _outbox.Add(new TradeRecord(
         read.Timestamp,
         Session,
         IsBlackMarket(location) ? TradeSource.BlackMarket : TradeSource.Market,
         CityOf(location),
         !sold,
         parts[1],
         0,
         amount,
         each,
         sold ? Silver(total * TaxRate) : 0,
         Silver(total * OrderFee),
         read.Id));
   }

   private static bool IsBlackMarket(string location) =>
      location == "@BLACK_MARKET" || location == "3003";

   private double TaxRate => HasPremium ? PremiumSalesTax : SalesTax;

   /// <summary>
   /// Midpoints round away from zero, so 12.5 becomes 13 rather than banker's 12.
   /// </summary>
   private static double Silver(double amount) => Math.Round(amount, MidpointRounding.AwayFromZero);

   private static string CityOf(string location) =>
      IsBlackMarket(location) ? "Black Market"
         : location.Length == 0 ? string.Empty
         : SeenPrices.CityOf(location) ?? ClusterCatalog.NameOf(location);

   private sealed record Pending(
      DateTimeOffset Time,
      bool IsBuy,
      MarketOrder Order,
      string Location,
      int Amount);

   // Steuer: 4 % mit Premium, 8 % ohne. Gebühr: 2,5 % — Albions fester Satz am Marktplatz.
   public const double PremiumSalesTax = 0.04;
   public const double SalesTax = 0.08;
   public const double OrderFee = 0.025;

   private const int MaxKnownOrders = 5_000;
}
