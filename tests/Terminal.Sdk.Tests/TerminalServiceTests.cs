using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using Serilog;
using Terminal.Sdk.Models;
using Terminal.Sdk.Services;
using Xunit;

namespace Terminal.Sdk.Tests
{
    /// <summary>
    /// Through the terminal server stand-in on 127.0.0.1:5341 and the local rabbitmq-server (bash stubs/start.sh).
    /// </summary>
    public class TerminalServiceTests
    {
        private const string Server = "http://127.0.0.1:5341";
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private static readonly HttpClient Operator = new HttpClient();

        /// <summary>
        /// xUnit builds a new instance per test, so each test has its own random TerminalId and
        /// thus its own queue "{TerminalId}-{ComponentKey}".
        /// </summary>
        private readonly TerminalSdkSettings _settings = new TerminalSdkSettings
        {
            Server = Server,
            TerminalId = Guid.NewGuid(),
            ComponentKey = "kiosk",
            Attributes = new Dictionary<string, string> { ["version"] = "1.0" }
        };

        /// <summary>
        /// Target type for config data, which the server sends as {"mode": ...}; the tests expect
        /// it to land in Mode.
        /// </summary>
        public class Config
        {
            public string Mode { get; set; }
        }

        public class Payload
        {
            public string Text { get; set; }
        }

        /// <summary>
        /// Bodies use Newtonsoft's default naming, so callers spell snake_case names themselves; a
        /// non-success status throws, and an empty answer, as from the configs PUT, gives null.
        /// </summary>
        private static async Task<JObject> SendAsync(HttpMethod method, string path, object body = null)
        {
            using (var request = new HttpRequestMessage(method, Server + path))
            {
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }

                using (var response = await Operator.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    var text = await response.Content.ReadAsStringAsync();
                    return text.Length == 0 ? null : JObject.Parse(text);
                }
            }
        }

        /// <summary>
        /// ExpiredTaskIsFailedWithoutTheHandler passes a negative relativeExpiration here; the
        /// default 3600 equals the value the server uses when none is sent.
        /// </summary>
        private Task<JObject> PostTaskAsync(string method, object payload, int relativeExpiration = 3600)
        {
            return SendAsync(HttpMethod.Post, $"/api/v1/terminals/{_settings.TerminalId}/components/{_settings.ComponentKey}/tasks",
                new { method, payload, relative_expiration = relativeExpiration });
        }

        private async Task<JObject> WaitForTaskDoneAsync(JObject task)
        {
            // Polls every 100 ms, so the 20-second deadline allows about 200 reads; "InProcess" is
            // the status a task starts with on the server, and any other value means the component
            // reported.
            var deadline = DateTime.UtcNow + Timeout;

            while (DateTime.UtcNow < deadline)
            {
                var stored = await SendAsync(HttpMethod.Get, $"/api/v1/tasks/{task["id"]}");

                if ((string)stored["status"] != "InProcess")
                {
                    return stored;
                }

                await Task.Delay(100);
            }

            throw new TimeoutException($"task {task["id"]} is still InProcess");
        }

        /// <summary>Waits until the component consumes its queue, so that what the server publishes reaches it.</summary>
        private void WaitForConsumer()
        {
            var queueName = $"{_settings.TerminalId}-{_settings.ComponentKey}";
            var deadline = DateTime.UtcNow + Timeout;

            using (var connection = new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnection())
            {
                while (DateTime.UtcNow < deadline)
                {
                    try
                    {
                        // A fresh channel each round is needed because QueueDeclarePassive on a
                        // queue that doesn't exist yet fails with OperationInterruptedException
                        // and closes the channel it ran on.
                        using (var channel = connection.CreateModel())
                        {
                            if (channel.QueueDeclarePassive(queueName).ConsumerCount > 0)
                            {
                                return;
                            }
                        }
                    }
                    catch (OperationInterruptedException)
                    {
                    }

                    Thread.Sleep(100);
                }
            }

            throw new TimeoutException($"nobody consumes {queueName}");
        }

