/*
 * Records closed trades from chosen trading accounts in an online journal by watching their
 * executions and sending each completed round trip to a web endpoint. The Configure state checks
 * the serial key. The Historical state resolves the chosen account names, seeds the tracked
 * positions from each account's open positions and subscribes to execution events. Each execution
 * updates a running position per account and instrument. When an execution reduces or reverses
 * that position, the handler builds a trade record and posts it as JSON on a background task. The
 * position map and the set of seen execution IDs are shared with the event handler, and syncRoot
 * guards both.
 */
namespace NinjaTrader.NinjaScript.Indicators.GarleVik
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;
    using NinjaTrader.Cbi;
    using NinjaTrader.NinjaScript;
    using NinjaTrader.NinjaScript.DrawingTools;

    public class YJTradingJournal : Indicator
    {
        /// <summary>
        /// Every trade record is sent by POST to this endpoint.
        /// </summary>
        private const string JOURNAL_API_URL = "https://www.garlevik.example/api/bitacora";
        /// <summary>
        /// The same limit in milliseconds applies to the overall request timeout and to stream
        /// reads and writes.
        /// </summary>
        private const int HTTP_TIMEOUT_MS = 8000;

        /// <summary>
        /// Guards positions and submittedExecutions. InitializeOpenPositions takes this lock before
        /// each account's Positions lock.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Keys are account name, a pipe, and the instrument's full name, compared
        /// case-insensitively.
        /// </summary>
        private readonly Dictionary<string, PositionState> positions = new Dictionary<string, PositionState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds account-and-execution keys already handled so a repeated event is ignored. Entries
        /// are never removed while the indicator runs.
        /// </summary>
        private readonly HashSet<string> submittedExecutions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled once in the Historical state. The handler uses it to filter events, and the
        /// Terminated state uses it to unsubscribe.
        /// </summary>
        private readonly List<Account> selectedAccounts = new List<Account>();
        private string machineId = string.Empty;
        /// <summary>
        /// When false, the Historical setup is skipped, so no events are ever subscribed.
        /// </summary>
        private bool licenseOk;

        [NinjaScriptProperty]
        [Display(Name = "Serial de Activación", GroupName = "01 Licencia", Order = 0)]
        public string SerialKey { get; set; }

        /// <summary>
        /// Blank account slots are ignored, names are trimmed, and names differing only in case
        /// count once.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Cuenta 1", GroupName = "02 Cuentas", Order = 0)]
        [TypeConverter(typeof(AccountNameConverter))]
        public string Account1 { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Cuenta 2", GroupName = "02 Cuentas", Order = 1)]
        [TypeConverter(typeof(AccountNameConverter))]
        public string Account2 { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Cuenta 3", GroupName = "02 Cuentas", Order = 2)]
        [TypeConverter(typeof(AccountNameConverter))]
        public string Account3 { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Cuenta 4", GroupName = "02 Cuentas", Order = 3)]
        [TypeConverter(typeof(AccountNameConverter))]
        public string Account4 { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Cuenta 5", GroupName = "02 Cuentas", Order = 4)]
        [TypeConverter(typeof(AccountNameConverter))]
        public string Account5 { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Cuenta 6", GroupName = "02 Cuentas", Order = 5)]
        [TypeConverter(typeof(AccountNameConverter))]
        public string Account6 { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Cuenta 7", GroupName = "02 Cuentas", Order = 6)]
        [TypeConverter(typeof(AccountNameConverter))]
        public string Account7 { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Cuenta 8", GroupName = "02 Cuentas", Order = 7)]
        [TypeConverter(typeof(AccountNameConverter))]
        public string Account8 { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Cuenta 9", GroupName = "02 Cuentas", Order = 8)]
        [TypeConverter(typeof(AccountNameConverter))]
        public string Account9 { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Cuenta 10", GroupName = "02 Cuentas", Order = 9)]
        [TypeConverter(typeof(AccountNameConverter))]
        public string Account10 { get; set; }

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "BELVADEX Trading Journal";
                Description = "Bitácora en línea que registra automáticamente operaciones cerradas en el portal de BELVADEX Traders Academy.";
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                DisplayInDataBox = false;
                IsSuspendedWhileInactive = false;

                SerialKey = string.Empty;
                Account1 = string.Empty;
                Account2 = string.Empty;
                Account3 = string.Empty;
                Account4 = string.Empty;
                Account5 = string.Empty;
                Account6 = string.Empty;
                Account7 = string.Empty;
                Account8 = string.Empty;
                Account9 = string.Empty;
                Account10 = string.Empty;
            }
            else if (State == State.Configure)
            {
                string reason;
                // On failure the returned reason is drawn on the chart and licenseOk stays false.
                licenseOk = LicenseService.ValidateNow(SerialKey, "YJTradingJournal", out reason);
                if (!licenseOk)
                    Draw.TextFixed(this, "YJ_JOURNAL_STATUS", reason, TextPosition.Center);
            }
            else if (State == State.Historical && licenseOk)
            {
                machineId = NormalizeId(GetMachineIdSafe());
                // For example, slots " Sim101", "sim101" and "" reduce to the single name
                // "Sim101".
                string[] requestedNames = new[] { Account1, Account2, Account3, Account4, Account5,
                    Account6, Account7, Account8, Account9, Account10 }
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Select(name => name.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                Account[] allAccounts;
                // Takes a snapshot of the global account list under its own lock so the filter
                // below works on a stable array.
                lock (Account.All)
                    allAccounts = Account.All.ToArray();

                selectedAccounts.AddRange(allAccounts
                    .Where(account => requestedNames.Contains(account.Name, StringComparer.OrdinalIgnoreCase)));

                // With no matching account there are no subscriptions, so the indicator only shows
                // this message.
                if (selectedAccounts.Count == 0)
                {
                    Draw.TextFixed(this, "YJ_JOURNAL_STATUS", "[BITÁCORA] Selecciona al menos una cuenta válida en las propiedades del indicador.", TextPosition.Center);
                    return;
                }

                // Clears any state left from an earlier run before seeding.
                lock (syncRoot)
                    positions.Clear();

                foreach (Account account in selectedAccounts)
                {
                    // Seeding comes before subscribing, so the first closing execution finds an
                    // existing average price to measure against.
                    InitializeOpenPositions(account);
                    account.ExecutionUpdate += OnExecutionUpdate;
                }

                Draw.TextFixed(this, "YJ_JOURNAL_STATUS",
                    "Bitácora en línea activa · " + selectedAccounts.Count + " cuenta(s)",
                    TextPosition.TopLeft);
            }
            else if (State == State.Terminated)
            {
                // Detaches the handler from every account subscribed in the Historical state.
                foreach (Account account in selectedAccounts)
                    account.ExecutionUpdate -= OnExecutionUpdate;

                selectedAccounts.Clear();
            }
        }

        /// <summary>
        /// All work is event-driven, so bar updates do nothing.
        /// </summary>
        protected override void OnBarUpdate() { }

        /// <summary>
        /// Copies each non-flat open position into the map. The real entry time and commission are
        /// unknown here, so the current time and zero commission are used.
        /// </summary>
        private void InitializeOpenPositions(Account account)
        {
            lock (syncRoot)
            lock (account.Positions)
            {
                foreach (Position position in account.Positions)
                {
                    if (position == null || position.Instrument == null ||
                        position.MarketPosition == MarketPosition.Flat || position.Quantity <= 0)
                        continue;

                    // Long positions are stored as positive quantities and short positions as
                    // negative ones.
                    int sign = position.MarketPosition == MarketPosition.Long ? 1 : -1;
                    positions[account.Name + "|" + position.Instrument.FullName] = new PositionState
                    {
                        SignedQuantity = sign * position.Quantity,
                        AveragePrice = position.AveragePrice,
                        OpenCommission = 0d,
                        EntryTime = DateTime.Now
                    };
                }
            }
        }

        /// <summary>
        /// Runs for every execution on the subscribed accounts. Any exception is printed rather
        /// than passed on to the caller.
        /// </summary>
        private void OnExecutionUpdate(object sender, ExecutionEventArgs e)
        {
            try
            {
                Execution execution = e.Execution;
                if (execution == null || execution.Instrument == null || execution.Quantity <= 0 ||
                    execution.Order == null)
                    return;

                // The sending account is preferred. The execution's own account is the fallback.
                Account account = sender as Account ?? execution.Account;
                if (account == null || !selectedAccounts.Contains(account))
                    return;

                // Without an execution ID, a substitute is built from the order ID and the
                // execution time to the millisecond.
                string executionId = string.IsNullOrWhiteSpace(execution.ExecutionId)
                    ? string.Format("{0}-{1:yyyyMMddHHmmssfff}", execution.OrderId, execution.Time)
                    : execution.ExecutionId;

                // Checking and adding happen under one lock, so two deliveries of the same
                // execution cannot both pass. The key is recorded before any processing.
                lock (syncRoot)
                {
                    string deduplicationKey = account.Name + "|" + executionId;
                    if (submittedExecutions.Contains(deduplicationKey))
                        return;
                    submittedExecutions.Add(deduplicationKey);
                }

                // Buys count as positive and sells as negative. Any other order action returns
                // zero and is dropped.
                int executionSign = SignedQuantity(execution.Order.OrderAction, execution.Quantity);
                if (executionSign == 0)
                    return;

                object payload = null;
                lock (syncRoot)
                {
                    string key = account.Name + "|" + execution.Instrument.FullName;
                    PositionState state;
                    if (!positions.TryGetValue(key, out state))
                    {
                        state = new PositionState();
                        positions[key] = state;
                    }

                    int before = state.SignedQuantity;
                    // An execution that starts from flat or matches the position's sign adds to
                    // the position. Any other execution closes part or all of it.
                    bool increasing = before == 0 || Math.Sign(before) == Math.Sign(executionSign);

                    if (increasing)
                    {
                        // Weighted average example: long 2 at 100, then buy 1 at 103, gives (200 +
                        // 103) / 3 = 101.
                        int total = Math.Abs(before) + Math.Abs(executionSign);
                        state.AveragePrice = total == 0 ? execution.Price
                            : (state.AveragePrice * Math.Abs(before) + execution.Price * Math.Abs(executionSign)) / total;
                        state.SignedQuantity = before + executionSign;
                        // Negative commissions are clamped to zero. Adding to a position never
                        // produces a trade record.
                        state.OpenCommission += Math.Max(0d, execution.Commission);
                        if (before == 0) state.EntryTime = execution.Time;
                        return;
                    }

                    // Commission is shared out by the closed quantity. Example: long 3 holding 6
                    // in commission, then sell 5 with a commission of 5. closedQty is 3, the open
                    // portion is 6 * 3 / 3 = 6 and the close portion is 5 * 3 / 5 = 3.
                    int closedQty = Math.Min(Math.Abs(before), Math.Abs(executionSign));
                    double openCommissionPortion = Math.Abs(before) == 0 ? 0d
                        : state.OpenCommission * closedQty / Math.Abs(before);
                    double closeCommissionPortion = Math.Abs(executionSign) == 0 ? 0d
                        : Math.Max(0d, execution.Commission) * closedQty / Math.Abs(executionSign);
                    double pointValue = execution.Instrument.MasterInstrument.PointValue;
                    // The sign of before turns the price move into profit for either side.
                    // Example: short 2 at 4000, bought back at 3990, with a point value of 50
                    // gives (3990 - 4000) * -1 * 2 * 50 = 1000. A rate of zero is treated as 1.
                    double grossPnL = (execution.Price - state.AveragePrice)
                        * Math.Sign(before) * closedQty * pointValue
                        * (execution.Rate == 0d ? 1d : execution.Rate);
                    double fee = openCommissionPortion + closeCommissionPortion;

                    // The payload is built before the state changes below, so entryPrice and
                    // entryTime still describe the position being closed.
                    payload = new
                    {
                        serialKey = (SerialKey ?? string.Empty).Trim(),
                        machineId = machineId,
                        trade = new
                        {
                            id = account.Name + "-" + executionId,
                            accountName = account.Name,
                            symbol = execution.Instrument.MasterInstrument.Name,
                            direction = before > 0 ? "long" : "short",
                            quantity = closedQty,
                            entryPrice = state.AveragePrice,
                            exitPrice = execution.Price,
                            pnl = Math.Round(grossPnL - openCommissionPortion - closeCommissionPortion, 2),
                            fee = Math.Round(fee, 2),
                            entryTime = ToUnixMillis(state.EntryTime),
                            exitTime = ToUnixMillis(execution.Time),
                            source = "ninjatrader"
                        }
                    };

                    // Only one of these can be positive: either part of the old position remains,
                    // or the execution went past flat and opened a new one.
                    int remainingClosed = Math.Abs(before) - closedQty;
                    int opened = Math.Abs(executionSign) - closedQty;
                    if (remainingClosed > 0)
                    {
                        state.SignedQuantity = Math.Sign(before) * remainingClosed;
                        state.OpenCommission = Math.Max(0d, state.OpenCommission - openCommissionPortion);
                    }
                    else if (opened > 0)
                    {
                        // Reversal example: long 2, then sell 5, closes 2 and opens short 3 at the
                        // execution price. The new position keeps the rest of the execution's
                        // commission.
                        state.SignedQuantity = Math.Sign(executionSign) * opened;
                        state.AveragePrice = execution.Price;
                        state.OpenCommission = Math.Max(0d, execution.Commission - closeCommissionPortion);
                        state.EntryTime = execution.Time;
                    }
                    else
                    {
                        // Flat state. EntryTime is set to MinValue, which ToUnixMillis replaces
                        // with the current time if it is ever sent.
                        state.SignedQuantity = 0;
                        state.AveragePrice = 0d;
                        state.OpenCommission = 0d;
                        state.EntryTime = DateTime.MinValue;
                    }
                }

                // The post runs off the event thread, so a slow or failing request does not block
                // execution handling.
                if (payload != null)
                    Task.Run(() => PostTrade(payload));
            }
            catch (Exception ex)
            {
                Print("BELVADEX Trading Journal: " + ex.Message);
            }
        }

        /// <summary>
        /// Serializes the anonymous payload with JavaScriptSerializer, which keeps the property
        /// names as written, and sends it. Every failure is printed and never rethrown.
        /// </summary>
        private void PostTrade(object payload)
        {
            try
            {
                // Adds TLS 1.2 to the process-wide protocol flags without removing any that are
                // already set.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string json = new JavaScriptSerializer().Serialize(payload);
                byte[] data = Encoding.UTF8.GetBytes(json);

                var request = (HttpWebRequest)WebRequest.Create(JOURNAL_API_URL);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Accept = "application/json";
                request.Timeout = HTTP_TIMEOUT_MS;
                request.ReadWriteTimeout = HTTP_TIMEOUT_MS;
                request.ContentLength = data.Length;

                using (Stream requestStream = request.GetRequestStream())
                    requestStream.Write(data, 0, data.Length);

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // HttpWebRequest.GetResponse throws a WebException for most error statuses, so
                    // this check mainly covers other non-2xx codes that come back without an
                    // exception.
                    if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300)
                        Print("BELVADEX Trading Journal: servidor respondió " + (int)response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                Print("BELVADEX Trading Journal: no se pudo publicar la operación. " + ex.Message);
            }
        }

        /// <summary>
        /// BuyToCover counts with buys and SellShort with sells.
        /// </summary>
        private static int SignedQuantity(OrderAction action, int quantity)
        {
            if (action == OrderAction.Buy || action == OrderAction.BuyToCover)
                return Math.Abs(quantity);
            if (action == OrderAction.Sell || action == OrderAction.SellShort)
                return -Math.Abs(quantity);
            return 0;
        }

        /// <summary>
        /// DateTimeOffset applies the local offset when the DateTime kind is Local or Unspecified.
        /// </summary>
        private static long ToUnixMillis(DateTime value)
        {
            if (value == DateTime.MinValue) value = DateTime.Now;
            return new DateTimeOffset(value).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Example: " ab-cd 12\n" becomes "ABCD12". A null or blank value becomes an empty string.
        /// </summary>
        private static string NormalizeId(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty
                : value.Trim().Replace(" ", "").Replace("\t", "")
                    .Replace("\r", "").Replace("\n", "").Replace("-", "")
                    .ToUpperInvariant();
        }

        /// <summary>
        /// Tries each property name on the first type, then on the second. The result is empty if
        /// nothing is found.
        /// </summary>
        private static string GetMachineIdSafe()
        {
            string[] names = { "MachineId", "MachineID", "InstallId", "InstallID", "InstallationId", "InstallationID" };
            return GetStaticStringProperty("NinjaTrader.Cbi.License, NinjaTrader.Core", names)
                ?? GetStaticStringProperty("NinjaTrader.Core.Globals, NinjaTrader.Core", names)
                ?? string.Empty;
        }

        /// <summary>
        /// Returns the first public static property among the names whose value is not blank. A
        /// missing type or any reflection error gives null.
        /// </summary>
        private static string GetStaticStringProperty(string typeName, string[] names)
        {
            try
            {
                Type type = Type.GetType(typeName);
                if (type == null) return null;
                foreach (string name in names)
                {
                    PropertyInfo property = type.GetProperty(name, BindingFlags.Static | BindingFlags.Public);
                    object value = property == null ? null : property.GetValue(null, null);
                    if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                        return value.ToString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Mutable state for one account and instrument. SignedQuantity is positive when long,
        /// negative when short and zero when flat.
        /// </summary>
        private sealed class PositionState
        {
            public int SignedQuantity;
            public double AveragePrice;
            public double OpenCommission;
            public DateTime EntryTime;
        }
    }
}
