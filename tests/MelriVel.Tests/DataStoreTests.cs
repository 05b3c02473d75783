using MelriVel.Data;
using MelriVel.Services;
using Microsoft.Data.Sqlite;

namespace MelriVel.Tests;

public class DataStoreTests
{
    [Fact]
    public void BotIsSavedFoundChangedAndDeleted()
    {
        using var db = new TestDatabase();
        var conn = db.Connection();
        TradeBot.Init(conn);

        var bot = new TradeBot { Name = "alpha", BuyFactor = 5 };
        Assert.True(TradeBot.Save(bot, conn));
        Assert.True(bot.Id > 0);
        // A second bot with an existing name must throw rather than return false.
        Assert.Throws<Exception>(() => TradeBot.Save(new TradeBot { Name = "alpha" }, conn));

        var found = TradeBot.GetByName("alpha", conn);
        Assert.Equal(bot.Id, found.Id);
        found.BuyFactor = 7;
        Assert.True(TradeBot.Save(found, conn));
        Assert.Equal(7, TradeBot.GetById(bot.Id, conn).BuyFactor);
        Assert.Single(TradeBot.GetAll(conn));

        Assert.True(TradeBot.Delete(found, conn));
        Assert.Empty(TradeBot.GetAll(conn));
    }

    [Fact]
    public void HistoryAndPredictionsAreKeptPerBot()
    {
        using var db = new TestDatabase();
        var conn = db.Connection("session");
        TradeBotHistory.Init(conn);
        BotTickerPrediction.Init(conn);

        for (long round = 1; round <= 3; round++)
        {
            TradeBotHistory.Save(new TradeBotHistory { TradeBotId = 1, Round = round, Symbol = "BTCUSDT" }, conn);
        }
        TradeBotHistory.Save(new TradeBotHistory { TradeBotId = 2, Round = 1, Symbol = "ETHUSDT" }, conn);
        Assert.Equal(new long[] { 1, 2, 3 }, TradeBotHistory.GetAllForBot(1, conn).Select(h => h.Round));
        // A history row with no bot id is refused with an exception.
        Assert.Throws<Exception>(() => TradeBotHistory.Save(new TradeBotHistory { TradeBotId = 0, Symbol = "X" }, conn));

        BotTickerPrediction.SaveAll(new List<BotTickerPrediction>
        {
            new() { BotId = 1, Symbol = "BTCUSDT", OpenTimeTicks = 10, Prediction = 1.5m },
            new() { BotId = 1, Symbol = "BTCUSDT", OpenTimeTicks = 20, Prediction = 2.5m },
            new() { BotId = 2, Symbol = "BTCUSDT", OpenTimeTicks = 20, Prediction = 9m },
        }, conn);
        // Only the newest unsettled prediction of each bot takes the actual value.
        Assert.Equal(2, BotTickerPrediction.FixPastPredictionActuals("BTCUSDT", 3m, conn));
        var forBot = BotTickerPrediction.FindAllForBot("BTCUSDT", 1, conn);
        // The older prediction at tick 10 keeps the default actual of 0. Bot 2's single prediction
        // took 3, which makes the count of 2 asserted above.
        Assert.Equal(new[] { 0m, 3m }, forBot.Select(p => p.Actual));
        Assert.Equal(2.5m, forBot[1].Prediction);
        // Grouped results are keyed by symbol and hold only bot 2's row.
        Assert.Single(BotTickerPrediction.FindAllForBotGrouped(2, conn)["BTCUSDT"]);
    }

