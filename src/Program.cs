/*
 * Starts the server. It loads log4net settings from the application directory, starts the monitor
 * loop and takes the server id from the first argument or a default. It then measures the Binance
 * clock offset and sets Google credentials before creating the Firestore client. After writing a
 * startup log, it subscribes to Pub/Sub, marks the system ready, and then keeps awaiting the
 * listener tasks.
 */
using log4net;
using log4net.Config;
using System.Diagnostics;
using System.Runtime;
using System.Text.Json;

namespace arxServer;
public class Program
{
    public static async Task Main(string[] args)
    {

        XmlConfigurator.Configure(new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4net.config")));
        Global.upTime = DateTime.Now;
        // Fire-and-forget: the monitor loop starts before Log exists and relies on systemReady to
        // hold off Firestore work.
        _ = Task.Run(Global.monitor.loopForever);
        if (args.Length == 0)
            Global.auth.serverId = "xxAccount01";
        else
            Global.auth.serverId = args[0];
        Global.status.serverId = Global.auth.serverId;
        Global.Log = LogManager.GetLogger(Global.auth.serverId);

        Global.auth.UUID = Guid.NewGuid().ToString();
        Global.auth.processId = Process.GetCurrentProcess().Id;

        Console.Title = Global.auth.serverId;
        Global.Log.Info("===== " + Global.auth.serverId + " =====");
        Global.Log.Info(Global.auth.UUID);
        // Runs before any Google setup; an exception here ends Main.
        var serverTimeDiff = await ClsBinance.GetServerTimeDiff();


        // Must precede Initialize, because FirestoreDb.Create picks up credentials through
        // GOOGLE_APPLICATION_CREDENTIALS.
        Global.auth.GoogleCredential();
        Global.firestore.Initialize();
        var data = DateTime.Now.ToString() + " " + serverTimeDiff.ToString("N1");
        await Global.firestore.WriteLog(data);

        await Global.channel.subscribeAll();
        Global.systemReady = true;

        await Global.firestore.WriteLog("[ArxServer] is running");

        while (true)
        {

            // WaitAll returns only if every listener task finishes, after which it waits 1 s and
            // the loop awaits again.
            await Global.channel.WaitAll();

        }
    }
    public static void ProgramExit(int code)
    {
        Environment.Exit(code);
    }
}
