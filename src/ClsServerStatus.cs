/*
 * Firestore-mapped status of this server, stored at status/{serverId}. SaveToDb refreshes the
 * status word, timestamp and Binance clock lag, rebuilds the workers map, then merges the object
 * into that document.
 */
using Google.Api;
using Google.Cloud.Firestore;

namespace arxServer;

[FirestoreData]
public class ClsServerStatus
{
    [FirestoreProperty] public string? serverId { get; set; }
    [FirestoreProperty] public string? status { get; set; }
    [FirestoreProperty] public string? timestamp { get; set; }
    [FirestoreProperty] public string? queryTime { get; set; }
    [FirestoreProperty] public double timelag { get; set; }
    [FirestoreProperty] public Dictionary<string, ClsWorkerStatus>? workers { get; set; }
    public async Task UpdateWorkerStatus()
    {
        var wstatus = new ClsWorkerStatus();
        wstatus.workerId = "W001";
        // A single fixed entry W001 is reported; its status depends only on whether any worker is
        // tracked, and its figures are zeroed.
        wstatus.status = Global.workerState.Count == 0 ? "Prepare" : "Running";
        wstatus.timestamp = DateTime.Now.ToString(timefmt);
        wstatus.position = 0;
        wstatus.capital = 0;
        wstatus.Quote = 0;
        wstatus.QTime = "";

        workers = new Dictionary<string, ClsWorkerStatus>();
        workers["W001"] = wstatus;

    }
    public const string timefmt = "yyyy/MM/dd HH:mm:ss";
    public async Task SaveToDb()
    {
        var refDocument = Global.firestore.db.Collection("status").Document(serverId);
        status = Global.workerState.Count == 0 ? "Prepare" : "Running";
        timestamp = DateTime.Now.ToString(timefmt);
        queryTime = (await ClsBinance.GetServerTimeDiff()).ToString("N1");
        // The lag is formatted with N1 and parsed back, e.g. 1234.56 becomes "1,234.6", which
        // double.Parse reads as 1234.6 because thousands separators are allowed.
        timelag = double.Parse(queryTime);
        await UpdateWorkerStatus();

        // MergeAll writes only the mapped fields of this object and leaves other fields in the
        // document untouched.
        await refDocument.SetAsync(this, SetOptions.MergeAll);
    }

}
