/*
 * Data holder for a worker report: identifiers, status, position, capital and value, plus a nested
 * quote type with timestamp, symbol and price.
 */
namespace arxServer;

public class ClsWorkerPackage
{
    public string? id { get; set; }
    public string? server { get; set; }
    public string? timestamp { get; set; }
    public string? action { get; set; }
    public string? status { get; set; }
    public int position { get; set; }
    public decimal capital { get; set; }
    public string? message { get; set; }
    public double value { get; set; }
    public ClsQuoteEntry qe { get; }
    public class ClsQuoteEntry
    {
        public DateTime timestamp;
        public string? symbol;
        public decimal price;
    }
}
