/*
 * Serializable holder for a package's identifying strings and one numeric value, with no behavior.
 */
namespace arxServer;

public class ClsSendPackage
{
    public string? id { get; set; }
    public string? timestamp { get; set; }
    public string? action { get; set; }
    public string? status { get; set; }
    public string? message { get; set; }
    public double value { get; set; }
}
