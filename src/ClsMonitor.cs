/*
 * Runs the endless monitor loop that refreshes in-memory server status and reconciles worker
 * states with Firestore every second. It also builds JSON messages, some of which are published to
 * the client topic. RunCommand takes a comma-separated command line. Only quit and close are
 * recognized, and they ask for console confirmation before exiting. Any other command, or any
 * exception, is reported back through TeleString. ExecuteWorker registers a worker as started, on
 * its own thread.
 */
using log4net;
using System.Text.Json;

namespace arxServer
{
    public partial class ClsMonitor
    {

        /// <summary>
        /// Main starts this before logging and Firestore exist; CheckPrepare touches only in-memory
        /// status, and DoCheckWorkers returns before logging until systemReady is set.
        /// </summary>
        public async Task loopForever()
        {
            while (true)
            {
                Global.workerState.CheckPrepare();
                await Global.workerState.DoCheckWorkers();
                // Thread.Sleep blocks the pool thread, so one cycle lasts one second plus the time
                // of the Firestore query.
                Thread.Sleep(1000);
            }
        }

        public async Task SendString(string msg)
        {
            var wmsg = new ClsMessage();
            wmsg.message = msg;
            var wstr = JsonSerializer.Serialize(wmsg);
            Global.Log.Info("SendString > " + wstr);
            await Global.channel.Publish(Global.sendTopic, wstr);
        }
        public async Task Send<T>(string cmd, T data)
        {
            var wmsg = new ClsMessage();
            wmsg.message = cmd;
            wmsg.data = data;
            var wstr = JsonSerializer.Serialize(wmsg);
            Global.Log.Info("Send > " + wstr);
        }
        public async Task SendRunning()
        {
            var wmsg = new ClsMessage();
            wmsg.command = "status";
            wmsg.message = "running";
            var wstr = JsonSerializer.Serialize(wmsg);
            Global.Log.Info("SendRunning");
        }
        public async Task SendStatus(string action, string status, double diff = 0.0)
        {
            var wmsg = new ClsMessage();
            wmsg.command = "status";
            wmsg.message = action;
            wmsg.status = status;
            wmsg.time = Global.Now();
            Global.Log.Info("SendStatus");
        }
        public async Task SendWarning(string info)
        {
            var wmsg = new ClsMessage();
            wmsg.command = "warning";
            wmsg.message = info;
            wmsg.time = Global.Now();
            var wstr = JsonSerializer.Serialize(wmsg);
            Global.Log.Info("Send > " + wstr);
            // Warnings are both logged and passed to Global.AddInfo before being published.
            Global.AddInfo($"Send > {wstr}");
            await Global.channel.Publish(Global.sendTopic, wstr);
        }
        public void SystemExit()
        {
            Environment.Exit(0);
        }
        public async Task RunCommand(string cmdline)
        {
            Global.Log.Info("RunCommand [" + cmdline + "]");
            try
            {
                // Only the first comma field selects the command, so "quit,x" acts as quit; an
                // empty line gives an empty cmd and falls to the default branch.
                string[] cmds = cmdline.Split(',');
                var cmd = cmds[0];
                
                switch (cmd)
                {
                    case "quit":
                    case "close":
                        {

                            if (Util.Confirm($"Close [{Global.auth.serverId}] ?"))
                            {
                                // The warning is awaited first, because Environment.Exit ends the
                                // process at once.
                                await SendWarning(Global.auth.serverId + " is closing");
                                SystemExit();
                            }
                            else
                            {
                                Global.Log.Info("Not closing");
                            }
                            break;
                        }
                    default:
                        {
                            await TeleString("Invalid command [" + cmd + "]");
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // If TeleString throws again here, the exception leaves RunCommand.
                await TeleString("ERROR: Invalid command [" + cmdline + "]");
                await TeleString("Message = " + e.Message);
            }
        }

        public void ExecuteWorker(string workerId, string serverId)
        {
            Global.Log.Info("ExecuteWorker: " + workerId);
            // Registration happens on a dedicated thread that ends as soon as SetStart returns.
            var thread = new Thread(ThreadWorker);
            thread.Start(workerId);
        }

        public void ThreadWorker(object? workerId)
        {
            // ParameterizedThreadStart passes object, so the id is cast back; a non-string
            // argument throws InvalidCastException.
            Global.workerState.SetStart((string)workerId!);
        }

        public async Task TeleString(string info)
        {
            Global.Log.Info("TeleString [" + info + "]");
            var package = new ClsAccount();
            package.serverId = Global.auth.serverId;
            package.action = "Teleport";
            package.message = info;
            // The reply carries this server's id, action "Teleport" and the text, serialized as
            // JSON to the client topic.
            var json = JsonSerializer.Serialize(package);

            await Global.channel.Publish(Global.sendTopic, json);
        }
    }
}
