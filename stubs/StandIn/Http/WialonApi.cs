// Stand-in (not product code): the Wialon sign-in page and the Remote API subset ValraDor uses.
// login.html shows a form; a correct user name and password redirect to redirect_uri with a new
// 72-character access_token (and user_name), a wrong one back to the form with svc_error=8.
// wialon/ajax.html (svc, params, sid): token/login opens a session, core/get_hw_types,
// core/search_items (units: base, hw, cml, netconn by flags), unit/update_command_definition,
// unit/exec_cmd (needs the token's 0x2000 right; a "*!CNCT_RCS ..." message to the online unit 1
// reaches the stand-in tracker, other units keep it queued) and core/logout. Failures answer
// {"error": n}: 1 invalid session, 2 unknown service, 4 invalid input, 7 access denied, 8 bad login.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Web;

namespace StandIn;

public sealed class WialonApi(SensorWorld world, string userName, string password)
{
    private const int CommandsRight = 0x2000;
    private const int EditRight = 0x400;

    private sealed record Unit(long Id, string Name, long HardwareType, bool Online)
    {
        public Dictionary<long, JsonObject> Commands { get; } = [];
        public List<string> Queued { get; } = [];
    }

    private readonly object _sync = new();
    private readonly Dictionary<string, (string User, int Access)> _tokens = [];
    private readonly Dictionary<string, (string User, int Access)> _sessions = [];
    private readonly Dictionary<long, string> _hardwareTypes = new() { [9] = "Navtelecom Signal S-2437", [12] = "Wialon IPS" };
    private readonly List<Unit> _units =
    [
        new(1, $"Tracker {world.Tracker.Model} #{world.Tracker.Imei[^6..]}", 9, true),
        new(2, "Van 3", 9, false),
        new(3, "Phone tracker", 12, true)
    ];

    public HttpAnswer Handle(string method, string path, string query, string body)
    {
        lock (_sync)
            return path == "/login.html" ? LoginPage(method, HttpUtility.ParseQueryString(query), HttpUtility.ParseQueryString(body), query)
                : Call(HttpUtility.ParseQueryString(method == "POST" ? body : query));
    }

