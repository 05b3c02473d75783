// Stand-in for the markets themselves, shared by the Alpaca, E*TRADE and exchange routes: the symbol table, the
// seeded price walk every candle and quote is computed from, the US equity session rule and the order books.
using System.Globalization;

/// <summary>One tradable symbol. Start is the walk's reference price, MinuteVolume the mean volume per minute.</summary>
sealed record Sym(string Symbol, string Base, string Quote, string Exchange, double Start, double MinuteVolume, int Dec)
{
    public bool Stock => Exchange != "CRYPTO";
    // Seeded by the base asset, so BTCUSDT and BTCUSD walk together.
    public ulong Seed { get; } = Market.Fnv(Base);
}

/// <summary>One candle; V is base volume, Qv quote volume, BuyV/BuyQv the volume of rising minutes.</summary>
sealed record Candle(long Open, decimal O, decimal H, decimal L, decimal C, decimal V, decimal Qv, long N, decimal BuyV, decimal BuyQv)
{
    public decimal Vwap => V > 0 ? Math.Round(Qv / V, 6) : C;
}

sealed class Order
{
    public string Id = "", ClientId = "", Symbol = "", Side = "";
    public decimal Qty, Price;
    public long TimeMs;
    public bool Buy => Side == "buy";
}

/// <summary>One account: asset balances and the orders filled against them.</summary>
sealed class Book(bool guidIds, params (string Asset, decimal Amount)[] start)
{
    public readonly Dictionary<string, decimal> Assets = start.ToDictionary(a => a.Asset, a => a.Amount);
    readonly List<Order> orders = new();
    long seq;

    /// <summary>Fills a market order at the current price (qty, or quoteQty worth); returns the order or why it was refused.</summary>
    public (Order? Order, string? Error) Fill(Sym s, bool buy, decimal qty, string? clientId, decimal quoteQty = 0)
    {
        lock (this)
        {
            if (!string.IsNullOrEmpty(clientId) && orders.Any(o => o.ClientId == clientId)) return (null, "duplicate client order id");
            decimal price = Market.Price(s);
            if (qty <= 0 && quoteQty > 0) qty = Math.Round(quoteQty / price, 8, MidpointRounding.ToZero);
            if (qty <= 0) return (null, "quantity must be positive");
            decimal cost = Math.Round(qty * price, 8), cash = Assets.GetValueOrDefault(s.Quote), held = Assets.GetValueOrDefault(s.Base);
            if (buy && cash < cost) return (null, "insufficient balance");
            if (!buy && held < qty) return (null, "insufficient quantity");
            Assets[s.Quote] = cash + (buy ? -cost : cost);
            Assets[s.Base] = held + (buy ? qty : -qty);
            var o = new Order
            {
                Id = guidIds ? Guid.NewGuid().ToString() : (++seq).ToString(CultureInfo.InvariantCulture),
                ClientId = string.IsNullOrEmpty(clientId) ? Guid.NewGuid().ToString() : clientId,
                Symbol = s.Symbol, Side = buy ? "buy" : "sell", Qty = qty, Price = price, TimeMs = Market.NowMs(),
            };
            orders.Add(o);
            return (o, null);
        }
    }

    public Order? Get(string id) { lock (this) return orders.FirstOrDefault(o => o.Id == id); }
    public Order? ByClient(string id) { lock (this) return orders.FirstOrDefault(o => o.ClientId == id); }
    public List<Order> All() { lock (this) return orders.ToList(); }
    public decimal Balance(string asset) { lock (this) return Assets.GetValueOrDefault(asset); }

    /// <summary>Cash plus every held asset valued at its current price in that cash asset.</summary>
    public decimal Equity(string cash)
    {
        lock (this)
            return Assets.GetValueOrDefault(cash) + Assets.Where(a => a.Key != cash && a.Value != 0).Sum(a =>
                Market.Symbols.FirstOrDefault(s => s.Base == a.Key && s.Quote == cash) is { } s ? a.Value * Market.Price(s) : 0);
    }

    /// <summary>Day trades in the last 7 days: a symbol both bought and sold on one US/Eastern date.</summary>
    public int DayTrades()
    {
        long since = Market.NowMs() - 7 * 86400000L;
        lock (this)
            return orders.Where(o => o.TimeMs >= since)
                .GroupBy(o => (o.Symbol, Market.EtDate(o.TimeMs)))
                .Count(g => g.Any(o => o.Buy) && g.Any(o => !o.Buy));
    }
}

