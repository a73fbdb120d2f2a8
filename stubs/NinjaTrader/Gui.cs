// Stand-in for the trading platform, not the platform itself: the chart, Chart Trader and drawing
// helpers that the indicators in src/ call. The platform's chart and renderer are not rebuilt:
// there is no chart window here, so none of these is created by the host; they hold what a chart
// would give and convert WPF colours and fonts for SharpDX.
namespace NinjaTrader.Gui
{
    using System;
    using SharpDX.Direct2D1;

    public enum DashStyleHelper
    {
        Dash,
        DashDot,
        DashDotDot,
        Dot,
        Solid
    }

    /// <summary>Brushes saved in workspaces as strings.</summary>
    public static class Serialize
    {
        public static string BrushToString(System.Windows.Media.Brush brush)
        {
            return brush == null ? string.Empty : brush.ToString();
        }

        public static System.Windows.Media.Brush StringToBrush(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            var brush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value);
            brush.Freeze();
            return brush;
        }
    }

    public static class DxExtensions
    {
        /// <summary>
        /// A device brush of a solid WPF brush's colour and opacity; other brushes give a
        /// transparent one.
        /// </summary>
        public static SharpDX.Direct2D1.Brush ToDxBrush(this System.Windows.Media.Brush brush, RenderTarget renderTarget)
        {
            var solid = brush as System.Windows.Media.SolidColorBrush;
            var color = solid == null
                ? new SharpDX.Color4(0f, 0f, 0f, 0f)
                : new SharpDX.Color4(solid.Color.R / 255f, solid.Color.G / 255f, solid.Color.B / 255f,
                    solid.Color.A / 255f * (float)solid.Opacity);
            return new SharpDX.Direct2D1.SolidColorBrush(renderTarget, color);
        }
    }

    /// <summary>A line's brush, dash style and width, and their device forms for a render target.</summary>
    public class Stroke
    {
        private RenderTarget renderTarget;

        public Stroke(System.Windows.Media.Brush brush, DashStyleHelper dashStyleHelper, float width)
        {
            Brush = brush;
            DashStyleHelper = dashStyleHelper;
            Width = width;
        }

        public System.Windows.Media.Brush Brush { get; private set; }
        public DashStyleHelper DashStyleHelper { get; private set; }
        public float Width { get; private set; }
        public SharpDX.Direct2D1.Brush BrushDX { get; private set; }
        public StrokeStyle StrokeStyle { get; private set; }

        public RenderTarget RenderTarget
        {
            get { return renderTarget; }
            set
            {
                if (value == renderTarget)
                    return;
                BrushDX?.Dispose();
                StrokeStyle?.Dispose();
                renderTarget = value;
                BrushDX = value == null ? null : Brush.ToDxBrush(value);
                StrokeStyle = value == null ? null : new StrokeStyle(value.Factory, new StrokeStyleProperties
                {
                    DashStyle = (DashStyle)Enum.Parse(typeof(DashStyle), DashStyleHelper.ToString())
                });
            }
        }
    }
}

namespace NinjaTrader.Gui.Tools
{
    using System.Windows.Controls;
    using NinjaTrader.Cbi;
    using SharpDX.DirectWrite;

    public class SimpleFont
    {
        public SimpleFont(string familyName, int size)
        {
            Family = new System.Windows.Media.FontFamily(familyName);
            Size = size;
        }

        public System.Windows.Media.FontFamily Family { get; private set; }
        public int Size { get; private set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }

        public TextFormat ToDirectWriteTextFormat()
        {
            return new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, Family.Source,
                Bold ? FontWeight.Bold : FontWeight.Normal, Italic ? FontStyle.Italic : FontStyle.Normal,
                FontStretch.Normal, Size);
        }
    }

    /// <summary>Chart Trader's account list.</summary>
    public class AccountSelector : Control
    {
        public Account SelectedAccount { get; set; }
    }
}

namespace NinjaTrader.Gui.Chart
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using NinjaTrader.Gui.Tools;

    public enum ScaleJustification
    {
        Right
    }

    public class ChartBars
    {
        /// <summary>The first bar in view.</summary>
        public int FromIndex { get; set; }
    }

    public class ChartPanel
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
    }

    /// <summary>The price axis of a panel: MaxValue at its top, MinValue at its bottom.</summary>
    public class ChartScale
    {
        public double MaxValue { get; set; }
        public double MinValue { get; set; }
        public int Height { get; set; }

        public int GetYByValue(double value)
        {
            return (int)Math.Round((MaxValue - value) / (MaxValue - MinValue) * Height);
        }
    }

    public class ChartControlProperties
    {
        public SimpleFont LabelFont { get; set; }
    }

    public class ChartTraderProperties
    {
        /// <summary>The length of Chart Trader's order bars, in percent of the panel width.</summary>
        public int OrderDisplayBarLength { get; set; }
    }

    public class ChartTrader : UserControl
    {
        public ChartTraderProperties Properties { get; set; }
    }

    /// <summary>The chart window.</summary>
    public class Chart : Window
    {
        public ChartTrader ChartTrader { get; set; }

        /// <summary>The element of that name inside the window.</summary>
        public DependencyObject FindFirst(string name)
        {
            return LogicalTreeHelper.FindLogicalNode(this, name);
        }
    }

    /// <summary>The chart's drawing surface.</summary>
    public class ChartControl : FrameworkElement
    {
        public Chart OwnerChart { get; set; }
        public ChartControlProperties Properties { get; set; }

        /// <summary>The distance between two bars, in pixels.</summary>
        public float BarDistance { get; set; }

        public int GetXByBarIndex(ChartBars chartBars, int barIndex)
        {
            return (int)Math.Round((barIndex - chartBars.FromIndex) * BarDistance);
        }
    }
}
