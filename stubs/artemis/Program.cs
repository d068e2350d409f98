// Stand-in for the Artemis server, the dispatch system's server that commands the CIM clients.
// It is NOT the Artemis server: it serves only what the CIM client calls, on loopback:
//   GET  /api/configs/cim                   the CIM config: the JSON file named by Artemis:ConfigFile (cim-config.json beside it)
//   POST /api/service/status                prints the client's status, answers true
//   POST /api/files/upload                  saves the file under Artemis:UploadsFolder, answers an UploadFileResponse
//   GET  /api/updates/{clientType}/{file}   a file from Artemis:UpdatesFolder/{clientType}
//   POST /api/messages                      sends the message in the body to the groups of its "to" list
//   hub  /message-hub                       JoinGroups, LeaveGroups, SendMessage (routed to the groups of its "to" list)
// Everything it receives is printed.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSignalR();
var app = builder.Build();

var configFile = Path.GetFullPath(app.Configuration["Artemis:ConfigFile"] ?? "cim-config.json", AppContext.BaseDirectory);
var updatesFolder = Path.GetFullPath(app.Configuration["Artemis:UpdatesFolder"] ?? "updates", AppContext.BaseDirectory);
var uploadsFolder = Path.GetFullPath(app.Configuration["Artemis:UploadsFolder"] ?? "uploads", AppContext.BaseDirectory);
var uploadCount = 0;

app.MapGet("/api/configs/cim", () =>
{
    Print($"GET configs/cim: {configFile}");
    return Results.Text(File.ReadAllText(configFile), "application/json");
});

app.MapPost("/api/service/status", async (HttpRequest request) =>
{
    Print("POST service/status: " + await new StreamReader(request.Body).ReadToEndAsync());
    return Results.Json(true);
});

app.MapPost("/api/files/upload", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    if (file == null) return Results.BadRequest();

    Directory.CreateDirectory(uploadsFolder);
    var saveFileName = Path.GetFileName(file.FileName);
    await using (var saved = File.Create(Path.Combine(uploadsFolder, saveFileName)))
    {
        await file.CopyToAsync(saved);
    }
    Print($"POST files/upload: typeId {form["typeId"]}, {saveFileName} ({file.Length} bytes)");
    return Results.Json(new
    {
        id = Interlocked.Increment(ref uploadCount),
        typeId = int.TryParse(form["typeId"], out var typeId) ? typeId : 0,
        saveDirectory = uploadsFolder,
        saveFileName,
        formFieldName = file.Name,
        size = (int)file.Length
    });
});

app.MapGet("/api/updates/{clientType}/{file}", (string clientType, string file) =>
{
    var path = Path.Combine(updatesFolder, Path.GetFileName(clientType), Path.GetFileName(file));
    Print($"GET updates/{clientType}/{file}: {(File.Exists(path) ? "found" : "not found")}");
    return File.Exists(path) ? Results.File(path) : Results.NotFound();
});

app.MapPost("/api/messages", async (HttpRequest request, IHubContext<MessageHub> hub) =>
{
    var message = await new StreamReader(request.Body).ReadToEndAsync();
    await MessageHub.Route(hub.Clients, "api", message);
    return Results.Ok();
});

app.MapHub<MessageHub>("/message-hub");
app.Lifetime.ApplicationStarted.Register(() => Print("Artemis stand-in listening on " + string.Join(", ", app.Urls)));
app.Run();

static void Print(string line) => Console.WriteLine(line);

public class GroupRequest
{
    public List<string> GroupNames { get; set; } = new();
}

public class MessageHub : Hub
{
    public async Task JoinGroups(GroupRequest request)
    {
        foreach (var group in request.GroupNames) await Groups.AddToGroupAsync(Context.ConnectionId, group);
        Console.WriteLine($"JoinGroups {Client()}: {string.Join(", ", request.GroupNames)}");
    }

    public async Task LeaveGroups(GroupRequest request)
    {
        foreach (var group in request.GroupNames) await Groups.RemoveFromGroupAsync(Context.ConnectionId, group);
        Console.WriteLine($"LeaveGroups {Client()}: {string.Join(", ", request.GroupNames)}");
    }

    public Task SendMessage(string message) => Route(Clients, Client(), message);

    public static async Task Route(IHubClients<IClientProxy> clients, string sender, string message)
    {
        var to = (JsonNode.Parse(message)?["to"] as JsonArray)?.Select(group => group?.GetValue<string>() ?? "").ToList() ?? new List<string>();
        Console.WriteLine($"Message from {sender} to [{string.Join(", ", to)}]: {message}");
        await clients.Groups(to).SendAsync("ReceiveMessage", message);
    }

    private string Client() => Context.GetHttpContext()?.Request.Headers["X-Client-Id"].ToString() is { Length: > 0 } id ? $"client {id}" : Context.ConnectionId;
}
