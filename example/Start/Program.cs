// Does the platform's part for each indicator in src/, through the stand-in in stubs/NinjaTrader:
// creates it, sets the serial a user would type (a made-up one), moves it through its states with a
// few dozen one-minute bars, and prints what it drew and printed. A class that Mono can't load or
// start, because it needs WPF, is reported with the runtime's reason.
using System;
using System.Reflection;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Indicators.GarleVik;

/// <summary>
/// Runs each named indicator through a simulated platform session: resolves and constructs its
/// type, gives it a serial and an account, feeds it bars through every state, and prints what it
/// drew. Main owns the shared account and instrument. Run does the session for one indicator.
/// Reason turns any failure into one line. A failure on one indicator is printed and the loop goes
/// on to the next.
/// </summary>
static class Program
{
    const string Serial = "DEMO-1234-5678-9012";

    static readonly string[] IndicatorNames =
    {
        "SMA", "EMA", "GarleVik.YJEstrategy", "GarleVik.YJNubePro", "GarleVik.YJBarTimerProgress",
        "GarleVik.YJOrderLinePro", "GarleVik.YJTradeCopier", "GarleVik.YJTradingJournal"
    };

    static void Main()
    {
        var account = new Account("Sim101");
        Account.All.Add(account);
        var instrument = new Instrument("ES 12-26", new MasterInstrument("ES", 0.25, 50));

        foreach (string name in IndicatorNames)
        {
            Console.WriteLine("== " + name);
            NinjaScriptBase indicator;
            try
            {
                // The name is appended to the indicators' namespace, so "GarleVik.YJNubePro"
                // resolves inside the nested GarleVik namespace; passing true makes a missing type
                // throw instead of returning null.
                Type type = typeof(Indicator).Assembly.GetType("NinjaTrader.NinjaScript.Indicators." + name, true);
                indicator = (NinjaScriptBase)Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                Console.WriteLine("cannot start here: " + Reason(ex));
                continue;
            }

            try
            {
                Run(indicator, account, instrument);
            }
            catch (Exception ex)
            {
                Console.WriteLine("stopped in " + indicator.State + ": " + Reason(ex));
            }
        }
    }

    static void Run(NinjaScriptBase indicator, Account account, Instrument instrument)
    {
        // GetProperty gives null for a type without a public SerialKey, so those types run without
        // a serial.
        PropertyInfo serialKey = indicator.GetType().GetProperty("SerialKey");
        if (serialKey != null)
            serialKey.SetValue(indicator, Serial);
        var journal = indicator as YJTradingJournal;
        if (journal != null)
            journal.Account1 = account.Name;

        indicator.Bars = new Bars(instrument, new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 },
            new TradingHours(TimeZoneInfo.Utc));
        // The base constructor has already run SetDefaults, so the sequence starts at Configure.
        indicator.SetState(State.Configure);
        indicator.SetState(State.DataLoaded);
        indicator.SetState(State.Historical);
        DateTime start = new DateTime(2026, 12, 14, 14, 0, 0);
        for (int i = 0; i < 40; i++)
        {
            // Each close equals the next bar's open, so the bars chain; for i = 0 the open is
            // 6000, the close is about 6001.99, the high about 6002.99 and the low 5999.
            double open = 6000 + 10 * Math.Sin(i / 5.0);
            double close = 6000 + 10 * Math.Sin((i + 1) / 5.0);
            indicator.AddBar(start.AddMinutes(i), open, Math.Max(open, close) + 1, Math.Min(open, close) - 1, close);
        }
        indicator.SetState(State.Realtime);
        indicator.SetState(State.Terminated);

        foreach (var drawn in indicator.DrawObjects)
        {
            var text = drawn.Value as TextFixed;
            Console.WriteLine("drew " + drawn.Key + ": " + (text != null ? text.Text : drawn.Value.GetType().Name));
        }
    }

    static string Reason(Exception ex)
    {
        // Reflection wraps constructor failures, so the innermost exception carries the runtime's
        // own reason.
        while (ex.InnerException != null)
            ex = ex.InnerException;
        return ex.GetType().Name + ": " + ex.Message;
    }
}
