/*
 * Acts both as the HttpMessageHandler behind the provider's HttpClient and as the IPanelTransport
 * handed to it, so every remote call the provider makes lands in SendAsync. There the method name
 * is read from the query string and the JSON body is recorded in Calls. The reply is taken from a
 * per-method queue scripted beforehand through Ok, Fault or Answer. The builders return this so
 * scripts chain.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.IspConfig.Application;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Tests;

/// <summary>
/// The transport a test hands the provider: answers each remote API method from the test's script,
/// one answer a call and the last one again, and records what was sent.
/// </summary>
internal sealed class ScriptedPanel : HttpMessageHandler, IPanelTransport
{
    public const string PermissionDenied = "You do not have the permissions to access this function.";
    public const string NoLogin = "There is no user account for this user name.";
    public const string Templates = """[{"template_id":"1","template_name":"Basic","template_type":"m","limit_web_quota":"500"},{"template_id":"2","template_name":"Business","template_type":"m"}]""";

    public static readonly PanelServerConnection Server = new()
    {
        ServerId = "s1",
        IpAddress = "127.0.0.1",
        Username = "remote",
        Password = "secret",
    };

    /// <summary>
    /// One queue per method; scripting a method again replaces its whole queue.
    /// </summary>
    private readonly Dictionary<string, Queue<(HttpStatusCode Status, string Body)>> _script = [];

    public ScriptedPanel()
    {
        // Every test starts with login answering session "s1" and logout answering true; a test
        // may script either again.
        Ok("login", "\"s1\"").Ok("logout", "true");
    }

    public List<(string Method, JsonObject Body)> Calls { get; } = [];

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON and interpolates only {{locked}}.
    /// </summary>
    public static string ClientRow(string locked = "n")
        => $$"""{"client_id":"7","username":"alice","locked":"{{locked}}","template_master":"1","default_webserver":"3"}""";

    /// <summary>The account alice, client 7 on web server 3 with package 1, as the panel shows it.</summary>
    public ScriptedPanel WithClient(string locked = "n")
        => Ok("client_get_by_username", """{"client_id":"7"}""").Ok("client_get", ClientRow(locked));

    public ScriptedPanel Ok(string method, params string[] responses)
        => Answer(method, [.. responses.Select(response => Envelope("ok", "", response))]);

    /// <summary>
    /// Faults still come back as HTTP 200; the fault lives in the envelope's code and message, with
    /// response false.
    /// </summary>
    public ScriptedPanel Fault(string method, params string[] messages)
        => Answer(method, [.. messages.Select(message => Envelope("remote_fault", message, "false"))]);

    /// <summary>
    /// Lets a test send non-200 statuses or raw bodies that bypass the envelope.
    /// </summary>
    public ScriptedPanel Answer(string method, params (HttpStatusCode, string)[] answers)
    {
        _script[method] = new Queue<(HttpStatusCode, string)>(answers);
        return this;
    }

    /// <summary>
    /// Returns the latest body sent to that method and throws if the method was never called.
    /// </summary>
    public JsonObject Sent(string method) => Calls.Last(call => call.Method == method).Body;

    public IEnumerable<string> Methods => Calls.Select(call => call.Method);

    public IspConfigProvisioningProvider Provider(TimeProvider? clock = null)
        => new(new ConfigurationBuilder().Build(), NullLogger<IspConfigProvisioningProvider>.Instance, this,
            clock ?? TimeProvider.System);

    /// <summary>
    /// The server is ignored, and disposeHandler: false keeps this handler and its recorded calls
    /// alive when the client is disposed.
    /// </summary>
    public HttpClient CreateClient(PanelServerConnection server) => new(this, disposeHandler: false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var method = request.RequestUri!.Query.TrimStart('?');
        // The request body must parse as a JSON object, or recording throws.
        Calls.Add((method, JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsObject()));
        // A method the test never scripted throws KeyNotFoundException here.
        var answers = _script[method];
        // Dequeues while more than one answer remains, so the last repeats: Ok("x", "a", "b")
        // answers a, then b, then b again.
        var (status, body) = answers.Count > 1 ? answers.Dequeue() : answers.Peek();
        return new HttpResponseMessage(status)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
            RequestMessage = request,
        };
    }

    /// <summary>
    /// JsonValue turns the message into a quoted, escaped JSON string, while response is spliced in
    /// raw and must already be valid JSON.
    /// </summary>
    private static (HttpStatusCode, string) Envelope(string code, string message, string response)
        => (HttpStatusCode.OK, $$"""{"code":"{{code}}","message":{{JsonValue.Create(message).ToJsonString()}},"response":{{response}}}""");
}
