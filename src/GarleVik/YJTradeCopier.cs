/*
 * Copies the signed position of one principal account to up to ten follower accounts on the
 * chart's instrument, and can relay that position over a WebSocket between a transmitting instance
 * and a receiving instance. Account events from the principal pass through short delays keyed by
 * sequence counters. Only the newest event then brings each follower to the principal's quantity
 * with SYNC/SYNC_CLOSE market orders and mirrors its stop, target and plain limit orders. In
 * transmit mode the same snapshot, with one entry per OCO bracket group, is serialised as JSON and
 * sent; in receive mode incoming snapshots drive REMOTE_-named market and bracket orders on the
 * principal itself, gated by entry age and price distance. A draggable chart button picks Off,
 * Local or WebSocket, and the WebSocket mode runs a reconnect loop, a receive loop and a heartbeat
 * loop that share connection flags and timestamps.
 */
#region Using declarations
using System;
using System.IO;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Threading;
using System.Globalization;
using System.Text;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion


namespace NinjaTrader.NinjaScript.Indicators.GarleVik
{
    /// <summary>
    /// Holds every piece of state as instance fields; nothing is done per bar, and all copying is
    /// driven by account events, timers and socket messages.
    /// </summary>
    public class YJTradeCopier : Indicator
    {
		#region DEBUG
		/// <summary>
		/// Ordered so that Info is lower than Debug; a message is printed only when its level is
		/// not above currentLogLevel.
		/// </summary>
		private enum LogLevel
		{
			Info,
			Debug
		}

		/// <summary>
		/// At Info, every call made with LogLevel.Debug is dropped, which silences pings, pongs,
		/// raw inbound JSON and per-send confirmations.
		/// </summary>
		private LogLevel currentLogLevel = LogLevel.Info;
		
		/// <summary>
		/// Filters by comparing enum order, then prints a local timestamp with milliseconds and a
		/// level tag to the NinjaScript output window.
		/// </summary>
		private void Log(string msg, LogLevel level = LogLevel.Info)
		{
			if (level > currentLogLevel)
				return;

			string prefix = level == LogLevel.Info ? "[INFO]" : "[DEBUG]";

			Print($@"{DateTime.Now:HH:mm:ss.fff} {prefix} {msg}");
		}

