/*
 * Returns local UTC time minus Binance server time in milliseconds, so the value is positive when
 * the local clock reads later.
 */
using log4net;

namespace arxServer
{
    public class ClsBinance
    {
        public static async Task<double> GetServerTimeDiff()
        {
            var response = await Global.binance.NetworkClient.ServerTimeAsync();
            return DateTime.UtcNow.Subtract(response.Data).TotalMilliseconds;
        }
    }
}
