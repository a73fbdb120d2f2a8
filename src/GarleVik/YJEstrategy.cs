/*
 * Draws up to three shaded rectangles on the price panel, one for each daily time window. Each
 * rectangle spans from the window's start to the current bar, or to the window's end once it
 * closes, and from the highest high to the lowest low seen inside the window. Window times are
 * parsed once in DataLoaded into HHmmss integers, and each bar's time is moved into the clock
 * given by UtcOffset before it is compared with them. Progress for each window lives in
 * zoneStates, which OnBarUpdate starts, widens, closes and resets, while DrawZone converts the
 * stored times back to the chart's zone and redraws under a tag built from the zone index and
 * session date. A failed license check in Configure or at runtime stops all of this.
 */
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

namespace NinjaTrader.NinjaScript.Indicators.GarleVik
{
    public class YJEstrategy : Indicator
    {
        // Serial
        private bool licenseOk;

        // Estado por zona (3 zonas)
        private class RangeState
        {
            /// <summary>
            /// True from the first in-window bar of a session until the range is closed or reset;
            /// DrawZone draws nothing while it is false.
            /// </summary>
            public bool active;
            /// <summary>
            /// Set just before the final draw at the window's end; ResetState clears it straight
            /// after, so it is false again by the next bar.
            /// </summary>
            public bool completed;
            /// <summary>
            /// Highest high and lowest low of the session; ResetState sets them to double.MinValue
            /// and double.MaxValue as "no bar yet" markers that DrawZone checks for.
            /// </summary>
            public double hi;
            public double lo;
            /// <summary>
            /// Start and end of the window in the UtcOffset clock, not in chart time; for a window
            /// that crosses midnight, endDT falls on the day after startDT.
            /// </summary>
            public DateTime startDT;
            public DateTime endDT;
            /// <summary>
            /// Calendar date on which the current session started; it tells one session of a window
            /// from the next and is part of the drawing tags.
            /// </summary>
            public DateTime anchorDate;
        }

        /// <summary>
        /// One entry per zone, with indexes 0 to 2 for zones 1 to 3; the entries are created in
        /// DataLoaded, so they are null before that state.
        /// </summary>
        private readonly RangeState[] zoneStates = new RangeState[3];

        // ===== Horas normalizadas a HMS (HHmmss) al iniciar =====
        /// <summary>
        /// A value of -1 means the time string did not parse, and OnBarUpdate then skips that zone.
        /// </summary>
        private int startTime1Hms = -1, endTime1Hms = -1;
        private int startTime2Hms = -1, endTime2Hms = -1;
        private int startTime3Hms = -1, endTime3Hms = -1;

        // Reset diario interno
        private DateTime lastProcessedDate;

        // TimeZone del chart (para convertir UTC -> hora entorno)
        private TimeZoneInfo chartTimeZone;

        // =========================
        // SET DEFAULTS (OnStateChange)
        // =========================
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "BELVADEX Estrategy";
                Description =
                    "Herramienta para detectar zonas clave del mercado y entender cuándo el precio está acumulando, en movimiento o listo para expandirse. Powered by GarleVik.";
                // OnEachTick lets the open range and its right edge grow on every tick rather than
                // once per bar close.
                Calculate = Calculate.OnEachTick;
                IsOverlay = true;
                DisplayInDataBox = false;
                DrawOnPricePanel = true;
                PaintPriceMarkers = false;
                IsSuspendedWhileInactive = true;

                SerialKey = string.Empty;

                // Reglas de horario (UTC_Offset)
                UtcOffset = -5.0;

                EnableZone1 = true;
                EnableZone2 = true;
                EnableZone3 = true;

                // The defaults split the day into three windows in the offset clock; zone 2 (18:00
                // to 02:59) crosses midnight and goes through the wrap-around branches in
                // InWindow, AnchorDateForBar and the endDT calculation.
                StartTime1Str = "09:30 AM";
                EndTime1Str = "04:00 PM";
                Zone1Name = "ZonaOperativa";

                StartTime2Str = "06:00 PM";
                EndTime2Str = "02:59 AM";
                Zone2Name = "ZonaNeutral";

