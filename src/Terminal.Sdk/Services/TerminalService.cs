/*
 * Connects one terminal component to its server and turns queue traffic into typed callbacks. The
 * constructor starts a background loop that calls the HTTP connect endpoint, then consumes a
 * RabbitMQ queue named from the terminal id and component key, waiting five seconds after each
 * failure before retrying. Delivered messages, plus the pending tasks and matching config returned
 * by connect, all go into one ReplaySubject, so handlers registered through OnConfigUpdated or
 * OnTaskCreated at any time still receive earlier messages. Task results and config changes go
 * back to the server as HTTP PUT calls.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using Terminal.Sdk.Interfaces;
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Services
{
    public sealed class TerminalService : ITerminalService
    {
        #region Fields

        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

        private readonly ILogger _logger;
        private readonly TerminalSdkSettings _settings;
        /// <summary>
        /// Unbounded replay buffer: each new subscriber first receives every message pushed so far,
        /// in order.
        /// </summary>
        private readonly ReplaySubject<string> _received;

        /// <summary>
        /// Assigned by the background connect loop and null until it gets that far.
        /// </summary>
        private IConnection _connection;
        private IModel _channel;
        private EventingBasicConsumer _consumer;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Returns at once; the loop below runs until a connection succeeds, and nothing here lets
        /// a caller await that.
        /// </summary>
        public TerminalService(ILogger logger, TerminalSdkSettings settings)
        {
            _logger = logger;
            _settings = settings;
            _received = new ReplaySubject<string>();

            Task.Run(async () =>
            {
                ConnectDTO connectionResult = null;

                while (true)
                {
                    try
                    {
                        var terminalId = _settings.TerminalId;
                        var componentName = _settings.ComponentKey;
                        // With component key "printer" this is "<terminal id>-printer", used both
                        // to declare and to consume the queue.
                        var queueName = $"{terminalId}-{componentName}";

                        // Keeps a successful connect reply across retries, so when only the
                        // RabbitMQ step fails the HTTP call and its replay of tasks and config are
                        // not repeated. A null reply makes the next line throw, and connect is
                        // tried again.
                        connectionResult = connectionResult ?? await ConnectAsync(terminalId, componentName);

                        var factory = new ConnectionFactory
                        {
                            HostName = connectionResult.RabbitMqConfig.Host,
                            VirtualHost = connectionResult.RabbitMqConfig.Vhost,
                            Port = connectionResult.RabbitMqConfig.Port,
                            UserName = connectionResult.RabbitMqConfig.User,
                            Password = connectionResult.RabbitMqConfig.Password
                        };

                        _connection = factory.CreateConnection();

                        _channel = _connection.CreateModel();
                        // Arguments are durable true, exclusive false, autoDelete true, no extra
                        // arguments.
                        _channel.QueueDeclare(queueName, true, false, true, null);
                        _consumer = new EventingBasicConsumer(_channel);
                        _consumer.Received += OnReceived;
                        // autoAck is false, so each delivery waits for the BasicAck in OnReceived.
                        _channel.BasicConsume(queueName, false, _consumer);
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, ex.Message);
                        // Closes a partly opened connection before the next try; after an HTTP
                        // failure on the first pass it is still null.
                        _connection?.Dispose();
                        await Task.Delay(ReconnectDelay);
                    }
                }
            });
        }

        #endregion Constructors

        #region Public Methods

        public void OnConfigUpdated<TConfig>(Action<TConfig> handler)
            where TConfig : class
        {
            // Each call adds its own subscription, which is first handed all earlier update_config
            // messages from the buffer. Text that fails to parse or has no data is dropped by the
            // null filter.
            _received
                .AsObservable()
                .Where(text => TryDeserialize<TerminalMessage>(text)?.Method == "update_config")
                .Select(text => TryDeserialize<TerminalMessage<UpdateConfig<TConfig>>>(text)?.Data)
                .Where(update => update != null)
                .Select(update => update.Data)
                .Subscribe(item =>
                {
                    _logger.Information("Config received: {@Config}", item);
                    // Runs synchronously on the thread that pushed the message, the consumer
                    // callback or the connect loop.
                    handler(item);
                });
        }

        /// <summary>
        /// Routes create_task messages whose task method equals methodName exactly to handler.
        /// Expired tasks and failures are reported to the server as Failed; success is not reported
        /// from here.
        /// </summary>
        public void OnTaskCreated<TPayload>(string methodName, Action<TerminalTask<TPayload>> handler)
            where TPayload : class
        {
            _received.AsObservable()
                .Where(text => TryDeserialize<TerminalMessage>(text)?.Method == "create_task" )
                .Where(text => 
                    TryDeserialize<TerminalMessage<TerminalTask>>(text)?.Data?.Method == methodName
                )
                .Subscribe(async text =>
                {
                    // This parse already succeeded in the filter above; the id is taken first so
                    // that a failure of the typed parse below can still be reported.
                    var taskId = JsonConvert.DeserializeObject<TerminalMessage<TerminalTask>>(text).Data.Id;

                    try
                    {
                        // Can throw where the untyped parse worked, e.g. when the payload does not
                        // fit TPayload; the outer catch then marks the task Failed.
                        var data = JsonConvert.DeserializeObject<TerminalMessage<TerminalTask<TPayload>>>(text).Data;

                        async Task HandleTaskAsync()
                        {
                            try
                            {
                                // Example: created 10:00:00Z with 3600 gives 11:00:00Z; processing
                                // at 11:00:05Z takes the branch below and the handler is skipped.
                                var expirationDate = data.CreatedAt.AddSeconds(data.RelativeExpiration);
                                DateTimeOffset dateNow = DateTimeOffset.UtcNow;

                                if (expirationDate < dateNow)
                                {
                                    await TaskCompleteAsync(taskId, TerminalTaskStatus.Failed,
                                       new
                                       {
                                           message = $"Task received by handler expired. Expiration time: {expirationDate}, processing time: {dateNow}."
                                       });
                                    return;
                                }

                                _logger.Information("Task received. Expiration time: {expirationDate}, processing time: {dateNow}. Data: {@Task}",
                                    expirationDate, dateNow, data);

                                // Any exception from the handler marks the task Failed, with the
                                // exception serialized as the result.
                                handler(data);
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, ex.Message);
                                await TaskCompleteAsync(taskId, TerminalTaskStatus.Failed, ex);
                            }
                        }

                        // Moves the work to a pool thread so the consumer is not held by the
                        // handler; errors are handled only by the catch inside HandleTaskAsync.
                        Task.Run(HandleTaskAsync);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, ex.Message);
                        await TaskCompleteAsync(taskId, TerminalTaskStatus.Failed, ex);
                    }
                });
        }
        /// <summary>
        /// PUTs multipart form data to {Server}/api/v1/tasks/{taskId}: the status enum name, the
        /// result as JSON and, if filePath is set, a "result_file" part. A non-success status
        /// throws HttpRequestException.
        /// </summary>
        public async Task TaskCompleteAsync<TResult>(Guid taskId, TerminalTaskStatus terminalTaskStatus, TResult result, string filePath = null)
                        where TResult : class
        {
            var url = $"{_settings.Server}/api/v1/tasks/{taskId}";

            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Put, url))
            {
                var content = new MultipartFormDataContent
                {
                    { new StringContent(terminalTaskStatus.ToString()), "status" },
                    { new StringContent(JsonConvert.SerializeObject(result)), "result" }
                };

                HttpResponseMessage response;

                if (filePath != null)
                {
                    // The stream is read during SendAsync, so the request is sent inside this
                    // block and the method returns before the send below.
                    using (var stream = File.OpenRead(filePath))
                    {
                        var fileName = new FileInfo(filePath).Name;
                        content.Add(new StreamContent(stream), "result_file", fileName);

                        request.Content = content;
                        response = await client.SendAsync(request);
                        using (response)
                        {
                            response.EnsureSuccessStatusCode();
                            var responseContent = await response.Content.ReadAsStringAsync();
                        }
                    }
                    return;
                }

                request.Content = content;
                response = await client.SendAsync(request);
                using (response)
                {
                    response.EnsureSuccessStatusCode();
                    var responseContent = await response.Content.ReadAsStringAsync();
                }
            }
        }

        /// <summary>
        /// PUTs a one-element JSON array [{key: ComponentKey, data: config}] to this terminal's
        /// configs URL; a non-success status throws.
        /// </summary>
        public async Task UpdateConfigAsync<TConfig>(TConfig config)
                                   where TConfig : class
        {
            var body = new List<UpdateConfig<TConfig>>
            {
                new UpdateConfig<TConfig>
                {
                    Key = _settings.ComponentKey,
                    Data = config
                }
            };

            var url = $"{_settings.Server}/api/v1/terminals/{_settings.TerminalId}/configs";

            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Put, url))
            using (var content = new StringContent(JsonConvert.SerializeObject(body), null, "application/json"))
            {
                request.Content = content;
                using (var response = await client.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    var responseContent = await response.Content.ReadAsStringAsync();
                }
            }
        }

        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Null on malformed JSON or on mismatched shape, which lets the Rx filters drop the text;
        /// exceptions other than JsonException still propagate.
        /// </summary>
        private static TMessage TryDeserialize<TMessage>(string text)
            where TMessage : class
        {
            try
            {
                return JsonConvert.DeserializeObject<TMessage>(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// {a: "1", b: null} becomes one pair a=1; an empty dictionary gives an empty array.
        /// </summary>
        private UpdateAttributeBody[] GetUpdateAttributes()
        {
            return _settings.Attributes
                .Where(item => item.Value != null)
                .Select(item => new UpdateAttributeBody() { Key = item.Key, Value = item.Value })
                .ToArray();
        }

        /// <summary>
        /// PUTs the attributes to the connect URL and parses the reply, then feeds its InProcess
        /// tasks and matching config into the replay buffer as if they had come from the queue.
        /// </summary>
        private async Task<ConnectDTO> ConnectAsync(Guid terminalId, string componentName)
        {
            var connectBody = new ConnectBody()
            {
                Attributes = GetUpdateAttributes()
            };

            var url = $"{_settings.Server}/api/v1/terminals/{terminalId}/components/{componentName}/connect";

            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Put, url))
            using (var content = new StringContent(JsonConvert.SerializeObject(connectBody), null, "application/json"))
            {
                request.Content = content;
                using (var response = await client.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<ConnectDTO>(responseContent);

                    // Each task is rewrapped as {method: create_task, data: task}, the shape
                    // OnTaskCreated parses.
                    result?.Tasks?
                        .Where(item => item?.Status == TerminalTaskStatus.InProcess)
                        .ToList().ForEach(item =>
                    {
                        var taskMessage = JsonConvert.SerializeObject(
                           new { method = "create_task", data = item }
                        );

                        _received.OnNext(taskMessage);
                    });

                    var config = result?.Config;

                    if (config?.Key == componentName)
                    {
                        var eventMessage = JsonConvert.SerializeObject(
                           new { method = "update_config", data = config }
                        );

                        _received.OnNext(eventMessage);
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Consumer callback: decodes the body as UTF-8, logs it, pushes it to subscribers and then
        /// acknowledges it.
        /// </summary>
        private void OnReceived(object ch, BasicDeliverEventArgs ea)
        {
            try
            {
                try
                {
                    var content = Encoding.UTF8.GetString(ea.Body.ToArray());
                    _logger.Information("EventingBasicConsumer Received Content: {content}", content);
                    // Subscribers run inside this call, so a slow config handler delays the ack;
                    // task handlers are offloaded.
                    _received.OnNext(content);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, ex.Message);
                }

                // Sent even when decoding or dispatch threw, so such a message is not redelivered.
                _channel.BasicAck(ea.DeliveryTag, false);
            }
            catch (Exception ex)
            {
                // Ack failures, such as a closed channel, are only logged.
                _logger.Error(ex, ex.Message);
            }
        }
        #endregion Private Methods
    }
}