    [Fact]
    public void ReconciliationCandidatesAreTheUnsettledReceipts()
    {
        using var db = new TestDatabase();
        var conn = db.Connection();
        OrderReceipt.Init(conn);

        var open = new OrderReceipt { Symbol = "BTCUSDT", OrderId = "1" };
        var intentOnly = new OrderReceipt { Symbol = "BTCUSDT", IntentId = "intent-2" };
        var settled = new OrderReceipt { Symbol = "BTCUSDT", OrderId = "3", ReconciliationComplete = true };
        Assert.True(OrderReceipt.SaveAssigningId(open, conn));
        Assert.True(OrderReceipt.SaveAssigningId(intentOnly, conn));
        Assert.True(OrderReceipt.SaveAssigningId(settled, conn));
        // A receipt with neither order id nor intent id is not saved.
        Assert.False(OrderReceipt.SaveAssigningId(new OrderReceipt(), conn));

        // Candidates are incomplete receipts with an order id or an intent id, in id order. The
        // settled receipt is left out.
        Assert.Equal(new[] { open.Id, intentOnly.Id },
            OrderReceipt.GetLiveOrderReconciliationCandidates(conn).Select(r => r.Id));
        open.ReconciliationComplete = true;
        OrderReceipt.Save(open, conn);
        Assert.Equal(new[] { intentOnly.Id }, OrderReceipt.GetLiveOrderReconciliationCandidates(conn).Select(r => r.Id));
    }

    [Fact]
    public void StartUpMarksAReopenedReceiptAsConflictedWhenItsSlotIsHeldByAnotherClaim()
    {
        using var db = new TestDatabase();
        var conn = db.Connection();
        OrderReceipt.Init(conn);
        LiveOrderIntentClaim.Init(conn);
        OrderReceipt Buy(string intent) => new() { BotId = 1, Symbol = "BTCUSDT", IntentId = intent, IntentKind = LiveOrderIntents.PredictionBuy };

        var reopened = Buy("intent-1");
        // Saving it complete through the repository is expected to release its claim. The plain
        // Save that follows reopens only the receipt.
        Assert.True(LiveOrderIntentRepository.ReserveIntent(conn, reopened));
        reopened.ReconciliationComplete = true;
        LiveOrderIntentRepository.SaveReceiptAndUpdateClaim(conn, reopened);
        reopened.ReconciliationComplete = false;
        OrderReceipt.Save(reopened, conn);
        // The next buy's receipt is saved complete without releasing its claim.
        var holder = Buy("intent-2");
        Assert.True(LiveOrderIntentRepository.ReserveIntent(conn, holder));
        holder.ReconciliationComplete = true;
        // A plain Save leaves the second claim active even though the receipt is complete.
        OrderReceipt.Save(holder, conn);

        // Re-running Init performs the start-up pass. It must mark both receipts as conflicted and
        // return them as candidates, the completed holder included.
        LiveOrderIntentClaim.Init(conn);
        Assert.Equal(new[] { false, true }, LiveOrderIntentClaim.GetAll(conn).Select(c => c.Active));
        var marked = OrderReceipt.GetLiveOrderReconciliationCandidates(conn);
        Assert.Equal(new[] { reopened.Id, holder.Id }, marked.Select(r => r.Id));
        Assert.All(marked, r => Assert.StartsWith("LIVE_ORDER_LEGACY_FAMILY_CONFLICT", r.FailureReason));
    }

    [Fact]
    public void ColumnsAreAddedToAnExistingTableOnly()
    {
        using var db = new TestDatabase();
        var conn = db.Connection();
        // Before the table exists nothing happens; its creation brings every column.
        MelriVelage.EnsureColumnExists("TradeBotHistory", "Note", "TEXT", "''", conn);
        Assert.Null(MelriVelSettings.Get(conn));

        TradeBotHistory.Init(conn);
        TradeBotHistory.Save(new TradeBotHistory { TradeBotId = 4, Round = 1, Symbol = "ETHUSDT" }, conn);
        using (var c = new SqliteConnection(conn))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            // Dropping Note makes the table look as if it was created without that column.
            cmd.CommandText = "ALTER TABLE TradeBotHistory DROP COLUMN Note";
            cmd.ExecuteNonQuery();
        }
        // Cached state is cleared so the next Init is expected to add Note back.
        MelriVelage.ResetCache();
        TradeBotHistory.Init(conn);
        var old = Assert.Single(TradeBotHistory.GetAllForBot(4, conn));
        // The existing row receives the column's '' default.
        Assert.Equal(string.Empty, old.Note);
        old.Note = "kept";
        TradeBotHistory.Save(old, conn);
        Assert.Equal("kept", TradeBotHistory.GetAllForBot(4, conn)[0].Note);
    }
}
