/*
 * Process-wide singletons and settings shared by every class: the identity, channel, Firestore,
 * monitor, server status and worker-state instances, plus Pub/Sub names and the Binance client.
 * Main sets upTime, systemReady and Log. Log stays null until Main creates it, so code that runs
 * earlier cannot log.
 */
using Binance.Net;
using log4net;
using System.Collections.Generic;

namespace arxServer;
public class Global
{
    public static readonly ClsAuth auth = new();
    public static readonly ClsChannel channel = new();
    public static readonly ClsFirestore firestore = new();
    public static readonly ClsMonitor monitor = new();
    public static readonly ClsServerStatus status = new ClsServerStatus();
    public static readonly ClsWorkerState workerState = new ClsWorkerState();
    public const string projectId = "your-project-id";
    public const string topicServer = "serverQ";
    public const string topicClient = "clientQ";
    /// <summary>
    /// Outgoing messages go to the client topic, while every subscription listens on the server
    /// topic.
    /// </summary>
    public const string sendTopic = topicClient;
    public static readonly BinanceClient binance = new();

    /// <summary>
    /// Each id becomes one subscription on topicServer with its own listener task.
    /// </summary>
    public static readonly List<string> subscriptionIds = new List<string> {
        "monitorS",
        "accountS",
        "executeS",
        "teleS"
        };
    public const bool KEEP_CHANNEL = false;

    public static bool systemReady = false;
    public static DateTime upTime;
    public static ILog Log = null!;

    public static string Now()
    {
        return DateTime.Now.ToString(ClsServerStatus.timefmt);
    }
   
    public static void AddInfo(string msg)
    {

    }
    public static void Error(string fmt, params object[] args)
    {

    }
}
