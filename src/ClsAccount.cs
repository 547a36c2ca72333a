/*
 * Holds a server id, an action and a text, sent to clients as JSON.
 */
namespace arxServer;

public class ClsAccount
{
    public string? serverId { get; set; }
    public string? action { get; set; }
    public string? message { get; set; }
}
