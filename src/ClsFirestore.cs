/*
 * Wraps the project's Firestore database. Initialize must run first, because db is assigned only
 * there. GetServerId reads the serverId field of the pingWorkers/{workerId} document, and WriteLog
 * creates one document per log line under a path built from the server id and the local time.
 */
using Google.Cloud.Firestore;
using log4net;

namespace arxServer
{
    public class ClsFirestore
    {
        public FirestoreDb? db;
        public void Initialize()
        {
            Global.Log.Info("ClsFirestore.Initialize");
            db = FirestoreDb.Create(Global.projectId);
        }

        /// <summary>
        /// Returns default(T) when the key is missing; otherwise it is a plain cast, so a stored
        /// value of another type throws instead of being converted.
        /// </summary>
        public static T? Get<T>(Dictionary<string, object> dict, string key)
        {
            if (dict.ContainsKey(key))
                return (T)dict[key];
            else
                return default(T);
        }
        public async Task<string?> GetServerId(string workerId)
        {
            Global.Log.Info("ClsFirestore.GetServerId > " + workerId);
            CollectionReference collRef = db!.Collection("pingWorkers");
            var snap = await collRef.Document(workerId).GetSnapshotAsync();
            if (snap.Exists)
            {
                var dict = snap.ToDictionary();
                return Get<string>(dict, "serverId");
            }
            else
            {
                return null;
            }
        }
        public async Task WriteLog(string data)
        {
            Global.Log.Info("ClsFirestore.WriteLog > " + data);
            var t =  DateTime.Now;
            var year = t.ToString("yyyy");
            var month = t.ToString("MM");
            var day = t.ToString("dd");
            // Time to the millisecond, e.g. 14:05:09.123 gives "140509123", so each log line gets
            // its own document under log/{server}/{year}/{month}/{day}.
            var time = t.ToString("HHmmssfff");

            var dict = new Dictionary<string, object>
        {
            { "data", data },
        };
            var server = Global.auth.serverId;

            // CreateAsync fails if a document already exists at that path, for example two logs in
            // the same millisecond.
            Global.firestore.db.Document($"log/{server}/{year}/{month}/{day}/{time}/").CreateAsync(dict);
        }
    }
}
