/*
 * In-memory list of worker entries looked up by workerId. SetStart and SetStop change it, and a
 * periodic Firestore pass reconciles it. AddWorker checks for an existing id first, so each id has
 * at most one entry from that path. New entries begin as Stop. A first SetStart on an unknown id
 * only adds it, and a later SetStart moves it to Running. DoCheckWorkers reads the status
 * collection: a Stop entry whose document timestamp is under 3 s old becomes Running, and a
 * Running entry more than 30 s stale becomes Stop and its document is deleted.
 */
using Google.Cloud.Firestore;

namespace arxServer
{
    public class ClsWorkerState : List<ClsWorkerEntry>
    {
        public void SetStart(string wid)
        {
            Global.Log.Info("SetStart: " + wid);
            var workerEntry = this.Find(x => x.workerId == wid);
            // AddWorker contains no await, so it finishes synchronously even though its task is
            // not awaited.
            if (workerEntry == null)
                AddWorker(wid);
            else if (workerEntry.status == enumWStatus.Stop)
            {
                workerEntry.status = enumWStatus.Running;
                workerEntry.startTime = DateTime.Now;
                // On restart stopTime is reset to the same moment as startTime.
                workerEntry.stopTime = DateTime.Now;
            }
        }
        public async Task SetStop(string wid)
        {
            Global.Log.Info("SetStop: " + wid);
            var workerEntry = this.Find(x => x.workerId == wid);
            if (workerEntry == null)
                AddWorker(wid);
            else if (workerEntry.status == enumWStatus.Running)
            {

                workerEntry.status = enumWStatus.Stop;
                workerEntry.stopTime = DateTime.Now;
                // Removes the worker's own status/{wid} document, then rewrites this server's
                // status document in the same collection.
                var refDocument = Global.firestore.db.Collection("status").Document(wid);
                await refDocument.DeleteAsync();
                await Global.status.SaveToDb();
            }

        }
        public async Task AddWorker(string wid)
        {
            Global.Log.Info("AddWorker: " + wid);
            var workerEntry = this.Find(x => x.workerId == wid);
            if (workerEntry == null)
            {
                var entry = new ClsWorkerEntry();
                entry.workerId = wid;
                entry.startTime = DateTime.Now;
                entry.stopTime = DateTime.MinValue;
                entry.status = enumWStatus.Stop;
                // A new entry starts with count 1.
                entry.count++;
                this.Add(entry);
            }
        }
        public void CheckPrepare()
        {
            var now = DateTime.Now;
            var diff = (now - Global.upTime).TotalMilliseconds;
            // Status is refreshed only once uptime exceeds 3.5 s; before that, the in-memory
            // status keeps its current values.
            if (diff > 3500.0)
            {
                Global.status.status = Global.workerState.Count == 0 ? "Prepare" : "Running";
                Global.status.timestamp = DateTime.Now.ToString(ClsServerStatus.timefmt);
            }
        }
        public async Task DoCheckWorkers()
        {
            // Main sets systemReady only after the subscriptions are set up, so no Firestore reads
            // happen before then.
            if (Global.systemReady == false)
                return;
            Global.Log.Info("DoCheckWorkers");

            var colRef = Global.firestore.db.Collection("status");
            var qssnapshot = await colRef.GetSnapshotAsync();
            var items = qssnapshot.Documents;
            foreach (DocumentSnapshot dsnapshot in items)
            {
                var doc = dsnapshot.ConvertTo<ClsWorkerStatus>();
                Global.Log.Info("WorkerId = " + doc.workerId);
                Global.Log.Info("Status = " + doc.status);
                var now = DateTime.Now;
                // Parsed with the current culture; a null or unparsable timestamp throws and ends
                // this pass. Example: now 10:00:00 against 09:59:58 gives ts = 2.0, fresh enough
                // to mark a Stop entry Running.
                var parsed = DateTime.Parse(doc.timestamp!);
                var ts = (now - parsed).TotalSeconds;
                Global.Log.Info("Timestamp = " + doc.timestamp + " diff= " + ts);
                var workerEntry = this.Find(x => x.workerId == doc.workerId);
                // Documents whose workerId has no local entry are skipped.
                if (workerEntry == null)
                    continue;
                if (workerEntry.status == enumWStatus.Stop && ts < 3.0)

                {
                    workerEntry.status = enumWStatus.Running;
                }
                else if (workerEntry.status == enumWStatus.Running && ts > 30.0)
                {
                    workerEntry.status = enumWStatus.Stop;
                    workerEntry.stopTime = now;
                    // The stale document is deleted so later passes no longer see it; the entry
                    // stays in the list as Stop.
                    await dsnapshot.Reference.DeleteAsync();
                }
            }
        }
    }
}
