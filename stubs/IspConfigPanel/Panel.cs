// Stands in for an ISPConfig panel: keeps its sessions, clients and web sites in memory, and does
// the work of each remote API method the plug-in calls.
using System.Text.Json.Nodes;

namespace IspConfigPanel;

internal sealed class Panel(IConfiguration settings)
{
    private const string PermissionDenied = "You do not have the permissions to access this function.";
    private const string LoginFailed = "The login failed. Username or password wrong.";
    private const string NoLogin = "There is no user account for this user name.";
    private const string NoClient = "There is no client with this id.";

    private readonly Lock _gate = new();
    private readonly HashSet<string> _sessions = [];
    private readonly Dictionary<int, JsonObject> _clients = [];
    private readonly Dictionary<int, int> _groups = [];
    private readonly List<JsonObject> _sites = [];
    private int _lastId;

    /// <summary>Answers one call with the panel's envelope.</summary>
    public JsonObject Call(string method, JsonObject arguments)
    {
        lock (_gate)
        {
            if (method == "login")
            {
                return Login(arguments);
            }

            // Any open session may call any method here. ISPConfig also checks each method against
            // the remote user's permissions and answers with this same message when one is
            // missing.
            if (!_sessions.Contains(Text(arguments["session_id"])))
            {
                return Fault(PermissionDenied);
            }

            var clientId = Number(arguments["client_id"]);
            return method switch
            {
                "logout" => Ok(_sessions.Remove(Text(arguments["session_id"]))),
                "client_get_by_username" => ClientByUsername(Text(arguments["username"])),
                "client_get" => Ok(_clients.TryGetValue(clientId, out var client) ? Row(client) : false),
                "client_get_all" => Ok(new JsonArray([.. _clients.Keys.Select(id => (JsonNode)id)])),
                "client_get_groupid" => Ok(_groups.TryGetValue(clientId, out var group) ? group : false),
                "client_templates_get_all" => Ok(Templates()),
                "client_add" => AddClient(Params(arguments)),
                "client_update" => UpdateClient(clientId, Params(arguments)),
                "client_delete_everything" => DeleteClient(clientId),
                "sites_web_domain_add" => AddSite(clientId, Params(arguments)),
                "sites_web_domain_get" => Ok(new JsonArray([.. Matching(arguments["primary_id"]).Select(Row)])),
                "quota_get_by_user" => Ok(new JsonArray([.. SitesOf(clientId).Select(site => (JsonNode)new JsonObject
                {
                    ["domain"] = Text(site["domain"]),
                    ["used"] = site["used"]!.DeepClone(),
                    ["hd_quota"] = site["hd_quota"]?.DeepClone(),
                    ["traffic_quota"] = site["traffic_quota"]?.DeepClone(),
                })])),
                "trafficquota_get_by_user" => Ok(new JsonObject(SitesOf(clientId).Select(site =>
                    KeyValuePair.Create(Text(site["domain"]), (JsonNode?)new JsonObject
                    {
                        ["domain"] = Text(site["domain"]),
                        ["this_month"] = site["this_month"]!.DeepClone(),
                    })))),
                "server_get_app_version" => Ok(new JsonObject { ["ispc_app_version"] = settings["AppVersion"] }),
                _ => Fault($"The method {method} does not exist."),
            };
        }
    }

    private JsonObject Login(JsonObject arguments)
    {
        if (Text(arguments["username"]) != settings["RemoteUser"] || Text(arguments["password"]) != settings["RemotePassword"])
        {
            return Fault(LoginFailed);
        }

        var sessionId = Guid.NewGuid().ToString("N");
        _sessions.Add(sessionId);
        return Ok(sessionId);
    }

    private JsonObject ClientByUsername(string username)
    {
        var client = _clients.Values.FirstOrDefault(row => Text(row["username"]) == username);
        if (client is null)
        {
            return Fault(NoLogin);
        }

        var id = Number(client["client_id"]);
        return Ok(new JsonObject { ["username"] = username, ["client_id"] = id, ["default_group"] = _groups[id] });
    }

