/*
 * Runs one arxServer through Program.Main against the local Pub/Sub server and file-backed
 * Firestore, and checks its start-up log, listening loop, messages to clients, console commands,
 * worker tracking and server-id lookup. All tests share that server, the Global statics and one
 * MemoryAppender, so each test counts log lines before and after its own step and uses its own
 * worker ids and GUID-named subscriptions. Until polls because the server does its work on
 * background tasks.
 */
using System.Text.Json;
using arxServer;
using Google.Cloud.Firestore;
using Google.Cloud.PubSub.V1;
using Grpc.Core;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Xunit;

namespace arxServer.Tests;

// One server for all tests: Main runs as the program starts it, on the Pub/Sub stand-in and a fresh data folder,
// in a time zone other than UTC.
public class ServerFixture
{
    /// <summary>
    /// A new GUID-named folder for each run, so no document from an earlier run is found.
    /// </summary>
    public readonly string data = Path.Combine(Path.GetTempPath(), "arxServer-" + Guid.NewGuid());
    public readonly MemoryAppender log = new();

    public ServerFixture()
    {
        Environment.SetEnvironmentVariable("FIRESTORE_DATA", data);
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        // Drops the cached local zone so the TZ set just above takes effect for DateTime.Now.
        TimeZoneInfo.ClearCachedData();
        // Not awaited, so Main keeps running while the fixture waits for Global.systemReady, and
        // the fixture fails after 30 seconds if that never turns true.
        _ = Program.Main(new[] { "xxTest01" });
        // The appender is added only after this, so log lines written during start-up are not
        // captured.
        ServerTests.Until(() => Global.systemReady).Wait();
        ((Hierarchy)LogManager.GetRepository(typeof(Program).Assembly)).Root.AddAppender(log);
    }
}