        /// <summary>Publishes into the component's queue what a broken sender may send: text that is no JSON, a message without data.</summary>
        private void PublishBrokenMessages(string method)
        {
            using (var connection = new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                // Text that isn't JSON and a message with a method but no data; the calling tests
                // then expect a valid message sent afterwards to still reach its handler.
                foreach (var body in new[] { "not json", $"{{\"method\":\"{method}\"}}" })
                {
                    channel.BasicPublish("", $"{_settings.TerminalId}-{_settings.ComponentKey}", null, Encoding.UTF8.GetBytes(body));
                }
            }
        }

        private static T Wait<T>(TaskCompletionSource<T> received)
        {
            Assert.True(received.Task.Wait(Timeout), "nothing received");
            return received.Task.Result;
        }

        private Task PutConfigAsync(string mode)
        {
            // Sends the array shape the server's configs PUT takes, one {key, data} item for this
            // component; the server stores it and publishes update_config to the component's
            // queue.
            return SendAsync(HttpMethod.Put, $"/api/v1/terminals/{_settings.TerminalId}/configs",
                new[] { new { key = _settings.ComponentKey, data = new { mode } } });
        }

        [Fact]
        public async Task ConfigReachesTheComponentAtConnectAndThroughTheQueue()
        {
            // Put before the service exists, so this config can only arrive through the connect
            // answer.
            await PutConfigAsync("stored");
            var atConnect = new TaskCompletionSource<string>();
            var later = new TaskCompletionSource<string>();

            var service = new TerminalService(Log.Logger, _settings);
            service.OnConfigUpdated<Config>(config =>
            {
                // The first callback fills atConnect; TrySetResult then returns false, so every
                // later callback goes to later.
                if (!atConnect.TrySetResult(config.Mode))
                {
                    later.TrySetResult(config.Mode);
                }
            });

            Assert.Equal("stored", Wait(atConnect));
            WaitForConsumer();
            // The broken messages sit in the queue ahead of the next config, which must still
            // arrive.
            PublishBrokenMessages("update_config");
            await PutConfigAsync("put later");
            Assert.Equal("put later", Wait(later));
        }

        [Fact]
        public async Task UpdateConfigLeavesTheConfigOnTheServer()
        {
            var first = new TerminalService(Log.Logger, _settings);
            // The first service pushes a config; a second service for the same terminal and
            // component must then receive it at connect, which shows the server stored it.
            await first.UpdateConfigAsync(new Config { Mode = "pushed" });

            var received = new TaskCompletionSource<string>();
            var second = new TerminalService(Log.Logger, _settings);
            second.OnConfigUpdated<Config>(config => received.TrySetResult(config.Mode));

            Assert.Equal("pushed", Wait(received));
        }

        [Fact]
        public async Task TaskReachesTheHandlerOfItsMethodAndItsResultTheServer()
        {
            var otherCalled = false;
            var file = Path.Combine(Path.GetTempPath(), "echo-result.txt");
            // Three UTF-8 bytes, hence a stored result_file_length of 3; the server keeps only the
            // file name, not the path.
            File.WriteAllText(file, "log");
            var service = new TerminalService(Log.Logger, _settings);
            service.OnTaskCreated<Payload>("other", task => otherCalled = true);
            service.OnTaskCreated<Payload>("echo", task =>
            {
                service.TaskCompleteAsync(task.Id, TerminalTaskStatus.Success, task.Payload, file).Wait();
            });
            WaitForConsumer();
            PublishBrokenMessages("create_task");

            var stored = await WaitForTaskDoneAsync(await PostTaskAsync("echo", new { text = "hello" }));

            Assert.Equal("Success", (string)stored["status"]);
            // The result is the echoed Payload object, so its key is the C# property name Text,
            // not the lower-case text that was posted.
            Assert.Equal("hello", (string)stored["result"]["Text"]);
            Assert.Equal("echo-result.txt", (string)stored["result_file_name"]);
            Assert.Equal(3, (long)stored["result_file_length"]);
            Assert.False(otherCalled);
        }

