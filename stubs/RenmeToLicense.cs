// Stand-in for the vendor's licence client (RenmeTo licence service). Its server cannot be had here,
// so this client always refuses: Start returns false at once, Ok stays false, Message says why.
// No key, setting or date passes it.
namespace NinjaTrader.NinjaScript.Indicators
{
    public static class RenmeToLicense
    {
        public static bool Ok { get { return false; } }

        public static string Message { get; private set; } = "No licence server is reachable.";

        public static bool Start(string key, int timeoutMs)
        {
            Message = "No licence server is reachable: licence not verified.";
            return false;
        }
    }
}
