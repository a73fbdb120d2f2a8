#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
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
	/// <summary>
	/// Simple moving average. Until Period bars exist, it averages all bars so far.
	/// </summary>
	public class SMA : Indicator
	{
		private double priorSum;
  private double sum;

  protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description									= NinjaTrader.Custom.Resource.NinjaScriptIndicatorDescriptionSMA;
				Name										= NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameSMA;
				IsOverlay									= true;
    IsSuspendedWhileInactive					= true;
    Period												= 14;

    					AddPlot(Brushes.Goldenrod, NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameSMA);
			}
			else if (State == State.Configure)
   {
    priorSum = 0;
    sum = 0;
   }
		}

		protected override void OnBarUpdate()
		{
   // If implementing Remove Last Bar support, you need to calculate sma based on remaining bars. It is too costly to stay resetting
   if (BarsArray[0].BarsType.IsRemoveLastBarSupported)
   {
    if (CurrentBar == 0)
     Value[0] = Input[0];
    else
    {
     //on regular bars, value[1] holds, on a dynamic bar, value[0] holds, based on how we are processing
     double priorValue = Value[1] * Math.Min(CurrentBar, Period);

     // Recovers the previous sum from the previous average. Period 3, CurrentBar 5: priorValue =
     // Value[1] × 3, add Input[0], drop Input[3], divide by 3.
     if (CurrentBar >= Period) // period has been established, drop off last bar value and add the new value, then average
      Value[0] = (priorValue + Input[0] - Input[Period]) / Math.Min(CurrentBar, Period);
     else // period has not been established yet, we are still summing bars
      Value[0] = (priorValue + Input[0]) / (Math.Min(CurrentBar, Period) + 1);
    }
    // Skips the running-sum path, whose priorSum cannot undo a removed bar.
    return;
   }

   // To improve performance we are going to set our running sum to the prior sum for each new bar (not on each tick)
   // This saves us needing to remove the last value and add the most recent. Since we setup for adding on each tick, our priorSum value stays set
   // for the remainder of the bar's processing, meaning that our final running sum is always based on the prior sum
   if (IsFirstTickOfBar)
    priorSum = sum;
			
   // Period 3 with inputs 1, 2, 3, 4: at CurrentBar 3, sum = 6 + 4 − 1 = 9. The sum is rebuilt
   // from priorSum on every tick, so intrabar updates never accumulate.
   sum = priorSum + Input[0] - (CurrentBar >= Period ? Input[Period] : 0);

   // The divisor matches the number of bars in the sum: CurrentBar + 1 while filling, then Period.
   Value[0] = sum / (CurrentBar < Period ? (CurrentBar + 1) : Period);
		}

		#region Properties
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
		private SMA[] cacheSMA;

		public SMA SMA(int period)
		{
			if (cacheSMA != null)
				foreach (SMA cached in cacheSMA)
					if (cached.Period == period && cached.Input == Input)
						return cached;
			return CacheIndicator<SMA>(new SMA(){ Period = period }, Input, ref cacheSMA);
		}
	}
}

#endregion
