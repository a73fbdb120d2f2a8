/*
 * Draws trade overlays on the price panel for the open position on this instrument in the account
 * chosen in the Chart Trader panel. These are an R:R label at the average entry price, labels at
 * stop and target order prices, an estimated liquidation price, shaded profit and loss zones, and
 * whole-multiple R lines. OnStateChange validates the serial in Configure and, in Realtime, hooks
 * Chart Trader visibility on the UI thread. Showing the panel subscribes to order and account-item
 * events of every account in Account.All; those events, and each tick through OnBarUpdate, request
 * a repaint via ForceRefresh. OnRender detects position open and close per account-and-instrument
 * key, picks the stop and target orders, collects RenderInfo labels and passes them to
 * RenderMergedLabels. Direct2D brushes, text formats and the R-line stroke are cached and rebuilt
 * only when their settings or the render target change.
 */
namespace NinjaTrader.NinjaScript.Indicators.GarleVik
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Media;
    using System.Xml.Serialization;
    using NinjaTrader.Cbi;
    using NinjaTrader.Data;
    using NinjaTrader.Gui;
    using NinjaTrader.Gui.Chart;
    using NinjaTrader.Gui.Tools;
    using NinjaTrader.NinjaScript.DrawingTools;
    using SharpDX;
    using SharpDX.Direct2D1;
    using SharpDX.DirectWrite;

    public class YJOrderLinePro : Indicator
    {
        /// <summary>
        /// Last market position seen per "accountName_instrumentFullName" key. OnRender compares it
        /// with the current position to spot the flat-to-open transition (record the entry bar) and
        /// the open-to-flat transition (drop the stored risk and entry bar).
        /// </summary>
        private readonly Dictionary<string, MarketPosition> lastPositionStates = new Dictionary<string, MarketPosition>();
        /// <summary>
        /// Distance in price between average entry and the stop order, stored once per position key
        /// while FixInitialRiskForRR is on. Later stop moves then do not change R. Removed when the
        /// position goes flat.
        /// </summary>
        private readonly Dictionary<string, double> initialRiskDistances = new Dictionary<string, double>();
        /// <summary>
        /// CurrentBar at the first render in which the position was seen open. It is the zone's
        /// left edge when fixed zone width is off, and its presence is required before zones or R
        /// lines are drawn at all.
        /// </summary>
        private readonly Dictionary<string, int> entryBarIndexes = new Dictionary<string, int>();

        /// <summary>
        /// Set only after validation in Configure succeeds, and cleared when a runtime refresh
        /// fails. Every event handler, subscription method and OnRender returns early while it is
        /// false.
        /// </summary>
        private bool licenseOk;
        private NinjaTrader.Gui.Chart.Chart chartWindow;
        private AccountSelector accountSelector;
        private Account cachedSelectedAccount;
        /// <summary>
        /// Mirrors Chart Trader's IsVisible; OnRender and OnBarUpdate do nothing useful while it is
        /// false.
        /// </summary>
        private bool isChartTraderVisible;
        /// <summary>
        /// Guards against attaching the visibility handler twice and tells
        /// UnsubscribeFromChartTraderVisibility whether there is anything to detach.
        /// </summary>
        private bool isChartTraderSubscriptionActive;
        private bool areAccountEventsSubscribed;
        private SimpleFont customFont;
        private TextFormat labelTextFormatDx;
        private TextFormat rrLabelTextFormatDx;
        /// <summary>
        /// -1 can never equal FontSize (range 8 to 24), so the first EnsureTextResources call
        /// always builds the text formats.
        /// </summary>
        private int cachedFontSize = -1;
        private string cachedFontFamily = string.Empty;
        private bool cachedFontBold;
        private bool cachedFontItalic;
        /// <summary>
        /// Stroke for R-level lines, together with the brush, width and style it was built from;
        /// EnsureRrStroke rebuilds it when any of the three differs.
        /// </summary>
        private Stroke rrLineStrokeCache;
        private DashStyleHelper lastRrLineStyleCache;
        private int lastRrLineWidthCache;
        private System.Windows.Media.Brush lastRrLineBrushCache;
        /// <summary>
        /// Direct2D brushes belong to the current render target, so they are disposed on target
        /// change and rebuilt lazily by EnsureDxResources.
        /// </summary>
        private SharpDX.Direct2D1.Brush borderBrushDx;
        private SharpDX.Direct2D1.Brush stopBrushDx;
        private SharpDX.Direct2D1.Brush targetBrushDx;
        private SharpDX.Direct2D1.Brush textBrushDx;
        private SharpDX.Direct2D1.Brush entryProfitBrushDx;
        private SharpDX.Direct2D1.Brush entryLossBrushDx;
        private SharpDX.Direct2D1.Brush entryBreakevenBrushDx;
        private SharpDX.Direct2D1.Brush liquidationBrushDx;
        private SharpDX.Direct2D1.Brush profitZoneBrushDx;
        private SharpDX.Direct2D1.Brush lossZoneBrushDx;
        /// <summary>
        /// The WPF brushes the Direct2D brushes were last built from, compared by reference to
        /// detect a changed setting.
        /// </summary>
        private System.Windows.Media.Brush lastOutlineBrush;
        private System.Windows.Media.Brush lastStopFillBrush;
        private System.Windows.Media.Brush lastTargetFillBrush;
        private System.Windows.Media.Brush lastTextBrush;
        private System.Windows.Media.Brush lastEntryProfitBrush;
        private System.Windows.Media.Brush lastEntryLossBrush;
        private System.Windows.Media.Brush lastEntryBreakevenBrush;
        private System.Windows.Media.Brush lastLiquidationBrush;
        private System.Windows.Media.Brush lastProfitZoneBrush;
        private System.Windows.Media.Brush lastLossZoneBrush;

        /// <summary>
        /// Order types treated as protective stops; their price is StopPrice.
        /// </summary>
        private static readonly HashSet<OrderType> StopOrderTypes = new HashSet<OrderType> { OrderType.StopMarket, OrderType.StopLimit };
        /// <summary>
        /// Order types treated as profit targets; Limit uses LimitPrice and MIT uses StopPrice (see
        /// GetOrderPrice).
        /// </summary>
        private static readonly HashSet<OrderType> TargetOrderTypes = new HashSet<OrderType> { OrderType.Limit, OrderType.MIT };
        /// <summary>
        /// Fixed culture so numbers and currency format the same on any machine, e.g. "R:R 2.50"
        /// rather than "R:R 2,50".
        /// </summary>
        private static readonly CultureInfo UsCulture = new CultureInfo("en-US");

        public enum RRDisplayMode
        {
            Classic,
            Live
        }

        /// <summary>
        /// Kind of label; selects the fill brush in RenderMergedLabels and, through
        /// RenderInfo.Priority, the merge order.
        /// </summary>
        private enum RenderLabelType
        {
            STOP,
            TARGET,
            ENTRY_PROFIT,
            ENTRY_LOSS,
            ENTRY_BREAKEVEN,
            LIQUIDATION
        }

        /// <summary>
        /// Passed to LicenseService in Configure and again on every bar update for the periodic
        /// refresh.
        /// </summary>
        [NinjaScriptProperty()]
        [Display(Name = "Serial de Activación", Order = 0, GroupName = "01 Licencia")]
        public string SerialKey { get; set; }

        [NinjaScriptProperty()]
        [Display(Name = "Sombrear Zonas de P/L", Description = "Si está marcado, sombrea las áreas de ganancia y pérdida potencial en el gráfico.", GroupName = "1. General Settings", Order = 10)]
        public bool ShadeZones { get; set; }

        [NinjaScriptProperty()]
        [Display(Name = "Mostrar Niveles de R:R", Description = "Si está marcado, dibuja líneas para cada nivel de R:R entero (1:1, 2:1, etc.) dentro de la zona de ganancia.", GroupName = "1. General Settings", Order = 20)]
        public bool ShowRRLevels { get; set; }

        [NinjaScriptProperty()]
        [Display(Name = "Ocultar Etiqueta de R:R", Description = "Si está marcado, oculta la etiqueta de R:R en el gráfico. Las líneas de nivel de R:R aún se mostrarán.", GroupName = "1. General Settings", Order = 30)]
        public bool HideRRLabel { get; set; }

        /// <summary>
        /// When on, the entry label shows distance from current bid/ask to entry divided by risk;
        /// when off, it shows target distance divided by risk, and only if a target exists.
        /// </summary>
        [NinjaScriptProperty()]
        [Display(Name = "Usar R:R en Vivo", Description = "Si está marcado, calcula el R:R contra el precio actual. Si no, usa el R:R clásico contra el Take Profit.", GroupName = "2. Risk/Reward (R:R) Calculation", Order = 10)]
        public bool UseLiveRR { get; set; }
        /// <summary>
        /// When on, risk is the entry-to-stop distance captured the first time a stop is seen for
        /// the position, rather than the current stop distance.
        /// </summary>
        [NinjaScriptProperty()]
        [Display(Name = "Fijar Riesgo Inicial para R:R", Description = "Si está marcado, el R:R se calculará siempre usando el riesgo de la apertura de la operación, ignorando movimientos posteriores del Stop Loss.", GroupName = "2. Risk/Reward (R:R) Calculation", Order = 20)]
        public bool FixInitialRiskForRR { get; set; }

        /// <summary>
        /// Upper bound on drawn R lines; the count is also capped by the whole part of the target's
        /// R:R.
        /// </summary>
        [NinjaScriptProperty()]
        [Range(1, 20)]
        [Display(Name = "Máximo de Niveles R:R a Mostrar", Description = "Limita el número de líneas de niveles de R:R que se dibujan en el gráfico.", GroupName = "3. R:R Levels Display", Order = 10)]
        public int MaxRRLevelsToShow { get; set; }

        [XmlIgnore]
        [Display(Name = "Color Línea Nivel R:R", GroupName = "3. R:R Levels Display", Order = 20)]
        public System.Windows.Media.Brush RRLevelLineBrush { get; set; }

        /// <summary>
        /// The Brush property is XmlIgnore, so this string twin carries it through XML persistence
        /// using Serialize.BrushToString and StringToBrush. It is hidden from the property grid.
        /// The same pattern repeats for every brush below.
        /// </summary>
        [Browsable(false)]
        public string RRLevelLineBrushSerializable { get { return Serialize.BrushToString(RRLevelLineBrush); } set { RRLevelLineBrush = Serialize.StringToBrush(value); } }

        [NinjaScriptProperty()]
        [Range(1, 5)]
        [Display(Name = "Ancho Línea Nivel R:R", Description = "Define el ancho de las líneas de niveles de R:R.", GroupName = "3. R:R Levels Display", Order = 30)]
        public int RRLevelLineWidth { get; set; }

        [NinjaScriptProperty()]
        [Display(Name = "Estilo Línea Nivel R:R", Description = "Define el estilo de las líneas de niveles de R:R.", GroupName = "3. R:R Levels Display", Order = 40)]
        public DashStyleHelper RRLevelLineStyle { get; set; }

        [NinjaScriptProperty()]
        [Display(Name = "Usar ancho fijo de zona sombreada", Description = "Si está marcado, las zonas de P/L tendrán un ancho fijo en píxeles. Si no, se extenderán hasta el final del gráfico.", GroupName = "4. P/L Shaded Zones", Order = 10)]
        public bool UseFixedShadedZoneWidth { get; set; }

        /// <summary>
        /// Used only in fixed-width mode; TryGetZoneGeometry may shrink it when the zone would
        /// cross the panel's left edge.
        /// </summary>
        [NinjaScriptProperty()]
        [Range(10, 1000)]
        [Display(Name = "Ancho de la zona sombreada (px)", Description = "Define el ancho de las zonas sombreadas en píxeles. Solo se aplica si 'Usar ancho fijo' está marcado.", GroupName = "4. P/L Shaded Zones", Order = 20)]
        public int ShadedZoneWidth { get; set; }

        /// <summary>
        /// The code measures this offset back from the panel's right edge: with the panel at X 0, W
        /// 1200, width 250 and offset 500, the zone spans x 450 to 700.
        /// </summary>
        [NinjaScriptProperty()]
        [Range(0, 500)]
        [Display(Name = "Posición horizontal de zona sombreada (px)", Description = "Define la posición horizontal de inicio de la zona sombreada desde el borde izquierdo del gráfico. Solo se aplica si 'Usar ancho fijo' está marcado.", GroupName = "4. P/L Shaded Zones", Order = 30)]
        public int ShadedZoneXOffset { get; set; }

        [XmlIgnore]
        [Display(Name = "Profit Zone Fill", GroupName = "4. P/L Shaded Zones", Order = 40)]
        public System.Windows.Media.Brush ProfitZoneBrush { get; set; }

        [Browsable(false)]
        public string ProfitZoneBrushSerializable { get { return Serialize.BrushToString(ProfitZoneBrush); } set { ProfitZoneBrush = Serialize.StringToBrush(value); } }

        [XmlIgnore]
        [Display(Name = "Loss Zone Fill", GroupName = "4. P/L Shaded Zones", Order = 50)]
        public System.Windows.Media.Brush LossZoneBrush { get; set; }

        [Browsable(false)]
        public string LossZoneBrushSerializable { get { return Serialize.BrushToString(LossZoneBrush); } set { LossZoneBrush = Serialize.StringToBrush(value); } }

        [NinjaScriptProperty()]
        [Display(Name = "Mostrar Ticks (en Stop/Target)", GroupName = "5. Label Content", Order = 10)]
        public bool DisplayTicks { get; set; }

        [NinjaScriptProperty()]
        [Display(Name = "Mostrar Currency (en Stop/Target)", GroupName = "5. Label Content", Order = 20)]
        public bool DisplayCurrency { get; set; }

        [NinjaScriptProperty()]
        [Display(Name = "Mostrar Puntos (en Stop/Target)", GroupName = "5. Label Content", Order = 30)]
        public bool DisplayPoints { get; set; }

        [NinjaScriptProperty()]
        [Display(Name = "Mostrar % de la cuenta (en Stop/Target)", GroupName = "5. Label Content", Order = 40)]
        public bool DisplayPercentage { get; set; }

        /// <summary>
        /// Distance threshold is MergeProximityTicks * TickSize; e.g. 10 ticks at 0.25 tick size
        /// means stop, target or liquidation labels within 2.5 points of entry fold into the entry
        /// label.
        /// </summary>
        [NinjaScriptProperty()]
        [Display(Name = "Ticks de Proximidad para Fusión", Description = "Fusiona las etiquetas de órdenes con la de entrada si están dentro de este número de ticks.", GroupName = "6. Label Appearance & Layout", Order = 10)]
        public int MergeProximityTicks { get; set; }

        /// <summary>
        /// Pixels left between a stop, target or liquidation label and the right-side order bar
        /// area.
        /// </summary>
        [NinjaScriptProperty()]
        [Display(Name = "Stop/Target Order Gap", Description = "Ajusta el espacio para las etiquetas de Stop y Target.", GroupName = "6. Label Appearance & Layout", Order = 20)]
        public int StopTargetGapWidth { get; set; }

        /// <summary>
        /// Same gap, applied only to the entry (Priority 1) label.
        /// </summary>
        [NinjaScriptProperty()]
        [Display(Name = "Entry/RR Order Gap", Description = "Ajusta el espacio para la etiqueta de R:R en el precio de entrada.", GroupName = "6. Label Appearance & Layout", Order = 30)]
        public int EntryGapWidth { get; set; }

        [NinjaScriptProperty()]
        [Range(8, 24)]
        [Display(Name = "Tamaño de Fuente", Description = "Define el tamaño del texto en las etiquetas.", GroupName = "6. Label Appearance & Layout", Order = 40)]
        public int FontSize { get; set; }

        [NinjaScriptProperty()]
        [Display(Name = "Separador de Datos", Description = "Define el separador visual entre los datos de la etiqueta (ej: //, ||, -).", GroupName = "6. Label Appearance & Layout", Order = 50)]
        public string Separator { get; set; }

        [NinjaScriptProperty()]
        [Display(Name = "Separador Final", Description = "Define el separador visual al final de la etiqueta (ej: ||).", GroupName = "6. Label Appearance & Layout", Order = 60)]
        public string EndSeparator { get; set; }

        [XmlIgnore]
        [Display(Name = "Text Color", GroupName = "7. Label Colors", Order = 10)]
        public System.Windows.Media.Brush TextBrush { get; set; }

        [Browsable(false)]
        public string TextBrushSerializable { get { return Serialize.BrushToString(TextBrush); } set { TextBrush = Serialize.StringToBrush(value); } }

        [XmlIgnore]
        [Display(Name = "Outline Color", GroupName = "7. Label Colors", Order = 20)]
        public System.Windows.Media.Brush OutlineBrush { get; set; }

        [Browsable(false)]
        public string OutlineBrushSerializable { get { return Serialize.BrushToString(OutlineBrush); } set { OutlineBrush = Serialize.StringToBrush(value); } }

        [XmlIgnore]
        [Display(Name = "Stop Fill Color", GroupName = "7. Label Colors", Order = 30)]
        public System.Windows.Media.Brush StopFillBrush { get; set; }

        [Browsable(false)]
        public string StopFillBrushSerializable { get { return Serialize.BrushToString(StopFillBrush); } set { StopFillBrush = Serialize.StringToBrush(value); } }

        [XmlIgnore]
        [Display(Name = "Target Fill Color", GroupName = "7. Label Colors", Order = 40)]
        public System.Windows.Media.Brush TargetFillBrush { get; set; }

        [Browsable(false)]
        public string TargetFillBrushSerializable { get { return Serialize.BrushToString(TargetFillBrush); } set { TargetFillBrush = Serialize.StringToBrush(value); } }

        [XmlIgnore]
        [Display(Name = "Entry Fill (Profit)", GroupName = "7. Label Colors", Order = 50)]
        public System.Windows.Media.Brush EntryFillProfitBrush { get; set; }

        [Browsable(false)]
        public string EntryFillProfitBrushSerializable { get { return Serialize.BrushToString(EntryFillProfitBrush); } set { EntryFillProfitBrush = Serialize.StringToBrush(value); } }

        [XmlIgnore]
        [Display(Name = "Entry Fill (Loss)", GroupName = "7. Label Colors", Order = 60)]
        public System.Windows.Media.Brush EntryFillLossBrush { get; set; }

        [Browsable(false)]
        public string EntryFillLossBrushSerializable { get { return Serialize.BrushToString(EntryFillLossBrush); } set { EntryFillLossBrush = Serialize.StringToBrush(value); } }

        [XmlIgnore]
        [Display(Name = "Entry Fill (Breakeven)", GroupName = "7. Label Colors", Order = 70)]
        public System.Windows.Media.Brush EntryFillBreakevenBrush { get; set; }

        [Browsable(false)]
        public string EntryFillBreakevenBrushSerializable { get { return Serialize.BrushToString(EntryFillBreakevenBrush); } set { EntryFillBreakevenBrush = Serialize.StringToBrush(value); } }

        [XmlIgnore]
        [Display(Name = "Entry Fill (Liquidation)", GroupName = "7. Label Colors", Order = 80)]
        public System.Windows.Media.Brush EntryFillLiquidationBrush { get; set; }

        [Browsable(false)]
        public string EntryFillLiquidationBrushSerializable { get { return Serialize.BrushToString(EntryFillLiquidationBrush); } set { EntryFillLiquidationBrush = Serialize.StringToBrush(value); } }

        [NinjaScriptProperty()]
        [Display(Name = "Usar Drawdown Personalizado", GroupName = "8. Liquidación", Order = 10, Description = "Si está marcado, la liquidación usa tu drawdown en vez del balance de cuenta.")]
        public bool UseCustomDrawdown { get; set; }

        /// <summary>
        /// Used as the loss budget for the liquidation estimate when UseCustomDrawdown is on.
        /// </summary>
        [NinjaScriptProperty()]
        [Range(0.01, double.MaxValue)]
        [Display(Name = "Valor de Drawdown", GroupName = "8. Liquidación", Order = 20, Description = "Monto fijo de drawdown en la divisa de la cuenta.")]
        public double CustomDrawdownValue { get; set; }

        /// <summary>
        /// One label to draw: the text, the price at which it sits, and the type that decides
        /// colour and priority.
        /// </summary>
        private sealed class RenderInfo
        {
            public RenderLabelType LabelType { get; set; }
            public string Text { get; set; }
            public double Price { get; set; }
            /// <summary>
            /// Lower value wins when merging: entry labels are 1, stop and liquidation 2, targets
            /// 3. Merged labels are appended to the entry text in this order.
            /// </summary>
            public int Priority
            {
                get
                {
                    switch (LabelType)
                    {
                        case RenderLabelType.ENTRY_PROFIT:
                        case RenderLabelType.ENTRY_LOSS:
                        case RenderLabelType.ENTRY_BREAKEVEN:
                            return 1;
                        case RenderLabelType.STOP:
                        case RenderLabelType.LIQUIDATION:
                            return 2;
                        case RenderLabelType.TARGET:
                            return 3;
                        default:
                            return 99;
                    }
                }
            }
        }

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = "Herramienta para visualizar tu riesgo y ganancias en tiempo real directamente en el gráfico y tomar decisiones más precisas en cada trade. Powered by GarleVik.";
                Name = "BELVADEX Order Line Pro";
                // OnEachTick makes OnBarUpdate run on every tick, which is what drives the live
                // repaint while Chart Trader is visible.
                Calculate = Calculate.OnEachTick;
                IsOverlay = true;
                DisplayInDataBox = false;
                DrawOnPricePanel = true;
                IsSuspendedWhileInactive = true;
                SerialKey = string.Empty;

                ShadeZones = true;

                ShowRRLevels = true;
                HideRRLabel = false;
                UseLiveRR = true;
                FixInitialRiskForRR = true;
                MaxRRLevelsToShow = 5;
                RRLevelLineBrush = Brushes.White;
                RRLevelLineWidth = 1;
                RRLevelLineStyle = DashStyleHelper.Solid;
                UseFixedShadedZoneWidth = true;
                ShadedZoneWidth = 250;
                ShadedZoneXOffset = 500;

                ProfitZoneBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 0, 128, 0));
                LossZoneBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 139, 0, 0));

                DisplayTicks = false;
                DisplayCurrency = true;
                DisplayPoints = false;
                DisplayPercentage = false;
                MergeProximityTicks = 10;
                StopTargetGapWidth = 300;
                EntryGapWidth = 300;
                FontSize = 13;
                Separator = " ● ";
                EndSeparator = " | ";

                TextBrush = Brushes.White;
                OutlineBrush = Brushes.AliceBlue;
                StopFillBrush = Brushes.Maroon;
                TargetFillBrush = Brushes.DarkGreen;
                EntryFillProfitBrush = Brushes.DarkGreen;
                EntryFillLossBrush = Brushes.Maroon;
                EntryFillBreakevenBrush = Brushes.Gray;

                UseCustomDrawdown = true;
                CustomDrawdownValue = 1500.0;
                EntryFillLiquidationBrush = Brushes.DarkRed;
            }
            else if (State == State.Configure)
            {
                // Reset before validation so that a failed check leaves every handler and OnRender
                // disabled for this run.
                licenseOk = false;

                string licenseError;
                // On failure the returned error text is drawn centered on the chart and no
                // subscription state is prepared.
                if (!LicenseService.ValidateNow(SerialKey, "YJOrderLinePro", out licenseError))
                {
                    Draw.TextFixed(this, "LIC_FAIL", licenseError, TextPosition.Center);
                    return;
                }

                licenseOk = true;
                // Clears subscription flags so the Realtime hook starts from a known state.
                areAccountEventsSubscribed = false;
                isChartTraderSubscriptionActive = false;
            }
            else if (State == State.Realtime)
            {
                if (!licenseOk) return;

                if (ChartControl != null)
                {
                    // Finding the chart window and attaching to Chart Trader touches WPF elements,
                    // so the work is queued onto the chart's UI thread.
                    ChartControl.Dispatcher.InvokeAsync(SubscribeToChartTraderVisibility);
                }
            }
            else if (State == State.Terminated)
            {
                // Detach from all events before freeing device and text resources so no handler
                // tries to repaint with disposed objects.
                UnsubscribeFromAccountEvents();
                UnsubscribeFromChartTraderVisibility();
                DisposeDxResources();
                DisposeTextResources();
            }
        }

        /// <summary>
        /// Brushes and text formats are tied to the old render target; disposing and nulling them
        /// makes EnsureDxResources and EnsureTextResources rebuild on the next render. The stroke
        /// is rebound in EnsureRrStroke on every render.
        /// </summary>
        public override void OnRenderTargetChanged()
        {
            DisposeDxResources();
            DisposeTextResources();
            base.OnRenderTargetChanged();
        }

        protected override void OnBarUpdate()
        {
            string licenseError;
            // The refresh is only attempted while licensed; a failure disables drawing and shows
            // the message under its own tag so it does not collide with the Configure message.
            if (licenseOk && !LicenseService.TryRefreshIfDue(SerialKey, "YJOrderLinePro", out licenseError))
            {
                licenseOk = false;
                Draw.TextFixed(this, "LIC_FAIL_RUNTIME", licenseError, TextPosition.Center);
            }

            if (!licenseOk) return;
            // Repaints only while the panel is visible, since OnRender draws nothing otherwise.
            if (isChartTraderVisible)
            {
                ForceRefresh();
            }
        }

        /// <summary>
        /// Subscribed on every account, so updates are filtered to orders on this chart's
        /// instrument before repainting.
        /// </summary>
        private void OnOrderUpdate(object sender, OrderEventArgs e)
        {
            if (!licenseOk || State == State.Terminated) return;
            if (e.Order != null && e.Order.Instrument != null && e.Order.Instrument == Instrument)
            {
                ForceRefresh();
            }
        }

        /// <summary>
        /// Only cash balance and realized P/L changes trigger a repaint; realized P/L feeds the
        /// liquidation estimate.
        /// </summary>
        private void OnAccountItemUpdate(object sender, AccountItemEventArgs e)
        {
            if (!licenseOk || State == State.Terminated) return;
            if (e.AccountItem == AccountItem.TotalCashBalance || e.AccountItem == AccountItem.RealizedProfitLoss)
            {
                ForceRefresh();
            }
        }

        /// <summary>
        /// Reached both from the real IsVisibleChanged event and from the synthetic call in
        /// SubscribeToChartTraderVisibility. Account events are subscribed once the panel shows and
        /// stay subscribed when it hides; the visibility flag alone stops drawing.
        /// </summary>
        private void OnChartTraderVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!licenseOk || State == State.Terminated) return;
            isChartTraderVisible = (bool)e.NewValue;
            if (isChartTraderVisible)
            {
                SubscribeToAccountEvents();
            }
            RefreshSelectedAccountReference();
            ForceRefresh();
        }

        /// <summary>
        /// Runs on every repaint and does all overlay work: position tracking, stop and target
        /// selection, risk and R:R, zones, R lines and labels. Any exception is printed and the
        /// frame is abandoned.
        /// </summary>
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            if (!licenseOk) return;
            if (chartControl == null || chartScale == null || RenderTarget == null) return;
            // Nothing is drawn on historical processing, while Chart Trader is hidden, or before a
            // second bar exists.
            if (State < State.Realtime || !isChartTraderVisible || CurrentBar < 1) return;

            try
            {
                EnsureDxResources();
                EnsureTextResources();
                EnsureRrStroke();

                // The account comes from Chart Trader's selector each frame, so switching accounts
                // switches the overlay immediately; no selection means nothing is drawn.
                Account currentAccount = RefreshSelectedAccountReference();
                if (currentAccount == null) return;
                // Takes the first non-flat position on this instrument in the selected account.
                Position position = currentAccount.Positions.FirstOrDefault(p => p.Instrument == Instrument && p.MarketPosition != MarketPosition.Flat);
                string positionKey = currentAccount.Name + "_" + Instrument.FullName;

                MarketPosition prevState;
                if (!lastPositionStates.TryGetValue(positionKey, out prevState))
                {
                    prevState = MarketPosition.Flat;
                }

                // A key seen flat last frame and open now marks a new entry at the current bar;
                // open last frame and flat now clears that position's stored risk and entry bar,
                // so the next trade captures fresh values.
                if (position != null && prevState == MarketPosition.Flat)
                {
                    entryBarIndexes[positionKey] = CurrentBar;
                }
                else if (position == null && prevState != MarketPosition.Flat)
                {
                    initialRiskDistances.Remove(positionKey);
                    entryBarIndexes.Remove(positionKey);
                }
                // Stored after the transition checks so the next frame compares against this
                // frame's state.
                lastPositionStates[positionKey] = position?.MarketPosition ?? MarketPosition.Flat;

                if (position == null) return;

                // Only Accepted, Submitted and Working orders count as working, so orders in other
                // states are neither labelled nor used for stop or target selection.
                var workingOrders = currentAccount.Orders
                    .Where(o => o.Instrument == Instrument &&
                               (o.OrderState == OrderState.Accepted || o.OrderState == OrderState.Submitted ||
                                o.OrderState == OrderState.Working))
                    .ToList();

                Order stopOrder = null;
                Order targetOrder = null;

                // Only orders on the opposite side of the position qualify: sell orders for a
                // long, buy orders for a short. The first stop-type order at or on the loss side
                // of entry becomes the stop. The first target-type order at or on the profit side
                // becomes the target. Example: long at 100 with a sell stop at 98 and a sell limit
                // at 104 gives stop 98 and target 104. A sell stop trailed to 101 is not taken as
                // the stop.
                for (int i = 0; i < workingOrders.Count; i++)
                {
                    var order = workingOrders[i];
                    if ((position.MarketPosition == MarketPosition.Long && !order.IsLong) ||
                        (position.MarketPosition == MarketPosition.Short && !order.IsShort))
                    {
                        if (stopOrder == null && StopOrderTypes.Contains(order.OrderType))
                        {
                            if (position.MarketPosition == MarketPosition.Long && order.StopPrice <= position.AveragePrice ||
                                position.MarketPosition == MarketPosition.Short && order.StopPrice >= position.AveragePrice)
                            {
                                stopOrder = order;
                                // Skips the target check for an order already chosen as the stop.
                                continue;
                            }
                        }

                        if (targetOrder == null && TargetOrderTypes.Contains(order.OrderType))
                        {
                            if (position.MarketPosition == MarketPosition.Long && GetOrderPrice(order) >= position.AveragePrice ||
                                position.MarketPosition == MarketPosition.Short && GetOrderPrice(order) <= position.AveragePrice)
                            {
                                targetOrder = order;
                            }
                        }
                    }

                    // Stops scanning once both roles are filled, so later qualifying orders are
                    // ignored.
                    if (stopOrder != null && targetOrder != null) break;
                }

                // Captured at the first frame where a stop exists; until then the check repeats
                // each frame and risk stays 0.
                if (FixInitialRiskForRR && !initialRiskDistances.ContainsKey(positionKey))
                {
                    if (stopOrder != null)
                    {
                        initialRiskDistances[positionKey] = Math.Abs(position.AveragePrice - stopOrder.StopPrice);
                    }
                }

                // A short would be closed by buying at the ask and a long by selling at the bid;
                // both fall back to the last close when quotes are unavailable.
                double currentPrice = position.MarketPosition == MarketPosition.Short ? SafeGetCurrentAsk() : SafeGetCurrentBid();

                // Zones need the entry bar, which is recorded only when the position was seen
                // opening while this indicator was rendering.
                if (ShadeZones && entryBarIndexes.ContainsKey(positionKey))
                {
                    RenderShadedZones(chartControl, chartScale, position, entryBarIndexes[positionKey], stopOrder, targetOrder);
                }

                // Risk is the fixed initial distance when stored, otherwise the live entry-to-stop
                // distance, otherwise 0, which leaves the R:R text as "R:R ---".
                double riskDistance = 0;
                if (FixInitialRiskForRR && initialRiskDistances.ContainsKey(positionKey))
                {
                    riskDistance = initialRiskDistances[positionKey];
                }
                else if (stopOrder != null)
                {
                    riskDistance = Math.Abs(position.AveragePrice - stopOrder.StopPrice);
                }

                double rrRatio = 0;
                string rrText = "R:R ---";

                // Guards the divisions below against a zero risk, e.g. a stop moved exactly to
                // entry with FixInitialRiskForRR off.
                if (riskDistance > 1e-9)
                {
                    // Target distance over risk: entry 100, stop 98, target 105 gives 5 / 2 =
                    // 2.50.
                    if (targetOrder != null)
                    {
                        rrRatio = Math.Abs(GetOrderPrice(targetOrder) - position.AveragePrice) / riskDistance;
                    }

                    if (!UseLiveRR)
                    {
                        if (targetOrder != null)
                        {
                            rrText = string.Format(UsCulture, "R:R {0:F2}", rrRatio);
                        }
                    }
                    else
                    {
                        // Uses the absolute distance, so price 101 or 99 against entry 100 with
                        // risk 2 both show "Live R:R 0.50".
                        double currentRewardDistance = Math.Abs(currentPrice - position.AveragePrice);
                        double liveRR = currentRewardDistance / riskDistance;
                        rrText = string.Format(UsCulture, "Live R:R {0:F2}", liveRR);
                    }

                    // R lines use the target-based ratio even in live mode and are skipped unless
                    // the target is at least 1R away.
                    if (ShowRRLevels && rrRatio >= 1.0 && targetOrder != null && entryBarIndexes.ContainsKey(positionKey))
                    {
                        RenderRrLevels(chartControl, chartScale, position, entryBarIndexes[positionKey], riskDistance, rrRatio);
                    }
                }

                List<RenderInfo> allLabels = new List<RenderInfo>(8);
                // Unrealized P/L at the same bid/ask used for live R:R; a band of plus or minus
                // 0.0001 counts as breakeven and picks the grey fill.
                double unrealizedPnl = position.GetUnrealizedProfitLoss(PerformanceUnit.Currency, currentPrice);
                RenderLabelType entryType = unrealizedPnl > 0.0001 ? RenderLabelType.ENTRY_PROFIT : (unrealizedPnl < -0.0001 ? RenderLabelType.ENTRY_LOSS : RenderLabelType.ENTRY_BREAKEVEN);

                // Hiding the R:R label also removes the only Priority 1 label, so
                // RenderMergedLabels then does no merging.
                if (!HideRRLabel)
                {
                    allLabels.Add(new RenderInfo { LabelType = entryType, Text = rrText, Price = position.AveragePrice });
                }

                AddLiquidationLabel(allLabels, currentAccount, position);
                AddOrderLabels(allLabels, currentAccount, position, workingOrders);

                RenderMergedLabels(chartScale, chartControl, allLabels);
            }
            catch (Exception ex)
            {
                Print("YJOrderLinePro" + ex.Message);
            }
        }

        /// <summary>
        /// Compares each WPF brush by reference with the one last converted; any difference
        /// rebuilds all ten Direct2D brushes, not just the changed one.
        /// </summary>
        private void EnsureDxResources()
        {
            if (borderBrushDx == null || lastOutlineBrush != OutlineBrush || lastStopFillBrush != StopFillBrush ||
                lastTargetFillBrush != TargetFillBrush || lastTextBrush != TextBrush ||
                lastEntryProfitBrush != EntryFillProfitBrush || lastEntryLossBrush != EntryFillLossBrush ||
                lastEntryBreakevenBrush != EntryFillBreakevenBrush || lastLiquidationBrush != EntryFillLiquidationBrush ||
                lastProfitZoneBrush != ProfitZoneBrush || lastLossZoneBrush != LossZoneBrush)
            {
                // Releases the previous brushes before creating replacements so device resources
                // do not accumulate.
                DisposeDxResources();

                borderBrushDx = OutlineBrush.ToDxBrush(RenderTarget);
                stopBrushDx = StopFillBrush.ToDxBrush(RenderTarget);
                targetBrushDx = TargetFillBrush.ToDxBrush(RenderTarget);
                textBrushDx = TextBrush.ToDxBrush(RenderTarget);
                entryProfitBrushDx = EntryFillProfitBrush.ToDxBrush(RenderTarget);
                entryLossBrushDx = EntryFillLossBrush.ToDxBrush(RenderTarget);
                entryBreakevenBrushDx = EntryFillBreakevenBrush.ToDxBrush(RenderTarget);
                liquidationBrushDx = EntryFillLiquidationBrush.ToDxBrush(RenderTarget); 
                profitZoneBrushDx = ProfitZoneBrush.ToDxBrush(RenderTarget);
                lossZoneBrushDx = LossZoneBrush.ToDxBrush(RenderTarget);

                lastOutlineBrush = OutlineBrush;
                lastStopFillBrush = StopFillBrush;
                lastTargetFillBrush = TargetFillBrush;
                lastTextBrush = TextBrush;
                lastEntryProfitBrush = EntryFillProfitBrush;
                lastEntryLossBrush = EntryFillLossBrush;
                lastEntryBreakevenBrush = EntryFillBreakevenBrush;
                lastLiquidationBrush = EntryFillLiquidationBrush;
                lastProfitZoneBrush = ProfitZoneBrush;
                lastLossZoneBrush = LossZoneBrush;
            }
        }

        /// <summary>
        /// The family, bold and italic come from the chart's label font, with "Segoe UI" when there
        /// is no ChartControl; the size comes from FontSize. A change in any of these rebuilds both
        /// formats.
        /// </summary>
        private void EnsureTextResources()
        {
            string resolvedFontFamily = ChartControl != null ? ChartControl.Properties.LabelFont.Family.Source : "Segoe UI";
            bool resolvedFontBold = ChartControl != null && ChartControl.Properties.LabelFont.Bold;
            bool resolvedFontItalic = ChartControl != null && ChartControl.Properties.LabelFont.Italic;

            if (labelTextFormatDx == null || cachedFontSize != FontSize || !string.Equals(cachedFontFamily, resolvedFontFamily, StringComparison.Ordinal) ||
                cachedFontBold != resolvedFontBold || cachedFontItalic != resolvedFontItalic)
            {
                DisposeTextResources();

                customFont = new SimpleFont(resolvedFontFamily, FontSize) { Bold = resolvedFontBold, Italic = resolvedFontItalic };
                labelTextFormatDx = customFont.ToDirectWriteTextFormat();

                // R-line labels are two points smaller with a floor of 8: FontSize 13 gives 11,
                // and FontSize 10 or less gives 8.
                SimpleFont rrFont = new SimpleFont(resolvedFontFamily, (FontSize > 10 ? FontSize - 2 : 8)) { Bold = resolvedFontBold, Italic = resolvedFontItalic };
                rrLabelTextFormatDx = rrFont.ToDirectWriteTextFormat();

                cachedFontSize = FontSize;
                cachedFontFamily = resolvedFontFamily;
                cachedFontBold = resolvedFontBold;
                cachedFontItalic = resolvedFontItalic;
            }
        }

        /// <summary>
        /// Rebuilds the stroke only when brush, width or style changed, but rebinds it to the
        /// current RenderTarget on every call so it stays valid after a render target change.
        /// </summary>
        private void EnsureRrStroke()
        {
            if (rrLineStrokeCache == null || lastRrLineBrushCache != RRLevelLineBrush || lastRrLineWidthCache != RRLevelLineWidth || lastRrLineStyleCache != RRLevelLineStyle)
            {
                rrLineStrokeCache = new Stroke(RRLevelLineBrush, RRLevelLineStyle, RRLevelLineWidth);
                rrLineStrokeCache.RenderTarget = RenderTarget;
                lastRrLineBrushCache = RRLevelLineBrush;
                lastRrLineWidthCache = RRLevelLineWidth;
                lastRrLineStyleCache = RRLevelLineStyle;
            }
            else
            {
                rrLineStrokeCache.RenderTarget = RenderTarget;
            }
        }

        /// <summary>
        /// Fills a loss rectangle between the entry and stop y values and a profit rectangle
        /// between the entry and target y values. Min and Abs make both work for long and short,
        /// since screen y grows downward.
        /// </summary>
        private void RenderShadedZones(ChartControl chartControl, ChartScale chartScale, Position position, int entryBar, Order stopOrder, Order targetOrder)
        {
            float xStart;
            float zoneWidth;
            if (!TryGetZoneGeometry(chartControl, entryBar, out xStart, out zoneWidth)) return;
            var yEntry = chartScale.GetYByValue(position.AveragePrice);

            if (stopOrder != null)
            {
                var yStop = chartScale.GetYByValue(stopOrder.StopPrice);
                RectangleF rectLoss = new RectangleF(xStart, Math.Min(yEntry, yStop), zoneWidth, Math.Abs(yEntry - yStop));
                RenderTarget.FillRectangle(rectLoss, lossZoneBrushDx);
            }

            if (targetOrder != null)
            {
                var yTarget = chartScale.GetYByValue(GetOrderPrice(targetOrder));
                RectangleF rectProfit = new RectangleF(xStart, Math.Min(yEntry, yTarget), zoneWidth, Math.Abs(yEntry - yTarget));
                RenderTarget.FillRectangle(rectProfit, profitZoneBrushDx);
            }
        }

        /// <summary>
        /// Draws one horizontal line per whole R above entry for longs (below for shorts), each
        /// tagged "1R", "2R" and so on. Example: long at 100, risk 2, rrRatio 2.5, max 5 gives
        /// floor 2, so lines at 102 and 104.
        /// </summary>
        private void RenderRrLevels(ChartControl chartControl, ChartScale chartScale, Position position, int entryBar, double riskDistance, double rrRatio)
        {
            float xStart;
            float zoneWidth;
            if (!TryGetZoneGeometry(chartControl, entryBar, out xStart, out zoneWidth)) return;
            double chartRightMost = ChartPanel.X + ChartPanel.W;
            // In fixed-width mode the zone start can sit at or past the right edge; nothing is
            // drawn then.
            if (xStart >= chartRightMost) return;

            int maxLevelsToDraw = Math.Min(MaxRRLevelsToShow, (int)Math.Floor(rrRatio));

            for (int i = 1; i <= maxLevelsToDraw; i++)
            {
                double rrLevelPrice = (position.MarketPosition == MarketPosition.Long)
                    ? (position.AveragePrice + riskDistance * i)
                    : (position.AveragePrice - riskDistance * i);

                var yPos = chartScale.GetYByValue(rrLevelPrice);

                RenderTarget.DrawLine(new Vector2(xStart, yPos), new Vector2(xStart + zoneWidth, yPos), rrLineStrokeCache.BrushDX, rrLineStrokeCache.Width, rrLineStrokeCache.StrokeStyle);
                string label = i.ToString(UsCulture) + "R";
                // A small layout box, 100 px wide, holds the tag; it is disposed after each draw
                // and placed 5 px in and just above its line.
                using (TextLayout text = new TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, label, rrLabelTextFormatDx, 100, rrLabelTextFormatDx.FontSize + 2))
                {
                    RenderTarget.DrawTextLayout(new Vector2(xStart + 5, yPos - text.Metrics.Height - 2), text, rrLineStrokeCache.BrushDX);
                }
            }
        }

        /// <summary>
        /// Estimates the price at which the position's loss would use up the drawdown budget plus
        /// realized P/L. Example: budget 1500, realized -300 leaves 1200; 2 contracts at point
        /// value 50 give 1200 / 100 = 12 points, so a long at 4000 shows 3988.
        /// </summary>
        private void AddLiquidationLabel(List<RenderInfo> allLabels, Account currentAccount, Position position)
        {
            try
            {
                double drawdown;
                if (UseCustomDrawdown)
                {
                    drawdown = CustomDrawdownValue;
                }
                else
                {
                    // Without a custom drawdown the budget is the account's USD cash value, or 0
                    // when that item is unavailable, which suppresses the label.
                    drawdown = currentAccount?.GetAccountItem(AccountItem.CashValue, Currency.UsDollar)?.Value ?? 0;
                }

                var pointValue = Instrument.MasterInstrument.PointValue;
                var qty = Math.Max(1, position.Quantity);
                if (drawdown <= 0 || pointValue <= 0 || qty <= 0) return;

                double pnl = currentAccount?.GetAccountItem(AccountItem.RealizedProfitLoss, Currency.UsDollar)?.Value ?? 0;
                var available = drawdown + pnl;
                // A budget already consumed by realized losses produces no label.
                if (available <= 0) return;

                var perUnit = available / (qty * pointValue);
                var liq = position.MarketPosition == MarketPosition.Long ? position.AveragePrice - perUnit : position.AveragePrice + perUnit;
                // The text shows the price to two decimals, the configured separator and the
                // budget as en-US currency.
                allLabels.Add(new RenderInfo { LabelType = RenderLabelType.LIQUIDATION, Text = string.Format(UsCulture, "Liquidación @ {0:F2}{1}DD {2}", liq, Separator, drawdown.ToString("C", UsCulture)), Price = liq });
            }
            catch { }
        }

        /// <summary>
        /// Groups opposite-side orders by their trigger price and emits one label per price, using
        /// the first order's type and the summed quantity. Prices resolving to 0 are dropped, which
        /// removes order types GetOrderPrice does not recognise.
        /// </summary>
        private void AddOrderLabels(List<RenderInfo> allLabels, Account currentAccount, Position position, List<Order> workingOrders)
        {
            var groupedProtectionOrders = workingOrders
                .Where(o => (position.MarketPosition == MarketPosition.Long && !o.IsLong) || (position.MarketPosition == MarketPosition.Short && !o.IsShort))
                .GroupBy(GetOrderPrice)
                .Where(g => Math.Abs(g.Key) > double.Epsilon);

            foreach (var group in groupedProtectionOrders)
            {
                var orderDetail = group.First();
                var labelType = GetOrderLabelType(orderDetail.OrderType);
                if (labelType == null) continue;

                var totalQty = group.Sum(o => o.Quantity);
                var orderPrice = group.Key;
                // Signed points from entry to the order, positive when filling there would be a
                // profit: long at 100 with a stop at 98 gives -2.
                var pnl = position.MarketPosition == MarketPosition.Long ? orderPrice - position.AveragePrice : position.AveragePrice - orderPrice;

                StringBuilder sb = new StringBuilder(64);
                string typeName = StopOrderTypes.Contains(orderDetail.OrderType) ? "Stop" : (TargetOrderTypes.Contains(orderDetail.OrderType) ? "Profit" : orderDetail.OrderType.ToString());
                sb.Append(typeName).Append(" (").Append(totalQty).Append(")");
                // Records where the metrics begin so EndSeparator is appended only when at least
                // one metric was added.
                int contentStart = sb.Length;

                if (DisplayTicks)
                {
                    // Rounded ticks with an explicit sign: -2 points at a 0.25 tick size gives
                    // "-8".
                    sb.Append(" ").Append(Separator).Append(" ").Append(Math.Round(pnl / TickSize).ToString("+#;-#;0", UsCulture)).Append(" T");
                }
                if (DisplayPoints)
                {
                    sb.Append(" ").Append(Separator).Append(" ").Append(pnl.ToString("N", UsCulture)).Append(" Pts");
                }
                if (DisplayCurrency)
                {
                    // Money at the order price is points times point value times total quantity:
                    // -2 * 50 * 2 = -200, formatted as en-US currency.
                    sb.Append(" ").Append(Separator).Append(" ").Append((pnl * Instrument.MasterInstrument.PointValue * totalQty).ToString("C", UsCulture));
                }
                if (DisplayPercentage)
                {
                    // Percentage is relative to the account's USD cash value and is omitted when
                    // that is 0 or unavailable.
                    double accountSize = currentAccount.GetAccountItem(AccountItem.CashValue, Currency.UsDollar)?.Value ?? 0;
                    if (accountSize > 0)
                    {
                        double percentage = (pnl * Instrument.MasterInstrument.PointValue * totalQty / accountSize) * 100;
                        sb.Append(" ").Append(Separator).Append(" ").Append(percentage.ToString("F2", UsCulture)).Append("%");
                    }
                }

                if (sb.Length > contentStart)
                {
                    sb.Append(" ").Append(EndSeparator);
                }

                allLabels.Add(new RenderInfo { LabelType = labelType.Value, Text = sb.ToString(), Price = orderPrice });
            }
        }

        /// <summary>
        /// Labels are keyed by exact price, so only the first label at any price is kept. When an
        /// entry label exists, labels within the merge distance are folded into it as their type
        /// name, in priority order. Example: entry at 100, threshold 2.5, stop at 99.5 yields entry
        /// text such as "Live R:R 0.40 ● STOP".
        /// </summary>
        private void RenderMergedLabels(ChartScale chartScale, ChartControl chartControl, List<RenderInfo> allLabels)
        {
            if (allLabels == null || allLabels.Count == 0) return;

            var finalLabelsToRender = new Dictionary<double, RenderInfo>();
            // The entry label is the only Priority 1 label and is absent when HideRRLabel is on.
            RenderInfo entryLabel = allLabels.FirstOrDefault(l => l.Priority == 1);

            if (entryLabel != null)
            {
                foreach (var label in allLabels.Where(l => l.Priority > 1 && Math.Abs(l.Price - entryLabel.Price) > MergeProximityTicks * TickSize))
                {
                    if (!finalLabelsToRender.ContainsKey(label.Price)) finalLabelsToRender[label.Price] = label;
                }

                var mergedLabels = allLabels.Where(l => l.Priority > 1 && Math.Abs(l.Price - entryLabel.Price) <= MergeProximityTicks * TickSize).OrderBy(l => l.Priority).ToList();
                if (mergedLabels.Count > 0)
                {
                    StringBuilder sb = new StringBuilder(entryLabel.Text, entryLabel.Text.Length + mergedLabels.Count * 20);
                    foreach (var info in mergedLabels)
                    {
                        sb.Append(" ").Append(Separator).Append(" ").Append(info.LabelType);
                    }
                    entryLabel.Text = sb.ToString();
                }

                // Added last so it occupies the entry price's slot.
                finalLabelsToRender[entryLabel.Price] = entryLabel;
            }
            else
            {
                // Without an entry label there is no merging; at a shared price the liquidation
                // label wins because it is added before the order labels.
                foreach (var label in allLabels)
                {
                    if (!finalLabelsToRender.ContainsKey(label.Price)) finalLabelsToRender[label.Price] = label;
                }
            }

            if (finalLabelsToRender.Count == 0) return;

            float chartWidth = ChartPanel.W;
            float chartX = ChartPanel.X;
            float barMargin = 0f;
            try
            {
                // Chart Trader's order display bar length is read as a percentage of panel width
                // and reserved on the right; any failure leaves the margin at 0.
                if (chartControl.OwnerChart != null && chartControl.OwnerChart.ChartTrader != null)
                    barMargin = chartControl.OwnerChart.ChartTrader.Properties.OrderDisplayBarLength;
            }
            catch { }

            foreach (var priceEntry in finalLabelsToRender)
            {
                var info = priceEntry.Value;
                using (TextLayout textLayout = new TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, info.Text, labelTextFormatDx, chartWidth, labelTextFormatDx.FontSize + 4))
                {
                    var verticalPixel = chartScale.GetYByValue(priceEntry.Key);
                    float labelHeight = textLayout.Metrics.Height + 6;
                    float labelWidth = textLayout.Metrics.Width + 8;
                    int gapWidth = info.Priority == 1 ? EntryGapWidth : StopTargetGapWidth;
                    // Right-aligns the label before the order bar area: panel X 0, W 1200, 10 %
                    // margin, label 150 px wide and gap 300 put its left edge at 1200 - 120 - 150
                    // - 300 = 630.
                    float orderStartX = chartX + chartWidth - chartWidth * (barMargin / 100f) - labelWidth - gapWidth;
                    RectangleF labelRect = new RectangleF(orderStartX, verticalPixel - labelHeight / 2, labelWidth, labelHeight);

                    SharpDX.Direct2D1.Brush fillBrushDx;
                    switch (info.LabelType)
                    {
                        case RenderLabelType.STOP: fillBrushDx = stopBrushDx; break;
                        case RenderLabelType.TARGET: fillBrushDx = targetBrushDx; break;
                        case RenderLabelType.ENTRY_PROFIT: fillBrushDx = entryProfitBrushDx; break;
                        case RenderLabelType.ENTRY_LOSS: fillBrushDx = entryLossBrushDx; break;
                        case RenderLabelType.ENTRY_BREAKEVEN: fillBrushDx = entryBreakevenBrushDx; break;
                        case RenderLabelType.LIQUIDATION: fillBrushDx = liquidationBrushDx; break;
                        default: fillBrushDx = borderBrushDx; break;
                    }

                    RenderTarget.FillRectangle(labelRect, fillBrushDx);
                    RenderTarget.DrawRectangle(labelRect, borderBrushDx, 1);
                    RenderTarget.DrawTextLayout(new Vector2(orderStartX + 4, verticalPixel - textLayout.Metrics.Height / 2), textLayout, textBrushDx, DrawTextOptions.NoSnap);
                    // Leader line from the label's right edge to the panel's right edge at the
                    // label's price.
                    RenderTarget.DrawLine(new Vector2(labelRect.Right, verticalPixel), new Vector2(chartX + chartWidth, verticalPixel), borderBrushDx);
                }
            }
        }

        /// <summary>
        /// Fixed mode places the zone back from the right edge. If it would start left of the panel
        /// it is clamped to the left edge and shrunk to keep the offset: W 600, width 250, offset
        /// 500 gives start 0 and width 100. Otherwise the zone runs from the entry bar's x, clamped
        /// to the left edge, to the right edge. A width of 0.5 px or less returns false.
        /// </summary>
        private bool TryGetZoneGeometry(ChartControl chartControl, int entryBar, out float xStart, out float zoneWidth)
        {
            float chartLeftMost = ChartPanel.X;
            float panelWidth = ChartPanel.W;
            float chartRightMost = chartLeftMost + panelWidth;

            if (UseFixedShadedZoneWidth)
            {
                xStart = chartRightMost - ShadedZoneWidth - ShadedZoneXOffset;
                zoneWidth = ShadedZoneWidth;
                if (xStart < chartLeftMost)
                {
                    xStart = chartLeftMost;
                    zoneWidth = Math.Max(0, chartRightMost - xStart - ShadedZoneXOffset);
                }
            }
            else
            {
                xStart = Math.Max(chartLeftMost, chartControl.GetXByBarIndex(ChartBars, entryBar));
                zoneWidth = Math.Max(0, chartRightMost - xStart);
            }

            return zoneWidth > 0.5f;
        }

        /// <summary>
        /// Nulling after disposal lets this run repeatedly without disposing twice and makes
        /// EnsureDxResources' null check trigger a rebuild.
        /// </summary>
        private void DisposeDxResources()
        {
            borderBrushDx?.Dispose();
            stopBrushDx?.Dispose();
            targetBrushDx?.Dispose();
            textBrushDx?.Dispose();
            entryProfitBrushDx?.Dispose();
            entryLossBrushDx?.Dispose();
            entryBreakevenBrushDx?.Dispose();
            liquidationBrushDx?.Dispose();
            profitZoneBrushDx?.Dispose();
            lossZoneBrushDx?.Dispose();

            borderBrushDx = null;
            stopBrushDx = null;
            targetBrushDx = null;
            textBrushDx = null;
            entryProfitBrushDx = null;
            entryLossBrushDx = null;
            entryBreakevenBrushDx = null;
            liquidationBrushDx = null;
            profitZoneBrushDx = null;
            lossZoneBrushDx = null;
        }

        /// <summary>
        /// Resetting the cache keys along with the formats forces EnsureTextResources to rebuild on
        /// its next call.
        /// </summary>
        private void DisposeTextResources()
        {
            labelTextFormatDx?.Dispose();
            rrLabelTextFormatDx?.Dispose();
            labelTextFormatDx = null;
            rrLabelTextFormatDx = null;
            customFont = null;
            cachedFontSize = -1;
            cachedFontFamily = string.Empty;
            cachedFontBold = false;
            cachedFontItalic = false;
        }

        /// <summary>
        /// Returns the price that triggers the order, or 0 for null or unrecognised types; callers
        /// treat 0 as "no price".
        /// </summary>
        private double GetOrderPrice(Order order)
        {
            if (order == null) return 0;
            if (StopOrderTypes.Contains(order.OrderType)) return order.StopPrice;
            // A market-if-touched order is triggered at its stop price.
            if (TargetOrderTypes.Contains(order.OrderType)) return order.OrderType == OrderType.MIT ? order.StopPrice : order.LimitPrice;
            return 0;
        }

        private RenderLabelType? GetOrderLabelType(OrderType orderType)
        {
            if (StopOrderTypes.Contains(orderType)) return RenderLabelType.STOP;
            if (TargetOrderTypes.Contains(orderType)) return RenderLabelType.TARGET;
            return null;
        }

        /// <summary>
        /// Attaches to every account present in Account.All at this moment; the flag prevents a
        /// second set of handlers when visibility toggles again.
        /// </summary>
        private void SubscribeToAccountEvents()
        {
            if (!licenseOk || areAccountEventsSubscribed || State == State.Terminated) return;
            foreach (Account acc in Account.All)
            {
                acc.OrderUpdate += OnOrderUpdate;
                acc.AccountItemUpdate += OnAccountItemUpdate;
            }
            areAccountEventsSubscribed = true;
        }

        /// <summary>
        /// Walks Account.All again to detach the same handlers.
        /// </summary>
        private void UnsubscribeFromAccountEvents()
        {
            if (!areAccountEventsSubscribed) return;
            foreach (Account acc in Account.All)
            {
                acc.OrderUpdate -= OnOrderUpdate;
                acc.AccountItemUpdate -= OnAccountItemUpdate;
            }
            areAccountEventsSubscribed = false;
        }

        /// <summary>
        /// Runs on the UI thread. It locates the chart window and its account selector by element
        /// name, then attaches to Chart Trader visibility. A synthetic change event with the
        /// opposite old value is fired so the current state goes through the same path as a real
        /// change.
        /// </summary>
        private void SubscribeToChartTraderVisibility()
        {
            if (!licenseOk || isChartTraderSubscriptionActive || ChartControl == null || State == State.Terminated) return;
            chartWindow = Window.GetWindow(ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart;
            if (chartWindow == null) return;

            accountSelector = chartWindow.FindFirst("ChartTraderControlAccountSelector") as AccountSelector;
            chartWindow.ChartTrader.IsVisibleChanged += OnChartTraderVisibilityChanged;
            isChartTraderSubscriptionActive = true;
            isChartTraderVisible = chartWindow.ChartTrader.IsVisible;
            OnChartTraderVisibilityChanged(null, new DependencyPropertyChangedEventArgs(UIElement.IsVisibleProperty, !isChartTraderVisible, isChartTraderVisible));
        }

        /// <summary>
        /// Does nothing unless the handler was attached; also drops the selector and account
        /// references.
        /// </summary>
        private void UnsubscribeFromChartTraderVisibility()
        {
            if (!isChartTraderSubscriptionActive || chartWindow == null) return;
            chartWindow.ChartTrader.IsVisibleChanged -= OnChartTraderVisibilityChanged;
            isChartTraderSubscriptionActive = false;
            accountSelector = null;
            cachedSelectedAccount = null;
        }

        /// <summary>
        /// Looks up the selector again if it was not found at subscription time, then returns its
        /// current selection, or null when there is no selector or no selection.
        /// </summary>
        private Account RefreshSelectedAccountReference()
        {
            if (accountSelector == null && chartWindow != null)
            {
                accountSelector = chartWindow.FindFirst("ChartTraderControlAccountSelector") as AccountSelector;
            }

            cachedSelectedAccount = accountSelector?.SelectedAccount;
            return cachedSelectedAccount;
        }

        /// <summary>
        /// Falls back to the last close when the bid cannot be read.
        /// </summary>
        private double SafeGetCurrentBid()
        {
            try { return GetCurrentBid(); }
            catch { return Close[0]; }
        }

        private double SafeGetCurrentAsk()
        {
            try { return GetCurrentAsk(); }
            catch { return Close[0]; }
        }

        private void ForceRefresh()
        {
            // Account and bar events arrive on other threads, so the repaint goes to the chart's thread.
            try { ChartControl?.Dispatcher.InvokeAsync(() => ChartControl?.InvalidateVisual()); }
            catch { }
        }
    }
}