		/// <summary>
		/// Callers start async work without awaiting it; this attaches a continuation that runs
		/// only if the task faults and logs the innermost exception message. Successful or
		/// cancelled tasks produce no output, and the continuation runs on the thread pool rather
		/// than the UI thread.
		/// </summary>
		private void RunBackground(Task task, string operation)
		{
			if (task == null)
				return;

			task.ContinueWith(t =>
			{
				Exception ex = t.Exception != null ? t.Exception.GetBaseException() : null;
				Log($"{operation} error: {(ex != null ? ex.Message : "unknown")}", LogLevel.Info);
			}, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
		}

		#endregion
		/// <summary>
		/// Off disables copying, Local copies only to accounts on this machine, and WebSocket keeps
		/// local copying while also running the remote connection; UpdateButtonVisual sets
		/// isCopyAllowed true for both Local and WebSocket.
		/// </summary>
		private enum CopyMode
		{
			Off,
			Local,
			WebSocket
		}

		/// <summary>
		/// Transmitir makes this instance the remote master (isRemoteMaster, role "master" at
		/// register); Recibir makes it a follower that applies received positions to the principal
		/// account.
		/// </summary>
		public enum TxMode
		{
			Transmitir,
			Recibir
		}
		
		#region [01] PROPIEDADES: LICENCIA
		/// <summary>
		/// Sent unchanged as licenseKey in the register message and passed to LicenseService for
		/// validation at Configure and for later refreshes.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name="Serial de Activación", GroupName="01 Licencia", Order=0)]
		public string SerialKey { get; set; }
		#endregion
		
		#region [02] PROPIEDADES: SERVIDOR
		[NinjaScriptProperty]
		[Display(Name="Modo", GroupName="02 Servidor", Order=0)]
		public TxMode Mode { get; set; }

		/// <summary>
		/// Copy key that pairs a master with its followers on the relay; when blank, GetRemoteKey
		/// falls back to the principal account name.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name="Clave copytrading", GroupName="02 Servidor", Order=1)]
		public string RemoteKey { get; set; }

		/// <summary>
		/// Maximum distance in price points between the master's fill price and the current ask/bid
		/// for a received entry to be copied; zero or negative turns the check off (see
		/// IsWithinEntryTolerance).
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Tolerancia entrada (pts)", GroupName = "02 Servidor", Order = 2)]
		public double EntryTolerance { get; set; }
		#endregion

		#region [03] PROPIEDADES: CUENTAS
		/// <summary>
		/// Account whose position is copied; in Recibir mode it is also the account on which remote
		/// orders are placed.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name="Principal", GroupName="03 Cuentas", Order=1)]
		[TypeConverter(typeof(NinjaTrader.NinjaScript.AccountNameConverter))]
		public string Principal { get; set; }
		
		/// <summary>
		/// Follower slots; blank names, names with no matching account, duplicates and the
		/// principal itself are dropped when the accounts are resolved in DataLoaded.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name="Cta. Esclava 1", GroupName="03 Cuentas", Order=2)]
		[TypeConverter(typeof(NinjaTrader.NinjaScript.AccountNameConverter))]
		public string Cta_Esclava_1 { get; set; }
		
		[NinjaScriptProperty]
		[Display(Name="Cta. Esclava 2", GroupName="03 Cuentas", Order=3)]
		[TypeConverter(typeof(NinjaTrader.NinjaScript.AccountNameConverter))]
		public string Cta_Esclava_2 { get; set; }
		
		[NinjaScriptProperty]
		[Display(Name="Cta. Esclava 3", GroupName="03 Cuentas", Order=4)]
		[TypeConverter(typeof(NinjaTrader.NinjaScript.AccountNameConverter))]
		public string Cta_Esclava_3 { get; set; }
			
		[NinjaScriptProperty]
		[Display(Name="Cta. Esclava 4", GroupName="03 Cuentas", Order=5)]
		[TypeConverter(typeof(NinjaTrader.NinjaScript.AccountNameConverter))]
		public string Cta_Esclava_4 { get; set; }
		
		[NinjaScriptProperty]
		[Display(Name="Cta. Esclava 5", GroupName="03 Cuentas", Order=6)]
		[TypeConverter(typeof(NinjaTrader.NinjaScript.AccountNameConverter))]
		public string Cta_Esclava_5 { get; set; }
		
		[NinjaScriptProperty]
		[Display(Name="Cta. Esclava 6", GroupName="03 Cuentas", Order=7)]
		[TypeConverter(typeof(NinjaTrader.NinjaScript.AccountNameConverter))]
		public string Cta_Esclava_6 { get; set; }
		
		[NinjaScriptProperty]
		[Display(Name="Cta. Esclava 7", GroupName="03 Cuentas", Order=8)]
		[TypeConverter(typeof(NinjaTrader.NinjaScript.AccountNameConverter))]
		public string Cta_Esclava_7 { get; set; }
		
		[NinjaScriptProperty]
		[Display(Name="Cta. Esclava 8", GroupName="03 Cuentas", Order=9)]
		[TypeConverter(typeof(NinjaTrader.NinjaScript.AccountNameConverter))]
		public string Cta_Esclava_8 { get; set; }
		
		[NinjaScriptProperty]
		[Display(Name="Cta. Esclava 9", GroupName="03 Cuentas", Order=10)]
		[TypeConverter(typeof(NinjaTrader.NinjaScript.AccountNameConverter))]
		public string Cta_Esclava_9 { get; set; }
		
		[NinjaScriptProperty]
		[Display(Name="Cta. Esclava 10", GroupName="03 Cuentas", Order=11)]
		[TypeConverter(typeof(NinjaTrader.NinjaScript.AccountNameConverter))]
		public string Cta_Esclava_10 { get; set; }
		#endregion

		#region LICENCIA Y CLAVE
		/// <summary>
		/// Once licenseOk is false it stays false for the life of this instance, so every later
		/// call fails fast without contacting LicenseService. While valid, it asks LicenseService
		/// for a refresh; a failed refresh latches the flag to false and shows the returned message
		/// in the chart centre. Every copy path calls this before placing orders.
		/// </summary>
		private bool CheckLicense()
		{
			if (!licenseOk)
				return false;

			string msg;
			if (!LicenseService.TryRefreshIfDue(SerialKey, "YJTradeCopier", out msg))
			{
				licenseOk = false;
				Draw.TextFixed(this, "LIC_FAIL_RUNTIME", msg, TextPosition.Center);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Precedence: explicit RemoteKey, then the principal account name, both trimmed. Example:
		/// RemoteKey "  " and Principal " ACC1 " give "ACC1". An empty result makes
		/// ConnectWebSocket return without opening a socket.
		/// </summary>
		private string GetRemoteKey()
		{
			if (!string.IsNullOrWhiteSpace(RemoteKey))
				return RemoteKey.Trim();

			if (!string.IsNullOrWhiteSpace(Principal))
				return Principal.Trim();

			return string.Empty;
		}
		#endregion

		#region VARIABLES: BOTÓN TOGGLE
		private Button copyButton;
		private Grid buttonGrid;
		/// <summary>
		/// The settings file has no extension and a fixed name, so every instance of this indicator
		/// reads and writes the same button position.
		/// </summary>
		private string GetSettingsFilePath()
		{
			return Path.Combine(Core.Globals.UserDataDir, "YJTradeCopier");
		}

		/// <summary>
		/// Writes "left|top" with invariant formatting, for example "120.5|40", so the file parses
		/// the same under any regional setting. Any I/O error is swallowed and leaves the previous
		/// file as it was.
		/// </summary>
		private void SaveButtonPosition()
		{
			try
			{
				if (buttonGrid == null)
					return;

				string content = buttonGrid.Margin.Left.ToString(CultureInfo.InvariantCulture)
					+ "|"
					+ buttonGrid.Margin.Top.ToString(CultureInfo.InvariantCulture);

				File.WriteAllText(GetSettingsFilePath(), content);
			}
			catch { }
		}

		/// <summary>
		/// Must run after buttonGrid exists because it assigns its margin. Content that is missing,
		/// not exactly two parts or not numeric leaves the default margin of 5; negative values are
		/// clamped to 0 and the right and bottom margins are reset to 0.
		/// </summary>
		private void LoadButtonPosition()
		{
			try
			{
				string file = GetSettingsFilePath();
				if (!File.Exists(file))
					return;

				string[] parts = File.ReadAllText(file).Split('|');
				if (parts.Length != 2)
					return;

				double left;
				if (!double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out left))
					return;

				double top;
				if (!double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out top))
					return;

				buttonGrid.Margin = new Thickness(Math.Max(0, left), Math.Max(0, top), 0, 0);
			}
			catch { }
		}

		/// <summary>
		/// Builds a multi-line summary of mode, principal and resolved followers. In WebSocket mode
		/// it appends the socket state and the peer status: a master shows whether followers are
		/// online, a follower shows whether the master is online.
		/// </summary>
		private void UpdateButtonToolTip()
		{
			if (copyButton == null)
				return;

			string modoTexto =
				currentMode == CopyMode.Off ? "Apagado" :
				currentMode == CopyMode.Local ? "Solo Ctas locales" :
				"Ctas locales + remotas";

			string principalTexto = string.IsNullOrWhiteSpace(Principal) ? "N/A" : Principal;

			string esclavasTexto = (followerAccounts != null && followerAccounts.Count > 0)
				? string.Join(Environment.NewLine, followerAccounts.Select(a => a.Name))
				: "Ninguna";

			string tooltipText =
				
				"-----------------------------------------------" + Environment.NewLine +
				">>>>>>>>>>> RESUMEN <<<<<<<<<<<" + Environment.NewLine +
				"-----------------------------------------------" + Environment.NewLine +
				Environment.NewLine +
				
				"Modo operativo:" + Environment.NewLine +
				modoTexto + Environment.NewLine +
				Environment.NewLine +
				"Cuenta principal:" + Environment.NewLine +
				principalTexto + Environment.NewLine +
				Environment.NewLine +
				"Cuentas esclavas:" + Environment.NewLine +
				esclavasTexto;

			if (currentMode == CopyMode.WebSocket)
			{
				tooltipText +=
					Environment.NewLine +
					Environment.NewLine +
					"Estado WS: " + (wsConnected ? "Conectado" : "Desconectado");

				if (isRemoteMaster)
					tooltipText += Environment.NewLine + "Follower: " + (remoteFollowersOnline ? "En linea" : "Desconectado");
				else
					tooltipText += Environment.NewLine + "Master: " + (remoteMasterOnline ? "En linea" : "Desconectado");
			}

			copyButton.ToolTip = tooltipText;
		}
		/// <summary>
		/// Besides colouring the button, this is where isCopyAllowed is derived from the mode, so
		/// any caller that refreshes the button also re-enables copying for Local and WebSocket. In
		/// WebSocket mode green means the remote peer is reported online, not merely that the
		/// socket is open.
		/// </summary>
		private void UpdateButtonVisual()
		{
			if (copyButton == null) return;

			switch (currentMode)
			{
				case CopyMode.Off:
					copyButton.Content = "Off";
					copyButton.Background = Brushes.DarkRed;
					isCopyAllowed = false;
					break;

				case CopyMode.Local:
					copyButton.Content = "Local";
					copyButton.Background = Brushes.DarkGreen;
					isCopyAllowed = true;
					break;

				case CopyMode.WebSocket:
					if (isRemoteMaster)
					{
						copyButton.Content = remoteFollowersOnline ? "Master ✓" : "Master ✕";
						copyButton.Background = remoteFollowersOnline ? Brushes.DarkGreen : Brushes.DarkRed;
					}
					else
					{
						copyButton.Content = remoteMasterOnline ? "Cloud ✓" : "Cloud ✕";
						copyButton.Background = remoteMasterOnline ? Brushes.DarkGreen : Brushes.DarkRed;
					}
					isCopyAllowed = true;
					break;
			}

			UpdateButtonToolTip();
		}
		#endregion
		
		/// <summary>
		/// Runs per NinjaTrader state: defaults, license check at Configure, account resolution and
		/// event wiring at DataLoaded, button creation and mode restore at Historical, and teardown
		/// at Terminated. A failed license at Configure makes the DataLoaded and Historical
		/// branches return early, so no events are wired and no button appears.
		/// </summary>
		protected override void OnStateChange()
		{
		    if (State == State.SetDefaults)
		    {
		        Description = "Herramienta para copiar operaciones automáticamente entre múltiples cuentas, tanto locales como en la nube, con ejecución rápida y control total del riesgo. Powered by GarleVik.";
		        Name = "YJTradeCopier";
		        Calculate = Calculate.OnBarClose;
		        IsOverlay = true;
		        DisplayInDataBox = true;
		        DrawOnPricePanel = true;
		        DrawHorizontalGridLines = true;
		        DrawVerticalGridLines = true;
		        PaintPriceMarkers = true;
		        ScaleJustification = ScaleJustification.Right;
		        IsSuspendedWhileInactive = true;

				Mode = TxMode.Transmitir;
				RemoteKey = string.Empty;
				SerialKey = string.Empty;
				Principal = string.Empty;
				EntryTolerance = 10.0;
		    }
		    else if (State == State.Configure)
		    {
		        string msg;

		        // The only full validation; later checks go through CheckLicense, which can only
		        // keep or revoke this result.
		        licenseOk = LicenseService.ValidateNow(SerialKey, "YJTradeCopier", out msg);

		        if (!licenseOk)
		        {
		            Draw.TextFixed(this, "LIC_FAIL", msg, TextPosition.Center);
		            return;
		        }
		    }
		    else if (State == State.DataLoaded)
		    {
		        if (!licenseOk)
		            return;
				
		        // Fixed for the life of the instance; changing Mode needs the indicator to be
		        // reloaded.
		        isRemoteMaster = (Mode == TxMode.Transmitir);

		        // Exact, case-sensitive name match; if no account matches, masterAccount stays
		        // null, no events are subscribed and every handler that needs the principal
		        // returns early.
		        masterAccount = Account.All.FirstOrDefault(a => a.Name == Principal);

		        string[] allFollowers = new string[]
		        {
		            Cta_Esclava_1, Cta_Esclava_2, Cta_Esclava_3, Cta_Esclava_4, Cta_Esclava_5,
		            Cta_Esclava_6, Cta_Esclava_7, Cta_Esclava_8, Cta_Esclava_9, Cta_Esclava_10
		        };

		        // Unset slots are skipped before lookup, and the Contains check stops the same
		        // account from receiving two sets of copy orders.
		        foreach (string name in allFollowers.Where(x => !string.IsNullOrWhiteSpace(x)))
		        {
		            Account acc = Account.All.FirstOrDefault(a => a.Name == name);
		            if (acc != null && acc != masterAccount && !followerAccounts.Contains(acc))
		                followerAccounts.Add(acc);
		        }

		        if (masterAccount != null)
		        {
		            // Position changes drive the quantity sync, order changes drive bracket and
		            // limit mirroring, and executions record the entry price and time sent to
		            // remote followers.
		            masterAccount.PositionUpdate += OnMasterPositionUpdate;
		            masterAccount.OrderUpdate += OnMasterOrderUpdate;
		        	masterAccount.ExecutionUpdate += OnMasterExecutionUpdate;
		        }

		        foreach (var acc in followerAccounts)
		            acc.PositionUpdate += OnFollowerPositionUpdate;
		    }
		    else if (State == State.Historical)
		    {
		        if (!licenseOk)
		            return;

		        // WPF controls must be created on the chart's dispatcher thread. The async lambda
		        // restores sessionMode, which is static, so a reloaded instance starts in the mode
		        // last chosen by any instance in this process.
		        Dispatcher.InvokeAsync(async () =>
		        {
					currentMode = sessionMode;
		            isCopyAllowed = currentMode != CopyMode.Off;
					wsConnected = false;
					wsFailCount = 0;
					
					// Anchored top-left so its Margin acts as the button's on-chart coordinates;
					// LoadButtonPosition and dragging both move it by rewriting that margin.
					buttonGrid = new Grid
					{
						Margin = new Thickness(5),
						HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
						VerticalAlignment = System.Windows.VerticalAlignment.Top
					};
					LoadButtonPosition();
					copyButton = new Button
					{
						Content = "OFF",
						Background = Brushes.DarkRed,
						Foreground = Brushes.White,
						Width = 60,
						Height = 30,
						Margin = new Thickness(5)
					};
					
					// Records the press time for long-press detection and starts a possible drag.
					// Capturing the mouse keeps move and release events coming to the button even
					// when the pointer leaves it.
					copyButton.PreviewMouseDown += (s, e) =>
					{
						buttonPressTime = DateTime.Now;

						isDragging = true;
						dragMoved = false;

						dragStartMouse = e.GetPosition(ChartControl);
						dragStartMargin = buttonGrid.Margin;

						copyButton.CaptureMouse();
					};

					copyButton.PreviewMouseMove += (s, e) =>
					{
						if (!isDragging || copyButton == null || buttonGrid == null)
							return;

						var currentMouse = e.GetPosition(ChartControl);

						double dx = currentMouse.X - dragStartMouse.X;
						double dy = currentMouse.Y - dragStartMouse.Y;

						// A 2-pixel dead zone separates a click from a drag: dx=1, dy=2 is still a
						// click; dx=3 starts dragging and the release then saves the position
						// instead of changing the mode.
						if (Math.Abs(dx) > 2 || Math.Abs(dy) > 2)
							dragMoved = true;

						if (!dragMoved)
							return;

						// Offsets are measured from the margin at press time, not accumulated per
						// move event, so the button tracks the pointer without drift; clamping
						// keeps it inside the chart's top-left edge.
						double newLeft = Math.Max(0, dragStartMargin.Left + dx);
						double newTop = Math.Max(0, dragStartMargin.Top + dy);

						buttonGrid.Margin = new Thickness(newLeft, newTop, 0, 0);
					};

					// Releases capture first, then decides: a drag only saves the position;
					// otherwise the press counts as a click or a long press.
					copyButton.PreviewMouseUp += async (s, e) =>
					{
						copyButton.ReleaseMouseCapture();

						bool wasDragging = dragMoved;

						isDragging = false;
						dragMoved = false;

						if (wasDragging)
						{
							SaveButtonPosition();
							return;
						}
						
						// A press of 2 s or more toggles between WebSocket and Off, and from Local
						// it goes to WebSocket; short clicks cycle Off→Local, Local→Off and
						// WebSocket→Local, so WebSocket is reachable only by a long press.
						if ((DateTime.Now - buttonPressTime).TotalSeconds >= 2)
						{
						   currentMode = currentMode == CopyMode.WebSocket ? CopyMode.Off : CopyMode.WebSocket;
						}
						else if (currentMode == CopyMode.Off)
						{
						    currentMode = CopyMode.Local;
						}
						else if (currentMode == CopyMode.Local)
						{
						    currentMode = CopyMode.Off;
						}
						else if (currentMode == CopyMode.WebSocket)
						{
						    currentMode = CopyMode.Local;
						}
						// Remembered in the static field so that a reload of this or another
						// instance starts in the same mode.
						sessionMode = currentMode;

						UpdateButtonVisual();

						// Starts the reconnect loop or tears the socket down to match the newly
						// chosen mode.
						await EnsureWebSocketMatchesButtonMode();
					};

					buttonGrid.Children.Add(copyButton);
		            UserControlCollection.Add(buttonGrid);

					UpdateButtonVisual();

					// Needed at start-up too, because a restored WebSocket mode would otherwise
					// show the button without any connection being made.
					await EnsureWebSocketMatchesButtonMode();
		        });
		    }
		    else if (State == State.Terminated)
		    {
				// forceDisconnect and mode Off end the reconnect and heartbeat loops at their next
				// check; bumping each sequence counter makes any pending delayed sync or retry see
				// a mismatch after its delay and exit without placing orders.
				forceDisconnect = true;
				currentMode = CopyMode.Off;
				isCopyAllowed = false;
				remoteSyncSequence++;
				remoteStateRetrySequence++;
				masterSyncSequence++;
				followerBracketSyncSequence++;

				// Handlers must be detached, or the account objects would keep calling into this
				// terminated instance.
				if (masterAccount != null)
				{
					masterAccount.PositionUpdate -= OnMasterPositionUpdate;
					masterAccount.OrderUpdate -= OnMasterOrderUpdate;
					masterAccount.ExecutionUpdate -= OnMasterExecutionUpdate;
				}

				foreach (var acc in followerAccounts)
					acc.PositionUpdate -= OnFollowerPositionUpdate;

				try
				{
					wsConnected = false;
					wsAuthenticated = false;

					// Cancels the token first so pending receive and send calls end, then aborts
					// and disposes; errors are swallowed because the socket may already be closed.
					wsCts?.Cancel();
					ws?.Abort();
					ws?.Dispose();
					wsCts?.Dispose();
				}
				catch { }

				ws = null;
				wsCts = null;

				try
				{
					if (buttonGrid != null)
					{
						// Removal has to happen on the UI thread; the fields are cleared inside
						// the callback so other code that checks them for null stops touching the
						// control.
						Dispatcher.InvokeAsync(() =>
						{
							UserControlCollection.Remove(buttonGrid);
							buttonGrid.Children.Clear();

							copyButton = null;
							buttonGrid = null;
						});
					}
				}
				catch { }
			}
		}

		#region PRINCIPAL: CONEXIÓN
		/// <summary>
		/// Guard against overlapping connects from the reconnect loop; it is reset in
		/// ConnectWebSocket's finally and when the mode leaves WebSocket.
		/// </summary>
		private bool isConnecting = false;
		
		/// <summary>
		/// Replaces any previous socket, connects, resets heartbeat and de-duplication state,
		/// registers, then starts the receive loop and, if not already running, the heartbeat loop.
		/// Authentication continues from messages handled in HandleMessage. On failure it counts
		/// the error; the caller, MaintainWebSocketConnection, tries again later.
		/// </summary>
		private async Task ConnectWebSocket()
		{
			if (isConnecting)
			{
				Log("SKIP CONNECT - already connecting", LogLevel.Debug);
				return;
			}

			isConnecting = true;

			try
			{
				// Tears the old socket down first so that only one connection and one receive loop
				// are active at a time.
				if (ws != null)
				{
					try { wsCts?.Cancel(); } catch {}
					try { ws?.Abort(); } catch {}
					try { ws?.Dispose(); } catch {}

					ws = null;
					wsCts = null;
					receiveLoopRunning = false;
					wsConnected = false;
					wsAuthenticated = false;
				}

				// Read on every attempt, so a key edited in the properties is used after a reload;
				// with no key the method returns and the reconnect loop tries again after its
				// delay.
				currentRemoteKey = GetRemoteKey();
				if (string.IsNullOrWhiteSpace(currentRemoteKey))
					return;

				forceDisconnect = false;

				ws = new ClientWebSocket();
				// Protocol-level keep-alive frames every 10 s, separate from the JSON ping/pong
				// handled by HeartbeatLoop.
				ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
				wsCts = new CancellationTokenSource();

				var uri = new Uri("wss://copytrade-relay.example/ws");
				await ws.ConnectAsync(uri, wsCts.Token);

				Log("WS CONNECTED", LogLevel.Info);

				wsConnected = true;
				wsAuthenticated = false;
				wsFailCount = 0;

				ResetHeartbeatState();

				// Sentinels (int.MinValue, NaN, 0, empty) make the first snapshot on the new
				// connection differ from the cached one, so it is processed rather than skipped as
				// a duplicate. ArePricesEqual treats NaN as equal only to NaN, so any real price
				// counts as a change.
				lastRemoteProcessedQty = int.MinValue;
				lastRemoteProcessedSl = double.NaN;
				lastRemoteProcessedTp = double.NaN;
				lastRemoteProcessedEntry = double.NaN;
				lastRemoteProcessedEntryTime = 0;
				lastRemoteProcessedBracketSignature = string.Empty;
				remoteDesiredBracketSignature = string.Empty;
				remoteDesiredBrackets = new List<RemoteBracketSpec>();
				remoteBracketRetryBlocked = false;
				legacyRemoteProtectedQty = 0;
				legacyRemoteLastQty = 0;
				legacyRemoteHadBrackets = false;

				// Clearing the broadcast cache makes the master send its full snapshot again at
				// the next stable sync after reconnecting.
				lastStableBroadcastQty = int.MinValue;
				lastStableBroadcastSl = double.NaN;
				lastStableBroadcastTp = double.NaN;
				lastStableBroadcastEntry = double.NaN;
				lastStableBroadcastEntryTime = 0;
				lastStableBroadcastBracketSignature = string.Empty;

				UpdateButtonToolTip();

				Log("SENDING REGISTER...", LogLevel.Info);
				// Register is sent before the receive loop starts; the server's "registered" reply
				// is read once the loop is running, and it carries the token used for auth.
				await SendRegister();

				// A follower applies the first position after connecting at once instead of
				// through the 250 ms debounce in ScheduleRemoteSync.
				isFirstRemotePositionAfterConnect = !isRemoteMaster;

				// Not awaited: the loop runs for the life of this socket and its own guard flag
				// stops a second copy from starting.
				ReceiveLoop();
				if (!heartbeatRunning)
				{
					heartbeatRunning = true;
					HeartbeatLoop();
				}
			}
			catch (Exception ex)
			{
				// Five consecutive failures clear the connection flags; the counter is reset by a
				// successful connect or send.
				wsFailCount++;

				if (wsFailCount >= 5)
				{
					Log("WS FAIL THRESHOLD -> reconnect", LogLevel.Info);
					wsConnected = false;
					wsAuthenticated = false;
				}

				Log("WS ERROR: " + ex.Message, LogLevel.Info);
			}
			finally
			{
				isConnecting = false;
			}
		}
		
			/// <summary>
			/// Reconciles the socket with currentMode: any mode except WebSocket closes the socket
			/// and clears the flags; WebSocket starts MaintainWebSocketConnection only if no
			/// earlier loop is still running, so repeated clicks do not stack loops.
			/// </summary>
			private async Task EnsureWebSocketMatchesButtonMode()
	{
		try
		{
				if (currentMode != CopyMode.WebSocket)
				{
					try
					{
						wsCts?.Cancel();
						ws?.Abort();
						ws?.Dispose();
					}
					catch { }

					ws = null;
					wsCts = null;
					wsConnected = false;
					wsAuthenticated = false;
					// Cleared here too, because a connect cancelled by the teardown might
					// otherwise leave the guard set and block the next attempt.
					isConnecting = false;
					UpdateButtonToolTip();
					return;
				}

				// Choosing the WebSocket mode again lifts a session_replaced stop.
				forceDisconnect = false;

				if (maintainTask == null || maintainTask.IsCompleted)
				{
					Log("STARTING WS LOOP", LogLevel.Debug);
					maintainTask = MaintainWebSocketConnection();
				}
			}
			catch
			{
				wsConnected = false;
				wsAuthenticated = false;
				UpdateButtonToolTip();
			}
		}
		#endregion
		#region PRINCIPAL: PING + PONG (MS)
		
		/// <summary>
		/// A JSON ping is sent after 5 s with no inbound message, at most once every 8 s, and 20 s
		/// with no inbound traffic forces a reconnect. Because SafeSend also calls MarkPingSent,
		/// any outbound message postpones the next ping.
		/// </summary>
		private const int WS_PING_INTERVAL_MS = 8000;
		private const int WS_IDLE_PING_AFTER_MS = 5000;
		private const int WS_SERVER_TIMEOUT_MS = 20000;
		private const int WS_RECONNECT_BASE_MS = 2000;

		/// <summary>
		/// Any inbound message with a type counts as proof of life, not only pong replies, so all
		/// three timestamps move together.
		/// </summary>
		private void MarkInboundActivity()
		{
			lastInboundUtc = DateTime.UtcNow;
			lastHeartbeatAckUtc = lastInboundUtc;
			lastPongUtc = lastInboundUtc;
		}

		private void MarkPingSent()
		{
			lastPingSentUtc = DateTime.UtcNow;
		}

		/// <summary>
		/// lastPingSentUtc at MinValue makes HeartbeatLoop treat the time since the last ping as
		/// unlimited, so the first idle ping is not held back.
		/// </summary>
		private void ResetHeartbeatState()
		{
			lastInboundUtc = DateTime.UtcNow;
			lastPingSentUtc = DateTime.MinValue;
			lastHeartbeatAckUtc = DateTime.UtcNow;
			lastPongUtc = DateTime.UtcNow;
		}

		/// <summary>
		/// Only tears the socket down; it does not set forceDisconnect, so
		/// MaintainWebSocketConnection sees the closed socket and reconnects on its next pass.
		/// </summary>
		private void RequestReconnect(string reason)
		{
			Log("REQUEST RECONNECT → " + reason, LogLevel.Info);

			wsConnected = false;
			wsAuthenticated = false;

			try { wsCts?.Cancel(); } catch {}
			try { ws?.Abort(); } catch {}
			try { ws?.Dispose(); } catch {}

			ws = null;
			wsCts = null;
			receiveLoopRunning = false;
		}

		/// <summary>
		/// Reply to a server heartbeat; skipped when the socket is not open.
		/// </summary>
		private async Task SendPong()
		{
			if (!wsConnected || ws == null || ws.State != WebSocketState.Open)
				return;

			byte[] pongBytes = Encoding.UTF8.GetBytes("{\"type\":\"pong\"}");
			await SafeSend(pongBytes, "PONG");
		}

		/// <summary>
		/// True only when the principal's signed quantity equals desiredQty and its live
		/// REMOTE_SL/REMOTE_TP orders match remoteDesiredBrackets exactly in count, name, quantity
		/// and price. Example: groups {Sl 4990×2, Tp 5010×2} and {Sl 4985×1, no Tp} expect 3
		/// orders. A desired quantity of 0 requires no remote brackets at all.
		/// </summary>
		private bool IsRemotePrincipalStateAligned(int desiredQty, double slPrice, double tpPrice)
		{
			if (masterAccount == null)
				return false;

			int currentQty = GetSignedQty(masterAccount);
			if (currentQty != desiredQty)
				return false;

			var desiredOrders = masterAccount.Orders
				.Where(o =>
					o.Instrument == Instrument &&
					IsLive(o) &&
					((o.Name ?? string.Empty).StartsWith("REMOTE_SL", StringComparison.OrdinalIgnoreCase) ||
					 (o.Name ?? string.Empty).StartsWith("REMOTE_TP", StringComparison.OrdinalIgnoreCase)))
				.ToList();

			if (desiredQty == 0)
				return desiredOrders.Count == 0;

			// A leg counts only when both its price and its quantity are positive, the same rule
			// SyncRemoteBracketsToPrincipal uses when placing orders.
			int expectedOrders = remoteDesiredBrackets.Sum(b => (b.Sl > 0 && b.SlQty > 0 ? 1 : 0) + (b.Tp > 0 && b.TpQty > 0 ? 1 : 0));
			if (desiredOrders.Count != expectedOrders)
				return false;

			foreach (RemoteBracketSpec item in remoteDesiredBrackets)
			{
				// Order names carry the hashed group id, so each expected stop and target is
				// looked up by exact name.
				string key = GetRemoteOrderKey(item.Id);
				NinjaTrader.Cbi.Order stop = desiredOrders.FirstOrDefault(o => o.Name == "REMOTE_SL_" + key);
				NinjaTrader.Cbi.Order target = desiredOrders.FirstOrDefault(o => o.Name == "REMOTE_TP_" + key);

				if (item.Sl > 0 && item.SlQty > 0)
				{
					if (stop == null || stop.Quantity != item.SlQty || !ArePricesEqual(stop.StopPrice, item.Sl))
						return false;
				}

				if (item.Tp > 0 && item.TpQty > 0)
				{
					if (target == null || target.Quantity != item.TpQty || !ArePricesEqual(target.LimitPrice, item.Tp))
						return false;
				}
			}

			return true;
		}
		
		/// <summary>
		/// Re-applies a received snapshot for up to 8 attempts, the first after 600 ms and the rest
		/// after 400 ms each, about 3.4 s in all. It stops when a newer retry starts (sequence),
		/// copying stops, bracket retries are blocked, a newer snapshot replaces this one, or the
		/// principal is aligned. Attempts are skipped while an order was submitted less than 500 ms
		/// ago or a REMOTE_RX order is still working.
		/// </summary>
		private async Task ScheduleRemoteStateRetry(int desiredQty, double slPrice, double tpPrice, double entryPrice, long entryTime)
		{
			int sequence = ++remoteStateRetrySequence;
			for (int attempt = 0; attempt < 8; attempt++)
			{
				await Task.Delay(attempt == 0 ? 600 : 400);

				if (sequence != remoteStateRetrySequence)
					return;

				if (isRemoteMaster || !isCopyAllowed || masterAccount == null || !CheckLicense())
					return;

				if (remoteBracketRetryBlocked)
					return;

				if (desiredQty != remoteDesiredQty ||
					!ArePricesEqual(slPrice, remoteDesiredSl) ||
					!ArePricesEqual(tpPrice, remoteDesiredTp) ||
					!ArePricesEqual(entryPrice, remoteDesiredEntry) ||
					entryTime != remoteDesiredEntryTime)
					return;

				bool submitCooldownPassed = (DateTime.UtcNow - remoteLastSyncSubmitUtc).TotalMilliseconds >= 500;
				if (!submitCooldownPassed)
					continue;

				if (HasWorkingRemoteSyncOrder(masterAccount))
					continue;

				if (IsRemotePrincipalStateAligned(desiredQty, slPrice, tpPrice))
					return;

				// allowRetry is false so this attempt does not start another retry loop that would
				// replace this one.
				SyncPositionsRemote(desiredQty, slPrice, tpPrice, entryPrice, entryTime, false);

				if (IsRemotePrincipalStateAligned(desiredQty, slPrice, tpPrice))
					return;
			}
		}
		/// <summary>
		/// Supervises the connection while the mode is WebSocket and no server stop is active: it
		/// polls every 3 s while the socket is open, waits 1.5 s while a connect is running, and
		/// otherwise connects and then waits WS_RECONNECT_BASE_MS before the next pass.
		/// </summary>
		private async Task MaintainWebSocketConnection()
		{
			try
			{
		
				while (currentMode == CopyMode.WebSocket && !forceDisconnect)
				{
					try
					{
						if (ws != null && ws.State == WebSocketState.Open && wsConnected)
						{
							await Task.Delay(3000);
							continue;
						}

						if (isConnecting)
						{
							await Task.Delay(1500);
							continue;
						}

						Log("WS RECONNECTING...", LogLevel.Info);

						await ConnectWebSocket();
					}
					catch (Exception ex)
					{
						Log("WS RECONNECT ERROR: " + ex.Message, LogLevel.Info);
					}

					await Task.Delay(WS_RECONNECT_BASE_MS);
				}
			}
			catch (Exception ex)
			{
				Log("FATAL LOOP ERROR: " + ex.Message, LogLevel.Info);
			}
		}
		
		/// <summary>
		/// Ticks once a second while the WebSocket mode lasts: it forces a reconnect when the
		/// server has been silent for WS_SERVER_TIMEOUT_MS and otherwise sends an idle ping per the
		/// constants above. The finally clears heartbeatRunning so ConnectWebSocket can start it
		/// again after the loop ends.
		/// </summary>
		private async Task HeartbeatLoop()
		{
			try
			{
				while (currentMode == CopyMode.WebSocket && !forceDisconnect)
				{
					try
					{
						if (wsConnected && ws != null && ws.State == WebSocketState.Open)
						{
							DateTime now = DateTime.UtcNow;

							double msSinceInbound = (now - lastInboundUtc).TotalMilliseconds;
							double msSinceLastPing = (lastPingSentUtc == DateTime.MinValue)
								? double.MaxValue
								: (now - lastPingSentUtc).TotalMilliseconds;

							if (msSinceInbound >= WS_SERVER_TIMEOUT_MS)
							{
								Log($"WS TIMEOUT → no inbound for {msSinceInbound:F0} ms", LogLevel.Info);
								// After tearing the socket down the loop keeps running but skips
								// its checks until the reconnect loop has opened a new socket.
								RequestReconnect("server_timeout");
								await Task.Delay(1000);
								continue;
							}

							if (msSinceInbound >= WS_IDLE_PING_AFTER_MS && msSinceLastPing >= WS_PING_INTERVAL_MS)
							{
								byte[] pingBytes = Encoding.UTF8.GetBytes("{\"type\":\"ping\"}");
								await SafeSend(pingBytes, "PING");
								MarkPingSent();

								Log("PING", LogLevel.Debug);
							}
						}
					}
					catch (Exception ex)
					{
						Log("HEARTBEAT ERROR: " + ex.Message, LogLevel.Info);
					}

					await Task.Delay(1000);
				}
			}
			finally
			{
				heartbeatRunning = false;
			}
		}
		#endregion
		#region PRINCIPAL: WEBSOCKET - ENVÍOS
		
		/// <summary>
		/// First message on a new socket: the role comes from Mode, and both keys are escaped
		/// because the JSON is built by string concatenation.
		/// </summary>
		private async Task SendRegister()
		{
			if (!wsConnected || ws == null || ws.State != WebSocketState.Open)
				return;

			string role = isRemoteMaster ? "master" : "follower";

			string json =
				"{\"type\":\"register\"" +
				",\"role\":\"" + role + "\"" +
				",\"licenseKey\":\"" + EscapeJson(SerialKey) + "\"" +
				",\"copyKey\":\"" + EscapeJson(currentRemoteKey) + "\"" +
				"}";

			byte[] buffer = Encoding.UTF8.GetBytes(json);

			Log("WS REGISTER → role=" + role, LogLevel.Info);

			await SafeSend(buffer, "REGISTER");
		}
		
		/// <summary>
		/// Answers the server's "registered" message with the token it returned; an empty token
		/// sends nothing.
		/// </summary>
		private async Task SendAuth(string token)
		{
			if (!wsConnected || ws == null || ws.State != WebSocketState.Open)
				return;

			if (string.IsNullOrWhiteSpace(token))
				return;

			string json =
				"{\"type\":\"auth\"" +
				",\"token\":\"" + EscapeJson(token) + "\"" +
				"}";

			byte[] buffer = Encoding.UTF8.GetBytes(json);

			Log("WS AUTH → sending token", LogLevel.Info);

			await SafeSend(buffer, "AUTH");
		}
		
		/// <summary>
		/// Only an authenticated follower asks; the master answers with its current snapshot (see
		/// the request_sync branch in HandleMessage).
		/// </summary>
		private async Task SendRequestSync()
		{
			if (!wsConnected || !wsAuthenticated)
				return;
			if (isRemoteMaster || ws == null || ws.State != WebSocketState.Open)
				return;

			string msg = "{\"type\":\"request_sync\"}";
			byte[] buffer = Encoding.UTF8.GetBytes(msg);

			Log("FOLLOWER REQUESTING SYNC (AUTHENTICATED)", LogLevel.Info);

			await SafeSend(buffer, msg);
		}

		/// <summary>
		/// Master-only broadcast of the full state: signed quantity, first stop and target prices,
		/// entry price and time in Unix ms, and the per-OCO bracket groups. Invariant culture keeps
		/// '.' as the decimal separator, e.g. qty -2, sl 5010.25 gives "qty":-2,"sl":5010.25. The
		/// symbol lets receivers ignore messages for other instruments.
		/// </summary>
		private async Task SendPosition(
			int qty,
			double slPrice,
			double tpPrice,
			double entryPrice,
			long entryTime,
			List<RemoteBracketSpec> bracketSpecs = null)
		{
			if (!wsConnected || !wsAuthenticated)
				return;
			if (!isRemoteMaster || ws == null || ws.State != WebSocketState.Open)
				return;

			string symbol = Instrument != null && Instrument.MasterInstrument != null
				? Instrument.MasterInstrument.Name
				: string.Empty;
			// A null list is sent as an empty array, so receivers always find a brackets field and
			// skip the single-bracket fallback.
			string bracketsJson = SerializeRemoteBrackets(bracketSpecs ?? new List<RemoteBracketSpec>());
			string json = string.Format(
				CultureInfo.InvariantCulture,
				"{{\"type\":\"position\",\"symbol\":\"{0}\",\"qty\":{1},\"sl\":{2},\"tp\":{3},\"entryPrice\":{4},\"entryTime\":{5},\"brackets\":{6}}}",
				EscapeJson(symbol),
				qty,
				slPrice,
				tpPrice,
				entryPrice,
				entryTime,
				bracketsJson);

			byte[] buffer = Encoding.UTF8.GetBytes(json);

			Log("WS RAW JSON → " + json, LogLevel.Info);

			await SafeSend(buffer, json);
		}
		
		/// <summary>
		/// Master-only notice, scoped by symbol, that bracket orders for that instrument are
		/// withdrawn.
		/// </summary>
		private async Task SendRemoteCancelBrackets()
		{
			if (!wsConnected || !wsAuthenticated)
				return;
			if (!isRemoteMaster || ws == null || ws.State != WebSocketState.Open)
				return;

			string symbol = Instrument != null && Instrument.MasterInstrument != null
				? Instrument.MasterInstrument.Name
				: string.Empty;
			string json = string.Format(
				CultureInfo.InvariantCulture,
				"{{\"type\":\"cancel_brackets\",\"symbol\":\"{0}\"}}",
				EscapeJson(symbol));

			byte[] buffer = Encoding.UTF8.GetBytes(json);

			Log("WS RAW JSON → " + json, LogLevel.Info);

			await SafeSend(buffer, json);
		}
		
		/// <summary>
		/// Sends a plain limit order of the master with its unfilled remainder, keyed by the master
		/// OrderId. lastSentLimits skips messages whose price (within 1e-6) and remainder are
		/// unchanged, e.g. a repeated event for an order at 5000 with 2 remaining. The cache is
		/// written before sending, so an identical message is not offered again even if the send
		/// fails.
		/// </summary>
		private async Task SendStandaloneLimitUpsert(NinjaTrader.Cbi.Order order)
		{
			if (order == null)
				return;
			if (!wsConnected || !wsAuthenticated)
				return;
			if (!isRemoteMaster || ws == null || ws.State != WebSocketState.Open)
				return;

			string symbol = Instrument != null && Instrument.MasterInstrument != null
				? Instrument.MasterInstrument.Name
				: string.Empty;
			// Sends the unfilled remainder, not the original size: an order of 3 with 1 filled is
			// sent as qty 2; a fully filled order sends nothing.
			int remainingQty = Math.Max(0, order.Quantity - order.Filled);
			if (remainingQty <= 0)
				return;
			
			string id = order.OrderId;
			if (lastSentLimits.ContainsKey(id))
			{
				var prev = lastSentLimits[id];
				if (Math.Abs(prev.Price - order.LimitPrice) < 1e-6 && prev.Qty == remainingQty)
				{
					Log("SKIP DUPLICATE LMT → " + id, LogLevel.Info);
					return;
				}
			}
			
			lastSentLimits[id] = (order.LimitPrice, remainingQty);
			
			string json = string.Format(
				CultureInfo.InvariantCulture,
				"{{\"type\":\"standalone_limit\",\"op\":\"upsert\",\"symbol\":\"{0}\",\"id\":\"{1}\",\"action\":\"{2}\",\"price\":{3},\"qty\":{4}}}",
				EscapeJson(symbol),
				EscapeJson(order.OrderId),
				EscapeJson(order.OrderAction.ToString()),
				order.LimitPrice,
				remainingQty);

			byte[] buffer = Encoding.UTF8.GetBytes(json);
			
			Log($"WS SEND LMT | ID={order.OrderId} Price={order.LimitPrice} Qty={remainingQty} Action={order.OrderAction}", LogLevel.Info);

			Log("WS RAW JSON → " + json, LogLevel.Info);

			await SafeSend(buffer, json);
		}
		
		/// <summary>
		/// Tells followers to remove their copy of this master limit order; receivers match it by
		/// id only.
		/// </summary>
		private async Task SendStandaloneLimitCancel(NinjaTrader.Cbi.Order order)
		{
			if (order == null)
				return;
			if (!wsConnected || !wsAuthenticated)
				return;
			if (!isRemoteMaster || ws == null || ws.State != WebSocketState.Open)
				return;

			string symbol = Instrument != null && Instrument.MasterInstrument != null
				? Instrument.MasterInstrument.Name
				: string.Empty;
			string json = string.Format(
				CultureInfo.InvariantCulture,
				"{{\"type\":\"standalone_limit\",\"op\":\"cancel\",\"symbol\":\"{0}\",\"id\":\"{1}\"}}",
				EscapeJson(symbol),
				EscapeJson(order.OrderId));

			byte[] buffer = Encoding.UTF8.GetBytes(json);

			Log("WS RAW JSON → " + json, LogLevel.Info);

			await SafeSend(buffer, json);
		}
		
		/// <summary>
		/// ClientWebSocket permits only one send in progress at a time, so every outbound message
		/// goes through this single-slot lock.
		/// </summary>
		private readonly SemaphoreSlim wsSendLock = new SemaphoreSlim(1, 1);

		/// <summary>
		/// Tries up to 3 times with delays of 200, 400 and 600 ms after failures, holding the lock
		/// throughout so other sends wait. Success resets wsFailCount and counts as a ping for the
		/// heartbeat. After the last failure the failure count rises, and at 5 the socket is marked
		/// disconnected so the reconnect loop replaces it.
		/// </summary>
		private async Task SafeSend(byte[] buffer, string debugLabel)
		{
			int retries = 3;

			await wsSendLock.WaitAsync();

			try
			{
				for (int i = 0; i < retries; i++)
				{
					try
					{
						if (ws == null || ws.State != WebSocketState.Open)
							throw new Exception("WS not open");

						await ws.SendAsync(
							new ArraySegment<byte>(buffer),
							WebSocketMessageType.Text,
							true,
							wsCts != null ? wsCts.Token : CancellationToken.None);

						wsFailCount = 0;
						MarkPingSent();

						Log("SEND OK → " + debugLabel, LogLevel.Debug);
						return;
					}
					catch (Exception ex)
					{
						Log($"SEND FAIL ({i + 1}) → {ex.Message}", LogLevel.Info);

						await Task.Delay(200 * (i + 1));
					}
				}

				Log("SEND FAILED FINAL → " + debugLabel, LogLevel.Info);

				wsFailCount++;

				if (wsFailCount >= 5)
				{
					Log("WS FAIL THRESHOLD → reconnect", LogLevel.Info);
					wsConnected = false;
				}
			}
			finally
			{
				wsSendLock.Release();
			}
		}
		#endregion
		#region PRINCIPAL: WEBSOCKET - RECEPCIONES
		/// <summary>
		/// Names from the last followers_list message; only their count is kept in
		/// connectedFollowers.
		/// </summary>
		private List<string> connectedFollowersNames = new List<string>();
		/// <summary>
		/// Reads messages from the socket that was current when it started, copied into locals, so
		/// a reconnect that swaps ws and wsCts does not redirect this loop. Frames are appended
		/// until EndOfMessage and the text is capped at 65536 characters; pong and heartbeat
		/// messages are handled here, all others go to HandleMessage.
		/// </summary>
		private async Task ReceiveLoop()
		{
			if (receiveLoopRunning)
				return;

			receiveLoopRunning = true;

			byte[] buffer = new byte[4096];

			var activeWs = ws;
			var activeCts = wsCts;

			try
			{
				while (activeWs != null && activeWs.State == WebSocketState.Open)
				{
					try
					{
						var messageBuilder = new StringBuilder();

						WebSocketReceiveResult result;

						do
						{
							result = await activeWs.ReceiveAsync(
								new ArraySegment<byte>(buffer),
								activeCts != null ? activeCts.Token : CancellationToken.None);

							if (result.MessageType == WebSocketMessageType.Close)
							{
								Log("WS CLOSED BY SERVER", LogLevel.Info);

								wsConnected = false;
								// Leaves the frame loop only; the check after the loop then ends
								// the outer loop.
								break;
							}

							messageBuilder.Append(
								Encoding.UTF8.GetString(buffer, 0, result.Count));

							if (messageBuilder.Length > 65536)
								throw new InvalidOperationException("WebSocket message exceeds the allowed size.");
						}
						while (!result.EndOfMessage);

						if (result.MessageType == WebSocketMessageType.Close)
							break;

						string msg = messageBuilder.ToString();

						if (string.IsNullOrWhiteSpace(msg))
							continue;

						// Messages without a type are rejected before they count as inbound
						// activity, so they do not keep a silent connection alive.
						string preType = ExtractJsonString(msg, "type");
						if (string.IsNullOrWhiteSpace(preType))
						{
							Log("WS MESSAGE REJECTED → missing or invalid type", LogLevel.Info);
							continue;
						}

						MarkInboundActivity();

						if (string.Equals(preType, "pong", StringComparison.Ordinal))
						{
							Log("WS PONG", LogLevel.Debug);
							continue;
						}

						if (string.Equals(preType, "heartbeat", StringComparison.Ordinal))
						{
							Log("WS HEARTBEAT ← SERVER", LogLevel.Debug);
							// The server's heartbeat is answered with a pong; the client's own
							// pings are answered by the server with "pong" and need no reply.
							await SendPong();
							continue;
						}

						Log("WS RECEIVED RAW → " + msg, LogLevel.Debug);

						HandleMessage(msg);
					}
					catch (OperationCanceledException)
					{
						break;
					}
					catch (Exception ex)
					{
						Log("WS RECEIVE ERROR: " + ex.Message, LogLevel.Info);
						await Task.Delay(500);
					}
				}
			}
			finally
			{
				receiveLoopRunning = false;

				// Clears the flags only if the field still refers to this loop's socket, so an old
				// loop finishing late does not mark a newer connection as down.
				if (ws == activeWs && (ws == null || ws.State != WebSocketState.Open))
				{
					wsConnected = false;
					wsAuthenticated = false;
				}

				UpdateButtonToolTip();
			}
		}

		/// <summary>
		/// Dispatches by type. Connection messages (session_replaced, registered, authenticated)
		/// are handled even when copying is off; all others need isCopyAllowed and a symbol
		/// matching the chart instrument, while messages with no symbol are accepted. Position
		/// messages are checked for valid prices before being applied now or after the debounce.
		/// </summary>
		private void HandleMessage(string msg)
		{
			try
			{
				Log("HANDLE MSG → " + msg, LogLevel.Debug);

				string type = ExtractJsonString(msg, "type");
				if (string.IsNullOrWhiteSpace(type))
					return;

				// The server reports that another client took this session; forceDisconnect stops
				// both loops so this instance does not keep reconnecting.
				if (string.Equals(type, "session_replaced", StringComparison.Ordinal))
				{
					Log("⚠️ SESSION REPLACED BY SERVER", LogLevel.Info);

					try
					{
						wsConnected = false;
						wsAuthenticated = false;
						forceDisconnect = true;

						try { wsCts?.Cancel(); } catch {}
						try { ws?.Abort(); } catch {}
						try { ws?.Dispose(); } catch {}

						ws = null;
						wsCts = null;

						remoteMasterOnline = false;
						remoteFollowersOnline = false;

						UpdateButtonVisual();
						UpdateButtonToolTip();

						// After the button update, which allows copying in the WebSocket mode.
						isCopyAllowed = false;

						Log("WS CLOSED DUE TO SESSION REPLACEMENT", LogLevel.Info);
					}
					catch (Exception ex)
					{
						Log("SESSION REPLACED ERROR: " + ex.Message, LogLevel.Info);
					}

					return;
				}

				if (string.Equals(type, "registered", StringComparison.Ordinal))
				{
					MarkInboundActivity();
					Log("REGISTER OK", LogLevel.Info);

					string token = ExtractJsonString(msg, "token");

					// Not awaited; the server's "authenticated" reply arrives later through the
					// receive loop.
					if (!string.IsNullOrWhiteSpace(token))
						SendAuth(token);

					return;
				}

				if (string.Equals(type, "authenticated", StringComparison.Ordinal))
				{
					MarkInboundActivity();

					wsAuthenticated = true;
					Log("AUTHENTICATED OK", LogLevel.Info);
					UpdateButtonToolTip();
					
					// A follower asks for the master's current state right after auth, checking
					// every 500 ms for up to 5 tries until the socket is open and authenticated.
					if (!isRemoteMaster)
					{
						Task.Run(async () =>
						{
							int attempts = 5;

							for (int i = 0; i < attempts; i++)
							{
								await Task.Delay(500);

								if (ws != null && ws.State == WebSocketState.Open && wsConnected && wsAuthenticated)
								{
									await SendRequestSync();
									return;
								}
							}

							Log("SYNC REQUEST FAILED AFTER AUTH RETRIES", LogLevel.Info);
						});
					}

					return;
				}

				if (!isCopyAllowed)
					return;

				if (string.IsNullOrWhiteSpace(msg))
					return;

				string msgSymbol = ExtractJsonString(msg, "symbol");
				if (!string.IsNullOrWhiteSpace(msgSymbol))
				{
					if (Instrument?.MasterInstrument != null &&
						!string.Equals(msgSymbol, Instrument.MasterInstrument.Name, StringComparison.OrdinalIgnoreCase))
						return;
				}

				// Parses the first [ ... ] in the raw text by splitting on commas and removing
				// quotes, e.g. ["A","B"] gives A and B; only the resulting count is used
				// afterwards.
				if (string.Equals(type, "followers_list", StringComparison.Ordinal))
				{
					connectedFollowersNames.Clear();

					// array JSON tipo ["A","B"]
					int start = msg.IndexOf("[");
					int end = msg.IndexOf("]");

					if (start > 0 && end > start)
					{
						string inner = msg.Substring(start + 1, end - start - 1);

						string[] raw = inner.Split(',');

						foreach (string r in raw)
						{
							string clean = r.Replace("\"", "").Trim();

							if (!string.IsNullOrEmpty(clean))
								connectedFollowersNames.Add(clean);
						}
					}

					connectedFollowers = connectedFollowersNames.Count;

					UpdateButtonVisual();
					UpdateButtonToolTip();
					return;
				}
				
				// Master side: the relay reports whether any follower is online, which colours the
				// master button.
				if (string.Equals(type, "followers_status", StringComparison.Ordinal))
				{
					bool online;
					if (TryExtractJsonBool(msg, "online", out online))
					{
						remoteFollowersOnline = online;
						UpdateButtonVisual();
					}
					return;
				}
				
				// Follower side: the relay reports whether the master is online.
				if (string.Equals(type, "master_status", StringComparison.Ordinal))
				{
					bool online;
					if (TryExtractJsonBool(msg, "online", out online))
					{
						remoteMasterOnline = online;
						UpdateButtonVisual();
					}
					return;
				}
				
				// Mirrors a master's plain limit order on the principal account: op "cancel"
				// removes it by id, any other op inserts or updates it. Upserts need a positive
				// integer qty and a finite positive price; anything else is dropped.
				if (string.Equals(type, "standalone_limit", StringComparison.Ordinal))
				{
				    string op = ExtractJsonString(msg, "op");
				    string id = ExtractJsonString(msg, "id");
				
				    if (string.IsNullOrWhiteSpace(id))
				        return;
				
				    if (string.Equals(op, "cancel", StringComparison.OrdinalIgnoreCase))
				    {
				        CancelRemoteStandaloneLimit(id);
				        return;
				    }
				
				    // Upsert
				    string actionText = ExtractJsonString(msg, "action");
				
				    int qty;
				    if (!TryExtractJsonInt(msg, "qty", out qty) || qty <= 0)
				        return;
				
				    double price = ExtractJsonDouble(msg, "price");
				    if (price <= 0 || double.IsNaN(price) || double.IsInfinity(price))
				        return;

					Log($"HANDLE LMT | op={op} id={id} action={actionText} qty={qty} price={price}", LogLevel.Info);

				    UpsertRemoteStandaloneLimit(id, actionText, price, qty);
				    return;
				}

				// Only the master answers. It sends its current quantity, the first live stop and
				// target bracket prices, the last recorded entry, and the per-OCO groups.
				if (string.Equals(type, "request_sync", StringComparison.Ordinal))
				{
					if (!isRemoteMaster)
						return;

					Log("REQUEST_SYNC RECEIVED → SENDING POSITION", LogLevel.Info);

					int qty = GetSignedQty(masterAccount);

					NinjaTrader.Cbi.Order stop = masterAccount.Orders
						.Where(o => o.Instrument == Instrument && IsLive(o) && IsBracketOrder(o))
						.FirstOrDefault(o => IsStopLike(o));

					NinjaTrader.Cbi.Order target = masterAccount.Orders
						.Where(o => o.Instrument == Instrument && IsLive(o) && IsBracketOrder(o))
						.FirstOrDefault(o => IsTargetLike(o));

					double sl = stop != null ? stop.StopPrice : 0;
					double tp = target != null ? target.LimitPrice : 0;

					double syncEntryPrice = lastMasterEntryPrice;
					long syncEntryTime = lastMasterEntryTime;
					List<RemoteBracketSpec> syncBrackets = GetMasterRemoteBrackets(qty);

					Log($"SYNC SNAPSHOT → qty={qty} sl={sl} tp={tp} entry={syncEntryPrice} time={syncEntryTime}", LogLevel.Info);

					SendPosition(qty, sl, tp, syncEntryPrice, syncEntryTime, syncBrackets);

					return;
				}

				// From here on only position messages are handled; unknown types are ignored.
				if (!string.Equals(type, "position", StringComparison.Ordinal))
					return;
				
				int remoteQty;
				if (!TryExtractJsonInt(msg, "qty", out remoteQty))
					return;
				
				// int.MinValue is the sentinel this class uses for "no quantity", so a message
				// carrying it is ignored.
				if (remoteQty == int.MinValue)
					return;

				double slPrice = ExtractJsonDouble(msg, "sl");
				double tpPrice = ExtractJsonDouble(msg, "tp");
				double entryPrice = ExtractJsonDouble(msg, "entryPrice");
				long entryTime = ExtractJsonLong(msg, "entryTime");
				object rawBrackets;
				bool hasBracketsField = TryGetJsonValue(msg, "brackets", out rawBrackets);

				List<RemoteBracketSpec> remoteBrackets =
					hasBracketsField ? ExtractRemoteBrackets(msg) : new List<RemoteBracketSpec>();

				// Fallback for messages without a brackets field that still carry sl or tp: a
				// single LEGACY group is built whose size is the part of the position those prices
				// protect. Example: last qty 2 with no brackets, now qty 3 with an sl, gives
				// protected 1, the added contract only; a later qty 4 in the same direction adds 1
				// for 2; a reversal resets it to the full size.
				if (!hasBracketsField && (slPrice > 0 || tpPrice > 0))
				{
					int absQty = Math.Abs(remoteQty);
					int lastAbsQty = Math.Abs(legacyRemoteLastQty);
					bool sameDirection = remoteQty != 0 &&
					                     legacyRemoteLastQty != 0 &&
					                     Math.Sign(remoteQty) == Math.Sign(legacyRemoteLastQty);

					if (!legacyRemoteHadBrackets)
					{
						int incrementalProtected = sameDirection ? Math.Max(0, absQty - lastAbsQty) : absQty;
						legacyRemoteProtectedQty = incrementalProtected > 0 ? incrementalProtected : absQty;
					}
					else if (sameDirection && absQty != lastAbsQty)
					{
						int deltaAbs = absQty - lastAbsQty;
						legacyRemoteProtectedQty = Math.Max(0, Math.Min(absQty, legacyRemoteProtectedQty + deltaAbs));
					}
					else if (!sameDirection)
					{
						legacyRemoteProtectedQty = absQty;
					}

					// Never leaves a non-flat position with a zero-sized legacy bracket; it falls
					// back to the full size.
					if (legacyRemoteProtectedQty <= 0 && absQty > 0)
						legacyRemoteProtectedQty = absQty;

					remoteBrackets.Add(new RemoteBracketSpec
					{
						Id = "LEGACY",
						Sl = slPrice,
						SlQty = slPrice > 0 ? legacyRemoteProtectedQty : 0,
						Tp = tpPrice,
						TpQty = tpPrice > 0 ? legacyRemoteProtectedQty : 0
					});
					legacyRemoteHadBrackets = true;
				}
				else
				{
					// A legacy message without sl/tp ends the tracked legacy bracket, so the next
					// one with prices starts counting again.
					if (!hasBracketsField)
					{
						legacyRemoteProtectedQty = 0;
						legacyRemoteHadBrackets = false;
					}
				}

				// Kept for the direction and size comparison in the next legacy message.
				legacyRemoteLastQty = remoteQty;

				string remoteBracketSignature = GetRemoteBracketSignature(remoteBrackets);
				// A new bracket layout lifts the pause set when a REMOTE_SL/TP order was rejected,
				// so retries resume only after the master sends something different.
				if (!string.Equals(remoteBracketSignature, remoteDesiredBracketSignature, StringComparison.Ordinal))
					remoteBracketRetryBlocked = false;
				remoteDesiredBrackets = remoteBrackets;
				remoteDesiredBracketSignature = remoteBracketSignature;

				Log($"POSITION RX | qty={remoteQty} bracketsField={hasBracketsField} bracketGroups={remoteBrackets.Count} protectedQty={(hasBracketsField ? remoteBrackets.Sum(b => Math.Max(b.SlQty, b.TpQty)) : legacyRemoteProtectedQty)}", LogLevel.Info);

				// GUARDA: Valida que los precios sean válidos
				if (slPrice < 0 || tpPrice < 0 || entryPrice < 0 ||
				    double.IsNaN(slPrice) || double.IsInfinity(slPrice) ||
				    double.IsNaN(tpPrice) || double.IsInfinity(tpPrice) ||
				    double.IsNaN(entryPrice) || double.IsInfinity(entryPrice))
					return;

				// Para el primer mutation tras conexión, llamar SyncPositionsRemote directo (sin demora)
				if (isFirstRemotePositionAfterConnect && !isRemoteMaster)
				{
					isFirstRemotePositionAfterConnect = false;
					Log($"HOT SYNC TRIGGERED | qty={remoteQty} sl={slPrice} tp={tpPrice} entry={entryPrice} entryTime={entryTime}", LogLevel.Info);
					SyncPositionsRemote(remoteQty, slPrice, tpPrice, entryPrice, entryTime, true);
				}
				else
				{
					// Debounced through ScheduleRemoteSync so a burst of position messages results
					// in one sync with the newest values.
					RunBackground(ScheduleRemoteSync(remoteQty, slPrice, tpPrice, entryPrice, entryTime), "ScheduleRemoteSync");
				}
			}
			catch (Exception ex)
			{
				Log("HandleRemoteMessage error: " + ex.Message, LogLevel.Info);
			}
		}
		#endregion
		#region FOLLOWERS: REMOTO - SYNC POSICIONES
		/// <summary>
		/// remoteDesired* holds the newest snapshot received and is what retry loops compare
		/// against; lastRemoteProcessed* holds the last snapshot acted on through
		/// ScheduleRemoteSync, used to skip duplicates.
		/// </summary>
		private int remoteDesiredQty = int.MinValue;
		private double remoteDesiredSl = double.NaN;
		private double remoteDesiredTp = double.NaN;
		private double remoteDesiredEntry = double.NaN;
		private int lastRemoteProcessedQty = int.MinValue;
        private double lastRemoteProcessedSl = double.NaN;
        private double lastRemoteProcessedTp = double.NaN;
        private double lastRemoteProcessedEntry = double.NaN;
		private string remoteDesiredBracketSignature = string.Empty;
		private string lastRemoteProcessedBracketSignature = string.Empty;
		private List<RemoteBracketSpec> remoteDesiredBrackets = new List<RemoteBracketSpec>();

		/// <summary>
		/// Records the newest target before waiting, so a running retry loop sees the change at
		/// once and exits. After 250 ms only the newest call proceeds. A snapshot equal to the last
		/// processed one, in quantity, half-tick prices, entry time and bracket signature, is
		/// skipped; otherwise it is marked processed and applied with retries.
		/// </summary>
		private async Task ScheduleRemoteSync(int masterQty, double slPrice, double tpPrice, double entryPrice, long entryTime)
		{
			int sequence = ++remoteSyncSequence;
			remoteDesiredQty = masterQty;
			remoteDesiredSl = slPrice;
			remoteDesiredTp = tpPrice;
			remoteDesiredEntry = entryPrice;
			remoteDesiredEntryTime = entryTime;

			await Task.Delay(250);

			if (sequence != remoteSyncSequence)
				return;

			if (isRemoteMaster || !isCopyAllowed || masterAccount == null || !CheckLicense())
				return;

			if (
				masterQty == lastRemoteProcessedQty &&
				ArePricesEqual(slPrice, lastRemoteProcessedSl) &&
				ArePricesEqual(tpPrice, lastRemoteProcessedTp) &&
				ArePricesEqual(entryPrice, lastRemoteProcessedEntry) &&
				entryTime == lastRemoteProcessedEntryTime &&
				string.Equals(remoteDesiredBracketSignature, lastRemoteProcessedBracketSignature, StringComparison.Ordinal)
			)
				return;

			lastRemoteProcessedQty = masterQty;
			lastRemoteProcessedSl = slPrice;
			lastRemoteProcessedTp = tpPrice;
            lastRemoteProcessedEntry = entryPrice;
            lastRemoteProcessedEntryTime = entryTime;
			lastRemoteProcessedBracketSignature = remoteDesiredBracketSignature;

			SyncPositionsRemote(masterQty, slPrice, tpPrice, entryPrice, entryTime, true);
		}
		#endregion
		#region PRINCIPAL: LIMIT-EVENT
		/// <summary>
		/// Remote limit id → the order this instance placed on the principal for it; rebuilt from
		/// order names when an entry is missing.
		/// </summary>
		private readonly Dictionary<string, Order> remoteStandaloneLimits = new Dictionary<string, Order>();
		
		/// <summary>
		/// Applies a master limit order to the principal. A known live order is changed only if its
		/// price differs by more than 1e-6 or its quantity differs; otherwise a live order named
		/// REMOTE_LIMIT_&lt;id&gt; is adopted; only then is a new Day limit order submitted. The
		/// action text must name an OrderAction member, e.g. "Buy" or "SellShort", as produced by
		/// the master's ToString.
		/// </summary>
		private void UpsertRemoteStandaloneLimit(string remoteId, string actionText, double price, int qty)
		{
			Log($"FOLLOWER UPSERT LMT | ID={remoteId} Price={price} Qty={qty} Action={actionText}", LogLevel.Info);

			if (masterAccount == null)
				return;

			if (string.IsNullOrWhiteSpace(remoteId))
				return;

			if (price <= 0)
				return;

			if (qty <= 0)
				return;

			OrderAction action;
			if (!Enum.TryParse(actionText, out action))
				return;

			Order live = null;
			remoteStandaloneLimits.TryGetValue(remoteId, out live);

			if (IsLive(live))
			{
				if (Math.Abs(live.LimitPrice - price) > 1e-6 || live.Quantity != qty)
				{
					live.LimitPriceChanged = price;
					live.QuantityChanged = qty;
					masterAccount.Change(new[] { live });
				}
				return;
			}

			// Protección extra anti-duplicados (por si se reinicia estado)
			Order existing = masterAccount.Orders.FirstOrDefault(o =>
				o != null &&
				o.Instrument == Instrument &&
				o.Name == "REMOTE_LIMIT_" + remoteId &&
				IsLive(o));

			if (IsLive(existing))
			{
				remoteStandaloneLimits[remoteId] = existing;

				if (Math.Abs(existing.LimitPrice - price) > 1e-6 || existing.Quantity != qty)
				{
					existing.LimitPriceChanged = price;
					existing.QuantityChanged = qty;

					masterAccount.Change(new[] { existing });
				}
				return;
			}

			Order created = masterAccount.CreateOrder(
			    Instrument,
			    action,
			    OrderType.Limit,
			    OrderEntry.Manual,
			    TimeInForce.Day,
			    qty,
			    price,
			    0,
			    "",
			    "REMOTE_LIMIT_" + remoteId,
			    DateTime.MaxValue,
			    null
			);

			Log($"FOLLOWER SUBMIT LMT → {remoteId}", LogLevel.Info);

			masterAccount.Submit(new[] { created });

			remoteStandaloneLimits[remoteId] = created;
		}
		
		/// <summary>
		/// Cancels the principal's copy, looking it up by name when the map has no live entry, and
		/// always drops the map entry, even if nothing was live.
		/// </summary>
		private void CancelRemoteStandaloneLimit(string remoteId)
		{
			if (masterAccount == null)
				return;

			if (string.IsNullOrWhiteSpace(remoteId))
				return;

			Order live = null;
			remoteStandaloneLimits.TryGetValue(remoteId, out live);

			if (!IsLive(live))
			{
				live = masterAccount.Orders.FirstOrDefault(o =>
					o != null &&
					o.Instrument == Instrument &&
					o.Name == "REMOTE_LIMIT_" + remoteId &&
					IsLive(o));
			}

			if (IsLive(live))
				masterAccount.Cancel(new[] { live });

			remoteStandaloneLimits.Remove(remoteId);
		}
		#endregion
		#region PRINCIPAL: COPY TRADES
		/// <summary>
		/// Static, so it is shared by every instance of this indicator in the process and survives
		/// reloads; currentMode is this instance's working copy.
		/// </summary>
		private static CopyMode sessionMode = CopyMode.Off;
		private CopyMode currentMode = CopyMode.Off;
		
		private DateTime buttonPressTime;

		/// <summary>
		/// Drag state for the button; dragMoved separates a drag from a click once the pointer
		/// moves more than 2 pixels.
		/// </summary>
		private bool isDragging = false;
		private bool dragMoved = false;
		private Point dragStartMouse;
		private Thickness dragStartMargin;
		private bool isCopyAllowed = false;
		private bool licenseOk = false;
		
		/// <summary>
		/// Resolved once at DataLoaded; its order gives the order in which followers are synced.
		/// </summary>
		private List<Account> followerAccounts = new List<Account>();
		private Account masterAccount = null;
		
		private int lastMasterQty = int.MinValue;
		/// <summary>
		/// Last quantity the followers were synced to; a stable sync whose quantity matches it
		/// skips SyncPositions but may still broadcast bracket or price changes.
		/// </summary>
		private int lastStableSyncedMasterQty = int.MinValue;
		
		/// <summary>
		/// Each delayed task stores the value after incrementing it and proceeds only if it is
		/// still current when its delay ends, so only the newest scheduled call acts.
		/// </summary>
		private int masterSyncSequence = 0;
		private int followerBracketSyncSequence = 0;

		private ClientWebSocket ws = null;
		private CancellationTokenSource wsCts = null;
		private bool wsConnected = false;
		private bool wsAuthenticated = false;
		private int connectedFollowers = 0;
		private bool remoteMasterOnline = false;
		private bool remoteFollowersOnline = false;
		private bool forceDisconnect = false;
		private bool receiveLoopRunning = false;
		private Task maintainTask = null;
		
		private bool heartbeatRunning = false;
		private DateTime lastInboundUtc = DateTime.MinValue;
		private DateTime lastPingSentUtc = DateTime.MinValue;
		private DateTime lastHeartbeatAckUtc = DateTime.MinValue;
		
		private bool isRemoteMaster = false;
		
		/// <summary>
		/// Set while CancelAllBrackets runs; OnMasterOrderUpdate checks it before starting its
		/// flat-brackets cleanup.
		/// </summary>
		private bool isCancellingFollowers = false; 
		
		/// <summary>
		/// Master OrderId → the price and remaining quantity last sent for it, used to skip
		/// repeated upserts.
		/// </summary>
		private Dictionary<string, (double Price, int Qty)> lastSentLimits = new Dictionary<string, (double, int)>();
		
		private string currentRemoteKey = string.Empty;
		
		private long lastRemoteProcessedEntryTime = 0;
		private int remoteSyncSequence = 0;
		private int remoteStateRetrySequence = 0;
		/// <summary>
		/// Snapshot last broadcast by the master; ScheduleStableMasterSync sends only when the
		/// current snapshot differs from it.
		/// </summary>
		private int lastStableBroadcastQty = int.MinValue;
		private double lastStableBroadcastSl = double.NaN;
		private double lastStableBroadcastTp = double.NaN;
		private double lastStableBroadcastEntry = double.NaN;
		private long lastStableBroadcastEntryTime = 0;
		
		/// <summary>
		/// Set by OnMasterExecutionUpdate; the time is this machine's clock in Unix milliseconds,
		/// which followers compare with their own clock.
		/// </summary>
		private double lastMasterEntryPrice = 0;
		private long lastMasterEntryTime = 0;
		
		private long remoteDesiredEntryTime = 0;
		private string lastStableBroadcastBracketSignature = string.Empty;
		/// <summary>
		/// Time of the last remote sync submission; retries wait at least 500 ms after it.
		/// </summary>
		private DateTime remoteLastSyncSubmitUtc = DateTime.MinValue;
		/// <summary>
		/// Set when a REMOTE_SL/TP order is rejected; retries stop until a different bracket
		/// signature arrives.
		/// </summary>
		private bool remoteBracketRetryBlocked = false;
		private int legacyRemoteProtectedQty = 0;
		private int legacyRemoteLastQty = 0;
		private bool legacyRemoteHadBrackets = false;
		private int wsFailCount = 0;
		
		private DateTime lastPongUtc = DateTime.MinValue;
		
		private bool isFirstRemotePositionAfterConnect = false;
		
		/// <summary>
		/// Received entries whose master fill is older than this are not copied.
		/// </summary>
		private const int MAX_ENTRY_DELAY_SECONDS = 30;

		/// <summary>
		/// Runs 100 ms after a master event; only the newest call proceeds, and only if the
		/// principal still holds the same quantity. A quantity change syncs local followers, and a
		/// flat principal also clears their brackets. A master in WebSocket role broadcasts
		/// whenever quantity, first sl/tp, entry or bracket groups differ from the last broadcast.
		/// Example: fills 0→1→2 within 50 ms produce one sync to 2.
		/// </summary>
		private async Task ScheduleStableMasterSync(int masterQty)
		{
			int sequence = ++masterSyncSequence;
			await Task.Delay(100);

			if (sequence != masterSyncSequence)
				return;

			if (masterAccount == null || !isCopyAllowed || !CheckLicense())
				return;

			int stableQty = GetSignedQty(masterAccount);
			if (stableQty != masterQty)
				return;

			var live = masterAccount.Orders
				.Where(o => o.Instrument == Instrument && IsLive(o) && IsBracketOrder(o))
				.ToList();

			var stop = live.FirstOrDefault(o => IsStopLike(o));
			var target = live.FirstOrDefault(o => IsTargetLike(o));

			double sl = stop != null ? stop.StopPrice : 0;
			double tp = target != null ? target.LimitPrice : 0;
			// Entry price and time are sent only while in a position, so a flat snapshot carries
			// zeros.
			double entryPrice = stableQty != 0 ? lastMasterEntryPrice : 0;
			long entryTime = stableQty != 0 ? lastMasterEntryTime : 0;
			List<RemoteBracketSpec> masterBrackets = GetMasterRemoteBrackets(stableQty);
			string masterBracketSignature = GetRemoteBracketSignature(masterBrackets);

			bool positionChanged = stableQty != lastStableSyncedMasterQty;
			bool broadcastChanged =
				stableQty != lastStableBroadcastQty ||
				!ArePricesEqual(sl, lastStableBroadcastSl) ||
				!ArePricesEqual(tp, lastStableBroadcastTp) ||
				!ArePricesEqual(entryPrice, lastStableBroadcastEntry) ||
				entryTime != lastStableBroadcastEntryTime ||
				!string.Equals(masterBracketSignature, lastStableBroadcastBracketSignature, StringComparison.Ordinal);

			if (positionChanged)
			{
				lastStableSyncedMasterQty = stableQty;
				SyncPositions(stableQty);
				if (stableQty == 0)
					CancelAllBrackets();
			}

			if (isRemoteMaster && broadcastChanged)
			{
				lastStableBroadcastQty = stableQty;
				lastStableBroadcastSl = sl;
				lastStableBroadcastTp = tp;
				lastStableBroadcastEntry = entryPrice;
				lastStableBroadcastEntryTime = entryTime;
				lastStableBroadcastBracketSignature = masterBracketSignature;

				SendPosition(stableQty, sl, tp, entryPrice, entryTime, masterBrackets);
			}
		}
		#endregion
		
		#region MASTER: EVENTOS
		/// <summary>
		/// Only events for the principal on the chart's instrument count; the quantity is read from
		/// the account rather than the event and handed to the debounced sync.
		/// </summary>
		private void OnMasterPositionUpdate(object sender, PositionEventArgs e)
		{
			if (!isCopyAllowed || masterAccount == null || !CheckLicense())
				return;

			if (e.Position.Account != masterAccount || e.Position.Instrument != Instrument)
				return;

			int qty = GetSignedQty(masterAccount);
			lastMasterQty = qty;

			RunBackground(ScheduleStableMasterSync(qty), "ScheduleStableMasterSync");
		}

		/// <summary>
		/// Runs several independent checks on each principal order event: OCO cancels trigger a
		/// re-broadcast, a rejected remote bracket pauses retries, bracket or limit changes trigger
		/// a stable sync, plain limit orders are mirrored, the loss of every bracket clears
		/// follower brackets, and live bracket updates re-sync follower SL/TP.
		/// </summary>
		private void OnMasterOrderUpdate(object sender, OrderEventArgs e)
		{
			if (!isCopyAllowed || e.Order == null || masterAccount == null || !CheckLicense())
				return;

			if (e.Order.Account != masterAccount ||
				e.Order.Instrument != Instrument)
				return;

			Log($"DEBUG LIMIT CHECK → Name={e.Order.Name} OCO={e.Order.Oco} Type={e.Order.OrderType}", LogLevel.Info);

			// A cancelled OCO leg changes what the master protects, so the snapshot is re-sent
			// after the debounce.
			if (isRemoteMaster &&
				!string.IsNullOrEmpty(e.Order.Oco) &&
				e.Order.OrderState == OrderState.Cancelled)
			{			
				Log("BRACKET CANCEL DETECTED → OCO=" + e.Order.Oco, LogLevel.Info);

				var liveBrackets = masterAccount.Orders
					.Where(o => o.Instrument == Instrument && IsBracketOrder(o) && IsLive(o))
					.ToList();

				double sl = 0;
				double tp = 0;

				var stop = liveBrackets.FirstOrDefault(o => IsStopLike(o));
				var target = liveBrackets.FirstOrDefault(o => IsTargetLike(o));

				if (stop != null) sl = stop.StopPrice;
				if (target != null) tp = target.LimitPrice;

				int qty = GetSignedQty(masterAccount);

				Log($"RE-SYNC AFTER CANCEL → qty={qty} sl={sl} tp={tp}", LogLevel.Info);

				RunBackground(ScheduleStableMasterSync(qty), "ScheduleStableMasterSync");
			}
			
			Log($"MASTER ORDER UPDATE | Name={e.Order.Name} State={e.Order.OrderState} Type={e.Order.OrderType} Price={e.Order.LimitPrice} Qty={e.Order.Quantity} Filled={e.Order.Filled}", LogLevel.Info);
			
			string orderName = e.Order.Name ?? string.Empty;
			// Applies to a follower instance placing REMOTE_SL/TP on the principal; bumping the
			// retry sequence also stops any retry loop already running.
			if (!isRemoteMaster &&
				e.Order.OrderState == OrderState.Rejected &&
				(orderName.StartsWith("REMOTE_SL", StringComparison.OrdinalIgnoreCase) ||
				 orderName.StartsWith("REMOTE_TP", StringComparison.OrdinalIgnoreCase)))
			{
				remoteBracketRetryBlocked = true;
				remoteStateRetrySequence++;
				Log("REMOTE BRACKET REJECTED → retries paused until a new master snapshot", LogLevel.Info);
			}

			// Covers new brackets, modified prices and limit order changes, which do not
			// necessarily move the position.
			if (isRemoteMaster)
			{
				// Cubre ambos casos: órdenes nuevas y cambios de precio
				if (IsBracketOrder(e.Order) || IsStandaloneLimitOrder(e.Order))
					RunBackground(ScheduleStableMasterSync(GetSignedQty(masterAccount)), "ScheduleStableMasterSync");
			}
			
			// Live plain limit orders are copied to followers and broadcast; on cancel, reject or
			// fill the follower copies are cancelled and forgotten, and followers of the relay are
			// told to cancel.
			if (IsStandaloneLimitOrder(e.Order))
			{
				if (IsLive(e.Order))
				{
					SyncStandaloneLimit(e.Order);

					if (isRemoteMaster)
						RunBackground(SendStandaloneLimitUpsert(e.Order), "SendStandaloneLimitUpsert");
				}
				else if (IsTerminalOrderState(e.Order.OrderState))
				{
					CancelStandaloneLimitCopies(e.Order);
					RemoveStandaloneLimitCopies(e.Order);

					if (isRemoteMaster)
						RunBackground(SendStandaloneLimitCancel(e.Order), "SendStandaloneLimitCancel");
				}
			}
			
			// When a cancel leaves the principal with no live bracket orders, follower brackets
			// are removed, and the master broadcasts zero sl/tp; the broadcast cache is set to
			// match so the next stable sync compares against that state.
			if (e.Order.OrderState == OrderState.Cancelled &&
				!isCancellingFollowers &&
				!masterAccount.Orders.Any(o =>
					o.Instrument == Instrument &&
					IsBracketOrder(o) &&
					IsLive(o)))
			{
				CancelAllBrackets();

				if (isRemoteMaster)
				{
					lastStableBroadcastSl = 0;
					lastStableBroadcastTp = 0;
					lastStableBroadcastBracketSignature = string.Empty;
					SendPosition(GetSignedQty(masterAccount), 0, 0, 0, 0);
				}
			}

			// Mirrors the master's current stop and target onto followers as soon as a bracket is
			// live or changed.
			if (IsLive(e.Order) && IsBracketOrder(e.Order))
				SyncBrackets();
		}
		
		/// <summary>
		/// Debounces follower-driven bracket syncs: after 175 ms only the newest call runs
		/// SyncBrackets.
		/// </summary>
		private async Task ScheduleFollowerBracketResync()
		{
			int sequence = ++followerBracketSyncSequence;
			await Task.Delay(175);

			if (sequence != followerBracketSyncSequence)
				return;

			if (!isCopyAllowed || masterAccount == null || !CheckLicense())
				return;

			SyncBrackets();
		}

		/// <summary>
		/// When the principal is flat, this follower's brackets are cancelled and, if the follower
		/// still holds a position, every follower is flattened. A flat follower needs nothing;
		/// otherwise its brackets are re-sized to its new quantity through the debounced re-sync.
		/// </summary>
		private void OnFollowerPositionUpdate(object sender, PositionEventArgs e)
		{
			if (!isCopyAllowed || masterAccount == null || !CheckLicense())
				return;

			if (e.Position == null || e.Position.Instrument != Instrument)
				return;

			if (!followerAccounts.Contains(e.Position.Account))
				return;

			int masterQty = GetSignedQty(masterAccount);
			int followerQty = GetSignedQty(e.Position.Account);

			if (masterQty == 0)
			{
				CancelBracketOrdersForAccount(e.Position.Account);

				if (followerQty != 0)
					SyncPositions(0);

				return;
			}

			if (followerQty == 0)
				return;

			RunBackground(ScheduleFollowerBracketResync(), "ScheduleFollowerBracketResync");
		}
		#endregion
			#region SOPORTE

		/// <summary>
		/// Long positions are positive and any other market position is returned negated; an
		/// account with no position on this instrument gives 0.
		/// </summary>
		private int GetSignedQty(Account acc)
		{
			var pos = acc.Positions.FirstOrDefault(x => x.Instrument == Instrument);

			if (pos == null)
				return 0;

			if (pos.MarketPosition != MarketPosition.Long)
				return -pos.Quantity;

			return pos.Quantity;
		}
		
		/// <summary>
		/// Buy and BuyToCover add, Sell and SellShort subtract; any other action counts as 0.
		/// </summary>
		private int GetSignedOrderQty(OrderAction action, int qty)
		{
		    switch (action)
		    {
		        case OrderAction.Buy:
		        case OrderAction.BuyToCover:
		            return qty;

		        case OrderAction.Sell:
		        case OrderAction.SellShort:
		            return -qty;

		        default:
		            return 0;
		    }
		}

		/// <summary>
		/// Sums the signed unfilled remainder of live orders with the given names on this
		/// instrument. Example: SYNC Buy 3 with 1 filled gives +2, SYNC_CLOSE Sell 1 gives -1,
		/// total +1.
		/// </summary>
		private int GetPendingNamedQty(Account acc, params string[] orderNames)
		{
			if (acc == null || orderNames == null || orderNames.Length == 0)
				return 0;

			return acc.Orders
				.Where(o =>
					o != null &&
					o.Instrument == Instrument &&
					orderNames.Contains(o.Name) &&
					IsLive(o))
				.Sum(o =>
				{
					int remaining = Math.Max(0, o.Quantity - o.Filled);
					return GetSignedOrderQty(o.OrderAction, remaining);
				});
		}

		private bool HasWorkingNamedOrder(Account acc, params string[] orderNames)
		{
			if (acc == null || orderNames == null || orderNames.Length == 0)
				return false;

			return acc.Orders.Any(o =>
				o != null &&
				o.Instrument == Instrument &&
				orderNames.Contains(o.Name) &&
				IsLive(o));
		}

		/// <summary>
		/// Prices match within half a tick, e.g. with a 0.25 tick 5000.00 and 5000.10 match but
		/// 5000.00 and 5000.25 do not; without a tick size the tolerance is 1e-6. NaN matches only
		/// NaN.
		/// </summary>
		private bool ArePricesEqual(double a, double b)
		{
			if (double.IsNaN(a) && double.IsNaN(b))
				return true;

			double tolerance = TickSize > 0 ? TickSize * 0.5 : 1e-6;
			return Math.Abs(a - b) <= tolerance;
		}

		/// <summary>
		/// Signed quantity still waiting in the local copy orders, counted so a follower is not
		/// sent the same difference twice.
		/// </summary>
		private int GetPendingSyncQty(Account acc)
		{
			return GetPendingNamedQty(acc, "SYNC", "SYNC_CLOSE");
		}

		/// <summary>
		/// Position plus working SYNC orders: what the follower will hold once those orders fill.
		/// </summary>
		private int GetEffectiveFollowerQty(Account acc)
		{
			return GetSignedQty(acc) + GetPendingSyncQty(acc);
		}

		private bool HasWorkingSyncOrder(Account acc)
		{
			return HasWorkingNamedOrder(acc, "SYNC", "SYNC_CLOSE");
		}
		#endregion
		
		#region MERCADO: ACCIÓN REMOTA(copytrading)
		/// <summary>
		/// Same as the local version but for the market orders placed on the principal from remote
		/// snapshots.
		/// </summary>
		private int GetPendingRemoteSyncQty(Account acc)
        {
            return GetPendingNamedQty(acc, "REMOTE_RX", "REMOTE_RX_CLOSE");
        }

        private bool HasWorkingRemoteSyncOrder(Account acc)
        {
            return HasWorkingNamedOrder(acc, "REMOTE_RX", "REMOTE_RX_CLOSE");
        }

		/// <summary>
		/// Brings the principal to a received snapshot in one step per call: if a REMOTE_RX order
		/// is working it only schedules a retry; if the position is on the wrong side it closes it
		/// fully; if the size differs it submits the difference, gating entries by time and price;
		/// once the size matches it reconciles REMOTE_SL/TP brackets. Each step that leaves work
		/// undone relies on ScheduleRemoteStateRetry when allowRetry is true.
		/// </summary>
		private void SyncPositionsRemote(int masterQty, double slPrice, double tpPrice, double entryPrice, long entryTime, bool allowRetry)
		{
			if (masterAccount == null)
				return;

			// Stored first so that running retry loops and the next debounce compare against this
			// snapshot.
			remoteDesiredQty = masterQty;
			remoteDesiredSl = slPrice;
			remoteDesiredTp = tpPrice;
			remoteDesiredEntry = entryPrice;
			remoteDesiredEntryTime = entryTime;

			if (HasWorkingRemoteSyncOrder(masterAccount))
			{
				Log(string.Format("REMOTE SYNC BUSY | DesiredQty={0}", masterQty), LogLevel.Debug);
				if (allowRetry)
					RunBackground(ScheduleRemoteStateRetry(masterQty, slPrice, tpPrice, entryPrice, entryTime), "ScheduleRemoteStateRetry");
				return;
			}

			int liveAcc = GetSignedQty(masterAccount);
			int pendingAcc = GetPendingRemoteSyncQty(masterAccount);
			int effectiveAcc = liveAcc + pendingAcc;

			// ========================
			// CLOSE / REVERSAL
			// ========================
			if (effectiveAcc != 0 && masterQty != 0 && Math.Sign(effectiveAcc) != Math.Sign(masterQty))
			{
				// Protective orders for the side being closed are pulled first so they are not
				// left behind or filled against the close.
				CancelRemoteBracketsOnPrincipal();

				int closeQty = Math.Abs(effectiveAcc);
				if (closeQty <= 0)
					return;

				OrderAction closeAction =
				    effectiveAcc > 0
				    ? OrderAction.Sell
				    : OrderAction.BuyToCover;

				remoteLastSyncSubmitUtc = DateTime.UtcNow;

				Log($"REMOTE CLOSE SUBMIT | Current={liveAcc} Pending={pendingAcc} Effective={effectiveAcc} Desired={masterQty} Qty={closeQty} Action={closeAction}", LogLevel.Info);

				masterAccount.Submit(new[]
				{
				    masterAccount.CreateOrder(
				        Instrument,
				        closeAction,
				        OrderType.Market,
				        OrderEntry.Manual,
				        TimeInForce.Day,
				        closeQty,
				        0,
				        0,
				        "",
				        "REMOTE_RX_CLOSE",
				        DateTime.MaxValue,
				        null
				    )
				});

				if (allowRetry)
					RunBackground(ScheduleRemoteStateRetry(masterQty, slPrice, tpPrice, entryPrice, entryTime), "ScheduleRemoteStateRetry");

				return;
			}

			// ========================
			// ACUMULACIÓN REAL
			// ========================
			int diffQty = masterQty - effectiveAcc;

			// Example: effective 1, desired 3 gives diff +2 and a Buy of 2; effective 3, desired 1
			// gives diff -2 and a Sell of 2.
			if (diffQty != 0)
			{
				OrderAction actionAcc;

				if (diffQty > 0)
					actionAcc = (effectiveAcc < 0) ? OrderAction.BuyToCover : OrderAction.Buy;
				else
					actionAcc = (effectiveAcc > 0) ? OrderAction.Sell : OrderAction.SellShort;

				int qtyAcc = Math.Abs(diffQty);

				if (qtyAcc <= 0)
					return;

				// An entry opens from flat or grows a position in the same direction; reductions
				// do not count as entries and skip the time and price checks.
				bool isEntry =
				    masterQty != 0 &&
				    (effectiveAcc == 0 ||
				     (Math.Sign(effectiveAcc) == Math.Sign(masterQty) &&
				      Math.Abs(masterQty) > Math.Abs(effectiveAcc)));

				// A missing entry time (0), one older than MAX_ENTRY_DELAY_SECONDS, or one more
				// than 2 s ahead of this clock blocks the entry; the principal stays at its
				// current size.
				if (isEntry && !IsWithinEntryTimeLimit(entryTime))
				{
					double age = entryTime > 0
						? (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - entryTime) / 1000.0
						: 0;

					Log($"REMOTE ENTRY BLOCKED BY TIME | Age={age:F2}s Limit={MAX_ENTRY_DELAY_SECONDS}s", LogLevel.Info);
					return;
				}

				// The current ask (buy) or bid (sell) must be within EntryTolerance points of the
				// master's fill price.
				if (isEntry && !IsWithinEntryTolerance(entryPrice, diffQty))
				{
					double currentPrice = GetCurrentExecutionPrice(diffQty);
					double diff = (entryPrice > 0 && currentPrice > 0) ? Math.Abs(currentPrice - entryPrice) : 0;

					Log($"REMOTE ENTRY BLOCKED | Entry={entryPrice} Current={currentPrice} Diff={diff} Tol={EntryTolerance}", LogLevel.Info);
					return;
				}

				remoteLastSyncSubmitUtc = DateTime.UtcNow;

				// Entries and reductions get different names so the execution handler and the
				// pending-quantity sums can tell them apart.
				string remoteSyncName = isEntry ? "REMOTE_RX" : "REMOTE_RX_CLOSE";
				string remoteSyncMode = isEntry ? "ENTRY" : "CLOSE/REDUCE";
				Log($"REMOTE {remoteSyncMode} SUBMIT | Current={liveAcc} Pending={pendingAcc} Effective={effectiveAcc} Desired={masterQty} Diff={diffQty} Qty={qtyAcc} Action={actionAcc}", LogLevel.Info);

				masterAccount.Submit(new[]
				{
				    masterAccount.CreateOrder(
				        Instrument,
				        actionAcc,
				        OrderType.Market,
				        OrderEntry.Manual,
				        TimeInForce.Day,
				        qtyAcc,
				        0,
				        0,
				        "",
				        remoteSyncName,
				        DateTime.MaxValue,
				        null
				    )
				});

				if (allowRetry)
					RunBackground(ScheduleRemoteStateRetry(masterQty, slPrice, tpPrice, entryPrice, entryTime), "ScheduleRemoteStateRetry");

				return;
			}

			// ========================
			// MANAGE BRACKETS
			// ========================
			if (masterQty != 0)
			{
				SyncRemoteBracketsToPrincipal(masterQty, slPrice, tpPrice);
			}
			else
			{
				CancelRemoteBracketsOnPrincipal();
			}

			// Orders just changed or submitted may not show the new values yet, so a mismatch here
			// schedules retries rather than being treated as a failure.
			if (allowRetry && !IsRemotePrincipalStateAligned(masterQty, slPrice, tpPrice))
				RunBackground(ScheduleRemoteStateRetry(masterQty, slPrice, tpPrice, entryPrice, entryTime), "ScheduleRemoteStateRetry");
		}
		
		/// <summary>
		/// For each desired group it keeps one REMOTE_SL_&lt;key&gt; stop and one
		/// REMOTE_TP_&lt;key&gt; limit on the principal, changing size or price in place when they
		/// differ by more than half a tick. Missing legs are submitted together in a shared OCO,
		/// legs whose price or size is zero are cancelled, and any remote bracket whose name is not
		/// in the desired set is cancelled at the end.
		/// </summary>
		private void SyncRemoteBracketsToPrincipal(int masterQty, double slPrice, double tpPrice)
		{
			var liveRemote = masterAccount.Orders
				.Where(o =>
					o.Instrument == Instrument &&
					IsLive(o) &&
					((o.Name ?? string.Empty).StartsWith("REMOTE_SL", StringComparison.OrdinalIgnoreCase) ||
					 (o.Name ?? string.Empty).StartsWith("REMOTE_TP", StringComparison.OrdinalIgnoreCase)))
				.ToList();

			// Exit side opposite the position: Sell for a long, Buy for a short.
			OrderAction closeAction = masterQty > 0 ? OrderAction.Sell : OrderAction.Buy;
			HashSet<string> desiredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			foreach (RemoteBracketSpec item in remoteDesiredBrackets)
			{
				string key = GetRemoteOrderKey(item.Id);
				string slName = "REMOTE_SL_" + key;
				string tpName = "REMOTE_TP_" + key;
				desiredNames.Add(slName);
				desiredNames.Add(tpName);

				var existingStop = liveRemote.FirstOrDefault(o => o.Name == slName);
				var existingTarget = liveRemote.FirstOrDefault(o => o.Name == tpName);
				// Reusing the OCO of a surviving leg keeps a newly added leg linked with it; a
				// group with no live legs gets a new id.
				string sharedOco =
					(existingStop != null && !string.IsNullOrEmpty(existingStop.Oco)) ? existingStop.Oco :
					(existingTarget != null && !string.IsNullOrEmpty(existingTarget.Oco)) ? existingTarget.Oco :
					"REMOTE_OCO_" + Guid.NewGuid().ToString("N").Substring(0, 12);

				List<Order> toSubmit = new List<Order>();

				if (item.Sl > 0 && item.SlQty > 0)
				{
					if (existingStop == null)
					{
						toSubmit.Add(masterAccount.CreateOrder(
							Instrument,
							closeAction,
							OrderType.StopMarket,
							OrderEntry.Manual,
							TimeInForce.Day,
							item.SlQty,
							0,
							item.Sl,
							sharedOco,
							slName,
							DateTime.MaxValue,
							null));
					}
					else if (!ArePricesEqual(existingStop.StopPrice, item.Sl) || existingStop.Quantity != item.SlQty)
					{
						existingStop.StopPriceChanged = item.Sl;
						existingStop.QuantityChanged = item.SlQty;
						masterAccount.Change(new[] { existingStop });
					}
				}
				else if (existingStop != null)
				{
					masterAccount.Cancel(new[] { existingStop });
				}

				if (item.Tp > 0 && item.TpQty > 0)
				{
					if (existingTarget == null)
					{
						toSubmit.Add(masterAccount.CreateOrder(
							Instrument,
							closeAction,
							OrderType.Limit,
							OrderEntry.Manual,
							TimeInForce.Day,
							item.TpQty,
							item.Tp,
							0,
							sharedOco,
							tpName,
							DateTime.MaxValue,
							null));
					}
					else if (!ArePricesEqual(existingTarget.LimitPrice, item.Tp) || existingTarget.Quantity != item.TpQty)
					{
						existingTarget.LimitPriceChanged = item.Tp;
						existingTarget.QuantityChanged = item.TpQty;
						masterAccount.Change(new[] { existingTarget });
					}
				}
				else if (existingTarget != null)
				{
					masterAccount.Cancel(new[] { existingTarget });
				}

				if (toSubmit.Count > 0)
					masterAccount.Submit(toSubmit);
			}

			// Groups that disappeared from the master's snapshot leave orders whose names are no
			// longer wanted; they are cancelled together.
			List<Order> staleOrders = liveRemote.Where(o => !desiredNames.Contains(o.Name ?? string.Empty)).ToList();

			if (staleOrders.Count > 0)
				masterAccount.Cancel(staleOrders);
		}

		/// <summary>
		/// Removes every live remote stop and target on the principal for this instrument, used
		/// when flat or before a reversal.
		/// </summary>
		private void CancelRemoteBracketsOnPrincipal()
		{
			if (masterAccount == null)
				return;

			var remoteBrackets = masterAccount.Orders
				.Where(o =>
					o.Instrument == Instrument &&
					IsLive(o) &&
					((o.Name ?? string.Empty).StartsWith("REMOTE_SL", StringComparison.OrdinalIgnoreCase) ||
					 (o.Name ?? string.Empty).StartsWith("REMOTE_TP", StringComparison.OrdinalIgnoreCase)))
				.ToList();

			if (remoteBrackets.Count > 0)
				masterAccount.Cancel(remoteBrackets);
		}
		#endregion
		#region FOLLOWERS: COPY TRADES - OPERATIVA DE CUENTAS ESCLAVAS
		/// <summary>
		/// For each follower, compares the master quantity with the follower's position plus
		/// pending SYNC orders. The wrong side is fully closed with SYNC_CLOSE and left for a later
		/// event to open; a size difference is sent as one SYNC market order. Accounts with a
		/// working sync order are left untouched this pass, so an order is not placed twice.
		/// </summary>
		private void SyncPositions(int masterQty)
		{
		    foreach (Account acc in followerAccounts)
		    {
		        int liveAcc = GetSignedQty(acc);
		        int pendingAcc = GetPendingSyncQty(acc);
		        int effectiveAcc = liveAcc + pendingAcc;

		        bool hasWorkingSyncOrder = HasWorkingSyncOrder(acc);

		        // CIERRE O REVERSAL
		        if (effectiveAcc != 0 &&
		            masterQty != 0 &&
		            Math.Sign(effectiveAcc) != Math.Sign(masterQty))
		        {
		            if (!hasWorkingSyncOrder)
		            {
		                int closeQty = Math.Abs(effectiveAcc);

		                OrderAction close = (effectiveAcc > 0)
		                    ? OrderAction.Sell
		                    : OrderAction.BuyToCover;

		                acc.Submit(new[]
		                {
		                    acc.CreateOrder(
		                        Instrument,
		                        close,
		                        OrderType.Market,
		                        OrderEntry.Manual,
		                        TimeInForce.Day,
		                        closeQty,
		                        0,
		                        0,
		                        "",
		                        "SYNC_CLOSE",
		                        DateTime.MaxValue,
		                        null
		                    )
		                });
		            }

		            continue;
		        }

		        // ACUMULACIÓN REAL
		        int diffQty = masterQty - effectiveAcc;

		        if (diffQty != 0 && !hasWorkingSyncOrder)
		        {
		            OrderAction action;

		            // Example: effective -1, master +2 gives diff +3 and BuyToCover 3; effective
		            // 0, master -2 gives SellShort 2.
		            if (diffQty > 0)
		                action = (effectiveAcc < 0)
		                    ? OrderAction.BuyToCover
		                    : OrderAction.Buy;
		            else
		                action = (effectiveAcc > 0)
		                    ? OrderAction.Sell
		                    : OrderAction.SellShort;

		            int qtyAcc = Math.Abs(diffQty);

		            if (qtyAcc > 0)
		            {
		                acc.Submit(new[]
		                {
		                    acc.CreateOrder(
		                        Instrument,
		                        action,
		                        OrderType.Market,
		                        OrderEntry.Manual,
		                        TimeInForce.Day,
		                        qtyAcc,
		                        0,
		                        0,
		                        "",
		                        "SYNC",
		                        DateTime.MaxValue,
		                        null
		                    )
		                });
		            }
		        }
		    }
		}
		
		/// <summary>
		/// Takes the first live stop-like and target-like bracket of the principal and mirrors them
		/// onto each follower as SL and TP in one OCO, sized to that follower's full position.
		/// Followers with a working sync order are skipped until it finishes, flat followers lose
		/// their brackets, and a leg missing on the principal is cancelled on the follower.
		/// </summary>
		private void SyncBrackets()
		{
			if (masterAccount == null)
				return;

			var live = masterAccount.Orders
				.Where(o => o.Instrument == Instrument && IsBracketOrder(o) && IsLive(o))
				.ToList();

			Order stop = live.FirstOrDefault(o => IsStopLike(o));
			Order target = live.FirstOrDefault(o => IsTargetLike(o));

			foreach (Account acc in followerAccounts)
			{
			    if (HasWorkingSyncOrder(acc))
                    continue;
				
				Position pos = acc.Positions.FirstOrDefault(p => p.Instrument == Instrument);

				if (pos == null || pos.Quantity == 0)
				{
					CancelBracketOrdersForAccount(acc);
					continue;
				}

				var b = GetBracket(acc.Name);
				// Tidies the follower's live SL/TP before use, keeping one of each so the changes
				// below act on a single order.
				ReconcileFollowerBracketState(acc, b);

				// Buy rather than BuyToCover closes a short here, matching the remote bracket
				// code.
				OrderAction exitAction = pos.MarketPosition == MarketPosition.Long
					? OrderAction.Sell
					: OrderAction.Buy;

				string sharedOco = GetOrCreateFollowerOcoId(b);

				// STOP
				if (stop != null)
				{
					if (IsLive(b.Stop))
					{
						// Changes only when the price moved by more than 1e-6 or the follower size
						// changed, so repeated events do not resend orders.
						if (Math.Abs(b.Stop.StopPrice - stop.StopPrice) > 1e-6 ||
							b.Stop.Quantity != pos.Quantity)
						{
							b.Stop.StopPriceChanged = stop.StopPrice;
							b.Stop.QuantityChanged = pos.Quantity;
							acc.Change(new[] { b.Stop });
						}
					}
					else
					{
						b.Stop = acc.CreateOrder(
							Instrument,
							exitAction,
							OrderType.StopMarket,
							OrderEntry.Manual,
							stop.TimeInForce,
							pos.Quantity,
							0,
							stop.StopPrice,
							sharedOco,
							"SL",
							DateTime.MaxValue,
							null
						);

						acc.Submit(new[] { b.Stop });
					}
				}
				else if (IsLive(b.Stop))
				{
					acc.Cancel(new[] { b.Stop });
					b.Stop = null;
				}

				// TARGET
				if (target != null)
				{
					if (IsLive(b.Target))
					{
						if (Math.Abs(b.Target.LimitPrice - target.LimitPrice) > 1e-6 ||
							b.Target.Quantity != pos.Quantity)
						{
							b.Target.LimitPriceChanged = target.LimitPrice;
							b.Target.QuantityChanged = pos.Quantity;
							acc.Change(new[] { b.Target });
						}
					}
					else
					{
						b.Target = acc.CreateOrder(
							Instrument,
							exitAction,
							OrderType.Limit,
							OrderEntry.Manual,
							target.TimeInForce,
							pos.Quantity,
							target.LimitPrice,
							0,
							sharedOco,
							"TP",
							DateTime.MaxValue,
							null
						);

						acc.Submit(new[] { b.Target });
					}
				}
				else if (IsLive(b.Target))
				{
					acc.Cancel(new[] { b.Target });
					b.Target = null;
				}
			}
		}
		#endregion
		#region LIMIT-EVENTOS
		/// <summary>
		/// Account name → (master OrderId → that account's copy), so each follower keeps its own
		/// copy of each master limit order.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, Order>> standaloneLimitCopies =
			new Dictionary<string, Dictionary<string, Order>>();
		
		/// <summary>
		/// Keeps one limit copy per follower for the master order's unfilled remainder, changing
		/// price and size in place or submitting a new order named "LMT_" plus the master's name.
		/// That prefix is excluded by IsStandaloneLimitOrder, so copies are never treated as new
		/// master orders. A fully filled master removes every copy.
		/// </summary>
		private void SyncStandaloneLimit(Order masterOrder)
		{
			if (masterOrder == null) 
				return;

			Log($"SYNC LMT MASTER → FOLLOWERS | ID={masterOrder.OrderId} Price={masterOrder.LimitPrice} Qty={masterOrder.Quantity} Remaining={masterOrder.Quantity - masterOrder.Filled}", LogLevel.Info);

			int qty = masterOrder.Quantity - masterOrder.Filled;

			if (qty <= 0)
			{
				CancelStandaloneLimitCopies(masterOrder);
				RemoveStandaloneLimitCopies(masterOrder);
				return;
			}
			
			foreach (Account acc in followerAccounts)
			{
				var map = GetStandaloneLimitMap(acc.Name);
				Order live = map.ContainsKey(masterOrder.OrderId) ? map[masterOrder.OrderId] : null;

				if (IsLive(live))
				{
					if (Math.Abs(live.LimitPrice - masterOrder.LimitPrice) > 1e-6 || live.Quantity != qty)
					{
						live.LimitPriceChanged = masterOrder.LimitPrice;
						live.QuantityChanged = qty;
						acc.Change(new[] { live });
					}
				}
				else
				{
					Order created = acc.CreateOrder(
						Instrument,
						masterOrder.OrderAction,
						OrderType.Limit,
						OrderEntry.Manual,
						masterOrder.TimeInForce,
						qty,
						masterOrder.LimitPrice,
						0,
						"",
						"LMT_" + masterOrder.Name,
						DateTime.MaxValue,
						null
					);

					acc.Submit(new[] { created });
					map[masterOrder.OrderId] = created;
				}
			}
		}

		/// <summary>
		/// Cancels only copies still live; the map entries are removed separately by
		/// RemoveStandaloneLimitCopies.
		/// </summary>
		private void CancelStandaloneLimitCopies(Order masterOrder)
		{
			if (masterOrder == null)
				return;

			foreach (Account acc in followerAccounts)
			{
				var map = GetStandaloneLimitMap(acc.Name);

				if (map.ContainsKey(masterOrder.OrderId) && IsLive(map[masterOrder.OrderId]))
					acc.Cancel(new[] { map[masterOrder.OrderId] });
			}
		}

		private void RemoveStandaloneLimitCopies(Order masterOrder)
		{
			if (masterOrder == null)
				return;

			foreach (Account acc in followerAccounts)
				GetStandaloneLimitMap(acc.Name).Remove(masterOrder.OrderId);
		}

		/// <summary>
		/// Creates the inner map on first use so callers never get null.
		/// </summary>
		private Dictionary<string, Order> GetStandaloneLimitMap(string accountName)
		{
			if (!standaloneLimitCopies.ContainsKey(accountName))
				standaloneLimitCopies[accountName] = new Dictionary<string, Order>();

			return standaloneLimitCopies[accountName];
		}
		#endregion
		#region FOLLOWERS: BRACKETS Y POSICIONES - RECONCILIACION DE ÓRDENES
		/// <summary>
		/// The SL and TP orders this instance last placed for one follower account, looked up by
		/// account name.
		/// </summary>
		private class Bracket
		{
			public Order Stop;
			public Order Target;
		}
		
		/// <summary>
		/// One OCO group of the master: Id is the OCO id, or "ORDER_" plus the OrderId for a
		/// bracket without OCO; a leg with zero price or quantity is absent.
		/// </summary>
		private class RemoteBracketSpec
		{
			public string Id = string.Empty;
			public double Sl;
			public int SlQty;
			public double Tp;
			public int TpQty;
		}

		private readonly Dictionary<string, Bracket> brackets = new Dictionary<string, Bracket>();

		/// <summary>
		/// Among the follower's live SL/TP orders, keeps the tracked one if it is still live,
		/// otherwise the first found, and cancels the rest. This removes duplicates left by
		/// overlapping submissions or a restart.
		/// </summary>
		private void ReconcileFollowerBracketState(Account acc, Bracket b)
		{
			var liveBrackets = acc.Orders
				.Where(o => o.Instrument == Instrument && IsFollowerManagedBracketOrder(o) && IsLive(o))
				.ToList();

			var liveStops = liveBrackets.Where(IsStopLike).ToList();
			var liveTargets = liveBrackets.Where(IsTargetLike).ToList();

			Order desiredStop = ChoosePreferredOrder(liveStops, b.Stop);
			Order desiredTarget = ChoosePreferredOrder(liveTargets, b.Target);

			CancelDuplicateOrders(acc, liveStops, desiredStop);
			CancelDuplicateOrders(acc, liveTargets, desiredTarget);

			b.Stop = desiredStop;
			b.Target = desiredTarget;
		}

		private void CancelBracketOrdersForAccount(Account acc)
		{
			if (acc == null)
				return;

			var liveFollowerBrackets = acc.Orders
				.Where(o => o.Instrument == Instrument && IsFollowerManagedBracketOrder(o) && IsLive(o))
				.ToList();

			if (liveFollowerBrackets.Count > 0)
				acc.Cancel(liveFollowerBrackets);

			Bracket b = GetBracket(acc.Name);
			b.Stop = null;
			b.Target = null;
		}

		/// <summary>
		/// With keep null, every candidate is cancelled; otherwise all except the one with keep's
		/// OrderId.
		/// </summary>
		private void CancelDuplicateOrders(Account acc, List<Order> candidates, Order keep)
		{
			var stale = candidates
				.Where(o => keep == null || !string.Equals(o.OrderId, keep.OrderId, StringComparison.Ordinal))
				.ToList();

			if (stale.Count > 0)
				acc.Cancel(stale);
		}

		/// <summary>
		/// Prefers the tracked order when it is still among the live candidates, else the first
		/// candidate; no candidates gives null.
		/// </summary>
		private Order ChoosePreferredOrder(List<Order> candidates, Order preferred)
		{
			if (candidates == null || candidates.Count == 0)
				return null;

			if (IsLive(preferred))
			{
				Order exact = candidates.FirstOrDefault(o => o.OrderId == preferred.OrderId);
				if (exact != null)
					return exact;
			}

			return candidates.FirstOrDefault();
		}

		/// <summary>
		/// Any stop-market order counts as a stop, whatever its name; the names cover orders of
		/// other types.
		/// </summary>
		private bool IsStopLike(Order o)
		{
			return o != null && (
				o.OrderType == OrderType.StopMarket ||
				o.Name == "SL" ||
				o.Name == "REMOTE_SL"
			);
		}

		/// <summary>
		/// Any limit order counts as a target, so code using this on a list must first filter it to
		/// bracket orders.
		/// </summary>
		private bool IsTargetLike(Order o)
		{
			return o != null && (
				o.OrderType == OrderType.Limit ||
				o.Name == "TP" ||
				o.Name == "REMOTE_TP"
			);
		}

		/// <summary>
		/// Only orders named exactly SL or TP count; other follower orders are never cancelled by
		/// bracket clean-up.
		/// </summary>
		private bool IsFollowerManagedBracketOrder(Order o)
		{
			return o != null &&
				o.Instrument == Instrument &&
				(o.Name == "SL" || o.Name == "TP") &&
				IsBracketOrder(o);
		}

		/// <summary>
		/// Names excluded from plain limit copying, compared without case.
		/// </summary>
		private bool IsStandaloneExitLike(Order o)
		{
			return o != null && (
				string.Equals(o.Name, "Exit", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(o.Name, "Target1", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(o.Name, "Target2", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(o.Name, "Target3", StringComparison.OrdinalIgnoreCase)
			);
		}

		/// <summary>
		/// A plain limit order to mirror: a limit order on this instrument that is not a TP, not a
		/// remote target, not a copy made by this class (LMT_, REMOTE_LIMIT_) and not one of the
		/// exit names.
		/// </summary>
		private bool IsStandaloneLimitOrder(Order o)
		{
			string orderName = o?.Name ?? string.Empty;

			return o != null &&
				o.Instrument == Instrument &&
				o.OrderType == OrderType.Limit &&
				!string.Equals(orderName, "TP", StringComparison.OrdinalIgnoreCase) &&
				!orderName.StartsWith("REMOTE_TP", StringComparison.OrdinalIgnoreCase) &&
				!orderName.StartsWith("LMT_", StringComparison.OrdinalIgnoreCase) &&
				!orderName.StartsWith("REMOTE_LIMIT_", StringComparison.OrdinalIgnoreCase) &&
				!IsStandaloneExitLike(o);
		}

		/// <summary>
		/// States after which an order can no longer fill or change; used to remove copies of plain
		/// limit orders.
		/// </summary>
		private bool IsTerminalOrderState(OrderState state)
		{
			switch (state)
			{
				case OrderState.Cancelled:
				case OrderState.Rejected:
				case OrderState.Filled:
					return true;

				default:
					return false;
			}
		}

		/// <summary>
		/// Any order with an OCO id counts as a bracket, as do the SL/TP names even without an OCO.
		/// </summary>
		private bool IsBracketOrder(Order o)
		{
			return o != null &&
				   o.Instrument == Instrument &&
				   (
					   !string.IsNullOrEmpty(o.Oco) ||
					   o.Name == "SL" ||
					   o.Name == "TP" ||
					   o.Name == "REMOTE_SL" ||
					   o.Name == "REMOTE_TP"
				   );
		}

		/// <summary>
		/// Includes change and cancel requests still in progress, so an order being cancelled still
		/// counts as live until the cancel completes.
		/// </summary>
		private bool IsLive(Order o)
		{
			return o != null && (
				o.OrderState == OrderState.Working ||
				o.OrderState == OrderState.Accepted ||
				o.OrderState == OrderState.Submitted ||
				o.OrderState == OrderState.PartFilled ||
				o.OrderState == OrderState.ChangeSubmitted ||
				o.OrderState == OrderState.ChangePending ||
				o.OrderState == OrderState.CancelSubmitted ||
				o.OrderState == OrderState.CancelPending
			);
		}
		
		/// <summary>
		/// A long position is protected only by Sell orders and a short one by Buy or BuyToCover;
		/// with no position nothing is compatible.
		/// </summary>
		private bool IsBracketCompatibleWithPosition(Order order, int signedQty)
		{
			if (order == null || signedQty == 0)
				return false;

			if (signedQty > 0)
				return order.OrderAction == OrderAction.Sell;

			return order.OrderAction == OrderAction.Buy || order.OrderAction == OrderAction.BuyToCover;
		}
		
		/// <summary>
		/// Groups the principal's live exit orders on the side opposite the position by OCO id,
		/// taking the first stop-like and target-like order of each group. Orders with names
		/// starting REMOTE_ are excluded, so brackets placed from remote snapshots are not sent
		/// back out. Sorting by id keeps the serialised signature stable.
		/// </summary>
		private List<RemoteBracketSpec> GetMasterRemoteBrackets(int signedQty)
		{
			List<RemoteBracketSpec> specs = new List<RemoteBracketSpec>();

			if (masterAccount == null || signedQty == 0)
				return specs;

			var groups = masterAccount.Orders
				.Where(o => o.Instrument == Instrument &&
							IsLive(o) &&
							IsBracketOrder(o) &&
							IsBracketCompatibleWithPosition(o, signedQty) &&
							!(o.Name ?? string.Empty).StartsWith("REMOTE_", StringComparison.OrdinalIgnoreCase))
				.ToList()
				.GroupBy(o => string.IsNullOrEmpty(o.Oco) ? "ORDER_" + o.OrderId : o.Oco);

			foreach (var group in groups)
			{
				Order stop = group.FirstOrDefault(o => IsStopLike(o));
				Order target = group.FirstOrDefault(o => IsTargetLike(o));

				if (stop == null && target == null)
					continue;

				specs.Add(new RemoteBracketSpec
				{
					Id = group.Key,
					Sl = stop != null ? stop.StopPrice : 0,
					SlQty = stop != null ? stop.Quantity : 0,
					Tp = target != null ? target.LimitPrice : 0,
					TpQty = target != null ? target.Quantity : 0
				});
			}

			return specs.OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
		}

		/// <summary>
		/// 32-bit FNV-1a over the UTF-16 characters of the id, printed as 8 upper-case hex digits,
		/// so any id gives a short fixed-length key and the same id always gives the same order
		/// name.
		/// </summary>
		private static string GetRemoteOrderKey(string sourceId)
		{
			unchecked
			{
				uint hash = 2166136261;
				string value = sourceId ?? string.Empty;

				for (int i = 0; i < value.Length; i++)
				{
					char ch = value[i];
					hash = (hash ^ ch) * 16777619;
				}

				return hash.ToString("X8", CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Reuses the OCO of a live tracked leg so a new leg joins it; otherwise a fresh GUID links
		/// the pair.
		/// </summary>
		private string GetOrCreateFollowerOcoId(Bracket b)
		{
			if (IsLive(b.Stop) && !string.IsNullOrEmpty(b.Stop.Oco))
				return b.Stop.Oco;

			if (IsLive(b.Target) && !string.IsNullOrEmpty(b.Target.Oco))
				return b.Target.Oco;

			return Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Creates the entry on first use, so per-account bracket tracking needs no setup.
		/// </summary>
		private Bracket GetBracket(string accountName)
		{
			if (!brackets.ContainsKey(accountName))
				brackets[accountName] = new Bracket();

			return brackets[accountName];
		}

		/// <summary>
		/// Sets isCancellingFollowers for the duration, and the finally clears it even if a cancel
		/// throws.
		/// </summary>
		private void CancelAllBrackets()
		{
			isCancellingFollowers = true;
			try
			{
				foreach (Account acc in followerAccounts)
					CancelBracketOrdersForAccount(acc);
			}
			finally
			{
				isCancellingFollowers = false;
			}
		}
		#endregion
		#region UTILIDADES
		/// <summary>
		/// Escapes only backslashes and double quotes, backslashes first so the added ones are not
		/// doubled; e.g. a"b becomes a\"b and null becomes an empty string.
		/// </summary>
		private string EscapeJson(string s)
		{
			return s?.Replace("\\", "\\\\").Replace("\"", "\\\"") ?? "";
		}

		/// <summary>
		/// Produces the brackets array sent to followers, e.g.
		/// [{"id":"X","sl":4990,"slQty":2,"tp":5010,"tpQty":2}]; an empty or null list gives "[]".
		/// </summary>
		private string SerializeRemoteBrackets(List<RemoteBracketSpec> specs)
		{
			if (specs == null || specs.Count == 0)
				return "[]";

			return "[" + string.Join(",", specs.Select(b =>
				string.Format(
					CultureInfo.InvariantCulture,
					"{{\"id\":\"{0}\",\"sl\":{1},\"slQty\":{2},\"tp\":{3},\"tpQty\":{4}}}",
					EscapeJson(b.Id),
					b.Sl,
					b.SlQty,
					b.Tp,
					b.TpQty))) + "]";
		}

		/// <summary>
		/// JavaScriptSerializer gives arrays as object[] and objects as Dictionary&lt;string,
		/// object&gt;; items of other shapes, without an id, or with no leg that has both a price
		/// and a quantity are dropped.
		/// </summary>
		private List<RemoteBracketSpec> ExtractRemoteBrackets(string json)
		{
			List<RemoteBracketSpec> specs = new List<RemoteBracketSpec>();
			object rawBrackets;
			if (!TryGetJsonValue(json, "brackets", out rawBrackets))
				return specs;

			object[] items = rawBrackets as object[];
			if (items == null)
				return specs;

			foreach (object item in items)
			{
				Dictionary<string, object> map = item as Dictionary<string, object>;
				if (map == null)
					continue;

				string id = GetMapString(map, "id");
				double sl = GetMapDouble(map, "sl");
				double tp = GetMapDouble(map, "tp");
				int slQty = GetMapInt(map, "slQty");
				int tpQty = GetMapInt(map, "tpQty");

				if (string.IsNullOrWhiteSpace(id))
					continue;

				if ((sl > 0 && slQty > 0) || (tp > 0 && tpQty > 0))
				{
					specs.Add(new RemoteBracketSpec
					{
						Id = id,
						Sl = sl,
						SlQty = Math.Max(0, slQty),
						Tp = tp,
						TpQty = Math.Max(0, tpQty)
					});
				}
			}

			return specs;
		}

		/// <summary>
		/// Sorted then serialised, so two lists with the same groups in any order give the same
		/// string; used for change detection only.
		/// </summary>
		private string GetRemoteBracketSignature(List<RemoteBracketSpec> specs)
		{
			return SerializeRemoteBrackets((specs ?? new List<RemoteBracketSpec>()).OrderBy(s => s.Id, StringComparer.Ordinal).ToList());
		}

		/// <summary>
		/// Missing keys and null values become an empty string, which the numeric helpers then
		/// parse as 0.
		/// </summary>
		private string GetMapString(Dictionary<string, object> map, string key)
		{
			object value;
			if (map == null || !map.TryGetValue(key, out value) || value == null)
				return string.Empty;

			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		private double GetMapDouble(Dictionary<string, object> map, string key)
		{
			double value;
			if (!double.TryParse(GetMapString(map, key), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
				return 0;

			return value;
		}

		private int GetMapInt(Dictionary<string, object> map, string key)
		{
			int value;
			if (!int.TryParse(GetMapString(map, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
				return 0;

			return value;
		}

		/// <summary>
		/// Returns an empty string for a missing key, so callers test with IsNullOrWhiteSpace.
		/// </summary>
		private string ExtractJsonString(string json, string key)
		{
			object value;
			if (!TryGetJsonValue(json, key, out value) || value == null)
				return "";

			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		private bool TryExtractJsonInt(string json, string key, out int value)
		{
			value = 0;
			object raw;
			return TryGetJsonValue(json, key, out raw) &&
				   int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
		}

		private long ExtractJsonLong(string json, string key)
		{
			object value;
			long parsed;
			return TryGetJsonValue(json, key, out value) &&
				   long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
				? parsed
				: 0;
		}


		private double ExtractJsonDouble(string json, string key)
		{
			object value;
			double parsed;
			return TryGetJsonValue(json, key, out value) &&
				   double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)
				? parsed
				: 0;
		}
		
		/// <summary>
		/// Convert.ToString of a bool gives "True" or "False", which bool.TryParse accepts; a
		/// string "true" works as well.
		/// </summary>
		private bool TryExtractJsonBool(string json, string key, out bool value)
		{
			value = false;
			object raw;

			return TryGetJsonValue(json, key, out raw) &&
				   bool.TryParse(
					   Convert.ToString(raw, CultureInfo.InvariantCulture),
					   out value);
		}

		/// <summary>
		/// Parses the whole message on every call and looks only at top-level keys; malformed JSON
		/// or a non-object root gives false instead of throwing.
		/// </summary>
		private bool TryGetJsonValue(string json, string key, out object value)
		{
			value = null;
			if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key))
				return false;

			try
			{
				System.Web.Script.Serialization.JavaScriptSerializer serializer =
					new System.Web.Script.Serialization.JavaScriptSerializer();

				Dictionary<string, object> payload = serializer.DeserializeObject(json) as Dictionary<string, object>;
				return payload != null && payload.TryGetValue(key, out value);
			}
			catch
			{
				return false;
			}
		}
		
		/// <summary>
		/// Buy uses the ask and sell the bid; if that quote is not positive or throws, the last
		/// close of the chart series is used, and 0 when none is available.
		/// </summary>
		private double GetCurrentExecutionPrice(int qty)
		{
			try
			{
				if (qty > 0)
				{
					double ask = GetCurrentAsk();
					if (ask > 0)
						return ask;
				}
				else if (qty < 0)
				{
					double bid = GetCurrentBid();
					if (bid > 0)
						return bid;
				}
			}
			catch { }

			try
			{
				if (Close != null && CurrentBar >= 0)
					return Close[0];
			}
			catch { }

			return 0.0;
		}
		
		/// <summary>
		/// Example with tolerance 10 and master entry 5000: an ask of 5008 passes and 5012 is
		/// blocked. A missing entry price or an unavailable current price also blocks the entry.
		/// </summary>
		private bool IsWithinEntryTolerance(double entryPrice, int qty)
		{
			// Si la tolerancia es 0 o negativa, bypass la validacion
			if (EntryTolerance <= 0.0)
				return true;

			if (entryPrice <= 0.0)
				return false;

			double currentPrice = GetCurrentExecutionPrice(qty);
			if (currentPrice <= 0.0)
				return false;

			double diff = Math.Abs(currentPrice - entryPrice);
			return diff <= EntryTolerance;
		}
		
		/// <summary>
		/// Age in seconds of the master fill by this machine's clock. Example: filled 25 s ago
		/// passes, 31 s ago is blocked, 1.5 s in the future passes, 3 s in the future is blocked.
		/// </summary>
		private bool IsWithinEntryTimeLimit(long entryTime)
		{
			if (entryTime <= 0)
				return false;

			double age = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - entryTime) / 1000.0;

			// -2s = clock skew
			return age >= -2 && age <= MAX_ENTRY_DELAY_SECONDS;
		}
		
		/// <summary>
		/// Records the fill price and local time of the principal's own entries for later position
		/// broadcasts. Fills of copy, remote and protective orders are ignored so they do not
		/// overwrite the master's entry. The average fill price of the order is preferred over the
		/// single execution price.
		/// </summary>
		private void OnMasterExecutionUpdate(object sender, ExecutionEventArgs e)
		{
		    try
		    {
		        if (e == null ||
		            e.Execution == null ||
		            e.Execution.Order == null ||
		            masterAccount == null)
		            return;

		        if (e.Execution.Order.Account != masterAccount ||
		            e.Execution.Order.Instrument != Instrument)
		            return;

		        string orderName = e.Execution.Order.Name ?? string.Empty;

		        // Ignorar SL, TP y brackets
		        if (orderName == "SL" ||
		            orderName == "TP" ||
		            orderName.StartsWith("REMOTE_SL", StringComparison.OrdinalIgnoreCase) ||
		            orderName.StartsWith("REMOTE_TP", StringComparison.OrdinalIgnoreCase) ||
		            orderName == "REMOTE_RX" ||
		            orderName == "REMOTE_RX_CLOSE" ||
		            orderName.StartsWith("LMT_", StringComparison.OrdinalIgnoreCase) ||
		            orderName.StartsWith("REMOTE_LIMIT_", StringComparison.OrdinalIgnoreCase))
		            return;

		        double entryPrice =
		            (e.Execution.Order != null && e.Execution.Order.AverageFillPrice > 0)
		                ? e.Execution.Order.AverageFillPrice
		                : e.Execution.Price;

		        if (entryPrice > 0)
		        {
		            lastMasterEntryPrice = entryPrice;
		            lastMasterEntryTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

		            Log($"MASTER FILL PRICE UPDATED → {lastMasterEntryPrice} @ {lastMasterEntryTime}", LogLevel.Debug);
		        }
		    }
		    catch (Exception ex)
		    {
		        Log("OnMasterExecutionUpdate error: " + ex.Message, LogLevel.Info);
		    }
		}
		#endregion
		/// <summary>
		/// Left empty: copying runs on account events, timers and socket messages, not on bar
		/// updates.
		/// </summary>
		protected override void OnBarUpdate()
		{}
		
    }
}
