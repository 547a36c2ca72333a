/*
 * Holds the running server's identity and points Google client libraries at a per-server
 * credentials file. Both methods act on the static Global.auth instance, not on the instance they
 * are called through.
 */
using log4net;
using System.Diagnostics;

namespace arxServer;

public class ClsAuth
{
    public string? serverId { get; set; }
    public string? UUID { get; set; }
    public int processId { get; set; }

    public void GoogleCredential()
    {
        Global.Log.Info("GoogleCredential");
        // With serverId "A1" the file looked for is "A1-firebase-configs.json" in the working
        // directory; if it is missing, the variable is left unchanged.
        var configJsonPath = Global.auth.serverId + "-firebase-configs.json";
        if (File.Exists(configJsonPath))
        {
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", configJsonPath);
        }
    }
    public void SetIds(string serverId)
    {
        Global.auth.serverId = serverId;
        Global.auth.UUID = Guid.NewGuid().ToString();
        Global.auth.processId = Process.GetCurrentProcess().Id;
    }
}