                StartTime3Str = "03:00 AM";
                EndTime3Str = "09:29 AM";
                Zone3Name = "ZonaAcumulativa";

                // Visual
                Opacity = 5;
                ShowLabels = false;

                Zone1Brush = Brushes.SteelBlue;
                Zone1Outline = Brushes.SteelBlue;
                // Zone 2's fill and outline default to Transparent, so its rectangle is drawn but
                // not visible unless these are changed.
                Zone2Brush = Brushes.Transparent;
                Zone2Outline = Brushes.Transparent;
                Zone3Brush = Brushes.IndianRed;
                Zone3Outline = Brushes.IndianRed;
            }
            else if (State == State.Configure)
            {
                // --- Serial ---
                licenseOk = false;
                // On failure licenseOk stays false, which makes DataLoaded and OnBarUpdate return
                // early; the message is drawn in the centre of the chart.
                if (!LicenseService.ValidateNow(SerialKey, "YJEstrategy", out var lmsg))
                {
                    Draw.TextFixed(this, "LIC_FAIL", lmsg, TextPosition.Center);
                    return;
                }
                licenseOk = true;
            }
            else if (State == State.DataLoaded)
            {
                if (!licenseOk) return;

                // The states must exist before ResetDaily runs below, since it resets each of
                // them.
                for (int i = 0; i < 3; i++)
                    zoneStates[i] = new RangeState();

                // Each pair becomes HHmmss integers, e.g. "09:30 AM" gives 93000 and "04:00 PM"
                // gives 160000; a string that cannot be parsed leaves -1.
                startTime1Hms = ParseTimeToHms(StartTime1Str);
                endTime1Hms   = ParseTimeToHms(EndTime1Str);

                startTime2Hms = ParseTimeToHms(StartTime2Str);
                endTime2Hms   = ParseTimeToHms(EndTime2Str);

                startTime3Hms = ParseTimeToHms(StartTime3Str);
                endTime3Hms   = ParseTimeToHms(EndTime3Str);

                // Bar times are in the platform's display time zone, not in the instrument's
                // trading-hours zone. If it is null, OnBarUpdate returns before drawing.
                chartTimeZone = Core.Globals.GeneralOptions?.TimeZoneInfo;

                // Brings all three states to their empty values: inactive, sentinel high and low,
                // and minimum dates.
                ResetDaily(DateTime.MinValue, true);
            }
        }

        // =========================
        // MAIN ENGINE (OnBarUpdate)
        // =========================
        protected override void OnBarUpdate()
        {
            // A failed periodic refresh turns the indicator off for the rest of the run, because
            // licenseOk is set true again only in Configure.
            if (licenseOk && !LicenseService.TryRefreshIfDue(SerialKey, "YJEstrategy", out var rmsg))
            {
                licenseOk = false;
                Draw.TextFixed(this, "LIC_FAIL_RUNTIME", rmsg, TextPosition.Center);
                return;
            }
            if (!licenseOk) return;
            // The first bar, index 0, is skipped.
            if (CurrentBar < 1) return;
            if (chartTimeZone == null) return;

            // Time[0] is in the platform's display time zone. It is converted to UTC and then
            // shifted by UtcOffset, so windows are compared in that offset's clock. For example,
            // 14:30 UTC with an offset of -5 gives 09:30.
            DateTime barTimeUtc = TimeZoneInfo.ConvertTimeToUtc(Time[0], chartTimeZone);
            DateTime nowDT = barTimeUtc.AddHours(UtcOffset);

            // For example, 09:30:15 becomes 93015, the same form as the parsed window times.
            int tNow = ToTime(nowDT);

            // Procesar SOLO si la zona está activa en el toggle
            for (int i = 0; i < 3; i++)
            {
                // A zone switched off mid-session drops its state without a final draw.
                if (!IsZoneEnabled(i))
                {
                    if (zoneStates[i].active)
                        ResetState(zoneStates[i]);
                    continue;
                }

                // Picks this zone's parsed bounds; any index other than 0 or 1 falls to zone 3,
                // matching IsZoneEnabled.
                int s = (i == 0) ? startTime1Hms : (i == 1) ? startTime2Hms : startTime3Hms;
                int e = (i == 0) ? endTime1Hms   : (i == 1) ? endTime2Hms   : endTime3Hms;

                // Si la hora no se pudo parsear válida, no hacemos nada para esa zona
                if (s < 0 || e < 0) continue;

                bool inTime = InWindow(tNow, s, e);

                // This is the first bar outside the window after a session. The range is closed
                // only once nowDT has reached the stored end, and the final rectangle is drawn
                // with its right edge at endDT, not at the bar's time; until then the state is
                // kept as it is.
                if (zoneStates[i].active && !inTime)
                {
                    if (!zoneStates[i].completed && nowDT >= zoneStates[i].endDT)
                    {
                        zoneStates[i].completed = true;
                        DrawZone(i, zoneStates[i], zoneStates[i].endDT);
                        ResetState(zoneStates[i]);
                    }
                    continue;
                }

                if (inTime)
                {
                    // For zone 2, a bar at 01:00 on the 11th anchors to the 10th, so it joins the
                    // session that began at 18:00 on the 10th.
                    DateTime anchorNow = AnchorDateForBar(nowDT, tNow, s, e);

                    // A different anchor while the state is still active means a new session of
                    // the same window began with no out-of-window bar in between; the old range is
                    // closed at its end if that has passed, then cleared so the block below starts
                    // fresh.
                    if (zoneStates[i].active && zoneStates[i].anchorDate != anchorNow)
                    {
                        if (nowDT > zoneStates[i].endDT)
                            DrawZone(i, zoneStates[i], zoneStates[i].endDT);

                        ResetState(zoneStates[i]);
                    }

                    if (!zoneStates[i].active)
                    {
                        zoneStates[i].active = true;
                        zoneStates[i].completed = false;

                        zoneStates[i].anchorDate = anchorNow;

                        zoneStates[i].startDT = Compose(anchorNow, s);
                        // A window that wraps midnight ends on the next day; for example, zone 2
                        // anchored on the 10th runs from 18:00 on the 10th to 02:59 on the 11th.
                        zoneStates[i].endDT = (e > s) ? Compose(anchorNow, e) : Compose(anchorNow, e).AddDays(1);

                        // The range is seeded from the bar that opened it, replacing the
                        // sentinels.
                        zoneStates[i].hi = High[0];
                        zoneStates[i].lo = Low[0];
                    }
                    else
                    {
                        if (High[0] > zoneStates[i].hi) zoneStates[i].hi = High[0];
                        if (Low[0] < zoneStates[i].lo) zoneStates[i].lo = Low[0];
                    }

                    // Redrawn on every update with its right edge at the current bar; the tag
                    // stays the same through the session, so the same rectangle is updated.
                    DrawZone(i, zoneStates[i], nowDT);
                }
            }
        }

        // =========================
        // HELPERS
        // =========================
        private void ResetDaily(DateTime nowDT, bool force = false)
        {
            // In this file it is called once, with force set to true; without force the method
            // does nothing.
            if (!force) return;

            lastProcessedDate = nowDT.Date;

            for (int i = 0; i < 3; i++)
                ResetState(zoneStates[i]);
        }

        /// <summary>
        /// hi and lo are set to opposite extremes so the first real High and Low replace them;
        /// DrawZone treats these values as nothing to draw.
        /// </summary>
        private void ResetState(RangeState rs)
        {
            rs.active = false;
            rs.completed = false;
            rs.hi = double.MinValue;
            rs.lo = double.MaxValue;
            rs.startDT = DateTime.MinValue;
            rs.endDT = DateTime.MinValue;
            rs.anchorDate = DateTime.MinValue;
        }

        private bool IsZoneEnabled(int i)
        {
            switch (i)
            {
                case 0: return EnableZone1;
                case 1: return EnableZone2;
                default: return EnableZone3;
            }
        }

        // HHmmss completo para comparar con horario real (sin milisegundos)
        private static int ToTime(DateTime dt)
        {
            // Seconds are kept but sub-second parts are dropped, e.g. 16:00:00.500 gives 160000.
            return dt.Hour * 10000 + dt.Minute * 100 + dt.Second;
        }

        // Parse tipo TOS (9:30:00 AM): .NET lo entiende directo
        private static int ParseTimeToHms(string timeStr)
        {
            // -1 is the invalid result, which OnBarUpdate checks before a zone is used.
            if (string.IsNullOrWhiteSpace(timeStr))
                return -1;

            // Only the time of day is used, and any date part in the text is ignored. Invariant
            // culture is tried first so "09:30 AM" parses the same everywhere, then the current
            // culture for local formats.
            if (!DateTime.TryParse(
                    timeStr,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out DateTime dt))
            {
                if (!DateTime.TryParse(
                        timeStr,
                        CultureInfo.CurrentCulture,
                        DateTimeStyles.AllowWhiteSpaces,
                        out dt))
                    return -1;
            }

            return dt.Hour * 10000 + dt.Minute * 100 + dt.Second;
        }

        private static bool InWindow(int tNow, int s, int e)
        {
            // Start is inclusive and end is exclusive. When start <= end, the window is one span
            // within the day; otherwise it wraps midnight, so s=180000, e=25900 accepts 200000 and
            // 10000 but not 120000. When start equals end, no time is ever inside.
            return (s <= e) ? (tNow >= s && tNow < e) : (tNow >= s || tNow < e);
        }

        private static DateTime AnchorDateForBar(DateTime nowDT, int tNow, int s, int e)
        {
            // Only the after-midnight part of a wrapping window belongs to the previous day's
            // session.
            if (e <= s && tNow < e)
                return nowDT.Date.AddDays(-1);
            return nowDT.Date;
        }

        private static DateTime Compose(DateTime anchorDate, int hms)
        {
            // Splits HHmmss into parts, e.g. 25900 into 2, 59 and 0.
            int hh = hms / 10000;
            int mm = (hms / 100) % 100;
            int ss = hms % 100;

            return new DateTime(
                anchorDate.Year, anchorDate.Month, anchorDate.Day,
                hh, mm, ss, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// With the default offset of -5, 09:30 becomes 14:30 UTC, which is then shown as whatever
        /// 14:30 UTC is in the chart's zone.
        /// </summary>
        private DateTime ChartTime(DateTime offsetDT)
        {
            // The inverse of the shift in OnBarUpdate: back to UTC, then into the chart's zone.
            return TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(offsetDT.AddHours(-UtcOffset), DateTimeKind.Utc), chartTimeZone);
        }

        private string RectTag(int zoneIdx, DateTime anchorDate)
        {
            // One tag per zone and session date, so sessions on different days keep separate
            // rectangles while repeated draws within a session update the same one.
            return $"YJZ_RECT_{zoneIdx}_{anchorDate:yyyyMMdd}";
        }

        private string LabelTag(int zoneIdx, DateTime anchorDate)
        {
            return $"YJZ_LBL_{zoneIdx}_{anchorDate:yyyyMMdd}";
        }

        private void DrawZone(int i, RangeState rs, DateTime rightTime)
        {
            // Nothing is drawn for an inactive state or for one that has not yet seen a bar.
            if (!rs.active) return;
            if (rs.hi == double.MinValue || rs.lo == double.MaxValue) return;

            // The range times are in the offset's clock; the chart's time axis is in chartTimeZone.
            DateTime startDT = ChartTime(rs.startDT);
            rightTime = ChartTime(rightTime);

            // Indexes 0 and 1 pick zones 1 and 2; any other index takes zone 3.
            Brush bg = (i == 0) ? Zone1Brush : (i == 1) ? Zone2Brush : Zone3Brush;
            Brush border = (i == 0) ? Zone1Outline : (i == 1) ? Zone2Outline : Zone3Outline;

            // The top edge sits at the session high and the bottom at the low; false turns off
            // auto scale, and Opacity is the area opacity.
            Draw.Rectangle(
                this,
                RectTag(i, rs.anchorDate),
                false,
                startDT, rs.hi,
                rightTime, rs.lo,
                bg, border,
                Opacity
            );

            if (!ShowLabels) return;

            string label = (i == 0) ? Zone1Name : (i == 1) ? Zone2Name : Zone3Name;
            if (string.IsNullOrWhiteSpace(label)) return;

            // The label is centred in time between the rectangle's left and right edges and in
            // price between high and low; if the right edge is not after the start, the start is
            // used.
            DateTime mid = (rightTime > startDT)
                ? startDT + TimeSpan.FromTicks((rightTime - startDT).Ticks / 2)
                : startDT;

            double price = (rs.hi + rs.lo) * 0.5;

            // Draw.Text here takes a barsAgo, so the midpoint time is mapped to a bar index; when
            // no bar is found, the current bar is used, giving barsAgo 0.
            int barIndex = (Bars != null) ? Bars.GetBar(mid) : -1;
            if (barIndex < 0)
                barIndex = CurrentBar;

            // Clamped at 0 so that a midpoint past the current bar does not give a negative
            // offset.
            int barsAgo = Math.Max(0, CurrentBar - barIndex);

            // The label uses the zone's outline brush as its text colour.
            Draw.Text(this, LabelTag(i, rs.anchorDate), label, barsAgo, price, border);
        }

        // =========================
        // INPUTS
        // =========================

        // --- Serial (abre el popup de Indicadores) ---
        [NinjaScriptProperty]
        [Display(Name = "Serial de Activación", Order = 0, GroupName = "01 Licencia")]
        public string SerialKey { get; set; }

        // ==== Básicos (únicos inputs visibles) ====
        [NinjaScriptProperty]
        [Display(Name = "UTC Offset (Zonas)", GroupName = "03 Visual", Order = 0)]
        public double UtcOffset { get; set; }

        // ==== Vistos por XML (ocultos en UI) ====
        /// <summary>
        /// These are hidden from the property grid but are still public, so they are kept in saved
        /// settings.
        /// </summary>
        [Browsable(false)] public bool EnableZone1 { get; set; }
        [Browsable(false)] public bool EnableZone2 { get; set; }
        [Browsable(false)] public bool EnableZone3 { get; set; }

        [Browsable(false)] public string Zone1Name { get; set; }
        [Browsable(false)] public string Zone2Name { get; set; }
        [Browsable(false)] public string Zone3Name { get; set; }

        /// <summary>
        /// Text such as "09:30 AM"; it is parsed only in DataLoaded, so changes take effect when
        /// the indicator reloads.
        /// </summary>
        [Browsable(false)] public string StartTime1Str { get; set; }
        [Browsable(false)] public string EndTime1Str { get; set; }

        [Browsable(false)] public string StartTime2Str { get; set; }
        [Browsable(false)] public string EndTime2Str { get; set; }

        [Browsable(false)] public string StartTime3Str { get; set; }
        [Browsable(false)] public string EndTime3Str { get; set; }

        /// <summary>
        /// Passed straight to Draw.Rectangle as the area opacity.
        /// </summary>
        [Browsable(false)] public int Opacity { get; set; }
        /// <summary>
        /// When true, DrawZone also places the zone name at the rectangle's centre.
        /// </summary>
        [Browsable(false)] public bool ShowLabels { get; set; }

        // Brushes (ocultos en UI)
        /// <summary>
        /// These brushes are excluded from XML serialization. Their values come only from the
        /// defaults set in SetDefaults.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)] public System.Windows.Media.Brush Zone1Brush { get; set; }
        [XmlIgnore]
        [Browsable(false)] public System.Windows.Media.Brush Zone1Outline { get; set; }
        [XmlIgnore]
        [Browsable(false)] public System.Windows.Media.Brush Zone2Brush { get; set; }
        [XmlIgnore]
        [Browsable(false)] public System.Windows.Media.Brush Zone2Outline { get; set; }
        [XmlIgnore]
        [Browsable(false)] public System.Windows.Media.Brush Zone3Brush { get; set; }
        [XmlIgnore]
        [Browsable(false)] public System.Windows.Media.Brush Zone3Outline { get; set; }
    }
}
