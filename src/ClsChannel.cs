/*
 * Connects to Google Pub/Sub (emulator or production), makes sure the server and client topics
 * exist, and starts one background pull loop per configured subscription. subscribeAll must finish
 * before Publish or Listen is used, because both clients are unset until then. Publish sends UTF-8
 * text to a named topic in the project. Each Listen loop pulls batches and acknowledges every
 * message. WaitAll awaits those loops, which have no exit path, so it does not return while they
 * run.
 */
using Google.Api;
using Google.Api.Gax;
using Google.Cloud.PubSub.V1;
using Google.Protobuf;
using Grpc.Core;
using log4net;
using System.Text.Json;

namespace arxServer
{

    public partial class ClsChannel
    {
        public SubscriberServiceApiClient subscriberApiClient = null!;
        public PublisherServiceApiClient publisherApiClient = null!;
        /// <summary>
        /// Filled by subscribeAll with one task per subscription id; WaitAll awaits them.
        /// </summary>
        List<Task> listenTasks = new();

        public async Task subscribeAll()
        {
            publisherApiClient = await new PublisherServiceApiClientBuilder { EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();
            subscriberApiClient = await new SubscriberServiceApiClientBuilder { EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();
            var topicName = TopicName.FromProjectTopic(Global.projectId, Global.topicServer);
            // AlreadyExists is swallowed, so restarting against an existing project goes on
            // without error.
            foreach (var topic in new[] { topicName, TopicName.FromProjectTopic(Global.projectId, Global.topicClient) })
            {
                try { await publisherApiClient.CreateTopicAsync(topic); }
                catch (RpcException exp) when (exp.StatusCode == StatusCode.AlreadyExists) { }
            }
            foreach (var id in Global.subscriptionIds)
            {
                var subscriptionName = SubscriptionName.FromProjectSubscription(Global.projectId, id);
                // Every subscription is attached to the server topic with a 60 second ack
                // deadline; an existing subscription is kept with its current settings.
                try { await subscriberApiClient.CreateSubscriptionAsync(subscriptionName, topicName, null, 60); }
                catch (RpcException exp) when (exp.StatusCode == StatusCode.AlreadyExists) { }
                listenTasks.Add(Task.Run(() => Listen(subscriptionName.ToString())));
            }
        }

        public async Task WaitAll()
        {
            await Task.WhenAll(listenTasks);
            await Task.Delay(1000);
        }

        public async Task Publish(string topic, string text)
        {
            var message = new PubsubMessage { Data = ByteString.CopyFromUtf8(text) };
            await publisherApiClient.PublishAsync(TopicName.FromProjectTopic(Global.projectId, topic), new[] { message });
        }

        public async Task Listen(string subscription)
        {
            // Blocks a thread-pool thread for 10 seconds before the first pull.
            Thread.Sleep(10000);
            Global.Log.Debug("PubSub Listen");
            var subscriptionName = SubscriptionName.Parse(subscription);
            Global.Log.Debug("Subscription = " + subscriptionName);
            while (true)
            {
                try
                {
                    // Pulls at most 10 messages per call; an empty batch waits 2 s before the next
                    // pull, and any error is logged and also waits 2 s, so the loop never exits.
                    var pullResponse = await subscriberApiClient.PullAsync(subscriptionName, 10);
                    Global.Log.Debug("PullAsync2 = " + pullResponse.ReceivedMessages.Count);
                    var handleTasks = pullResponse.ReceivedMessages.Select(async message =>
                    {
                        Global.Log.Debug($"Message {message.AckId}: {message.Message}");
                        var json = message.Message.Data.ToStringUtf8();
                        // Each message is acknowledged right after its payload is read as UTF-8,
                        // so it is not redelivered after this point.
                        await subscriberApiClient.AcknowledgeAsync(subscriptionName, new[] { message.AckId });
                        Global.Log.Debug("Response 2 handled");
                    });
                    await Task.WhenAll(handleTasks);
                    if (pullResponse.ReceivedMessages.Count == 0)
                        Thread.Sleep(2000);

                }
                catch (Exception exp)
                {
                    Global.Log.Error(exp);
                    Thread.Sleep(2000);
                }
            }
        }
    }


}
