// Stand-in for the trading platform, not the platform itself: accounts, orders, positions and
// executions, written from what the indicators in src/ call. There is no broker here: orders only
// change state, and Account.Fill (host side) is what a broker's fill would do.
namespace NinjaTrader.Cbi
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public enum MarketPosition
    {
        Flat,
        Long,
        Short
    }

    public enum OrderAction
    {
        Buy,
        BuyToCover,
        Sell,
        SellShort
    }

    public enum OrderType
    {
        Limit,
        Market,
        MIT,
        StopLimit,
        StopMarket
    }

    public enum OrderState
    {
        Initialized,
        Submitted,
        Accepted,
        Working,
        PartFilled,
        Filled,
        ChangePending,
        ChangeSubmitted,
        CancelPending,
        CancelSubmitted,
        Cancelled,
        Rejected
    }

    public enum OrderEntry
    {
        Manual
    }

    public enum TimeInForce
    {
        Day
    }

    public enum AccountItem
    {
        CashValue,
        RealizedProfitLoss,
        TotalCashBalance
    }

    public enum Currency
    {
        UsDollar
    }

    public enum PerformanceUnit
    {
        Currency
    }

    /// <summary>
    /// The platform's licence data. MachineId identifies this machine.
    /// </summary>
    public static class License
    {
        /// <summary>
        /// This stub reads /etc/machine-id, or the machine name when that file is missing or empty;
        /// the platform takes the id from its own licensing, not from that file.
        /// </summary>
        public static string MachineId
        {
            get
            {
                const string machineIdFile = "/etc/machine-id";
                string id = File.Exists(machineIdFile) ? File.ReadAllText(machineIdFile).Trim() : string.Empty;
                return id.Length > 0 ? id : Environment.MachineName;
            }
        }
    }

    public class MasterInstrument
    {
        public MasterInstrument(string name, double tickSize, double pointValue)
        {
            Name = name;
            TickSize = tickSize;
            PointValue = pointValue;
        }

        public string Name { get; private set; }
        public double TickSize { get; private set; }
        public double PointValue { get; private set; }
    }

    public class Instrument
    {
        public Instrument(string fullName, MasterInstrument masterInstrument)
        {
            FullName = fullName;
            MasterInstrument = masterInstrument;
        }

        public string FullName { get; private set; }
        public MasterInstrument MasterInstrument { get; private set; }
    }

    public class Order
    {
        private static int lastOrderId;
        private double? limitPriceChanged;
        private double? stopPriceChanged;
        private int? quantityChanged;

        internal Order(Account account, Instrument instrument, OrderAction orderAction, OrderType orderType,
            TimeInForce timeInForce, int quantity, double limitPrice, double stopPrice, string oco, string name)
        {
            OrderId = System.Threading.Interlocked.Increment(ref lastOrderId).ToString();
            Account = account;
            Instrument = instrument;
            OrderAction = orderAction;
            OrderType = orderType;
            TimeInForce = timeInForce;
            Quantity = quantity;
            LimitPrice = limitPrice;
            StopPrice = stopPrice;
            Oco = oco;
            Name = name;
            OrderState = OrderState.Initialized;
        }

        public string OrderId { get; private set; }
        public Account Account { get; private set; }
        public Instrument Instrument { get; private set; }
        public OrderAction OrderAction { get; private set; }
        public OrderType OrderType { get; private set; }
        public TimeInForce TimeInForce { get; private set; }
        public OrderState OrderState { get; internal set; }
        public string Name { get; private set; }
        public string Oco { get; private set; }
        public int Quantity { get; private set; }
        public double LimitPrice { get; private set; }
        public double StopPrice { get; private set; }
        public int Filled { get; private set; }
        public double AverageFillPrice { get; private set; }

        public bool IsLong { get { return OrderAction == OrderAction.Buy || OrderAction == OrderAction.BuyToCover; } }
        public bool IsShort { get { return OrderAction == OrderAction.Sell || OrderAction == OrderAction.SellShort; } }

        /// <summary>The new prices and quantity that Account.Change applies.</summary>
        public double LimitPriceChanged
        {
            get { return limitPriceChanged ?? LimitPrice; }
            set { limitPriceChanged = value; }
        }

        public double StopPriceChanged
        {
            get { return stopPriceChanged ?? StopPrice; }
            set { stopPriceChanged = value; }
        }

        public int QuantityChanged
        {
            get { return quantityChanged ?? Quantity; }
            set { quantityChanged = value; }
        }

        internal void ApplyChange()
        {
            LimitPrice = LimitPriceChanged;
            StopPrice = StopPriceChanged;
            Quantity = QuantityChanged;
            limitPriceChanged = null;
            stopPriceChanged = null;
            quantityChanged = null;
        }

        internal void AddFill(int quantity, double price)
        {
            AverageFillPrice = (AverageFillPrice * Filled + price * quantity) / (Filled + quantity);
            Filled += quantity;
            OrderState = Filled >= Quantity ? OrderState.Filled : OrderState.PartFilled;
        }
    }

    public class Position
    {
        internal Position(Account account, Instrument instrument)
        {
            Account = account;
            Instrument = instrument;
            MarketPosition = MarketPosition.Flat;
        }

        public Account Account { get; private set; }
        public Instrument Instrument { get; private set; }
        public MarketPosition MarketPosition { get; internal set; }
        public int Quantity { get; internal set; }
        public double AveragePrice { get; internal set; }

        public double GetUnrealizedProfitLoss(PerformanceUnit unit, double price)
        {
            int sign = MarketPosition == MarketPosition.Long ? 1 : MarketPosition == MarketPosition.Short ? -1 : 0;
            return (price - AveragePrice) * sign * Quantity * Instrument.MasterInstrument.PointValue;
        }
    }

    public class Execution
    {
        public string ExecutionId { get; internal set; }
        public string OrderId { get; internal set; }
        public Order Order { get; internal set; }
        public Account Account { get; internal set; }
        public Instrument Instrument { get; internal set; }
        public int Quantity { get; internal set; }
        public double Price { get; internal set; }
        public double Commission { get; internal set; }
        public double Rate { get; internal set; }
        public DateTime Time { get; internal set; }
    }

    public class OrderEventArgs : EventArgs
    {
        public OrderEventArgs(Order order)
        {
            Order = order;
        }

        public Order Order { get; private set; }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public ExecutionEventArgs(Execution execution)
        {
            Execution = execution;
        }

        public Execution Execution { get; private set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position)
        {
            Position = position;
        }

        public Position Position { get; private set; }
    }

    public class AccountItemEventArgs : EventArgs
    {
        public AccountItemEventArgs(AccountItem accountItem, double value)
        {
            AccountItem = accountItem;
            Value = value;
        }

        public AccountItem AccountItem { get; private set; }
        public double Value { get; private set; }
    }

    public class Account
    {
        private readonly Dictionary<AccountItem, double> accountItems = new Dictionary<AccountItem, double>();

        public Account(string name)
        {
            Name = name;
            Orders = new List<Order>();
            Positions = new List<Position>();
        }

        /// <summary>Host side: the connected accounts.</summary>
        public static List<Account> All { get; } = new List<Account>();

        public string Name { get; private set; }
        public List<Order> Orders { get; private set; }
        public List<Position> Positions { get; private set; }

        public event EventHandler<OrderEventArgs> OrderUpdate;
        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
        public event EventHandler<PositionEventArgs> PositionUpdate;
        public event EventHandler<AccountItemEventArgs> AccountItemUpdate;

        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry orderEntry,
            TimeInForce timeInForce, int quantity, double limitPrice, double stopPrice, string oco, string name,
            DateTime gtd, object customOrder)
        {
            // Here orderEntry, gtd and customOrder are dropped, while the platform's Order keeps
            // OrderEntry and Gtd.
            return new Order(this, instrument, action, orderType, timeInForce, quantity, limitPrice, stopPrice, oco, name);
        }

        public void Submit(IEnumerable<Order> orders)
        {
            foreach (Order order in orders.ToList())
            {
                lock (Orders)
                    if (!Orders.Contains(order))
                        Orders.Add(order);
                // Each order goes from Submitted straight to Working on the calling thread, with
                // no Accepted state and never a fill or rejection; the platform's connection moves
                // orders on its own and fills them, which here only Fill does.
                MoveOrder(order, OrderState.Submitted);
                MoveOrder(order, OrderState.Working);
            }
        }

        public void Change(IEnumerable<Order> orders)
        {
            foreach (Order order in orders.ToList())
            {
                // A change applies at once in any order state, with no ChangePending step, which
                // the platform reports first.
                MoveOrder(order, OrderState.ChangeSubmitted);
                order.ApplyChange();
                MoveOrder(order, OrderState.Working);
            }
        }

        public void Cancel(IEnumerable<Order> orders)
        {
            foreach (Order order in orders.ToList())
            {
                // Any order, even a filled one, ends as Cancelled here with no CancelPending step;
                // the platform reports CancelPending first and does not cancel a filled order.
                MoveOrder(order, OrderState.CancelSubmitted);
                MoveOrder(order, OrderState.Cancelled);
            }
        }

        public AccountItemEventArgs GetAccountItem(AccountItem accountItem, Currency currency)
        {
            // The currency argument is ignored, and an item never set through SetAccountItem gives
            // 0; on the platform the connection supplies these values.
            double value;
            lock (accountItems)
                accountItems.TryGetValue(accountItem, out value);
            return new AccountItemEventArgs(accountItem, value);
        }

        /// <summary>Host side: a new value of an account item, such as the cash value.</summary>
        public void SetAccountItem(AccountItem accountItem, double value)
        {
            lock (accountItems)
                accountItems[accountItem] = value;
            AccountItemUpdate?.Invoke(this, new AccountItemEventArgs(accountItem, value));
        }

        /// <summary>
        /// Host side: fills part or all of a submitted order, as a broker would. The order, the
        /// account's position in its instrument and the execution are updated and reported in
        /// that order.
        /// </summary>
        public Execution Fill(Order order, int quantity, double price, DateTime time, double commission = 0, string executionId = null)
        {
            order.AddFill(quantity, price);
            OrderUpdate?.Invoke(this, new OrderEventArgs(order));

            Position position;
            lock (Positions)
            {
                position = Positions.FirstOrDefault(p => p.Instrument == order.Instrument);
                if (position == null)
                {
                    position = new Position(this, order.Instrument);
                    Positions.Add(position);
                }

                int before = position.MarketPosition == MarketPosition.Short ? -position.Quantity : position.Quantity;
                int after = before + (order.IsLong ? quantity : -quantity);
                if (before == 0 || Math.Sign(after) != Math.Sign(before))
                    position.AveragePrice = price;
                else if (Math.Abs(after) > Math.Abs(before))
                    position.AveragePrice = (position.AveragePrice * Math.Abs(before) + price * quantity) / Math.Abs(after);

                position.Quantity = Math.Abs(after);
                position.MarketPosition = after > 0 ? MarketPosition.Long : after < 0 ? MarketPosition.Short : MarketPosition.Flat;
                if (after == 0)
                {
                    position.AveragePrice = 0;
                    Positions.Remove(position);
                }
            }

            var execution = new Execution
            {
                ExecutionId = executionId ?? Guid.NewGuid().ToString("N"),
                OrderId = order.OrderId,
                Order = order,
                Account = this,
                Instrument = order.Instrument,
                Quantity = quantity,
                Price = price,
                Commission = commission,
                Rate = 1,
                Time = time
            };
            ExecutionUpdate?.Invoke(this, new ExecutionEventArgs(execution));
            PositionUpdate?.Invoke(this, new PositionEventArgs(position));
            return execution;
        }

        private void MoveOrder(Order order, OrderState state)
        {
            order.OrderState = state;
            OrderUpdate?.Invoke(this, new OrderEventArgs(order));
        }
    }
}
