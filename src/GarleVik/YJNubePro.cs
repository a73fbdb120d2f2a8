/*
 * Shades the area between a fast and a slow moving average, SMA or EMA as chosen by MAType, in a
 * colour set by which average is on top, and starts a new shaded region each time that order
 * changes. OnBarUpdate runs on closed bars: it compares the two averages, records a starting bar
 * and a new drawing tag on each change, optionally draws an arrow, and redraws the region from
 * that starting bar to the current bar. The averages are also output as plots, and a third, hidden
 * plot marks the bar of each change. Brush inputs are saved through hex-string companion
 * properties.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.GarleVik
{
    public class YJNubePro : Indicator
    {
        // ---- Serial
        private bool licenseOk = false;

        // ---- MAs
        /// <summary>
        /// These are created in DataLoaded as either SMA or EMA, depending on MAType.
        /// </summary>
        private IndicatorBase maFast;
        private IndicatorBase maSlow;

        // Estado de cruce: 1=bull (F>S), -1=bear (F<S), 0=sin estado todavía
        private int currentState = 0;

        // Bar donde inició el tramo actual
        private int startBarOfState = 0;

        // Tag único por tramo
        private string currentTag = string.Empty;
        /// <summary>
        /// Counts the tags handed out; its value goes into each tag alongside CurrentBar.
        /// </summary>
        private int runCounter = 0;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "BELVADEX Nube Pro";
                Description = "Herramienta para identificar la tendencia del mercado de forma visual mediante una nube dinámica que facilita entradas y salidas. Powered by GarleVik.";
                IsOverlay = true;
                // With OnBarClose, each change is evaluated once per bar, so a cross cannot appear
                // and vanish within a bar.
                Calculate = Calculate.OnBarClose;

                // Defaults
                MAType = "EMA";
                EmaFastPeriod = 14;
                EmaSlowPeriod = 36;

                MostrarLineas = true;
                OpacidadNube = 15;

                BullBrush = Brushes.LimeGreen;
                BearBrush = Brushes.Red;
                NeutralBrush = Brushes.Gray;

                ShowCrossMarkers = true;
                ArrowOffsetTicks = 2;

                SerialKey = string.Empty;

                // Importante: registrar 3 plots aunque uno lo estemos ocultando
                AddPlot(Brushes.Gray, "MA Fast");
                AddPlot(Brushes.Gray, "MA Slow");
                // Transparent so the signal does not show on the chart, while its values of 1, -1
                // or 0 stay readable.
                AddPlot(Brushes.Transparent, "CrossoverSignal");
            }
            else if (State == State.Configure)
            {
                string msg;
                // A false result stops DataLoaded and OnBarUpdate from doing anything.
                licenseOk = LicenseService.ValidateNow(SerialKey, "YJNubePro", out msg);
                if (!licenseOk)
                {
                    Draw.TextFixed(this, "LIC_FAIL", msg, TextPosition.Center);
                    return;
                }
            }
            else if (State == State.DataLoaded)
            {
                if (!licenseOk) return;

                // Normalizar MAType
                string mt = (MAType ?? string.Empty).Trim().ToUpperInvariant();

                // Case and surrounding spaces are ignored, so " sma " counts as SMA; anything else
                // turns the indicator off through licenseOk, which also blocks OnBarUpdate.
                if (mt != "EMA" && mt != "SMA")
                {
                    licenseOk = false;
                    Draw.TextFixed(this, "CONFIG_FAIL", "Tipo MA inválido. Usa EMA o SMA.", TextPosition.Center);
                    return;
                }

                // Both averages use the same type; the periods are taken as set.
                maFast = (mt == "SMA") ? (IndicatorBase)SMA(EmaFastPeriod) : (IndicatorBase)EMA(EmaFastPeriod);
                maSlow = (mt == "SMA") ? (IndicatorBase)SMA(EmaSlowPeriod) : (IndicatorBase)EMA(EmaSlowPeriod);
            }
        }

        protected override void OnBarUpdate()
        {
            string rmsg;
            if (licenseOk && !LicenseService.TryRefreshIfDue(SerialKey, "YJNubePro", out rmsg))
            {
                licenseOk = false;
                Draw.TextFixed(this, "LIC_FAIL_RT", rmsg, TextPosition.Center);
                return;
            }
            if (!licenseOk) return;

            // Waits until both averages have a full period of bars; with periods 14 and 36, the
            // first processed bar is index 36.
            if (CurrentBar < Math.Max(EmaFastPeriod, EmaSlowPeriod)) return;

            // Valores actuales
            double fast = maFast[0];
            double slow = maSlow[0];

            // Estado por media rápida vs media lenta
            int newState = (fast > slow ? 1 : (fast < slow ? -1 : 0));

            // Solo cuando CAMBIA el estado (sin repintar en cada tick)
            if (newState != currentState)
            {
                // Because currentState starts at 0, the first processed bar counts as a change
                // whenever the averages differ, so an arrow can appear there.
                currentState = newState;
                // The region begins here: Draw.Region spans from CurrentBar - startBarOfState bars
                // ago to the current bar. Reusing currentTag on every bar of a run stretches the
                // same region, while a new tag starts a separate one and leaves the previous
                // region at its last extent.
                startBarOfState = CurrentBar;

                // Nuevo tag único
                currentTag = string.Format("NUBE_{0}_{1}", runCounter++, CurrentBar);

                // 1 or -1 on the bar where the order flips, or 0 if the averages became equal;
                // every other bar writes 0.
                Values[2][0] = newState;

                // Arrows opcionales en el cruce
                if (ShowCrossMarkers && newState != 0)
                {
                    // Arrows sit ArrowOffsetTicks below the low or above the high; for example, 2
                    // ticks with a 0.25 tick size places them 0.5 points away.
                    if (newState > 0)
                        Draw.ArrowUp(this, currentTag + "_UP", false, 0, Low[0] - ArrowOffsetTicks * TickSize, BullBrush);
                    else
                        Draw.ArrowDown(this, currentTag + "_DN", false, 0, High[0] + ArrowOffsetTicks * TickSize, BearBrush);
                }
            }
            else
            {
                Values[2][0] = 0;
            }

            // Color según el estado actual
            Brush fillNow = (currentState > 0) ? BullBrush : ((currentState < 0) ? BearBrush : NeutralBrush);

            // Si aún no hicimos cruce, arrancamos el relleno en la media
            if (string.IsNullOrEmpty(currentTag))
            {
                // Reached only when the first processed bar has equal averages, so no change was
                // recorded; the region still needs a start bar and a tag.
                startBarOfState = CurrentBar;
                currentTag = string.Format("NUBE_{0}_{1}", runCounter++, CurrentBar);
            }

            // Relleno DINÁMICO (aquí ir ajustándose)
            Draw.Region(
                this,
                currentTag,
                CurrentBar - startBarOfState,
                0,
                maFast,
                maSlow,
                Brushes.Transparent,  // sin borde
                fillNow,
                OpacidadNube,
                0
            );

            // Plots
            if (MostrarLineas)
            {
                // Both lines take the current state's colour bar by bar, so they change colour
                // where the cloud does.
                Values[0][0] = fast;
                Values[1][0] = slow;

                PlotBrushes[0][0] = fillNow;
                PlotBrushes[1][0] = fillNow;
            }
            else
            {
                // NaN leaves the plots empty on these bars, hiding the lines while the averages
                // still drive the cloud.
                Values[0][0] = double.NaN;
                Values[1][0] = double.NaN;
            }
        }

        // ====== Parameters ======
        [NinjaScriptProperty]
        [Display(Name = "Serial de Activación", GroupName = "01 Licencia", Order = 0)]
        public string SerialKey { get; set; }

        /// <summary>
        /// Any value other than EMA or SMA, ignoring case and spaces, stops the indicator in
        /// DataLoaded.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Tipo MA (EMA/SMA)", GroupName = "02 Parámetros", Order = 0)]
        public string MAType { get; set; }

        /// <summary>
        /// Used for SMA as well as EMA. Nothing requires it to be shorter than the slow period; the
        /// state only compares the two values.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Periodo MA Rápida", GroupName = "02 Parámetros", Order = 1)]
        public int EmaFastPeriod { get; set; }

        [NinjaScriptProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Periodo MA Lenta", GroupName = "02 Parámetros", Order = 2)]
        public int EmaSlowPeriod { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mostrar líneas", GroupName = "03 Visual", Order = 0)]
        public bool MostrarLineas { get; set; }

        /// <summary>
        /// Passed to Draw.Region as the fill opacity.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Opacidad Nube", GroupName = "03 Visual", Order = 1)]
        public int OpacidadNube { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mostrar cruces", GroupName = "03 Visual", Order = 2)]
        public bool ShowCrossMarkers { get; set; }

        [NinjaScriptProperty]
        [Range(0, int.MaxValue)]
        [Display(Name = "Offset flechas (ticks)", GroupName = "03 Visual", Order = 3)]
        public int ArrowOffsetTicks { get; set; }

        // ===== Brushes serializables como string (AARRGGBB) =====

        private static string BrushToString(Brush b)
        {
            // Only solid brushes keep their colour, e.g. opaque red becomes "FFFF0000"; any other
            // brush gives an empty string, which StringToBrush reads back as Transparent.
            if (b is System.Windows.Media.SolidColorBrush sc)
            {
                var c = sc.Color;
                return $"{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
            }
            return string.Empty;
        }

        private static Brush StringToBrush(string s)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(s)) return Brushes.Transparent;

                // The "#" is stripped so that both "#AARRGGBB" and "AARRGGBB" take the 8-character
                // path. The converter below gets the text with its "#", which it needs for hex.
                string trimmed = s.Trim();
                s = trimmed.Replace("#", "");

                // AARRGGBB
                if (s.Length == 8)
                {
                    // Each pair of hex digits is one channel; a non-hex character makes byte.Parse
                    // throw, and the catch below returns Transparent.
                    byte a = byte.Parse(s.Substring(0, 2), NumberStyles.HexNumber);
                    byte r = byte.Parse(s.Substring(2, 2), NumberStyles.HexNumber);
                    byte g = byte.Parse(s.Substring(4, 2), NumberStyles.HexNumber);
                    byte b = byte.Parse(s.Substring(6, 2), NumberStyles.HexNumber);

                    var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
                    // A frozen brush is read-only, which lets WPF use it from threads other than
                    // the one that created it.
                    brush.Freeze();
                    return brush;
                }

                // Otros formatos (p. ej. nombres de color)
                var conv = new System.Windows.Media.BrushConverter();
                // Anything else goes through BrushConverter, such as named colours or "#RRGGBB".
                // Any exception from here falls through to Transparent.
                if (conv.ConvertFromString(trimmed) is Brush parsed)
                {
                    // Cloned so that the frozen brush is a separate object from the one the
                    // converter returned.
                    var clone = parsed.Clone();
                    clone.Freeze();
                    return clone;
                }
            }
            catch { }

            // Reached after any exception and when the converter's result is not a Brush.
            return Brushes.Transparent;
        }

        // ====== Brushes visibles en UI ======
        [XmlIgnore]
        [Display(Name = "Color Alcista", GroupName = "04 Colores", Order = 0)]
        public Brush BullBrush { get; set; }

        /// <summary>
        /// The brush itself is left out of XML; this string is what gets saved, and on load it is
        /// turned back into BullBrush. The bear and neutral pairs below work the same way.
        /// </summary>
        [Browsable(false)]
        public string BullBrushSerializable
        {
            get => BrushToString(BullBrush);
            set => BullBrush = StringToBrush(value);
        }

        [XmlIgnore]
        [Display(Name = "Color Bajista", GroupName = "04 Colores", Order = 1)]
        public Brush BearBrush { get; set; }

        [Browsable(false)]
        public string BearBrushSerializable
        {
            get => BrushToString(BearBrush);
            set => BearBrush = StringToBrush(value);
        }

        [XmlIgnore]
        [Display(Name = "Color Neutral", GroupName = "04 Colores", Order = 2)]
        public Brush NeutralBrush { get; set; }

        [Browsable(false)]
        public string NeutralBrushSerializable
        {
            get => BrushToString(NeutralBrush);
            set => NeutralBrush = StringToBrush(value);
        }
    }
}
