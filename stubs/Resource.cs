// Stand-in for NinjaTrader 8 (NinjaTrader.Custom.Resource: the resource strings ATR uses).
namespace NinjaTrader.Custom
{
    public class Resource
    {
        public static string NinjaScriptIndicatorNameATR { get { return "ATR"; } }

        public static string NinjaScriptIndicatorDescriptionATR
        {
            get { return "The Average True Range (ATR) is a measure of volatility. It was introduced by Welles Wilder in his book 'New Concepts in Technical Trading Systems' and has since been used as a component of many indicators and trading systems."; }
        }

        // Display(ResourceType = typeof(Resource), Name = "Period", GroupName = "NinjaScriptParameters") looks these up.
        public static string Period { get { return "Period"; } }

        public static string NinjaScriptParameters { get { return "Parameters"; } }
    }
}
