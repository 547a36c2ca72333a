/*
 * In-memory record of one worker's id, run state and start and stop times.
 */
namespace arxServer;

public class ClsWorkerEntry
{
    public string? workerId;
    public DateTime startTime;
    public DateTime stopTime;
    public enumWStatus status;
    public int count;
}