        [Fact]
        public async Task ExpiredTaskIsFailedWithoutTheHandler()
        {
            var handlerCalled = false;
            var service = new TerminalService(Log.Logger, _settings);
            service.OnTaskCreated<Payload>("echo", task => handlerCalled = true);
            WaitForConsumer();

            // A relative expiration of -60 makes the task already expired when it arrives; it must
            // end Failed without the handler being run.
            var stored = await WaitForTaskDoneAsync(await PostTaskAsync("echo", new { text = "late" }, -60));

            Assert.Equal("Failed", (string)stored["status"]);
            Assert.False(handlerCalled);
        }

        [Fact]
        public async Task HandlerThatThrowsLeavesTheTaskFailed()
        {
            var service = new TerminalService(Log.Logger, _settings);
            service.OnTaskCreated<Payload>("echo", task => throw new InvalidOperationException("broken"));
            WaitForConsumer();

            var stored = await WaitForTaskDoneAsync(await PostTaskAsync("echo", new { text = "boom" }));

            Assert.Equal("Failed", (string)stored["status"]);
            Assert.Equal("broken", (string)stored["result"]["Message"]);
        }

        [Fact]
        public void ConnectIsRetriedUntilTheServerAnswers()
        {
            // Binding to port 0 gets a free port from the system; the listener is stopped again so
            // HttpListener can take that port for the fake server.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var settings = new TerminalSdkSettings
            {
                Server = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}",
                TerminalId = _settings.TerminalId,
                ComponentKey = _settings.ComponentKey
            };
            port.Stop();
            var received = new TaskCompletionSource<string>();

            using (var server = new HttpListener())
            {
                server.Prefixes.Add(settings.Server + "/");
                server.Start();
                var service = new TerminalService(Log.Logger, settings);
                service.OnConfigUpdated<Config>(config => received.TrySetResult(config.Mode));

                // The first connect is answered 503, so the config can only arrive if the service
                // connects again; the second answer holds RabbitMQ settings and a config but no id
                // or tasks.
                AnswerConnect(server, HttpStatusCode.ServiceUnavailable, new { });
                AnswerConnect(server, HttpStatusCode.OK, new
                {
                    rabbit_mq_config = new { host = "127.0.0.1", port = 5672, user = "guest", password = "guest", vhost = "/" },
                    config = new { key = settings.ComponentKey, data = new { mode = "after the retry" } }
                });

                Assert.Equal("after the retry", Wait(received));
            }
        }

        private static void AnswerConnect(HttpListener server, HttpStatusCode status, object answer)
        {
            // Takes whatever request comes next as the service's connect; disposing the response
            // sends status and body.
            var request = server.GetContextAsync();
            Assert.True(request.Wait(Timeout), "no connect request");
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));

            using (var response = request.Result.Response)
            {
                response.StatusCode = (int)status;
                response.OutputStream.Write(body, 0, body.Length);
            }
        }

        [Fact]
        public async Task TaskInProcessAtConnectReachesItsHandler()
        {
            // Created while no component consumes the fresh queue, so it can only reach the
            // service through the connect answer's task list.
            var task = await PostTaskAsync("echo", new { text = "pending" });
            var received = new TaskCompletionSource<TerminalTask<Payload>>();

            var service = new TerminalService(Log.Logger, _settings);
            WaitForConsumer();
            // The handler is registered only after the component is consuming, and the pending
            // task is still expected to reach it.
            service.OnTaskCreated<Payload>("echo", item => received.TrySetResult(item));

            var handled = Wait(received);
            Assert.Equal((Guid)task["id"], handled.Id);
            Assert.Equal("pending", handled.Payload.Text);
        }
    }
}