    private JsonObject AddClient(JsonObject fields)
    {
        var username = Text(fields["username"]);
        var refused = new List<string>();
        if (username.Length == 0 || _clients.Values.Any(row => Text(row["username"]) == username))
        {
            refused.Add("The username is empty or already taken.");
        }

        if (!IsMainTemplate(fields["template_master"]))
        {
            refused.Add("The main template does not exist.");
        }

        if (refused.Count > 0)
        {
            return Report(refused);
        }

        var id = ++_lastId;
        fields["client_id"] = id;
        fields["locked"] = "n";
        fields["default_webserver"] = settings.GetValue<int>("WebServerId");
        _clients[id] = fields;
        _groups[id] = ++_lastId;
        return Ok(id);
    }

    private JsonObject UpdateClient(int clientId, JsonObject fields)
    {
        if (!_clients.TryGetValue(clientId, out var client))
        {
            return Fault(NoClient);
        }

        if (fields.ContainsKey("template_master") && !IsMainTemplate(fields["template_master"]))
        {
            return Report(["The main template does not exist."]);
        }

        foreach (var field in new[] { "locked", "password", "template_master" }.Where(fields.ContainsKey))
        {
            client[field] = fields[field]?.DeepClone();
        }

        return Ok(1);
    }

    private JsonObject DeleteClient(int clientId)
    {
        if (!_clients.Remove(clientId))
        {
            return Fault(NoClient);
        }

        // Only the client's web sites and its group go with it here. ISPConfig's
        // client_delete_everything also removes the client's other records, such as mail domains
        // and databases.
        _sites.RemoveAll(site => Number(site["sys_groupid"]) == _groups[clientId]);
        _groups.Remove(clientId);
        return Ok(1);
    }

    private JsonObject AddSite(int clientId, JsonObject fields)
    {
        if (!_groups.TryGetValue(clientId, out var group))
        {
            return Fault(NoClient);
        }

        var domain = Text(fields["domain"]);
        if (domain.Length == 0 || _sites.Any(site => Text(site["domain"]) == domain))
        {
            return Report(["The domain is empty or already hosted."]);
        }

        var id = ++_lastId;
        fields["domain_id"] = id;
        fields["sys_groupid"] = group;
        fields["used"] = 0;
        fields["this_month"] = 0;
        _sites.Add(fields);
        return Ok(id);
    }

    /// <summary>The sites whose fields hold every value the filter names.</summary>
    private IEnumerable<JsonObject> Matching(JsonNode? filter)
        => filter is JsonObject fields
            ? _sites.Where(site => fields.All(field => site[field.Key]?.ToString() == field.Value?.ToString()))
            : [];

    private IEnumerable<JsonObject> SitesOf(int clientId)
        => _groups.TryGetValue(clientId, out var group) ? _sites.Where(site => Number(site["sys_groupid"]) == group) : [];

    /// <summary>The templates from the settings, each field as the text a database row gives.</summary>
    private JsonArray Templates()
        => [.. settings.GetSection("Templates").GetChildren().Select(template => (JsonNode)new JsonObject(
            template.GetChildren().Select(field => KeyValuePair.Create(field.Key, (JsonNode?)field.Value))))];

    private bool IsMainTemplate(JsonNode? id)
        => settings.GetSection("Templates").GetChildren()
            .Any(template => template["template_type"] == "m" && template["template_id"] == id?.ToString());

    private static JsonObject Params(JsonObject arguments)
        => arguments["params"]?.DeepClone() as JsonObject ?? [];

    /// <summary>A stored row as a get shows it: every field but a password.</summary>
    private static JsonNode Row(JsonObject row)
    {
        var shown = (JsonObject)row.DeepClone();
        shown.Remove("password");
        return shown;
    }

    private static string Text(JsonNode? node) => node?.ToString() ?? string.Empty;

    private static int Number(JsonNode? node) => int.TryParse(node?.ToString(), out var number) ? number : 0;

    private static JsonObject Ok(JsonNode? response)
        => new() { ["code"] = "ok", ["message"] = string.Empty, ["response"] = response };

    private static JsonObject Fault(string message)
        => new() { ["code"] = "remote_fault", ["message"] = message, ["response"] = false };

    /// <summary>A validation report: one line per refused field, each ending in a line break.</summary>
    private static JsonObject Report(IEnumerable<string> lines)
        => Fault(string.Join("\r\n", lines.Select(line => line + "<br />")));
}
