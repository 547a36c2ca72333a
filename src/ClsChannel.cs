using Google.Api;
using Google.Cloud.PubSub.V1;
using Grpc.Core;
using log4net;
using System.Text.Json;

namespace arxServer
{

    public partial class ClsChannel
    {
        public async Task Listen(string topic)
        {
            Thread.Sleep(10000);
            Global.Log.Debug("PubSub Listen");
            var subscriptionName = SubscriptionName.Parse(topic);
            Global.Log.Debug("Subscription = " + subscriptionName);
            try
            {
                while (true)
                {
                    var pullResponse = await subscriberApiClient.PullAsync(subscriptionName, 10);
                    Global.Log.Debug("PullAsync2 = " + pullResponse.ReceivedMessages.Count);
                    var handleTasks = pullResponse.ReceivedMessages.Select(async message =>
                    {
                        Global.Log.Debug($"Message {message.AckId}: {message.Message}");
                        var json = message.Message.Data.ToStringUtf8();
                        var response = await subscriberApiClient.AcknowledgeAsync(subscriptionName, new[] { message.AckId });
                        Global.Log.Debug($"Response 2 handled");
                    });
                    await Task.WhenAll(handleTasks);
                    if (pullResponse.ReceivedMessages.Count() == 0)
                        Thread.Sleep(2000);

                }
            }
            catch (Exception exp)
            {
                Global.Log.Error(exp);
            }
        }
    }


}
