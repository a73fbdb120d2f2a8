// Stand-in for the trading platform, not the platform itself: the NinjaScript base classes, their
// series and their lifecycle, written from what the indicators in src/ call. The members marked
// "host side" are what the platform itself does (moving states, feeding bars); tests and the
// example call them in its place. No field here has a WPF type, so the classes load under Mono.
namespace NinjaTrader.NinjaScript
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Threading;
    using NinjaTrader.Cbi;
    using NinjaTrader.Data;
    using NinjaTrader.Gui.Chart;
    using NinjaTrader.NinjaScript.DrawingTools;

    public enum State
    {
        SetDefaults,
        Configure,
        DataLoaded,
        Historical,
        Realtime,
        Terminated
    }

    public enum Calculate
    {
        OnBarClose,
        OnEachTick
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NinjaScriptPropertyAttribute : Attribute
    {
    }

    public interface ISeries<T>
    {
        T this[int barsAgo] { get; }
        int Count { get; }
    }

    /// <summary>
    /// One value per bar of its owner, indexed in bars ago from the owner's current bar.
    /// </summary>
    public class Series<T> : ISeries<T>
    {
        private readonly NinjaScriptBase owner;
        private readonly List<T> values = new List<T>();

        public Series(NinjaScriptBase owner)
        {
            this.owner = owner;
        }

        public T this[int barsAgo]
        {
            get { return values[IndexOf(barsAgo)]; }
            set { values[IndexOf(barsAgo)] = value; }
        }

        public int Count { get { return values.Count; } }

        internal void AddSlot()
        {
            values.Add(default(T));
        }

        private int IndexOf(int barsAgo)
        {
            int index = owner.CurrentBar - barsAgo;
            if (barsAgo < 0 || index < 0 || index >= values.Count)
                throw new ArgumentOutOfRangeException("barsAgo", barsAgo, "No bar at that index.");
            return index;
        }
    }

    /// <summary>
    /// A price or time of the owner's bars, read at the owner's current bar.
    /// </summary>
    internal sealed class BarsSeries<T> : ISeries<T>
    {
        private readonly NinjaScriptBase owner;
        private readonly Func<Bars, int, T> read;

        public BarsSeries(NinjaScriptBase owner, Func<Bars, int, T> read)
        {
            this.owner = owner;
            this.read = read;
        }

        public T this[int barsAgo]
        {
            get
            {
                int index = owner.CurrentBar - barsAgo;
                if (barsAgo < 0 || index < 0 || owner.Bars == null || index >= owner.Bars.Count)
                    throw new ArgumentOutOfRangeException("barsAgo", barsAgo, "No bar at that index.");
                return read(owner.Bars, index);
            }
        }

        public int Count { get { return owner.CurrentBar + 1; } }
    }

    /// <summary>
    /// Per-bar brushes of one plot. The brushes are kept as objects so that this class loads
    /// without WPF; the indexer gives and takes WPF brushes.
    /// </summary>
    public class BrushSeries
    {
        private readonly NinjaScriptBase owner;
        private readonly Dictionary<int, object> brushes = new Dictionary<int, object>();

        public BrushSeries(NinjaScriptBase owner)
        {
            this.owner = owner;
        }

        /// <summary>Null where no brush was set for that bar: the plot's own brush applies.</summary>
        public System.Windows.Media.Brush this[int barsAgo]
        {
            get
            {
                object brush;
                return brushes.TryGetValue(owner.CurrentBar - barsAgo, out brush) ? (System.Windows.Media.Brush)brush : null;
            }
            set { brushes[owner.CurrentBar - barsAgo] = value; }
        }
    }

    public abstract class NinjaScriptBase
    {
        private readonly List<IndicatorBase> children = new List<IndicatorBase>();
        private readonly Dictionary<string, DrawingTool> drawObjects = new Dictionary<string, DrawingTool>();

        /// <summary>
        /// The platform applies the defaults as it creates a script, so properties set after
        /// construction (as in new SMA(){ Period = p }) override them.
        /// </summary>
        protected NinjaScriptBase()
        {
            CurrentBar = -1;
            Dispatcher = Dispatcher.CurrentDispatcher;
            Open = new BarsSeries<double>(this, (bars, i) => bars.GetOpen(i));
            High = new BarsSeries<double>(this, (bars, i) => bars.GetHigh(i));
            Low = new BarsSeries<double>(this, (bars, i) => bars.GetLow(i));
            Close = new BarsSeries<double>(this, (bars, i) => bars.GetClose(i));
            Time = new BarsSeries<DateTime>(this, (bars, i) => bars.GetTime(i));
            Input = Close;
            SetState(State.SetDefaults);
        }

        public State State { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Calculate Calculate { get; set; }

        public int CurrentBar { get; private set; }
        public bool IsFirstTickOfBar { get; private set; }

        /// <summary>Host side: the bars this script runs on.</summary>
        public Bars Bars { get; set; }
        public Bars[] BarsArray { get { return new[] { Bars }; } }
        public BarsPeriod BarsPeriod { get { return Bars == null ? null : Bars.BarsPeriod; } }
        public Instrument Instrument { get { return Bars == null ? null : Bars.Instrument; } }
        public double TickSize { get { return Instrument == null ? 0 : Instrument.MasterInstrument.TickSize; } }

        public ISeries<double> Open { get; private set; }
        public ISeries<double> High { get; private set; }
        public ISeries<double> Low { get; private set; }
        public ISeries<double> Close { get; private set; }
        public ISeries<DateTime> Time { get; private set; }
        public ISeries<double> Input { get; internal set; }

        /// <summary>The dispatcher of the thread that created the script.</summary>
        public Dispatcher Dispatcher { get; private set; }

        /// <summary>Host side: what the script drew, by tag.</summary>
        public IReadOnlyDictionary<string, DrawingTool> DrawObjects { get { return drawObjects; } }

        protected virtual void OnStateChange()
        {
        }

        protected virtual void OnBarUpdate()
        {
        }

        /// <summary>The platform's output window is this process's standard output.</summary>
        public void Print(object value)
        {
            Console.WriteLine(value);
        }

        /// <summary>There is no live quote here: the last close stands in for it.</summary>
        public double GetCurrentAsk()
        {
            return Close[0];
        }

        public double GetCurrentBid()
        {
            return Close[0];
        }

        /// <summary>
        /// Host side: moves the script, and the indicators it made, to a state.
        /// </summary>
        public void SetState(State state)
        {
            foreach (IndicatorBase child in children)
                child.SetState(state);
            State = state;
            OnStateChange();
        }

        /// <summary>
        /// Host side: appends a bar and runs the script on it, its child indicators first.
        /// </summary>
        public void AddBar(DateTime time, double open, double high, double low, double close)
        {
            Bars.Add(time, open, high, low, close);
            ProcessNextBar();
        }

        internal void ProcessNextBar()
        {
            CurrentBar++;
            IsFirstTickOfBar = true;
            OnNewBar();
            foreach (IndicatorBase child in children)
                child.ProcessNextBar();
            OnBarUpdate();
        }

        internal virtual void OnNewBar()
        {
        }

        internal void SetDrawObject(DrawingTool drawingTool)
        {
            drawObjects[drawingTool.Tag] = drawingTool;
        }

        /// <summary>
        /// Joins an indicator made by this script to its bars and input, brings it to this
        /// script's state and bar, and keeps it in the cache the caller looks in.
        /// </summary>
        protected T CacheIndicator<T>(T indicator, ISeries<double> input, ref T[] cache) where T : IndicatorBase
        {
            indicator.Bars = Bars;
            indicator.Input = input;
            for (State state = State.Configure; state <= State && state < State.Terminated; state++)
                indicator.SetState(state);
            while (indicator.CurrentBar < CurrentBar)
                indicator.ProcessNextBar();

            children.Add(indicator);
            cache = (cache ?? new T[0]).Concat(new[] { indicator }).ToArray();
            return indicator;
        }

        /// <summary>
        /// Draws on the chart; there is no chart here, so the host never calls it. It is declared
        /// last on purpose: while Mono matches an override it reads the signatures of the base
        /// class's virtual methods in order and stops at the match, so this one, which names a WPF
        /// type, is never read for a script that doesn't draw, and such a script loads without WPF.
        /// </summary>
        protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
        }
    }

    public abstract class IndicatorBase : NinjaScriptBase, ISeries<double>
    {
        private Series<double>[] values = new Series<double>[0];
        private BrushSeries[] plotBrushes = new BrushSeries[0];

        public bool IsOverlay { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool PaintPriceMarkers { get; set; }
        public bool DrawHorizontalGridLines { get; set; }
        public bool DrawVerticalGridLines { get; set; }
        public ScaleJustification ScaleJustification { get; set; }

        public Series<double>[] Values { get { return values; } }
        public Series<double> Value { get { return values[0]; } }
        public BrushSeries[] PlotBrushes { get { return plotBrushes; } }

        public double this[int barsAgo] { get { return Value[barsAgo]; } }
        public int Count { get { return Value.Count; } }

        /// <summary>
        /// Adds a plot: a value series and its per-bar brushes. The brush and the name only
        /// style and label the plot on a chart, which the platform draws.
        /// </summary>
        public void AddPlot(System.Windows.Media.Brush brush, string name)
        {
            var series = new Series<double>(this);
            for (int i = 0; i <= CurrentBar; i++)
                series.AddSlot();
            values = values.Concat(new[] { series }).ToArray();
            plotBrushes = plotBrushes.Concat(new[] { new BrushSeries(this) }).ToArray();
        }

        internal override void OnNewBar()
        {
            foreach (Series<double> series in values)
                series.AddSlot();
        }
    }

    /// <summary>
    /// Offers the names of the connected accounts in a property grid.
    /// </summary>
    public class AccountNameConverter : TypeConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            lock (Account.All)
                return new StandardValuesCollection(Account.All.Select(account => account.Name).ToList());
        }
    }
}

namespace NinjaTrader.Gui.NinjaScript
{
    using System.Collections.ObjectModel;
    using NinjaTrader.Gui.Chart;

    /// <summary>
    /// Indicators that draw on a chart. There is no chart window here, so ChartControl,
    /// ChartPanel, ChartBars and RenderTarget stay null, as on a platform that runs an indicator
    /// without a chart.
    /// </summary>
    public abstract class IndicatorRenderBase : global::NinjaTrader.NinjaScript.IndicatorBase
    {
        // Kept as an object so that this class loads without WPF.
        private object userControls;

        public ChartControl ChartControl { get { return null; } }
        public ChartPanel ChartPanel { get { return null; } }
        public ChartBars ChartBars { get { return null; } }
        public SharpDX.Direct2D1.RenderTarget RenderTarget { get { return null; } }

        /// <summary>The WPF elements an indicator places over its chart.</summary>
        public Collection<System.Windows.FrameworkElement> UserControlCollection
        {
            get
            {
                if (userControls == null)
                    userControls = new Collection<System.Windows.FrameworkElement>();
                return (Collection<System.Windows.FrameworkElement>)userControls;
            }
        }

        public virtual void OnRenderTargetChanged()
        {
        }
    }
}
