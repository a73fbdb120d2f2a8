/*
 * Drives the journal indicator through fills on simulated accounts and checks the trade bodies it
 * posts. One server, started once for the class, collects every post, so each test makes an
 * account with a fresh name and reads back only the bodies whose trade names that account.
 * StartJournal sets the licence flag and moves the indicator to Historical. Fill then submits and
 * fills a market order at T0 plus some minutes, and Posts polls the server until the expected
 * count arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using JournalApi;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators.GarleVik;
using Xunit;

/// <summary>
/// The journal behind its licence: each test sets the indicator's own licence flag, then the host
/// stand-in moves it to Historical with its accounts chosen and puts fills on them. Trades go to
/// the journal API stand-in, to which the journal's URL is redirected.
/// </summary>
public class JournalTests
{
    const string JournalUrl = "https://www.garlevik.example/api/bitacora";
    const string Serial = "TEST-0000-1111-2222";

    /// <summary>
    /// Static, so the redirect is set up once and the server outlives every test; its Received list
    /// keeps growing across tests.
    /// </summary>
    static readonly JournalApiServer Server = StartServer();
    /// <summary>
    /// The P&amp;L figures asserted below work out at 50 per point of this instrument.
    /// </summary>
    static readonly Instrument Es = new Instrument("ES 12-26", new MasterInstrument("ES", 0.25, 50));
    static readonly DateTime T0 = new DateTime(2026, 12, 14, 15, 30, 0, DateTimeKind.Local);

    static JournalApiServer StartServer()
    {
        var server = new JournalApiServer();
        server.RedirectHere(JournalUrl);
        return server;
    }

    static Account NewAccount()
    {
        // Eight hex digits of a new GUID keep names apart, so bodies left on the server by earlier
        // tests never match this account.
        var account = new Account("Sim-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // Account.All is shared, and AccountNameConverter reads it under the same lock.
        lock (Account.All)
            Account.All.Add(account);
        return account;
    }

    static YJTradingJournal StartJournal(string accountName)
    {
        var journal = new YJTradingJournal { SerialKey = Serial, Account1 = accountName };
        // licenseOk is private, so reflection sets it; if the field is renamed, GetField returns
        // null and this line throws.
        typeof(YJTradingJournal).GetField("licenseOk", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(journal, true);
        // SetState jumps straight from SetDefaults to Historical, so the journal never passes
        // through Configure or DataLoaded here.
        journal.SetState(State.Historical);
        return journal;
    }

    static void Fill(Account account, OrderAction action, int quantity, double price, int minute, double commission, string executionId = null)
    {
        Order order = account.CreateOrder(Es, action, OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
            quantity, 0, 0, "", "Entry", DateTime.MaxValue, null);
        account.Submit(new[] { order });
        // Most fills pass no execution id; the tests that check ids or duplicates pass one.
        account.Fill(order, quantity, price, T0.AddMinutes(minute), commission, executionId);
    }

    /// <summary>
    /// The bodies posted for the account, once there are that many, and a moment later so that
    /// any extra one is seen too.
    /// </summary>
    static List<Dictionary<string, object>> Posts(Account account, int count)
    {
        // Reads every body on the shared server, including other tests' bodies, and keeps only
        // this account's.
        Func<List<Dictionary<string, object>>> ofAccount = () => Server.Received
            .Where(body => (string)Trade(body)["accountName"] == account.Name).ToList();
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        // Polling allows for posts that reach the server after Fill has returned, for up to ten
        // seconds.
        while (ofAccount().Count < count && DateTime.UtcNow < deadline)
            Thread.Sleep(20);
        // Runs even when the count is already met, or is zero, so a late extra post is seen and
        // Single or Empty fails on it.
        Thread.Sleep(200);
        return ofAccount();
    }

    static Dictionary<string, object> Trade(Dictionary<string, object> body)
    {
        return (Dictionary<string, object>)body["trade"];
    }

    static double Number(Dictionary<string, object> trade, string key)
    {
        return Convert.ToDouble(trade[key]);
    }

    /// <summary>Quantity, entry price, exit price, P&L and fee.</summary>
    static double[] Figures(Dictionary<string, object> trade)
    {
        return new[] { "quantity", "entryPrice", "exitPrice", "pnl", "fee" }.Select(key => Number(trade, key)).ToArray();
    }

    static long Millis(int minute)
    {
        // T0 has Local kind, so DateTimeOffset takes the machine's offset and yields the fill
        // time's epoch milliseconds.
        return new DateTimeOffset(T0.AddMinutes(minute)).ToUnixTimeMilliseconds();
    }

    [Fact]
    public void LongOpenedAndClosed_PostsOneTrade()
    {
        Account account = NewAccount();
        YJTradingJournal journal = StartJournal(account.Name);
        // With one chosen account the journal draws this status as a TextFixed under this tag.
        Assert.Equal("Bitácora en línea activa · 1 cuenta(s)", ((TextFixed)journal.DrawObjects["YJ_JOURNAL_STATUS"]).Text);

        Fill(account, OrderAction.Buy, 2, 100, 0, 2.0);
        Fill(account, OrderAction.Sell, 2, 105, 5, 2.0, "exit-1");

        Dictionary<string, object> body = Posts(account, 1).Single();
        Dictionary<string, object> trade = Trade(body);
        Assert.Equal(Serial, body["serialKey"]);
        // The body carries the machine id trimmed, with hyphens dropped and upper-cased.
        Assert.Equal(License.MachineId.Trim().Replace("-", "").ToUpperInvariant(), body["machineId"]);
        // The trade id joins the account name and the closing fill's execution id.
        Assert.Equal(account.Name + "-exit-1", trade["id"]);
        Assert.Equal("ES", trade["symbol"]);
        Assert.Equal("long", trade["direction"]);
        Assert.Equal(2, Number(trade, "quantity"));
        Assert.Equal(100, Number(trade, "entryPrice"));
        Assert.Equal(105, Number(trade, "exitPrice"));
        // (105 − 100) × 2 contracts × 50 = 500, less 2.0 commission on each of the two fills,
        // gives 496; the fee is that 4.
        Assert.Equal(496, Number(trade, "pnl"));
        Assert.Equal(4, Number(trade, "fee"));
        Assert.Equal(Millis(0), Convert.ToInt64(trade["entryTime"]));
        Assert.Equal(Millis(5), Convert.ToInt64(trade["exitTime"]));
        Assert.Equal("ninjatrader", trade["source"]);
    }

    [Fact]
    public void AddingToPosition_WeighsTheEntry_AndPostsOnlyOnClose()
    {
        Account account = NewAccount();
        StartJournal(account.Name);

        Fill(account, OrderAction.Buy, 2, 100, 0, 0);
        Fill(account, OrderAction.Buy, 1, 103, 1, 0);
        Fill(account, OrderAction.Sell, 3, 104, 2, 0);

        Dictionary<string, object> trade = Trade(Posts(account, 1).Single());
        Assert.Equal(3, Number(trade, "quantity"));
        // The entry is the quantity-weighted average, (2 × 100 + 1 × 103) / 3 = 101, and the entry
        // time stays at the first fill.
        Assert.Equal(101, Number(trade, "entryPrice"));
        // (104 − 101) × 3 × 50 = 450, with no commission.
        Assert.Equal(450, Number(trade, "pnl"));
        Assert.Equal(Millis(0), Convert.ToInt64(trade["entryTime"]));
    }

    [Fact]
    public void PartialClose_ReportsThePartAndKeepsTheRestOpen()
    {
        Account account = NewAccount();
        StartJournal(account.Name);

        Fill(account, OrderAction.Buy, 3, 100, 0, 3.0);
        Fill(account, OrderAction.Sell, 1, 102, 1, 1.0);
        Fill(account, OrderAction.Sell, 2, 99, 2, 2.0);

        // Sorting by quantity makes the check independent of the order in which the two posts
        // arrive.
        List<Dictionary<string, object>> trades = Posts(account, 2).Select(Trade).OrderBy(t => Number(t, "quantity")).ToList();
        Assert.Equal(2, trades.Count);
        // Closing 1 of 3: (102 − 100) × 50 = 100; the fee is a third of the entry's 3.0 plus the
        // exit's 1.0, so 2, and the P&L is 98.
        Assert.Equal(new[] { 1.0, 100, 102, 98, 2 }, Figures(trades[0]));
        // The remaining 2: (99 − 100) × 2 × 50 = −100; the fee is two thirds of 3.0 plus 2.0, so
        // 4, and the P&L is −104.
        Assert.Equal(new[] { 2.0, 100, 99, -104, 4 }, Figures(trades[1]));
    }

    [Fact]
    public void Reversal_ClosesTheLong_AndOpensAShortAtTheFill()
    {
        Account account = NewAccount();
        StartJournal(account.Name);

        Fill(account, OrderAction.Buy, 2, 100, 0, 2.0);
        Fill(account, OrderAction.SellShort, 3, 98, 1, 3.0);
        Fill(account, OrderAction.BuyToCover, 1, 97, 2, 1.0);

        // Ordering by direction puts the long first.
        List<Dictionary<string, object>> trades = Posts(account, 2).Select(Trade).OrderBy(t => (string)t["direction"]).ToList();
        Assert.Equal(2, trades.Count);
        Assert.Equal("long", trades[0]["direction"]);
        // The short sale of 3 closes the long 2 at 98: (98 − 100) × 2 × 50 = −200; the fee is 2.0
        // plus two thirds of 3.0, so 4, and the P&L is −204.
        Assert.Equal(new[] { 2.0, 100, 98, -204, 4 }, Figures(trades[0]));
        Assert.Equal("short", trades[1]["direction"]);
        // The leftover 1 opens a short at 98, carrying a third of the 3.0; covering at 97 gives 50
        // less 1 + 1 in fees, so 48.
        Assert.Equal(new[] { 1.0, 98, 97, 48, 2 }, Figures(trades[1]));
        Assert.Equal(Millis(1), Convert.ToInt64(trades[1]["entryTime"]));
    }

    [Fact]
    public void SameExecutionTwice_CountsOnce()
    {
        Account account = NewAccount();
        StartJournal(account.Name);

        Fill(account, OrderAction.Buy, 1, 100, 0, 0, "entry-1");
        // A repeated execution id: only the first fill counts, so the long is 1 contract, not 2.
        Fill(account, OrderAction.Buy, 1, 100, 0, 0, "entry-1");
        Fill(account, OrderAction.Sell, 2, 101, 1, 0);

        Dictionary<string, object> trade = Trade(Posts(account, 1).Single());
        // The post reports the 1 contract held, not the 2 sold.
        Assert.Equal(1, Number(trade, "quantity"));
    }

    [Fact]
    public void FillsOnAnAccountNotChosen_OrAfterTerminated_PostNothing()
    {
        Account chosen = NewAccount();
        Account other = NewAccount();
        YJTradingJournal journal = StartJournal(chosen.Name);

        // Fills on an account that was not chosen must post nothing; this is checked at the end
        // with a count of 0.
        Fill(other, OrderAction.Buy, 1, 100, 0, 0);
        Fill(other, OrderAction.Sell, 1, 101, 1, 0);
        Fill(chosen, OrderAction.Buy, 1, 100, 0, 0);
        Fill(chosen, OrderAction.Sell, 1, 101, 1, 0);
        Assert.Single(Posts(chosen, 1));

        journal.SetState(State.Terminated);
        Fill(chosen, OrderAction.Buy, 1, 100, 2, 0);
        Fill(chosen, OrderAction.Sell, 1, 101, 3, 0);

        // With a count of 0, Posts returns after the short wait, so this checks that nothing
        // arrived for the other account.
        Assert.Empty(Posts(other, 0));
        // Still one post: the fills after Terminated add none.
        Assert.Single(Posts(chosen, 1));
    }

    [Fact]
    public void NoChosenAccountExists_DrawsTheStatusText()
    {
        // No account by this name is in Account.All, so the journal draws a prompt to choose a
        // valid one.
        YJTradingJournal journal = StartJournal("no-such-account");

        Assert.Equal("[BITÁCORA] Selecciona al menos una cuenta válida en las propiedades del indicador.",
            ((TextFixed)journal.DrawObjects["YJ_JOURNAL_STATUS"]).Text);
    }
}
