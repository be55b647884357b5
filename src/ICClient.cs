/*
 * Keeps one MQTTnet client per instance connected to the server named in ClientOptions, subscribes
 * it to a topic and passes traffic on through plain .NET events. Each constructor stores the
 * options, topic and QoS and calls Connect, which creates the client and attaches its three
 * handlers only on the first call, then starts a connect that is not awaited. The connected
 * handler subscribes SubTopic after every connect. The disconnected handler raises Disconnected,
 * logs, and queues a new Connect on the same client after three seconds. Errors are logged through
 * the shared Log instance rather than thrown.
 */
using MQTTnet;
using MQTTnet.Protocol;
using System;
using System.Collections;
using System.Text;
using System.Threading.Tasks;

namespace WELRALIX
{
    /// <summary>
    /// 设备连接客户端
    /// 1、解决MQTT连接效率低问题；
    /// 2、解决重复连接/断开MQTT造成服务端磁盘连接记录空间浪费问题
    /// </summary>
    public class ICClient
    {
        /// <summary>
        /// MQTTClient提供的两种接收消息的方式。
        /// 外部调用者需要根据应用情况，订阅其中一个事件来进行消息的接收。
        /// </summary>
        /// <param name="SubMsg">接收到MQTT服务器发布的消息</param>
        public delegate void AsyncCompleteEventHandler(string SubMsg);
        /// <summary>
        /// MQTTClient提供的两种接收消息的方式。
        /// 外部调用者需要根据应用情况，订阅其中一个事件来进行消息的接收。
        /// </summary>
        /// <param name="Topic">MQTT服务器发布消息的Topic</param>
        /// <param name="SubMsg">接收到MQTT服务器发布的消息</param>
        public delegate void AsyncCompleteEventHandler2(string Topic, string SubMsg);

        /// <summary>
        /// Disconnected事件：连接断开后触发
        /// </summary>
        public delegate void DisconnectedEventHandler();

        /// <summary>
        /// 客户端连接参数
        /// </summary>
        private ClientOptions client_Options;
        /// <summary>
        /// 需要订阅的主题，订阅者需要根据自己与发布消息一方的约定进行订阅
        /// </summary>
        private string SubTopic;
        /// <summary>
        /// 服务质量等级,服务质量等级按其可靠性和带宽消耗量依次为：零	至多一次、一	至少一次、二	精确分发
        /// </summary>
        private MqttQualityOfServiceLevel QoS;
        /// <summary>
        /// 消息接收完成事件
        /// 使用场景一：MQTTClient只订阅了一个Topic的消息，此时可以订阅此事件；
        /// 使用场景二：MQTTClient订阅了多个Topic的消息，不能使用此事件，此时可以订阅MessageReceived2事件；
        /// </summary>
        public event AsyncCompleteEventHandler MessageReceived;
        /// <summary>
        /// 消息接收完成事件
        /// 使用场景：MQTTClient订阅了多个Topic的消息，此时可以订阅此事件；
        /// </summary>
        public event AsyncCompleteEventHandler2 MessageReceived2;
        /// <summary>
        /// Disconnected事件：连接断开后触发
        /// </summary>
        public event DisconnectedEventHandler Disconnected;
        /// <summary>
        /// Connected事件：连接建立后触发
        /// </summary>
        public event DisconnectedEventHandler Connected;
        /// <summary>
        /// PublishCompleted事件：发布消息后触发
        /// </summary>
        public event DisconnectedEventHandler PublishCompleted;

        /// <summary>
        /// Stays null until the first Connect creates it; every reconnect reuses this same object,
        /// so handlers attached to its events carry over across reconnects.
        /// </summary>
        public MqttClient mqttClient = null;

