/*
 * Computes an exponential moving average of the input series and plots it over price. Each bar
 * blends the new input with the previous average using two weights fixed at configuration time.
 * The generated EMA(period) helper returns an existing instance with the same period and input, or
 * registers a new one.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public class EMA : Indicator
	{
		/// <summary>
		/// Weight on the newest input, 2/(1+Period); with Period 14 this is 2/15, about 0.1333.
		/// </summary>
		private double constant1;
  /// <summary>
  /// Weight on the previous average, equal to 1 minus constant1; with Period 14 this is 13/15,
  /// about 0.8667.
  /// </summary>
  private double constant2;

  protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description									= NinjaTrader.Custom.Resource.NinjaScriptIndicatorDescriptionEMA;
				Name										= NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameEMA;
				IsOverlay									= true;
    IsSuspendedWhileInactive					= true;
    Period												= 14;

    					AddPlot(Brushes.Goldenrod, NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameEMA);
			}
			else if (State == State.Configure)
   {
    // Set in Configure, after the user's Period is applied, so the weights match the period that
    // is actually configured.
    constant1 = 2.0 / (1 + Period);
    constant2 = 1 - (2.0 / (1 + Period));
   }
		}

		protected override void OnBarUpdate()
		{
   // Bar 0 has no Value[1], so it starts from the raw input. Later bars blend; for example, with a
   // prior average of 100, an input of 115 and Period 14: 115*0.1333 + 100*0.8667 = 102.
   Value[0] = CurrentBar == 0 ? Input[0] : Input[0] * constant1 + constant2 * Value[1];
		}

		#region Properties
		/// <summary>
		/// Keeps Period at 1 or more so 1+Period is never zero; Period 1 gives constant1 = 1, so
		/// the average follows the input exactly.
		/// </summary>
		[Range(1, int.MaxValue), NinjaScriptProperty]
		[Display(ResourceType = typeof(NinjaTrader.Custom.Resource), Name = "Period", GroupName = "NinjaScriptParameters", Order = 0)]
		public int Period
		{ get; set; }
		#endregion
	}
}

#region NinjaScript generated code. Neither change nor remove.

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class Indicator : NinjaTrader.Gui.NinjaScript.IndicatorRenderBase
	{
		private EMA[] cacheEMA;

		public EMA EMA(int period)
		{
			if (cacheEMA != null)
				foreach (EMA cached in cacheEMA)
					if (cached.Period == period && cached.Input == Input)
						return cached;
			return CacheIndicator<EMA>(new EMA(){ Period = period }, Input, ref cacheEMA);
		}
	}
}

#endregion
