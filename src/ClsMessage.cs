/*
 * Holds a command, text, status, time and any data object, carried as JSON messages.
 */
namespace arxServer;

public class ClsMessage
{
    public string? command { get; set; }
    public string? message { get; set; }
    public string? status { get; set; }
    public string? time { get; set; }
    public object? data { get; set; }
}
