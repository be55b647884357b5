/*
 * Runs an in-process MQTT broker for tests on the loopback address and records the connections,
 * subscriptions and publishes it sees in thread-safe queues, so tests can assert on them
 * afterwards. The constructor builds the options, hooks three interceptors that only record and
 * return, and starts the server synchronously. Dispose stops the server, which drops the connected
 * clients.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace WELRALIX.Tests
{
    /// <summary>
    /// 测试用的进程内MQTT服务器（MQTTnet.Server），只监听127.0.0.1，并记录它看到的连接、订阅和发布。
    /// </summary>
    public sealed class Broker : IDisposable
    {
        public readonly int Port;
        public readonly ConcurrentQueue<(string ClientId, string UserName, string Password)> Connections = new();
        public readonly ConcurrentQueue<(string ClientId, string Topic, MqttQualityOfServiceLevel QoS)> Subscriptions = new();
        public readonly ConcurrentQueue<(string ClientId, string Topic, string Payload)> Publishes = new();
        private readonly MqttServer server;

        /// <summary>
        /// 在指定端口启动；端口为0时取一个空闲端口
        /// </summary>
        public Broker(int port = 0)
        {
            // A nonzero port lets a test start a second broker on the same port after disposing
            // the first, as the reconnect test does.
            Port = port != 0 ? port : FreePort();
            var options = new MqttServerOptionsBuilder()
                .WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
                .WithDefaultEndpointBoundIPV6Address(IPAddress.None)
                .WithDefaultEndpointPort(Port)
                .Build();
            // ReuseAddress lets a new broker bind a port that a just-stopped broker was using.
            options.DefaultEndpointOptions.ReuseAddress = true;
            server = new MqttServerFactory().CreateMqttServer(options);
            server.ValidatingConnectionAsync += e =>
            {
                // The handler only records the attempt and sets no reason code, so the connection
                // is not refused here.
                Connections.Enqueue((e.ClientId, e.UserName, e.Password));
                return Task.CompletedTask;
            };
            server.InterceptingSubscriptionAsync += e =>
            {
                Subscriptions.Enqueue((e.ClientId, e.TopicFilter.Topic, e.TopicFilter.QualityOfServiceLevel));
                return Task.CompletedTask;
            };
            server.InterceptingPublishAsync += e =>
            {
                // The payload is decoded as UTF-8 so that tests can compare plain strings.
                Publishes.Enqueue((e.ClientId, e.ApplicationMessage.Topic, Encoding.UTF8.GetString(e.ApplicationMessage.Payload)));
                return Task.CompletedTask;
            };
            server.StartAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// 一个此刻无人监听的回环端口
        /// </summary>
        public static int FreePort()
        {
            // Binding to port 0 lets the OS choose an unused port, and stopping the listener at
            // once means the port is only known to be free at the moment of the call.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Stopping the server closes client connections, which is how the reconnect test makes
            // a client see a drop.
            server.StopAsync().GetAwaiter().GetResult();
            server.Dispose();
        }
    }
}