static class Market
{
    public static readonly Sym[] Symbols =
    {
        new("BTCUSDT", "BTC", "USDT", "CRYPTO", 60000, 4, 2),
        new("ETHUSDT", "ETH", "USDT", "CRYPTO", 3000, 60, 2),
        new("SOLUSDT", "SOL", "USDT", "CRYPTO", 150, 900, 3),
        new("ADAUSDT", "ADA", "USDT", "CRYPTO", 0.5, 200000, 5),
        new("BTCUSD", "BTC", "USD", "CRYPTO", 60000, 2, 2),
        new("ETHUSD", "ETH", "USD", "CRYPTO", 3000, 30, 2),
        new("SOLUSD", "SOL", "USD", "CRYPTO", 150, 400, 3),
        new("AAPL", "AAPL", "USD", "NASDAQ", 190, 9000, 2),
        new("MSFT", "MSFT", "USD", "NASDAQ", 420, 5000, 2),
        new("NVDA", "NVDA", "USD", "NASDAQ", 120, 30000, 2),
        new("QQQ", "QQQ", "USD", "NASDAQ", 480, 7000, 2),
        new("SPY", "SPY", "USD", "ARCA", 540, 12000, 2),
    };

    public static Sym? Find(string? symbol) =>
        Symbols.FirstOrDefault(s => string.Equals(s.Symbol, symbol?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static string Iso(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    public static string F8(decimal d) => d.ToString("F8", CultureInfo.InvariantCulture);
    public static string Inv(decimal d) => d.ToString(CultureInfo.InvariantCulture);

    // ----- US equity sessions: weekdays 09:30-16:00 America/New_York, no holidays.

    static readonly TimeZoneInfo Et = FindEt();
    static TimeZoneInfo FindEt()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.CreateCustomTimeZone("ET", TimeSpan.FromHours(-4), "ET", "ET"); }
    }

    public static DateOnly EtDate(long ms) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime, Et));

    /// <summary>The session of an Eastern date as Unix ms [Open, Close), or null on weekends.</summary>
    public static (long Open, long Close)? Session(DateOnly d)
    {
        if (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) return null;
        long At(int h, int m) => new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(d.ToDateTime(new TimeOnly(h, m)), Et)).ToUnixTimeMilliseconds();
        return (At(9, 30), At(16, 0));
    }

    /// <summary>Minute ranges [a, b) inside [fromMin, toMin) where the symbol trades.</summary>
    static IEnumerable<(long A, long B)> Windows(Sym s, long fromMin, long toMin)
    {
        if (!s.Stock) { if (fromMin < toMin) yield return (fromMin, toMin); yield break; }
        for (var d = EtDate(fromMin * 60000); d <= EtDate(toMin * 60000); d = d.AddDays(1))
            if (Session(d) is { } w && Math.Max(fromMin, w.Open / 60000) is var a && Math.Min(toMin, w.Close / 60000) is var b && a < b)
                yield return (a, b);
    }

    // ----- The walk: the sum of seeded value noise at eight time scales (a minute to half a year), read at any minute.

    static readonly (double Len, double Amp)[] Levels =
        { (1, .0006), (10, .002), (60, .005), (360, .012), (1440, .025), (10080, .06), (43200, .15), (259200, .35) };

    public static ulong Fnv(string s)
    {
        ulong h = 14695981039346656037;
        foreach (char c in s) h = (h ^ c) * 1099511628211;
        return h;
    }

    /// <summary>SplitMix64 of x, as a double in [0, 1).</summary>
    static double Unit(ulong x)
    {
        x += 0x9E3779B97F4A7C15;
        x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9;
        x = (x ^ (x >> 27)) * 0x94D049BB133111EB;
        return ((x ^ (x >> 31)) >> 11) * (1.0 / (1UL << 53));
    }

    static double Hash(ulong seed, int stream, long k) => Unit(seed ^ ((ulong)stream << 56) ^ (ulong)k * 0xD1B54A32D192ED03);

    /// <summary>The price at time t, in minutes since the Unix epoch (fractions allowed).</summary>
    static double Walk(Sym s, double t)
    {
        double sum = 0;
        for (int i = 0; i < Levels.Length; i++)
        {
            double x = t / Levels[i].Len, f = x - Math.Floor(x);
            long k = (long)Math.Floor(x);
            double a = Hash(s.Seed, i, k) * 2 - 1, b = Hash(s.Seed, i, k + 1) * 2 - 1;
            sum += Levels[i].Amp * (a + (b - a) * f * f * (3 - 2 * f));
        }
        return s.Start * Math.Exp(sum);
    }

    static decimal Round(Sym s, double p) => Math.Round((decimal)p, s.Dec);

    /// <summary>The current price: the walk now, or for a stock outside its session the last session close.</summary>
    public static decimal Price(Sym s)
    {
        long now = NowMs();
        if (!s.Stock) return Round(s, Walk(s, now / 60000.0));
        return Round(s, Walk(s, Math.Min(now, LastSession(now).Close) / 60000.0));
    }

    /// <summary>The US equity session under way at <paramref name="now"/>, or else the last one before it.</summary>
    public static (long Open, long Close) LastSession(long now)
    {
        for (var d = EtDate(now); ; d = d.AddDays(-1))
            if (Session(d) is { } w && w.Open <= now) return w;
    }

    /// <summary>Minutes in one interval unit: m/t (minute), h, d, else a week.</summary>
    public static int UnitMinutes(char unit) => char.ToLowerInvariant(unit) switch { 'm' or 't' => 1, 'h' => 60, 'd' => 1440, _ => 10080 };

    static long FloorDiv(long a, long b) => a / b - (a % b != 0 && a < 0 ? 1 : 0);

    /// <summary>
    /// Candles of ivMin minutes whose open lies in [fromMs, toMs] and not after now, oldest first, built lazily from the
    /// one-minute walk (so every interval agrees). Buckets align to the epoch (weeks to Monday) or to originMs when given;
    /// buckets with no trading minute (stocks outside sessions) are skipped; the last bucket may be in progress.
    /// </summary>
    public static IEnumerable<Candle> Candles(Sym s, long fromMs, long toMs, int ivMin, long? originMs = null)
    {
        long iv = ivMin * 60000L, org = originMs.HasValue ? originMs.Value / 60000 * 60000 : ivMin % 10080 == 0 ? 4 * 86400000L : 0;
        long now = NowMs(), first = org - FloorDiv(org - fromMs, iv) * iv, last = Math.Min(toMs, now);
        if (first > last) yield break;
        long lastEnd = Math.Min(org + FloorDiv(last - org, iv) * iv + iv, now);
        double nowMin = now / 60000.0;
        long bucket = long.MinValue, n = 0, prev = long.MinValue;
        double o = 0, h = 0, l = 0, c = 0, v = 0, qv = 0, bv = 0, bqv = 0;
        foreach (var (a, b) in Windows(s, first / 60000, (lastEnd + 59999) / 60000))
            for (long m = a; m < b; m++)
            {
                long bk = org + FloorDiv(m * 60000 - org, iv) * iv;
                if (bk != bucket)
                {
                    if (n > 0) yield return Make(s, bucket, o, h, l, c, v, qv, n, bv, bqv);
                    bucket = bk; n = 0; v = qv = bv = bqv = 0;
                }
                // A minute opens at the previous minute's close.
                double mo = m == prev + 1 ? c : Walk(s, m), mc = Walk(s, Math.Min(m + 1, nowMin));
                prev = m;
                double mh = Math.Max(mo, mc) * (1 + .0004 * Hash(s.Seed, 10, m)), ml = Math.Min(mo, mc) * (1 - .0004 * Hash(s.Seed, 11, m));
                double mv = s.MinuteVolume * (.3 + 1.4 * Hash(s.Seed, 12, m));
                if (s.Stock) mv = Math.Round(mv);
                if (n == 0) { o = mo; h = mh; l = ml; }
                h = Math.Max(h, mh); l = Math.Min(l, ml); c = mc;
                v += mv; qv += mv * (mo + mc) / 2;
                if (mc >= mo) { bv += mv; bqv += mv * (mo + mc) / 2; }
                n += 1 + (long)(mv / s.MinuteVolume * 12);
            }
        if (n > 0) yield return Make(s, bucket, o, h, l, c, v, qv, n, bv, bqv);
    }

    static Candle Make(Sym s, long open, double o, double h, double l, double c, double v, double qv, long n, double bv, double bqv) =>
        new(open, Round(s, o), Round(s, h), Round(s, l), Round(s, c), Math.Round((decimal)v, s.Stock ? 0 : 4),
            Math.Round((decimal)qv, 2), n, Math.Round((decimal)bv, s.Stock ? 0 : 4), Math.Round((decimal)bqv, 2));
}