    private HttpAnswer LoginPage(string method, System.Collections.Specialized.NameValueCollection query,
        System.Collections.Specialized.NameValueCollection form, string rawQuery)
    {
        if (method == "POST")
        {
            if (form["login"] != userName || form["passw"] != password)
                return new HttpAnswer(302, "text/plain", [], "login.html" + rawQuery + "&svc_error=8");
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(36));
            var access = int.TryParse(query["access_type"], out var type) ? type : 0x100;
            _tokens[token] = (userName, access);
            var target = query["redirect_uri"] ?? "login.html";
            var userPart = (int.TryParse(query["flags"], out var flags) ? flags : 0) % 2 == 1 ? "&user_name=" + Uri.EscapeDataString(userName) : "";
            return new HttpAnswer(302, "text/plain", [], $"{target}{(target.Contains('?') ? '&' : '?')}access_token={token}{userPart}");
        }
        var error = query["svc_error"] is null ? "" : "<p>Invalid user name or password.</p>";
        var page = $"""
            <html><body><h3>Wialon sign-in (stand-in)</h3>{error}
            <form method="post" action="login.html{WebUtility.HtmlEncode(rawQuery)}">
            <p><input name="login" value="{WebUtility.HtmlEncode(query["user"] ?? "")}"/></p>
            <p><input name="passw" type="password"/></p>
            <p><button type="submit">Log in</button></p>
            </form></body></html>
            """;
        return new HttpAnswer(200, "text/html; charset=utf-8", System.Text.Encoding.UTF8.GetBytes(page));
    }

    private HttpAnswer Call(System.Collections.Specialized.NameValueCollection form)
    {
        var svc = form["svc"] ?? "";
        JsonNode? parameters;
        try
        {
            parameters = JsonNode.Parse(form["params"] ?? "{}");
        }
        catch (System.Text.Json.JsonException)
        {
            return Error(4);
        }
        if (svc == "token/login")
        {
            if (!_tokens.TryGetValue((string?)parameters?["token"] ?? "", out var owner))
                return Error(8);
            var sid = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            _sessions[sid] = owner;
            return Json(new JsonObject { ["eid"] = sid, ["au"] = owner.User, ["user"] = new JsonObject { ["nm"] = owner.User, ["id"] = 100 } });
        }
        if (!_sessions.TryGetValue(form["sid"] ?? "", out var session))
            return Error(1);
        switch (svc)
        {
            case "core/logout":
                _sessions.Remove(form["sid"]!);
                return Error(0);
            case "core/get_hw_types":
                return Json(new JsonArray(_hardwareTypes.Select(type => (JsonNode)new JsonObject { ["id"] = type.Key, ["name"] = type.Value }).ToArray()));
            case "core/search_items":
                // Unlike the real core/search_items, this stub ignores the spec, force, from and
                // to parameters: every unit is always listed in one page, and only the flags
                // choose which fields each item carries.
                var flags = (long?)parameters?["flags"] ?? 1;
                var items = _units.Select(unit =>
                {
                    var item = new JsonObject { ["id"] = unit.Id, ["nm"] = unit.Name, ["cls"] = 2, ["mu"] = 0 };
                    if ((flags & 0x100) != 0) item["hw"] = unit.HardwareType;
                    if ((flags & 0x80000) != 0) item["cml"] = new JsonObject(unit.Commands.Select(c => KeyValuePair.Create(c.Key.ToString(), (JsonNode?)c.Value.DeepClone())));
                    if ((flags & 0x200000) != 0) item["netconn"] = unit.Online ? 1 : 0;
                    return (JsonNode)item;
                }).ToArray();
                return Json(new JsonObject { ["totalItemsCount"] = items.Length, ["indexFrom"] = 0, ["indexTo"] = items.Length - 1, ["items"] = new JsonArray(items) });
            case "unit/update_command_definition":
                return (session.Access & EditRight) == 0 ? Error(7) : UpdateCommand(parameters);
            case "unit/exec_cmd":
                return (session.Access & CommandsRight) == 0 ? Error(7) : ExecuteCommand(parameters);
            default:
                return Error(2);
        }
    }

    private HttpAnswer UpdateCommand(JsonNode? parameters)
    {
        var unit = _units.FirstOrDefault(u => u.Id == ((long?)parameters?["itemId"] ?? 0));
        var id = (long?)parameters?["id"] ?? 0;
        var mode = (string?)parameters?["callMode"];
        if (unit is null || mode is not ("create" or "update" or "delete") || (mode != "create" && !unit.Commands.ContainsKey(id)))
            return Error(4);
        if (mode == "delete")
        {
            unit.Commands.Remove(id);
            return Json(new JsonArray(id, null));
        }
        if (mode == "create")
            id = unit.Commands.Keys.DefaultIfEmpty(0).Max() + 1;
        var command = new JsonObject
        {
            ["id"] = id, ["n"] = (string?)parameters?["n"], ["c"] = (string?)parameters?["c"],
            ["l"] = (string?)parameters?["l"] ?? "", ["p"] = (string?)parameters?["p"] ?? "", ["a"] = (long?)parameters?["a"] ?? 0
        };
        unit.Commands[id] = command;
        return Json(new JsonArray(id, command.DeepClone()));
    }

    private HttpAnswer ExecuteCommand(JsonNode? parameters)
    {
        var unit = _units.FirstOrDefault(u => u.Id == ((long?)parameters?["itemId"] ?? 0));
        var definition = unit?.Commands.Values.FirstOrDefault(c => (string?)c["n"] == (string?)parameters?["commandName"]);
        if (unit is null || definition is null)
            return Error(4);
        var text = (string?)parameters?["param"] is { Length: > 0 } param ? param : (string?)definition["p"] ?? "";
        if (unit.Id == 1 && unit.Online && text.StartsWith("*!CNCT_RCS "))
            world.ConnectTrackerToRcs(text);
        else
            unit.Queued.Add(text);
        return Json(new JsonObject());
    }

    private static HttpAnswer Json(JsonNode node) => HttpAnswer.Json(200, node.ToJsonString());

    private static HttpAnswer Error(int code) => HttpAnswer.Json(200, $$"""{"error":{{code}}}""");
}
