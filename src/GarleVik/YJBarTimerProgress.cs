/*
 * Draws a countdown bar in the lower-right corner of a chart panel, showing how much of the
 * current time-based bar remains, with the remaining time as text above it. A license check in
 * Configure sets licenseOk, and that flag gates both drawing and the refresh timer. Once the
 * indicator reaches Historical, a 250 ms DispatcherTimer on the chart thread invalidates the chart
 * so OnRender keeps running. OnRender derives progress from the wall clock, blends the fill color
 * from start to mid to end, and blinks the fill and text near the end. Direct2D brushes and
 * DirectWrite text objects are created lazily, cached in fields, and disposed when the render
 * target changes or the indicator terminates.
 */
#region Using declarations
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.GarleVik
{
    public class YJBarTimerProgress : Indicator
    {
        /// <summary>
        /// Width of the text layout box. The label is positioned from its measured metrics, not
        /// from this width.
        /// </summary>
        private const float DefaultLayoutWidth = 400f;

        /// <summary>
        /// Set only by a successful check in Configure and cleared again if a runtime refresh
        /// fails. While it is false, OnRender draws nothing and timer ticks do nothing.
        /// </summary>
        private bool licenseOk;
        /// <summary>
        /// These brushes belong to the current RenderTarget. DisposeDx drops them when the target
        /// changes, and EnsureDx rebuilds them on the next render.
        /// </summary>
        private SharpDX.Direct2D1.SolidColorBrush bgBrush;
        private SharpDX.Direct2D1.SolidColorBrush borderBrush;
        private SharpDX.Direct2D1.SolidColorBrush fillBrush;
        private SharpDX.Direct2D1.SolidColorBrush textBrush;
        private SharpDX.DirectWrite.TextFormat textFormat;
        /// <summary>
        /// Reused while the countdown label is unchanged. cachedLabel holds the text this layout
        /// was built from.
        /// </summary>
        private SharpDX.DirectWrite.TextLayout cachedTextLayout;
        private string cachedLabel;
        private DispatcherTimer renderTimer;
        /// <summary>
        /// Kept so StopRenderTimer can unsubscribe the same delegate instance that was added.
        /// </summary>
        private EventHandler renderTimerTickHandler;
        /// <summary>
        /// -1 means no text format has been built yet, which forces EnsureTextFormat to create one.
        /// </summary>
        private float cachedFontSize = -1f;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
				Name						= "BELVADEX Bar Timer Progress";
        		Description					= @"Herramienta para controlar el tiempo restante de cada vela y mejorar el timing de entrada y salida en tus operaciones. Powered by GarleVik.";
                // Nothing is computed per bar; the countdown is redrawn through the render timer
                // started in Historical.
                Calculate					= Calculate.OnBarClose;
                IsOverlay                   = true;
                DrawOnPricePanel            = false;
                DisplayInDataBox            = false;
                IsSuspendedWhileInactive    = false;

                SerialKey    = string.Empty;
                WidthPx      = 400;
                HeightPx     = 30;
                MarginPx     = 10;
                RadiusPx     = 3;
                FontSizePx   = 50;
                TextOffsetPx = 3;

                StartBrush      = new SolidColorBrush(WpfColor.FromRgb(46, 204, 113));
                MidBrush        = new SolidColorBrush(WpfColor.FromRgb(241, 196, 15));
                EndBrush        = new SolidColorBrush(WpfColor.FromRgb(231, 76, 60));
                // Alpha 0 makes the bar track fully transparent by default, so only the border and
                // the fill show.
                BackgroundBrush = new SolidColorBrush(WpfColor.FromArgb(0, 0, 0, 0));
                BorderBrush     = new SolidColorBrush(WpfColor.FromArgb(120, 200, 200, 200));
                TextBrush       = new SolidColorBrush(WpfColors.White);

                // Blinking starts at 10 seconds left. With BlinkFastSec at 0, the faster rate
                // applies only once the countdown reaches zero.
                BlinkStartSec     = 10;
                BlinkFastSec      = 0;
                BlinkOffFillAlpha = 0.3f;
                BlinkOffTextAlpha = 0.5f;
            }
            else if (State == State.Configure)
            {
                // Reset first so that a failed check on reconfigure leaves the indicator inert
                // instead of keeping an earlier success.
                licenseOk = false;
                string msg;
                if (!LicenseService.ValidateNow(SerialKey, "YJBarTimerProgress", out msg))
                {
                    // The message is drawn in the chart center. Returning leaves licenseOk false,
                    // so no timer is started and OnRender exits early.
                    Draw.TextFixed(this, "LIC_FAIL", msg, TextPosition.Center);
                    return;
                }
                licenseOk = true;
            }
            else if (State == State.Historical)
            {
                // A DispatcherTimer runs on the dispatcher of the thread that creates it, so
                // creation is posted to the chart's UI thread.
                if (licenseOk && ChartControl != null)
                    ChartControl.Dispatcher.InvokeAsync(StartRenderTimer);
            }
            else if (State == State.Terminated)
            {
                // The timer must be stopped on its own dispatcher thread. Invoke blocks until that
                // is done, so the timer is gone before the DirectX objects below are disposed.
                if (renderTimer != null && !renderTimer.Dispatcher.CheckAccess())
                    renderTimer.Dispatcher.Invoke(StopRenderTimer);
                else
                    StopRenderTimer();

                DisposeCachedTextLayout();
                DisposeDx();
            }
        }

        /// <summary>
        /// Brushes and the text format are bound to the old target and cannot be reused. Dropping
        /// them here lets EnsureDx and EnsureTextFormat rebuild them on the next OnRender.
        /// </summary>
        public override void OnRenderTargetChanged()
        {
            DisposeDx();
            DisposeCachedTextLayout();
            base.OnRenderTargetChanged();
        }

        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            // These guards come before any allocation, so an unlicensed or non-time-based chart
            // never creates DirectX objects.
            if (!licenseOk || chartControl == null || chartScale == null || RenderTarget == null) return;
            if (Bars == null || Bars.BarsType == null || !Bars.BarsType.IsTimeBased) return;

            int secondsPerBar = SecondsPerBar();
            if (secondsPerBar <= 0) return;

            // Example: with 60-second bars, a progress of 0.25 leaves 45 seconds.
            double progressFraction = GetProgressFraction(secondsPerBar);
            double remainingSeconds = Math.Max(0, secondsPerBar * (1.0 - progressFraction));

            EnsureDx();
            EnsureTextFormat();

            // The width shrinks to fit the panel minus both margins. A 300 px panel with a 10 px
            // margin caps a 400 px bar at 280 px.
            float panelW = Math.Max(0f, ChartPanel.W);
            float widthF = Math.Max(0f, Math.Min(WidthPx, panelW - (2f * MarginPx)));
            if (widthF <= 0.5f) return;

            float heightF = HeightPx;
            // Anchors the bar to the bottom-right corner, inset by MarginPx on both the right and
            // the bottom.
            float x = ChartPanel.X + panelW - MarginPx - widthF;
            float y = (float)ChartPanel.Y + (float)ChartPanel.H - MarginPx - heightF;

            // Colors are reapplied every frame so property edits show without rebuilding brushes.
            // This also restores the text alpha that a blink frame lowered.
            bgBrush.Color = FromWpf(BackgroundBrush);
            borderBrush.Color = FromWpf(BorderBrush);
            textBrush.Color = FromWpf(TextBrush);

            var backgroundRect = new SharpDX.Direct2D1.RoundedRectangle
            {
                Rect = new SharpDX.RectangleF(x, y, widthF, heightF),
                RadiusX = RadiusPx,
                RadiusY = RadiusPx
            };

            RenderTarget.FillRoundedRectangle(backgroundRect, bgBrush);
            RenderTarget.DrawRoundedRectangle(backgroundRect, borderBrush, 1f);

            float fillAlpha;
            float textAlpha;
            GetBlinkState(remainingSeconds, Core.Globals.Now, out fillAlpha, out textAlpha);
            UpdateFillColor((float)progressFraction, fillAlpha);

            // The fill shrinks toward the right edge as time passes. At progress 0.25 on a 400 px
            // bar, it is 300 px wide and starts 100 px in.
            float fillWidth = widthF * (float)(1.0 - progressFraction);
            // Slivers of half a pixel or less are skipped.
            if (fillWidth > 0.5f)
            {
                var fillRect = new SharpDX.Direct2D1.RoundedRectangle
                {
                    Rect = new SharpDX.RectangleF(x + (widthF - fillWidth), y, fillWidth, heightF),
                    RadiusX = RadiusPx,
                    RadiusY = RadiusPx
                };
                RenderTarget.FillRoundedRectangle(fillRect, fillBrush);
            }

            string labelText = FormatCountdown(remainingSeconds);
            var layout = GetOrCreateTextLayout(labelText);
            if (layout == null) return;

            // The text sits above the bar, right-aligned with the bar's right edge. A negative
            // TextOffsetPx moves it down over the bar.
            float tx = x + widthF - layout.Metrics.Width;
            float ty = y - layout.Metrics.Height - TextOffsetPx;

            // Fully opaque frames use the brush as set above. Otherwise the text color's alpha is
            // scaled for the blink off phase.
            if (textAlpha >= 0.999f)
            {
                RenderTarget.DrawTextLayout(new Vector2(tx, ty), layout, textBrush);
            }
            else
            {
                var c = FromWpf(TextBrush);
                c.Alpha *= textAlpha;
                textBrush.Color = c;
                RenderTarget.DrawTextLayout(new Vector2(tx, ty), layout, textBrush);
            }
        }

        private void StartRenderTimer()
        {
            // Stopping first avoids a second running timer if this is called while one already
            // exists.
            StopRenderTimer();

            // A 250 ms interval gives about four redraws per second, so the whole-second label
            // changes promptly.
            renderTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            renderTimerTickHandler = OnRenderTimerTick;
            renderTimer.Tick += renderTimerTickHandler;
            renderTimer.Start();
        }

        private void StopRenderTimer()
        {
            if (renderTimer != null && renderTimerTickHandler != null)
                renderTimer.Tick -= renderTimerTickHandler;
            renderTimer?.Stop();
            renderTimer = null;
            renderTimerTickHandler = null;
        }

        private void OnRenderTimerTick(object sender, EventArgs e)
        {
            if (!licenseOk)
                return;

            string msg;
            // Called on every tick, and whether a check actually runs is up to LicenseService. On
            // failure the indicator switches itself off, shows the message and stops the timer.
            if (!LicenseService.TryRefreshIfDue(SerialKey, "YJBarTimerProgress", out msg))
            {
                licenseOk = false;
                Draw.TextFixed(this, "LIC_FAIL_RUNTIME", msg, TextPosition.Center);
                StopRenderTimer();
                return;
            }

            // Invalidating the chart is what makes OnRender run between market updates.
            if (ChartControl != null && Bars != null && Bars.BarsType != null && Bars.BarsType.IsTimeBased)
                ChartControl.InvalidateVisual();
        }

        /// <summary>
        /// Returns the elapsed share of the current bar, clamped to 0..1. Example: 5-minute bars at
        /// 10:17:42 start at 10:15:00, so 162 of 300 seconds gives 0.54.
        /// </summary>
        private double GetProgressFraction(int secondsPerBar)
        {
            DateTime now = Core.Globals.Now;
            DateTime barStart = AlignStart(now, secondsPerBar);
            DateTime nextBar  = barStart.AddSeconds(secondsPerBar);

            if (now <= barStart) return 0;
            if (now >= nextBar)  return 1;
            return (now - barStart).TotalSeconds / secondsPerBar;
        }

        private DateTime AlignStart(DateTime now, int secondsPerBar)
        {
            if (BarsPeriod.BarsPeriodType == BarsPeriodType.Minute)
            {
                // Minute bars are aligned within the current day, with seconds dropped. For
                // example, 5-minute bars at 10:17:42 give 10:15:00 and 120-minute bars 10:00:00.
                int minuteOfDay = ((now.Hour * 60 + now.Minute) / BarsPeriod.Value) * BarsPeriod.Value;
                return new DateTime(
                    now.Year, now.Month, now.Day, minuteOfDay / 60,
                    minuteOfDay % 60,
                    0, now.Kind
                );
            }
            // Other periods are aligned to whole multiples of the bar length counted from
            // DateTime.MinValue. For example, 15-second bars at 10:17:42 give 10:17:30.
            long ticks = TimeSpan.TicksPerSecond * secondsPerBar;
            return new DateTime((now.Ticks / ticks) * ticks, now.Kind);
        }

        /// <summary>
        /// Only minute and second periods give a length. -1 makes OnRender skip drawing for any
        /// other period type.
        /// </summary>
        private int SecondsPerBar()
        {
            if (BarsPeriod.BarsPeriodType == BarsPeriodType.Minute)
                return BarsPeriod.Value * 60;
            if (BarsPeriod.BarsPeriodType == BarsPeriodType.Second)
                return BarsPeriod.Value;
            return -1;
        }

        /// <summary>
        /// Brushes are created only when missing. Their colors are reset each frame by OnRender and
        /// UpdateFillColor, so the colors passed here matter only until then.
        /// </summary>
        private void EnsureDx()
        {
            if (RenderTarget == null) return;
            if (bgBrush     == null) bgBrush     = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, FromWpf(BackgroundBrush));
            if (borderBrush == null) borderBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, FromWpf(BorderBrush));
            if (fillBrush   == null) fillBrush   = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, FromWpf(StartBrush));
            if (textBrush   == null) textBrush   = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, FromWpf(TextBrush));
        }

        private void EnsureTextFormat()
        {
            // The format is rebuilt only when FontSizePx differs from cachedFontSize by more than
            // a small tolerance.
            if (textFormat != null && Math.Abs(cachedFontSize - FontSizePx) < 0.001f)
                return;

            // The cached layout was built from the old format, so it is dropped before that format
            // is disposed.
            DisposeCachedTextLayout();
            textFormat?.Dispose();
            textFormat = new SharpDX.DirectWrite.TextFormat(
                Core.Globals.DirectWriteFactory, "Segoe UI",
                SharpDX.DirectWrite.FontWeight.SemiBold,
                SharpDX.DirectWrite.FontStyle.Normal,
                SharpDX.DirectWrite.FontStretch.Normal,
                FontSizePx
            );
            cachedFontSize = FontSizePx;
        }

        private SharpDX.DirectWrite.TextLayout GetOrCreateTextLayout(string label)
        {
            // The label changes at most once per second while the timer ticks four times a second,
            // so most frames reuse the layout.
            if (cachedTextLayout != null && string.Equals(cachedLabel, label, StringComparison.Ordinal))
                return cachedTextLayout;

            DisposeCachedTextLayout();
            cachedLabel = label;
            // The layout height allows 10 px beyond the font size.
            cachedTextLayout = new SharpDX.DirectWrite.TextLayout(
                Core.Globals.DirectWriteFactory, label, textFormat,
                DefaultLayoutWidth, FontSizePx + 10f
            );
            return cachedTextLayout;
        }

        private void DisposeCachedTextLayout()
        {
            cachedTextLayout?.Dispose();
            cachedTextLayout = null;
            cachedLabel = null;
        }

        /// <summary>
        /// Progress from 0 to 0.5 blends start into mid, and 0.5 to 1 blends mid into end. Example:
        /// 0.75 gives t = 0.5, halfway between MidBrush and EndBrush.
        /// </summary>
        private void UpdateFillColor(float progressFraction, float alpha)
        {
            SharpDX.Color4 start = FromWpf(StartBrush);
            SharpDX.Color4 mid   = FromWpf(MidBrush);
            SharpDX.Color4 end   = FromWpf(EndBrush);

            SharpDX.Color4 c = (progressFraction <= 0.5f)
                ? Lerp(start, mid, progressFraction / 0.5f)
                : Lerp(mid, end, (progressFraction - 0.5f) / 0.5f);

            // The blink alpha scales the blended alpha rather than replacing it.
            c.Alpha *= alpha;

            if (fillBrush != null)
                fillBrush.Color = c;
        }

        /// <summary>
        /// The on/off phase comes from the wall-clock time of day, not from the bar. Example: with
        /// 8 s left and BlinkStartSec at 10, the period is 400 ms, so the fill is on for the first
        /// 400 ms of each 800 ms cycle.
        /// </summary>
        private void GetBlinkState(double remainingSeconds, DateTime now, out float fillAlpha, out float textAlpha)
        {
            if (remainingSeconds > BlinkStartSec)
            {
                fillAlpha = 1f;
                textAlpha = 1f;
                return;
            }

            double periodMs = (remainingSeconds <= BlinkFastSec) ? 200.0 : 400.0;
            bool on = (now.TimeOfDay.TotalMilliseconds % (periodMs * 2.0)) < periodMs;

            fillAlpha = on ? 1f : BlinkOffFillAlpha;
            textAlpha = on ? 1f : BlinkOffTextAlpha;
        }

        /// <summary>
        /// Linear per-channel blend, alpha included. UpdateFillColor passes t in the range 0..1.
        /// </summary>
        private static SharpDX.Color4 Lerp(SharpDX.Color4 a, SharpDX.Color4 b, float t)
        {
            return new SharpDX.Color4(
                a.Red   + (b.Red   - a.Red)   * t,
                a.Green + (b.Green - a.Green) * t,
                a.Blue  + (b.Blue  - a.Blue)  * t,
                a.Alpha + (b.Alpha - a.Alpha) * t
            );
        }

        private static SharpDX.Color4 FromWpf(System.Windows.Media.Brush brush)
        {
            // Only solid brushes are converted. Alpha is the color's A channel times the brush
            // Opacity. Any other brush type becomes opaque white.
            var scb = brush as SolidColorBrush;
            if (scb != null)
            {
                return new SharpDX.Color4(
                    scb.Color.R / 255f,
                    scb.Color.G / 255f,
                    scb.Color.B / 255f,
                    scb.Color.A / 255f * (float)scb.Opacity
                );
            }
            return new SharpDX.Color4(1f, 1f, 1f, 1f);
        }

        /// <summary>
        /// Fractions are truncated: 125.7 seconds shows as 2:05, and 45.9 shows as 45.
        /// </summary>
        private static string FormatCountdown(double seconds)
        {
            int s = (int)Math.Max(0, seconds);
            if (s >= 60)
                return string.Format("{0}:{1:00}", s / 60, s % 60);
            return s.ToString();
        }

        /// <summary>
        /// The text format is disposed here too. cachedFontSize is reset so EnsureTextFormat
        /// rebuilds it.
        /// </summary>
        private void DisposeDx()
        {
            fillBrush?.Dispose();
            bgBrush?.Dispose();
            borderBrush?.Dispose();
            textBrush?.Dispose();
            textFormat?.Dispose();
            fillBrush   = null;
            bgBrush     = null;
            borderBrush = null;
            textBrush   = null;
            textFormat  = null;
            cachedFontSize = -1f;
        }

        #region Licencia

        /// <summary>
        /// Passed to LicenseService in Configure and on every timer tick.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Serial de Activación", Order = 0, GroupName = "01 Licencia")]
        public string SerialKey { get; set; }

        #endregion

        #region Visual — Dimensiones

        /// <summary>
        /// This is only an upper bound; OnRender further limits the width to fit the panel.
        /// </summary>
        [Range(50, 2000)]
        [Display(Name = "Ancho", Order = 1, GroupName = "02 Visual")]
        public int WidthPx { get; set; }

        [Range(2, 100)]
        [Display(Name = "Alto", Order = 2, GroupName = "02 Visual")]
        public int HeightPx { get; set; }

        /// <summary>
        /// Used as both the right and the bottom inset, and subtracted twice when fitting the width
        /// to the panel.
        /// </summary>
        [Range(0, 100)]
        [Display(Name = "Margen", Order = 3, GroupName = "02 Visual")]
        public int MarginPx { get; set; }

        [Range(0, 50)]
        [Display(Name = "Radio", Order = 4, GroupName = "02 Visual")]
        public int RadiusPx { get; set; }

        [Range(8, 120)]
        [Display(Name = "Letra Px", Order = 5, GroupName = "02 Visual")]
        public int FontSizePx { get; set; }

        [Range(-50, 50)]
        [Display(Name = "Offset Texto", Order = 6, GroupName = "02 Visual")]
        public int TextOffsetPx { get; set; }

        #endregion

        #region Visual — Colores

        /// <summary>
        /// WPF brushes are excluded from XML serialization; the string twins below carry their
        /// values.
        /// </summary>
        [XmlIgnore]
        public System.Windows.Media.Brush StartBrush { get; set; }

        /// <summary>
        /// Hidden from the property grid. It round-trips the brush through its string form with
        /// BrushConverter when settings are serialized.
        /// </summary>
        [Browsable(false)]
        public string StartBrushSer
        {
            get { return StartBrush.ToString(); }
            set { StartBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value); }
        }

        [XmlIgnore]
        public System.Windows.Media.Brush MidBrush { get; set; }

        [Browsable(false)]
        public string MidBrushSer
        {
            get { return MidBrush.ToString(); }
            set { MidBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value); }
        }

        [XmlIgnore]
        public System.Windows.Media.Brush EndBrush { get; set; }

        [Browsable(false)]
        public string EndBrushSer
        {
            get { return EndBrush.ToString(); }
            set { EndBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value); }
        }

        [XmlIgnore]
        public System.Windows.Media.Brush BackgroundBrush { get; set; }

        [Browsable(false)]
        public string BackgroundBrushSer
        {
            get { return BackgroundBrush.ToString(); }
            set { BackgroundBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value); }
        }

        [XmlIgnore]
        public System.Windows.Media.Brush BorderBrush { get; set; }

        [Browsable(false)]
        public string BorderBrushSer
        {
            get { return BorderBrush.ToString(); }
            set { BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value); }
        }

        [XmlIgnore]
        public System.Windows.Media.Brush TextBrush { get; set; }

        [Browsable(false)]
        public string TextBrushSer
        {
            get { return TextBrush.ToString(); }
            set { TextBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value); }
        }

        #endregion

        #region Alertas

        /// <summary>
        /// Compared with a strict greater-than, so blinking is already on at exactly this many
        /// seconds left.
        /// </summary>
        [Range(0, 3600)]
        [Display(Name = "Parpadeo desde (s)", GroupName = "04 Alertas")]
        public double BlinkStartSec { get; set; }

        /// <summary>
        /// At or below this many seconds left, the blink period drops from 400 ms to 200 ms.
        /// </summary>
        [Range(0, 3600)]
        [Display(Name = "Parpadeo rápido (s)", GroupName = "04 Alertas")]
        public double BlinkFastSec { get; set; }

        /// <summary>
        /// Multiplier applied to the fill alpha during the off phase of a blink.
        /// </summary>
        [Range(0, 1)]
        [Display(Name = "Opacidad Relleno Off", GroupName = "04 Alertas")]
        public float BlinkOffFillAlpha { get; set; }

        [Range(0, 1)]
        [Display(Name = "Opacidad Texto Off", GroupName = "04 Alertas")]
        public float BlinkOffTextAlpha { get; set; }

        #endregion
    }
}
