// Stand-in for the trading platform, not the platform itself: the Draw methods that the
// indicators in src/ call. Each records its drawing object on its owner under its tag (the same
// tag replaces the older object), where NinjaScriptBase.DrawObjects reads it back; the platform's
// chart would render it. TextFixed holds no WPF type, so it loads under Mono.
namespace NinjaTrader.NinjaScript.DrawingTools
{
    using System;
    using System.Windows.Media;

    public enum TextPosition
    {
        Center,
        TopLeft
    }

    public abstract class DrawingTool
    {
        public string Tag { get; internal set; }
    }

    public class TextFixed : DrawingTool
    {
        public string Text { get; internal set; }
        public TextPosition TextPosition { get; internal set; }
    }

    /// <summary>
    /// Time and Price sit on the object itself here, as do the start and end times and prices on
    /// Rectangle and Time and Price on the arrows; the platform's drawing tools keep them in chart
    /// anchors (Anchor, StartAnchor, EndAnchor).
    /// </summary>
    public class Text : DrawingTool
    {
        public string DisplayText { get; internal set; }
        public DateTime Time { get; internal set; }
        public double Price { get; internal set; }
        public Brush TextBrush { get; internal set; }
    }

    public class Rectangle : DrawingTool
    {
        public bool IsAutoScale { get; internal set; }
        public DateTime StartTime { get; internal set; }
        public double StartPrice { get; internal set; }
        public DateTime EndTime { get; internal set; }
        public double EndPrice { get; internal set; }
        public Brush OutlineBrush { get; internal set; }
        public Brush AreaBrush { get; internal set; }
        public int AreaOpacity { get; internal set; }
    }

    /// <summary>The area between two series from one bar to another.</summary>
    public class Region : DrawingTool
    {
        public int StartBar { get; internal set; }
        public int EndBar { get; internal set; }
        public ISeries<double> Series1 { get; internal set; }
        public ISeries<double> Series2 { get; internal set; }
        public Brush OutlineBrush { get; internal set; }
        public Brush AreaBrush { get; internal set; }
        public int AreaOpacity { get; internal set; }
        public int Displacement { get; internal set; }
    }

    public abstract class Arrow : DrawingTool
    {
        public bool IsAutoScale { get; internal set; }
        public DateTime Time { get; internal set; }
        public double Price { get; internal set; }
        public Brush Brush { get; internal set; }
    }

    public class ArrowUp : Arrow
    {
    }

    public class ArrowDown : Arrow
    {
    }

    public static class Draw
    {
        public static TextFixed TextFixed(NinjaScriptBase owner, string tag, string text, TextPosition textPosition)
        {
            return Record(owner, new TextFixed { Tag = tag, Text = text, TextPosition = textPosition });
        }

        public static Text Text(NinjaScriptBase owner, string tag, string text, int barsAgo, double y, Brush textBrush)
        {
            return Record(owner, new Text { Tag = tag, DisplayText = text, Time = owner.Time[barsAgo], Price = y, TextBrush = textBrush });
        }

        public static Rectangle Rectangle(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime,
            double startY, DateTime endTime, double endY, Brush brush, Brush areaBrush, int areaOpacity)
        {
            return Record(owner, new Rectangle
            {
                Tag = tag,
                IsAutoScale = isAutoScale,
                StartTime = startTime,
                StartPrice = startY,
                EndTime = endTime,
                EndPrice = endY,
                OutlineBrush = brush,
                AreaBrush = areaBrush,
                AreaOpacity = areaOpacity
            });
        }

        public static Region Region(NinjaScriptBase owner, string tag, int startBarsAgo, int endBarsAgo,
            ISeries<double> series1, ISeries<double> series2, Brush outlineBrush, Brush areaBrush, int areaOpacity,
            int displacement)
        {
            return Record(owner, new Region
            {
                Tag = tag,
                StartBar = owner.CurrentBar - startBarsAgo,
                EndBar = owner.CurrentBar - endBarsAgo,
                Series1 = series1,
                Series2 = series2,
                OutlineBrush = outlineBrush,
                AreaBrush = areaBrush,
                AreaOpacity = areaOpacity,
                Displacement = displacement
            });
        }

        public static ArrowUp ArrowUp(NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
        {
            return Record(owner, new ArrowUp { Tag = tag, IsAutoScale = isAutoScale, Time = owner.Time[barsAgo], Price = y, Brush = brush });
        }

        public static ArrowDown ArrowDown(NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
        {
            return Record(owner, new ArrowDown { Tag = tag, IsAutoScale = isAutoScale, Time = owner.Time[barsAgo], Price = y, Brush = brush });
        }

        private static T Record<T>(NinjaScriptBase owner, T drawingTool) where T : DrawingTool
        {
            owner.SetDrawObject(drawingTool);
            return drawingTool;
        }
    }
}
