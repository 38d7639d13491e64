// Stand-in (not product code): the part of the Axenta monitoring API ValraDor uses. POST
// api/auth/login/ checks the account's user name and password and issues a token; GET api/objects/
// lists the account's objects for "Authorization: Token <t>"; POST api/objects/<id>/send_command/
// {"connect": "*!CNCT_RCS host,port,id"} hands the command to the stand-in tracker behind object 1
// (other objects keep it queued, as the tracker is not theirs). Errors come back as {"detail": ...}.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIn;

public sealed class AxentaApi(SensorWorld world, string userName, string password)
{
    private sealed record AxentaObject(int Id, string Name, bool Online, bool CanSend)
    {
        public List<string> Queued { get; } = [];
    }

    private readonly object _sync = new();
    private readonly HashSet<string> _tokens = [];
    private readonly List<AxentaObject> _objects =
    [
        new(1, $"Tracker {world.Tracker.Model} #{world.Tracker.Imei[^6..]}", true, true),
        new(2, "Truck 17", false, true),
        new(3, "Trailer beacon", true, false)
    ];

    public HttpAnswer Handle(string method, string path, string? authorization, string body)
    {
        lock (_sync)
        {
            if (method == "POST" && path == "/api/auth/login/")
                return Login(body);
            var token = authorization?.StartsWith("Token ") == true ? authorization[6..] : "";
            if (!_tokens.Contains(token))
                return Error(401, "Invalid token.");
            if (method == "GET" && path == "/api/objects/")
                return HttpAnswer.Json(200, new JsonArray(_objects.Select(o => (JsonNode)new JsonObject
                {
                    ["id"] = o.Id, ["name"] = o.Name, ["connectedStatus"] = o.Online, ["deviceCanSendCommands"] = o.CanSend
                }).ToArray()).ToJsonString());
            var match = Regex.Match(path, @"^/api/objects/(\d+)/send_command/$");
            if (method == "POST" && match.Success)
                return SendCommand(int.Parse(match.Groups[1].Value), body);
            return Error(404, "Not found.");
        }
    }

    private HttpAnswer Login(string body)
    {
        var request = JsonNode.Parse(body);
        if ((string?)request?["username"] != userName || (string?)request?["password"] != password)
            return Error(401, "Unable to log in with provided credentials.");
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20));
        _tokens.Add(token);
        return HttpAnswer.Json(200, new JsonObject { ["token"] = token }.ToJsonString());
    }

    private HttpAnswer SendCommand(int id, string body)
    {
        var item = _objects.FirstOrDefault(o => o.Id == id);
        if (item is null)
            return Error(404, "Not found.");
        if (!item.CanSend)
            return Error(400, "This device cannot receive commands.");
        var command = (string?)JsonNode.Parse(body)?["connect"] ?? "";
        if (!command.StartsWith("*!CNCT_RCS "))
            return Error(400, "Unsupported command.");
        if (id == 1)
            world.ConnectTrackerToRcs(command);
        else
            item.Queued.Add(command);
        return HttpAnswer.Json(200, """{"msg":"Command sent."}""");
    }

    private static HttpAnswer Error(int status, string detail) =>
        HttpAnswer.Json(status, JsonSerializer.Serialize(new { detail }));
}
