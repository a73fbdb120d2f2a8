// Stand-in for the trading platform, not the platform itself: the bars a script runs on, written
// from what the indicators in src/ call. The platform loads bars from its data feed; here the
// host side appends them.
namespace NinjaTrader.Data
{
    using System;
    using System.Collections.Generic;
    using NinjaTrader.Cbi;

    public enum BarsPeriodType
    {
        Tick,
        Second,
        Minute,
        Day
    }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
    }

    public class BarsType
    {
        internal BarsType(BarsPeriod barsPeriod)
        {
            IsTimeBased = barsPeriod.BarsPeriodType != BarsPeriodType.Tick;
        }

        public bool IsTimeBased { get; private set; }

        /// <summary>Only bar types that can take back their last bar support this; time bars can't.</summary>
        public bool IsRemoveLastBarSupported { get { return false; } }
    }

    public class TradingHours
    {
        public TradingHours(TimeZoneInfo timeZoneInfo)
        {
            TimeZoneInfo = timeZoneInfo;
        }

        public TimeZoneInfo TimeZoneInfo { get; private set; }
    }

    public class Bars
    {
        private readonly List<DateTime> times = new List<DateTime>();
        private readonly List<double> opens = new List<double>();
        private readonly List<double> highs = new List<double>();
        private readonly List<double> lows = new List<double>();
        private readonly List<double> closes = new List<double>();

        public Bars(Instrument instrument, BarsPeriod barsPeriod, TradingHours tradingHours)
        {
            Instrument = instrument;
            BarsPeriod = barsPeriod;
            BarsType = new BarsType(barsPeriod);
            TradingHours = tradingHours;
        }

        public Instrument Instrument { get; private set; }
        public BarsPeriod BarsPeriod { get; private set; }
        public BarsType BarsType { get; private set; }
        public TradingHours TradingHours { get; private set; }
        public int Count { get { return times.Count; } }

        public DateTime GetTime(int index) { return times[index]; }
        public double GetOpen(int index) { return opens[index]; }
        public double GetHigh(int index) { return highs[index]; }
        public double GetLow(int index) { return lows[index]; }
        public double GetClose(int index) { return closes[index]; }

        /// <summary>
        /// The index of the first bar at or after the time, the last bar for a later time, and -1
        /// when there are no bars.
        /// </summary>
        public int GetBar(DateTime time)
        {
            int index = times.FindIndex(t => t >= time);
            return index >= 0 ? index : times.Count - 1;
        }

        /// <summary>Host side: appends a bar.</summary>
        public void Add(DateTime time, double open, double high, double low, double close)
        {
            times.Add(time);
            opens.Add(open);
            highs.Add(high);
            lows.Add(low);
            closes.Add(close);
        }
    }
}
