// Stand-in for the Binance client (Binance.Net is not to be had, nor the exchange):
// the exchange's clock is this machine's, answered in UTC as the exchange answers.
namespace Binance.Net;

public class BinanceClient
{
    public BinanceNetworkClient NetworkClient { get; } = new();
}

public class BinanceNetworkClient
{
    /// <summary>
    /// Never fails, unlike the network call.
    /// </summary>
    public Task<BinanceResult<DateTime>> ServerTimeAsync() => Task.FromResult(new BinanceResult<DateTime>(DateTime.UtcNow));
}

public record BinanceResult<T>(T Data);
