namespace arxServer;

public class ClsWorkerStatus
{
    public string? workerId;
    public string? status;
    public string? timestamp;
    public int position;
    public decimal capital;
    public decimal Quote;
    public string? QTime;
}
