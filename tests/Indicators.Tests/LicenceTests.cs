/*
 * Checks the status text the journal draws when its licence can't be confirmed: without a serial
 * key it shows LIC-01 at Configure, and with a key but no reachable server it shows CONN-01 and
 * the offline grace note.
 */
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators.GarleVik;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LicenceTests
{
    [Fact]
    public void WithoutSerial_JournalDrawsLic01()
    {
        var journal = new YJTradingJournal();
        journal.SetState(State.Configure);

        // Configure alone is enough to draw this refusal.
        Assert.Contains("Código: LIC-01", ((TextFixed)journal.DrawObjects["YJ_JOURNAL_STATUS"]).Text);
    }

    [Fact]
    public void WithSerial_UnreachableServer_DrawsConn01_AndStaysOff()
    {
        var journal = new YJTradingJournal { SerialKey = "TEST-0000-1111-2222" };
        journal.SetState(State.Configure);
        // Historical, where the journal would start watching accounts, leaves the refusal in place.
        journal.SetState(State.Historical);

        string status = ((TextFixed)journal.DrawObjects["YJ_JOURNAL_STATUS"]).Text;
        Assert.Contains("Código: CONN-01", status);
        Assert.Contains("Gracia offline: 1 h (requiere una validación previa)", status);
    }
}
