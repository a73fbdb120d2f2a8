// Stand-in for the trading platform, not the platform itself: its global settings and the texts
// of its own indicators, written from what the indicators in src/ call.
namespace NinjaTrader.Core
{
    using System;
    using System.IO;

    public static class Globals
    {
        private static SharpDX.DirectWrite.Factory directWriteFactory;

        public static DateTime Now { get { return DateTime.Now; } }

        /// <summary>The platform's general options; bar times are shown in their time zone.</summary>
        public static GeneralOptions GeneralOptions { get; } = new GeneralOptions();

        /// <summary>The folder where scripts keep their own files.</summary>
        public static string UserDataDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NinjaTrader");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Made on first use: DirectWrite exists on Windows only.</summary>
        public static SharpDX.DirectWrite.Factory DirectWriteFactory
        {
            get { return directWriteFactory ?? (directWriteFactory = new SharpDX.DirectWrite.Factory()); }
        }
    }

    public class GeneralOptions
    {
        /// <summary>The display time zone: this machine's own, as the platform sets by default.</summary>
        public TimeZoneInfo TimeZoneInfo { get; set; } = TimeZoneInfo.Local;
    }
}

namespace NinjaTrader.Core.FloatingPoint
{
    /// <summary>SMA.cs and EMA.cs import this namespace and call nothing in it.</summary>
    internal static class Extensions
    {
    }
}

namespace NinjaTrader.Custom
{
    /// <summary>Names and texts of the platform's own indicators.</summary>
    public static class Resource
    {
        public static string NinjaScriptIndicatorNameSMA { get { return "SMA"; } }
        public static string NinjaScriptIndicatorDescriptionSMA { get { return "Simple moving average: the mean of the last Period values of the input."; } }
        public static string NinjaScriptIndicatorNameEMA { get { return "EMA"; } }
        public static string NinjaScriptIndicatorDescriptionEMA { get { return "Exponential moving average: an average of the input that weighs recent values more."; } }
        public static string Period { get { return "Period"; } }
        public static string NinjaScriptParameters { get { return "Parameters"; } }
    }
}
