// Стенд-ин терминального сервера управления (terminal management server) для Terminal.Sdk и его примера.
// Настоящий сервер управляет многими терминалами и здесь не воссоздаётся: этот хранит конфиги и задачи в памяти,
// отвечает компоненту на подключение и публикует update_config и create_task в очередь "{TerminalId}-{ComponentKey}"
// локального RabbitMQ (127.0.0.1:5672, guest/guest). Слушает http://127.0.0.1:5341, если --urls не говорит иное.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using RabbitMQ.Client;

var builder = WebApplication.CreateBuilder(args);
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = json.PropertyNamingPolicy);
var app = builder.Build();

var broker = new { Host = "127.0.0.1", Port = 5672, User = "guest", Password = "guest", Vhost = "/" };
var channel = new ConnectionFactory { HostName = broker.Host, Port = broker.Port, UserName = broker.User, Password = broker.Password }
    .CreateConnection().CreateModel();
var configs = new ConcurrentDictionary<string, ComponentConfig>();
var tasks = new ConcurrentDictionary<Guid, TerminalTask>();

void Publish(Guid terminalId, string componentKey, string method, object data)
{
    var body = JsonSerializer.SerializeToUtf8Bytes(new { method, data }, json);
    lock (channel)
    {
        channel.BasicPublish("", $"{terminalId}-{componentKey}", null, body);
    }
}

app.MapPut("/api/v1/terminals/{id:guid}/components/{key}/connect", (Guid id, string key, ConnectBody body) =>
{
    foreach (var attribute in body.Attributes ?? [])
    {
        Console.WriteLine($"{id}-{key} connected: {attribute.Key} = {attribute.Value}");
    }

    return new
    {
        Id = id,
        RabbitMqConfig = broker,
        Config = configs.GetValueOrDefault($"{id}-{key}"),
        Tasks = tasks.Values.Where(task => task.TerminalId == id && task.ComponentKey == key).OrderBy(task => task.CreatedAt)
    };
});

app.MapPut("/api/v1/terminals/{id:guid}/configs", (Guid id, UpdateConfig[] body) =>
{
    foreach (var item in body)
    {
        configs[$"{id}-{item.Key}"] = new ComponentConfig(id, item.Key, item.Data, DateTimeOffset.UtcNow);
        Publish(id, item.Key, "update_config", new { item.Key, item.Data });
    }

    return Results.Ok();
});

app.MapPost("/api/v1/terminals/{id:guid}/components/{key}/tasks", (Guid id, string key, NewTask body) =>
{
    var task = new TerminalTask
    {
        Id = Guid.NewGuid(),
        TerminalId = id,
        ComponentKey = key,
        CreatedAt = DateTimeOffset.UtcNow,
        RelativeExpiration = body.RelativeExpiration ?? 3600,
        Method = body.Method,
        Payload = body.Payload
    };
    tasks[task.Id] = task;
    Publish(id, key, "create_task", task);

    return task;
});

app.MapPut("/api/v1/tasks/{id:guid}", async (Guid id, HttpRequest request) =>
{
    if (!tasks.TryGetValue(id, out var task))
    {
        return Results.NotFound();
    }

    var form = await request.ReadFormAsync();
    var file = form.Files["result_file"];
    task.Status = form["status"].ToString();
    task.Result = JsonNode.Parse(form["result"].ToString());
    task.ResultFileName = file?.FileName;
    task.ResultFileLength = file?.Length;

    return Results.Ok(task);
});

app.MapGet("/api/v1/tasks/{id:guid}", (Guid id) => tasks.TryGetValue(id, out var task) ? Results.Ok(task) : Results.NotFound());

app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:5341");

record ConnectBody(AttributeBody[]? Attributes);

record AttributeBody(string Key, string Value);

record UpdateConfig(string Key, JsonNode? Data);

record ComponentConfig(Guid TerminalId, string Key, JsonNode? Data, DateTimeOffset UpdatedAt);

record NewTask(string Method, JsonNode? Payload, int? RelativeExpiration);

class TerminalTask
{
    public Guid Id { get; set; }
    public Guid TerminalId { get; set; }
    public string ComponentKey { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public int RelativeExpiration { get; set; }
    public string Method { get; set; } = "";
    public JsonNode? Payload { get; set; }
    public string Status { get; set; } = "InProcess";
    public JsonNode? Result { get; set; }
    public string? ResultFileName { get; set; }
    public long? ResultFileLength { get; set; }
}