public class ServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Polls every 200 ms until done or until time is up, then asserts once more so that a timeout
    /// fails the test; done runs on each poll, side effects included.
    /// </summary>
    public static async Task Until(Func<bool> done, int seconds = 30)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end;)
            await Task.Delay(200);
        Assert.True(done());
    }

    int Logged(string text) => server.log.GetEvents().Count(e => e.RenderedMessage!.Contains(text));

    /// <summary>
    /// Takes up to 10 messages per poll and keeps all of them, so the list can hold more than
    /// count; nothing is acknowledged.
    /// </summary>
    async Task<List<string>> Receive(string subscription, int count)
    {
        var received = new List<string>();
        await Until(() =>
        {
            var pulled = Global.channel.subscriberApiClient.Pull(subscription, 10).ReceivedMessages;
            received.AddRange(pulled.Select(m => m.Message.Data.ToStringUtf8()));
            return received.Count >= count;
        });
        return received;
    }

    async Task<string> ClientSubscription()
    {
        // Made fresh for each test, so it holds only messages published after its creation and no
        // other test drains it.
        var name = SubscriptionName.FromProjectSubscription(Global.projectId, "test" + Guid.NewGuid().ToString("N"));
        await Global.channel.subscriberApiClient.CreateSubscriptionAsync(name, TopicName.FromProjectTopic(Global.projectId, Global.topicClient), null, 60);
        return name.ToString();
    }

    /// <summary>
    /// Writes a worker's status document, merged into any existing one, with the timestamp in the
    /// server's time format.
    /// </summary>
    static Task PutWorkerStatus(string workerId, DateTime timestamp) =>
        Global.firestore.db!.Document("status/" + workerId).SetAsync(
            new ClsWorkerStatus { workerId = workerId, status = "Running", timestamp = timestamp.ToString(ClsServerStatus.timefmt) }, SetOptions.MergeAll);

    string WorkerFile(string workerId) => Path.Combine(server.data, "status", workerId + ".json");

    ClsWorkerEntry? Worker(string workerId) => Global.workerState.Find(x => x.workerId == workerId);

    [Fact]
    public async Task StartWritesBothLogEntriesAndSubscribes()
    {
        // Today's log folder for server xxTest01, dated by the local (Tokyo) clock.
        var day = Path.Combine(server.data, "log", "xxTest01", DateTime.Now.ToString("yyyy/MM/dd"));
        await Until(() => Directory.Exists(day) && Directory.GetFiles(day).Length == 2);
        var entries = Directory.GetFiles(day).Order().Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement.GetProperty("data").GetString()).ToList();
        // The entry must end in a space and a number with one decimal, such as " -0.3", and the
        // next line keeps that number within 1000 either way.
        Assert.Matches(@" -?[\d,]+\.\d$", entries[0]);
        Assert.InRange(double.Parse(entries[0].Split(' ').Last()), -1000, 1000);
        Assert.Equal("[ArxServer] is running", entries[1]);

        foreach (var id in Global.subscriptionIds)
        {
            var exp = await Assert.ThrowsAsync<RpcException>(() => Global.channel.subscriberApiClient.CreateSubscriptionAsync(
                SubscriptionName.FromProjectSubscription(Global.projectId, id), TopicName.FromProjectTopic(Global.projectId, Global.topicServer), null, 60));
            Assert.Equal(StatusCode.AlreadyExists, exp.StatusCode);
        }
    }

    [Fact]
    public async Task ListenPullsLogsAndAcknowledgesOnEachSubscription()
    {
        var (messages, handled) = (Logged("Message "), Logged("Response 2 handled"));
        await Global.channel.Publish(Global.topicServer, "to the server");
        // One publish reaches every server subscription, so with 2 subscriptions and 5 earlier
        // handled lines this waits for 7.
        await Until(() => Logged("Response 2 handled") >= handled + Global.subscriptionIds.Count);
        Assert.Equal(messages + Global.subscriptionIds.Count, Logged("Message "));
    }

    [Fact]
    public async Task ListenKeepsReadingAfterAPullError()
    {
        var id = "test" + Guid.NewGuid().ToString("N");
        var name = SubscriptionName.FromProjectSubscription(Global.projectId, id);
        var listening = Task.Run(() => Global.channel.Listen(name.ToString()));
        // The subscription does not exist yet, so pulls fail, and two log lines naming it show
        // that Listen went on.
        await Until(() => Logged(id) >= 2);
        await Global.channel.publisherApiClient.CreateTopicAsync(TopicName.FromProjectTopic(Global.projectId, id));
        await Global.channel.subscriberApiClient.CreateSubscriptionAsync(name, TopicName.FromProjectTopic(Global.projectId, id), null, 60);
        var handled = Logged("Response 2 handled");
        await Global.channel.Publish(id, "after an error");
        // Exactly one more, because only this subscription is on the new topic.
        await Until(() => Logged("Response 2 handled") == handled + 1);
        Assert.False(listening.IsCompleted);
    }

    [Fact]
    public async Task MonitorSendsItsJsonToClients()
    {
        // Made before sending so that all three messages reach it, and they are expected in
        // sending order.
        var subscription = await ClientSubscription();
        await Global.monitor.SendString("plain");
        await Global.monitor.SendWarning("careful");
        await Global.monitor.TeleString("teleport");

        var received = await Receive(subscription, 3);
        Assert.Equal("plain", JsonSerializer.Deserialize<ClsMessage>(received[0])!.message);
        var warning = JsonSerializer.Deserialize<ClsMessage>(received[1])!;
        Assert.Equal(("warning", "careful"), (warning.command, warning.message));
        Assert.True((DateTime.Now - DateTime.Parse(warning.time!)).TotalSeconds < 5);
        var account = JsonSerializer.Deserialize<ClsAccount>(received[2])!;
        Assert.Equal(("xxTest01", "Teleport", "teleport"), (account.serverId, account.action, account.message));
    }

    [Fact]
    public async Task RunCommandClosesOnlyOnYesAndAnswersOthersAsInvalid()
    {
        var subscription = await ClientSubscription();
        // Supplies the "n" answer to the close prompt that quit raises.
        Console.SetIn(new StringReader("n\n"));
        await Global.monitor.RunCommand("quit");
        Assert.Equal(1, Logged("Not closing"));
        // The reply to clients names the part before the comma, here "buy".
        await Global.monitor.RunCommand("buy,BTC");
        var account = JsonSerializer.Deserialize<ClsAccount>((await Receive(subscription, 1)).Single())!;
        Assert.Equal("Invalid command [buy]", account.message);
    }

    [Fact]
    public void ConfirmIsYesOnlyOnY()
    {
        Console.SetIn(new StringReader("y\n"));
        Assert.True(Util.Confirm("Close [xxTest01] ?"));
        Console.SetIn(new StringReader(""));
        Assert.False(Util.Confirm("Close [xxTest01] ?"));
    }

    [Fact]
    public async Task WorkerRunsOnFreshStatusAndSetStopSavesServerStatus()
    {
        // With no status document yet the worker shows Stop, and a fresh timestamp then turns it
        // Running.
        Global.monitor.ExecuteWorker("W101", "xxTest01");
        await Until(() => Worker("W101")?.status == enumWStatus.Stop);
        await PutWorkerStatus("W101", DateTime.Now);
        await Until(() => Worker("W101")!.status == enumWStatus.Running);

        // SetStop deletes the worker's status document and writes the server's own status under
        // xxTest01.
        await Global.workerState.SetStop("W101");
        Assert.Equal(enumWStatus.Stop, Worker("W101")!.status);
        Assert.False(File.Exists(WorkerFile("W101")));
        var saved = JsonDocument.Parse(File.ReadAllText(WorkerFile("xxTest01"))).RootElement;
        Assert.Equal("Running", saved.GetProperty("status").GetString());
        Assert.Equal(saved.GetProperty("timelag").GetDouble(), double.Parse(saved.GetProperty("queryTime").GetString()!));
        Assert.Equal("W001", saved.GetProperty("workers").GetProperty("W001").GetProperty("workerId").GetString());
    }

    [Fact]
    public async Task StaleWorkerStopsAndUnknownWorkerIsLeftAlone()
    {
        Global.monitor.ExecuteWorker("W102", "xxTest01");
        await Until(() => Worker("W102") != null);
        await PutWorkerStatus("W102", DateTime.Now);
        await Until(() => Worker("W102")!.status == enumWStatus.Running);
        // A timestamp 40 seconds old is stale, so the worker stops and its document is removed.
        await PutWorkerStatus("W102", DateTime.Now.AddSeconds(-40));
        await Until(() => Worker("W102")!.status == enumWStatus.Stop);
        Assert.False(File.Exists(WorkerFile("W102")));

        // W103 was never started, so it is logged but not tracked, and its document stays.
        await PutWorkerStatus("W103", DateTime.Now);
        await Until(() => Logged("WorkerId = W103") >= 2);
        Assert.Null(Worker("W103"));
        Assert.True(File.Exists(WorkerFile("W103")));
    }

    [Fact]
    public async Task CheckPrepareSetsStatusAfterUptime()
    {
        // Clearing the status makes the server set it again, and the new status must come after
        // more than 3.5 seconds of uptime.
        Global.status.status = null;
        await Until(() => Global.status.status != null, 5);
        Assert.True((DateTime.Now - Global.upTime).TotalMilliseconds > 3500);
        Assert.True((DateTime.Now - DateTime.Parse(Global.status.timestamp!)).TotalSeconds < 5);
    }

    [Fact]
    public async Task GetServerIdReadsPingWorkersOrNull()
    {
        // A pingWorkers document gives its serverId, and a missing one gives null.
        await Global.firestore.db!.Document("pingWorkers/W201").SetAsync(new Dictionary<string, object> { ["serverId"] = "xxTest02" }, SetOptions.MergeAll);
        Assert.Equal("xxTest02", await Global.firestore.GetServerId("W201"));
        Assert.Null(await Global.firestore.GetServerId("W202"));
    }
}
