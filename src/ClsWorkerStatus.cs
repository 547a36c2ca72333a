/*
 * Firestore-mapped snapshot of one worker's reported state. It is read from the status collection
 * during reconciliation and written inside the server status's workers map, where its timestamp
 * uses ClsServerStatus.timefmt.
 */
using Google.Cloud.Firestore;

namespace arxServer;

[FirestoreData]
public class ClsWorkerStatus
{
    [FirestoreProperty] public string? workerId { get; set; }
    [FirestoreProperty] public string? status { get; set; }
    [FirestoreProperty] public string? timestamp { get; set; }
    [FirestoreProperty] public int position { get; set; }
    [FirestoreProperty] public double capital { get; set; }
    [FirestoreProperty] public double Quote { get; set; }
    [FirestoreProperty] public string? QTime { get; set; }
}
