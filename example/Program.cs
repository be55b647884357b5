/*
 * Connects an ICClient to the broker named on the command line, prints connection, receive and
 * publish events, and publishes each line read from standard input to the chosen topic.
 */
using System;
using WELRALIX;

// 示例：连接MQTT服务器，订阅一个主题，打印收到的消息，把标准输入的每一行发布到该主题。
// 参数：服务器IP 端口 主题（默认 127.0.0.1 1883 robot/arm）
string ip = args.Length > 0 ? args[0] : "127.0.0.1";
int port = args.Length > 1 ? int.Parse(args[1]) : 1883;
string topic = args.Length > 2 ? args[2] : "robot/arm";

var client = new ICClient(new ClientOptions { IP = ip, port = port, clientId = "example-" + Guid.NewGuid().ToString("N"), uid = "", pwd = "" }, topic);
client.Connected += () => Console.WriteLine("connected");
client.Disconnected += () => Console.WriteLine("disconnected");
client.MessageReceived2 += (t, msg) => Console.WriteLine($"received {t}: {msg}");
client.PublishAddEvent(() => Console.WriteLine("published"));

string line;
// ReadLine returns null at end of input, which ends the loop and the program.
while ((line = Console.ReadLine()) != null)
{
    client.Publish(topic, line);
}
