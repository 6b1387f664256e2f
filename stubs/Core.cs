// Stand-in for NinjaTrader 8 (NinjaTrader.Core.Globals, NinjaTrader.Code.Output).
using System;
using System.IO;

namespace NinjaTrader.Core
{
    public class GeneralOptions
    {
        public TimeZoneInfo TimeZoneInfo { get; set; }
    }

    public static class Globals
    {
        private static readonly GeneralOptions generalOptions = new GeneralOptions { TimeZoneInfo = TimeZoneInfo.Local };
        private static SharpDX.DirectWrite.Factory directWriteFactory;

        public static DateTime Now { get { return DateTime.Now; } }

        // Documents\NinjaTrader 8\ (with the trailing separator, as NinjaTrader gives it).
        // A host may point it elsewhere (the replay example uses a temporary folder).
        public static string UserDataDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8") + Path.DirectorySeparatorChar;

        // The host program's folder (NinjaTrader's own installation folder there), with the trailing separator.
        public static string InstallDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public static GeneralOptions GeneralOptions { get { return generalOptions; } }

        public static Version ProductVersion { get { return typeof(Globals).Assembly.GetName().Version; } }

        public static SharpDX.DirectWrite.Factory DirectWriteFactory
        {
            get { return directWriteFactory ?? (directWriteFactory = new SharpDX.DirectWrite.Factory()); }
        }
    }
}

namespace NinjaTrader.Code
{
    public static class Output
    {
        public static void Process(string message, NinjaTrader.NinjaScript.PrintTo printTo) { Console.WriteLine(message); }
    }
}