        /// <summary>
        /// MQTTClient构造函数一
        /// </summary>
        /// <param name="client_Options">客户端连接参数</param>
        /// <param name="SubTopic">注意：这个版本的构造函数会优先使用QoS=MqttQualityOfServiceLevel.AtMostOnce，各应用场景按需使用</param>
        public ICClient(ClientOptions client_Options, string SubTopic)
        {
            try
            {
                // The connect is started before the constructor returns and is not awaited, so the
                // instance comes back unconnected, and handlers attached afterwards only see
                // events raised after they are attached.
                this.SubTopic = SubTopic;
                // A null options object is not rejected here: mqttClient is created first, reading
                // client_Options.IP then throws, and Connect logs it, leaving an instance that
                // never connects.
                this.client_Options = client_Options;
                this.QoS = MqttQualityOfServiceLevel.AtMostOnce;// 至多一次，至少一次，精确一次
                Connect();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// MQTTClient构造函数一
        /// </summary>
        /// <param name="client_Options">客户端连接参数</param>
        /// <param name="SubTopic">订阅主题</param>
        /// <param name="qoS">服务质量等级</param>
        public ICClient(ClientOptions client_Options, string SubTopic, MqttQualityOfServiceLevel qoS = MqttQualityOfServiceLevel.AtMostOnce)
        {
            try
            {
                this.SubTopic = SubTopic;
                this.client_Options = client_Options;
                // The level kept here applies to every later subscription of SubTopic; Publish
                // takes its own level and ignores this one.
                this.QoS = qoS;
                Connect();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// MQTTClient构造函数二
        /// </summary>
        /// <param name="client_Options">客户端连接参数</param>
        public ICClient(ClientOptions client_Options)
        {
            try
            {
                // No topic is stored, so SubTopic stays null and the connected handler never
                // subscribes; QoS keeps its default enum value.
                this.client_Options = client_Options;
                Connect();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 连接MQTT服务器
        /// </summary>
        private void Connect()
        {
            try
            {
                // ConnectMqttServerAsync throws on the errors raised before the connect starts, so
                // this catch logs those; a failed connect attempt is logged when its task faults.
                ConnectMqttServerAsync();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 链接mqtt进行订阅
        /// </summary>
        private void ConnectMqttServerAsync()
        {
            // Because of this null check the handlers are attached once; without it every
            // reconnect, which comes back through Connect, would add another set and each event
            // would be handled several times.
            if (mqttClient == null)
            {
                // MQTTnet初始化
                mqttClient = new MqttClientFactory().CreateMqttClient() as MqttClient;
                //设定收到消息事件
                mqttClient.ApplicationMessageReceivedAsync += e => { MqttClient_ApplicationMessageReceived(mqttClient, e); return Task.CompletedTask; };
                //设定连接成功事件
                mqttClient.ConnectedAsync += e => { MqttClient_Connected(mqttClient, e); return Task.CompletedTask; };
                //设定掉线事件
                mqttClient.DisconnectedAsync += e => { MqttClient_Disconnected(mqttClient, e); return Task.CompletedTask; };
            }
            // Options are rebuilt from client_Options on every attempt. A clean session means the
            // server keeps no subscriptions between connections, which is why MqttClient_Connected
            // subscribes again after each connect.
            try
            {
                // mqtt参数设置
                var options = new MqttClientOptionsBuilder()
                    .WithTcpServer(client_Options.IP, client_Options.port)
                    .WithClientId(client_Options.clientId)
                    .WithCredentials(client_Options.uid, client_Options.pwd)
                    .WithCleanSession(true);
                // 启动mqtt客户端
                mqttClient.ConnectAsync(options.Build()).ContinueWith(t => Log.GetIns().WriteErrorLog(t.Exception, Log.LogType.Error), TaskContinuationOptions.OnlyOnFaulted);

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 订阅主题
        /// </summary>
        /// <param name="SubTopic">订阅主题</param>
        private void SubScribeTopic(string SubTopic)
        {
            // Uses the QoS chosen at construction; the task returns before the server acknowledges
            // the subscription.
            try
            {
                // The subscription runs on a pool thread and is not awaited; an exception thrown
                // inside it does not reach this catch and is logged when the task faults.
                Task.Run(async () =>
                {
                    await mqttClient.SubscribeAsync(SubTopic, this.QoS);
                }).ContinueWith(t => Log.GetIns().WriteErrorLog(t.Exception, Log.LogType.Error), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 发布消息编辑PublishCompleted事件
        /// </summary>
        public void PublishAddEvent(DisconnectedEventHandler PublishCompleted2)
        {
            // Same as attaching with += on the event, so a delegate added twice runs twice after
            // each publish.
            this.PublishCompleted += PublishCompleted2;
        }

        /// <summary>
        /// 发布消息
        /// </summary>
        /// <param name="PublishTopic">发布主题</param>
        /// <param name="PublishMsg">发布消息</param>
        public void Publish(string PublishTopic, string PublishMsg, MqttQualityOfServiceLevel QoS = MqttQualityOfServiceLevel.AtMostOnce)
        {
            try
            {
                ArrayList lt = new ArrayList();
                // Both checks only write a CommLog line and return; the caller gets no exception
                // and no PublishCompleted. A whitespace-only topic passes this check.
                if (mqttClient == null || !mqttClient.IsConnected)
                {
                    lt.Add($"{client_Options.clientId}MQTT客户端尚未连接！");
                    Log.GetIns().WriteReadmeLog(lt, Log.LogType.CommLog);
                    return;
                }
                if (string.IsNullOrEmpty(PublishTopic))
                {
                    lt.Add($"{client_Options.clientId}发布主题不能为空！");
                    Log.GetIns().WriteReadmeLog(lt, Log.LogType.CommLog);
                    return;
                }
                // The QoS parameter hides the field of the same name, so messages go out at the
                // level passed here, AtMostOnce by default. A null PublishMsg makes
                // Encoding.UTF8.GetBytes throw, and the catch below logs it.
                var options = new MqttApplicationMessageBuilder()
                            .WithTopic(PublishTopic)
                            .WithPayload(Encoding.UTF8.GetBytes(PublishMsg))
                            .WithQualityOfServiceLevel(QoS)
                            .WithRetainFlag(false);
                // The publish task is not awaited, so a send failure does not reach this catch;
                // PublishCompleted is raised once the task has finished without a fault.
                mqttClient.PublishAsync(options.Build()).ContinueWith(t =>
                {
                    // This runs in a task continuation, possibly after Publish has returned and
                    // not on the caller's thread; it carries no topic, so a handler cannot tell
                    // which publish finished.
                    if (PublishCompleted != null)
                        PublishCompleted();
                }, TaskContinuationOptions.OnlyOnRanToCompletion);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Client掉线，重新链接
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MqttClient_Disconnected(object sender, MqttClientDisconnectedEventArgs e)
        {
            try
            {
                // Subscribers are told and the log line is written before the reconnect is queued;
                // REConnect only starts a task, so this handler returns without waiting the three
                // seconds.
                if (Disconnected != null)
                    Disconnected();
                ArrayList lt = new ArrayList();
                lt.Add($"{client_Options.clientId}已断开MQTT连接！");
                Log.GetIns().WriteReadmeLog(lt, Log.LogType.CommLog);
                REConnectMqtt();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Client连接成功
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MqttClient_Connected(object sender, MqttClientConnectedEventArgs e)
        {
            try
            {
                // Connected is raised before the subscription is started, so its handlers run
                // before SubTopic has been requested; a null or blank SubTopic skips subscribing.
                if (Connected != null)
                    Connected();
                ArrayList lt = new ArrayList();
                lt.Add($"{client_Options.clientId}已连接到MQTT服务器！");
                Log.GetIns().WriteReadmeLog(lt, Log.LogType.CommLog);
                if (!string.IsNullOrWhiteSpace(SubTopic))
                {
                    SubScribeTopic(SubTopic);
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 收到消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MqttClient_ApplicationMessageReceived(object sender, MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                // Both events may be subscribed at once, and then each message raises both,
                // decoding the payload each time; if a MessageReceived handler throws, the catch
                // logs it and MessageReceived2 is skipped for that message.
                if (MessageReceived != null)//条件成立，说明MQTTClient只订阅了一个Topic的消息，此时可以订阅MessageReceived这个事件。
                {
                    MessageReceived(Encoding.UTF8.GetString(e.ApplicationMessage.Payload));
                }
                if (MessageReceived2 != null)//条件成立，说明MQTTClient订阅了多个Topic的消息，此时可以订阅MessageReceived2这个事件。
                {
                    MessageReceived2(e.ApplicationMessage.Topic, Encoding.UTF8.GetString(e.ApplicationMessage.Payload));
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 重新连接MQTT
        /// </summary>
        private void REConnectMqtt()
        {
            try
            {
                //连接MqttServer
                REConnect();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// REConnect
        /// </summary>
        private void REConnect()
        {
            try
            {
                // IsConnected is read once when the task starts, then the task sleeps and calls
                // Connect without reading it again; a drop at time T gives a new attempt at about
                // T plus 3 seconds, whose failure is only logged.
                var reconnectTask = new Task(() =>
                {
                    if (!mqttClient.IsConnected)
                    {
                        System.Threading.Thread.Sleep(1000 * 3);
                        Connect();
                    }
                });
                // Start returns at once, so the disconnect handler finishes before the wait
                // begins.
                reconnectTask.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
    }

}
