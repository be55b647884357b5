/*
 * Drives ICClient against a fresh Broker in each test and checks both sides: what the broker
 * recorded, and what the client raised as events or wrote to its day logs. Connecting, subscribing
 * and delivering happen asynchronously. Every wait therefore uses a shared 15 second timeout,
 * through wait handles, task completions or spinning on a condition. The tests cover connecting
 * with credentials, subscribing and receiving with a throwing handler, the rules for publishing,
 * and dropping and reconnecting.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Protocol;
using Xunit;

namespace WELRALIX.Tests
{
    public class ICClientTests
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Each call makes a new client id, so log lines and broker records from different tests
        /// can be told apart. uid and pwd are the values the broker should see in Connections.
        /// </summary>
        static ClientOptions Options(int port) => new ClientOptions
        {
            IP = "127.0.0.1",
            port = port,
            clientId = "dev-" + Guid.NewGuid().ToString("N"),
            uid = "user",
            pwd = "secret"
        };

        /// <summary>
        /// Log.GetIns() 在程序目录下写的当日日志
        /// </summary>
        static string DayLog(string folder)
        {
            // A missing file yields an empty string, so a Contains check inside Eventually keeps
            // retrying instead of throwing.
            string path = AppDomain.CurrentDomain.BaseDirectory + folder + DateTime.Now.ToString("yyyyMM") + "\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// Returns false when the timeout passes first, which makes the caller's Assert.True fail.
        /// </summary>
        static bool Eventually(Func<bool> condition) => SpinWait.SpinUntil(condition, Timeout);

        [Fact]
        public void Connect_BrokerSeesCredentials_ConnectedFiresAndIsLogged()
        {
            using var broker = new Broker();
            var options = Options(broker.Port);
            var connected = new ManualResetEventSlim();
            // Created without a topic, the client is expected to connect but subscribe to nothing,
            // as the last assertion checks.
            var client = new ICClient(options);
            client.Connected += () => connected.Set();

            Assert.True(connected.Wait(Timeout));
            Assert.Contains((options.clientId, "user", "secret"), broker.Connections);
            Assert.True(Eventually(() => DayLog("Readme\\CommLog\\").Contains(options.clientId + "已连接到MQTT服务器！")));
            Assert.Empty(broker.Subscriptions);
        }

        [Fact]
        public async Task SubscribeAndReceive_BothEventsGetTheMessage_AndAThrowingHandlerIsLogged()
        {
            using var broker = new Broker();
            var options = Options(broker.Port);
            var client = new ICClient(options, "robot/arm", MqttQualityOfServiceLevel.AtLeastOnce);
            var got1 = new TaskCompletionSource<string>();
            var got2 = new TaskCompletionSource<string>();
            client.MessageReceived += msg =>
            {
                // Only the first message throws. The test expects that exception to be logged
                // under Log\Error and the next message still to reach both handlers.
                if (msg == "boom") throw new InvalidOperationException("handler failed " + options.clientId);
                got1.TrySetResult(msg);
            };
            client.MessageReceived2 += (topic, msg) => got2.TrySetResult(topic + " " + msg);

            // Subscribing follows connecting, so wait until the broker has recorded it before
            // publishing, or the messages could go unrouted.
            Assert.True(Eventually(() => broker.Subscriptions.Any(s => s.ClientId == options.clientId)));
            Assert.Equal(("robot/arm", MqttQualityOfServiceLevel.AtLeastOnce),
                broker.Subscriptions.Where(s => s.ClientId == options.clientId).Select(s => (s.Topic, s.QoS)).Single());

            client.Publish("robot/arm", "boom");
            client.Publish("robot/arm", "抓取");

            Assert.Equal("抓取", await got1.Task.WaitAsync(Timeout));
            Assert.Equal("robot/arm 抓取", await got2.Task.WaitAsync(Timeout));
            Assert.Contains("handler failed " + options.clientId, DayLog("Log\\Error\\"));
        }

        [Fact]
        public void Publish_SendsAndRaisesPublishCompleted_RefusesEmptyTopicAndOfflineClient()
        {
            using var broker = new Broker();
            var options = Options(broker.Port);
            var client = new ICClient(options);
            int completed = 0;
            client.PublishAddEvent(() => Interlocked.Increment(ref completed));
            Assert.True(Eventually(() => client.mqttClient.IsConnected));

            // An empty topic is expected to be refused with a log line and without raising the
            // completed event, so completed stays at 0 until the real publish.
            client.Publish("", "lost");
            Assert.Contains(options.clientId + "发布主题不能为空！", DayLog("Readme\\CommLog\\"));

            client.Publish("robot/arm", "sent");
            Assert.True(Eventually(() => completed == 1));
            Assert.Equal((options.clientId, "robot/arm", "sent"), Assert.Single(broker.Publishes));

            // FreePort returns a port with no broker behind it, so this client never connects. Its
            // Publish must log the not-connected message, add nothing to the broker's Publishes
            // and leave completed at 1.
            var offlineOptions = Options(Broker.FreePort());
            var offline = new ICClient(offlineOptions);
            offline.PublishAddEvent(() => Interlocked.Increment(ref completed));
            offline.Publish("robot/arm", "lost");
            Assert.Contains(offlineOptions.clientId + "MQTT客户端尚未连接！", DayLog("Readme\\CommLog\\"));
            Assert.Single(broker.Publishes);
            Assert.Equal(1, completed);
        }

        [Fact]
        public void DropAndReconnect_DisconnectedFires_ThenConnectsAndReceivesAgain()
        {
            // No using here, because the broker is disposed partway through the test to force the
            // disconnect.
            var broker = new Broker();
            int port = broker.Port;
            var options = Options(port);
            var client = new ICClient(options, "robot/arm");
            var disconnected = new ManualResetEventSlim();
            var connected = new ManualResetEventSlim();
            var received = new BlockingCollection<string>();
            client.Disconnected += () => disconnected.Set();
            client.Connected += () => connected.Set();
            client.MessageReceived += msg => received.Add(msg);
            Assert.True(Eventually(() => broker.Subscriptions.Any(s => s.ClientId == options.clientId)));

            broker.Dispose();
            Assert.True(disconnected.Wait(Timeout));
            Assert.True(Eventually(() => DayLog("Readme\\CommLog\\").Contains(options.clientId + "已断开MQTT连接！")));
            // Reset so that the wait below sees the reconnect and not the first connect.
            connected.Reset();

            // Reusing the port lets the client's reconnect reach the new broker. That broker
            // starts with no subscriptions, so the client must subscribe again.
            using var again = new Broker(port);
            Assert.True(connected.Wait(Timeout));
            Assert.True(Eventually(() => again.Subscriptions.Any(s => s.ClientId == options.clientId && s.Topic == "robot/arm")));
            client.Publish("robot/arm", "again");
            Assert.True(received.TryTake(out string msg, Timeout));
            Assert.Equal("again", msg);
        }
    }
}
