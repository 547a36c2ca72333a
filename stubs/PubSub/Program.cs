// Stand-in for Google Cloud Pub/Sub (not to be reached here): an in-memory gRPC server of the calls
// arxServer makes (CreateTopic, CreateSubscription, Publish, Pull, Acknowledge), HTTP/2 on localhost,
// port from the setting Port (default 8085). Clients reach it through PUBSUB_EMULATOR_HOST=localhost:8085.
using Google.Cloud.PubSub.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(builder.Configuration.GetValue("Port", 8085),
    listen => listen.Protocols = HttpProtocols.Http2));
builder.Services.AddGrpc();
builder.Services.AddSingleton<Broker>();
var app = builder.Build();
app.MapGrpcService<PublisherService>();
app.MapGrpcService<SubscriberService>();
app.Run();

class Queue
{
    public readonly Queue<PubsubMessage> waiting = new();
    public readonly Dictionary<string, PubsubMessage> outstanding = new();
}

class Broker
{
    public readonly Dictionary<string, List<Queue>> topics = new();
    public readonly Dictionary<string, Queue> subscriptions = new();
    public long nextId;

    public static RpcException Error(StatusCode code, string name) => new(new Status(code, $"{code}: {name}"));

    public Queue Subscription(string name) =>
        subscriptions.TryGetValue(name, out var queue) ? queue : throw Error(StatusCode.NotFound, name);
}

class PublisherService(Broker broker) : Publisher.PublisherBase
{
    public override Task<Topic> CreateTopic(Topic request, ServerCallContext context)
    {
        lock (broker)
        {
            if (!broker.topics.TryAdd(request.Name, new()))
                throw Broker.Error(StatusCode.AlreadyExists, request.Name);
        }
        return Task.FromResult(request);
    }

    public override Task<PublishResponse> Publish(PublishRequest request, ServerCallContext context)
    {
        var response = new PublishResponse();
        lock (broker)
        {
            if (!broker.topics.TryGetValue(request.Topic, out var queues))
                throw Broker.Error(StatusCode.NotFound, request.Topic);
            foreach (var message in request.Messages)
            {
                message.MessageId = (++broker.nextId).ToString();
                message.PublishTime = Timestamp.FromDateTime(DateTime.UtcNow);
                foreach (var queue in queues)
                    queue.waiting.Enqueue(message.Clone());
                response.MessageIds.Add(message.MessageId);
            }
        }
        return Task.FromResult(response);
    }
}

class SubscriberService(Broker broker) : Subscriber.SubscriberBase
{
    public override Task<Subscription> CreateSubscription(Subscription request, ServerCallContext context)
    {
        lock (broker)
        {
            if (broker.subscriptions.ContainsKey(request.Name))
                throw Broker.Error(StatusCode.AlreadyExists, request.Name);
            if (!broker.topics.TryGetValue(request.Topic, out var queues))
                throw Broker.Error(StatusCode.NotFound, request.Topic);
            // Only the name and topic are used, and the ack deadline and other settings in the
            // request are ignored, unlike Pub/Sub.
            var queue = new Queue();
            queues.Add(queue);
            broker.subscriptions[request.Name] = queue;
        }
        return Task.FromResult(request);
    }

    public override Task<PullResponse> Pull(PullRequest request, ServerCallContext context)
    {
        var response = new PullResponse();
        lock (broker)
        {
            var queue = broker.Subscription(request.Subscription);
            while (queue.waiting.Count > 0 && response.ReceivedMessages.Count < request.MaxMessages)
            {
                var received = new ReceivedMessage { AckId = Guid.NewGuid().ToString(), Message = queue.waiting.Dequeue() };
                // An unacknowledged message stays here and is never sent again, unlike Pub/Sub,
                // which redelivers it once its ack deadline passes.
                queue.outstanding[received.AckId] = received.Message;
                response.ReceivedMessages.Add(received);
            }
        }
        return Task.FromResult(response);
    }

    public override Task<Empty> Acknowledge(AcknowledgeRequest request, ServerCallContext context)
    {
        lock (broker)
        {
            var queue = broker.Subscription(request.Subscription);
            foreach (var ackId in request.AckIds)
                queue.outstanding.Remove(ackId);
        }
        return Task.FromResult(new Empty());
    }
}
