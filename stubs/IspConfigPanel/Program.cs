// Stands in for an ISPConfig panel: a small in-memory server answering the JSON remote API methods
// the plug-in calls. Start: dotnet run --project stubs/IspConfigPanel -- --urls http://127.0.0.1:8080
using System.Text.Json.Nodes;
using IspConfigPanel;

var app = WebApplication.CreateBuilder(args).Build();
var panel = new Panel(app.Configuration.GetSection("Panel"));

// ISPConfig routes on the whole query string, and answers every call HTTP 200 with its envelope.
app.MapPost("/remote/json.php", async (HttpRequest request) =>
{
    var method = request.QueryString.Value?.TrimStart('?') ?? string.Empty;
    var arguments = await JsonNode.ParseAsync(request.Body) as JsonObject ?? [];
    return Results.Text(panel.Call(method, arguments).ToJsonString(), "application/json");
});

app.Run();
