using System.Net.Http;
using System.Text.Json;

namespace ValraDor.Modules;

/// <summary>A unit of the signed-in account; DeviceType is the name of its hardware type.</summary>
public sealed record WialonUnit(long Id, string Name, string DeviceType, bool IsOnline, long CommandId)
{
	public string ConnectionStatus => IsOnline
		? LanguageManager.GetString("WialonStatusOnline")
		: LanguageManager.GetString("WialonStatusOffline");
}

/// <summary>
/// Wialon Remote API client (POST wialon/ajax.html with svc, params and sid): token login, the unit
/// list, a custom-message command that carries the RCS connect text, and logout. Hosting sites serve
/// the API on their hst-api twin; any other site (Wialon Local) serves it itself.
/// </summary>
public sealed class WialonClient : IDisposable
{
	/// <summary>Name of the custom-message command created on a unit to carry the connect text.</summary>
	private const string CommandName = "RCS connect";
	/// <summary>Token rights asked for: online tracking, view, non-sensitive edits, commands (0x2700).</summary>
	private const int AccessType = 9984;
	/// <summary>Flags of core/search_items: base, advanced (hw), command definitions (cml), connection (netconn).</summary>
	private const long UnitFlags = 0x1 | 0x100 | 0x80000 | 0x200000;

	public static IReadOnlyList<string> DefaultHostingHosts { get; } =
		["https://hosting.wialon.com", "https://hosting.wialon.us", "https://hosting.wialon.ru"];

	private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
	private readonly Uri _site;
	private readonly Uri _api;
	private string? _sid;

	public WialonClient(string host)
	{
		_site = NormalizeSite(host);
		var api = IsDefaultHostingHost(_site.ToString())
			? new Uri(_site.GetLeftPart(UriPartial.Scheme) + "hst-api." + _site.Host["hosting.".Length..] + "/")
			: _site;
		_api = new Uri(api, "wialon/ajax.html");
	}

	public static Uri NormalizeSite(string host)
	{
		var value = host.Trim();
		if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
		if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
			throw new ArgumentException("Enter a valid Wialon URL.", nameof(host));
		return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
	}

	public static bool IsDefaultHostingHost(string host)
	{
		try
		{
			var authority = NormalizeSite(host).GetLeftPart(UriPartial.Authority);
			return DefaultHostingHosts.Contains(authority, StringComparer.OrdinalIgnoreCase);
		}
		catch (ArgumentException)
		{
			return false;
		}
	}

	/// <summary>The site's login form; after sign-in it redirects to the loopback callback with access_token.</summary>
	public Uri LoginUri(int port, string loginName) => new(_site,
		$"login.html?client_id=ValraDor&access_type={AccessType}&activation_time=0&duration=2592000&flags=1" +
		$"&response_type=token&user={Uri.EscapeDataString(loginName ?? string.Empty)}" +
		$"&redirect_uri={Uri.EscapeDataString($"http://127.0.0.1:{port}/wialon-callback/")}");

	public async Task<WialonSession> LoginAsync(string token)
	{
		var root = await CallAsync("token/login", new { token, fl = 1 });
		_sid = root.GetProperty("eid").GetString();
		var user = root.TryGetProperty("au", out var au) ? au.GetString() : null;
		return new WialonSession(_sid ?? string.Empty, user ?? string.Empty);
	}

	public async Task<IEnumerable<WialonUnit>> GetUnitsAsync()
	{
		var types = (await CallAsync("core/get_hw_types", new { filterType = "", filterValue = Array.Empty<string>(), includeType = true }))
			.EnumerateArray().ToDictionary(type => type.GetProperty("id").GetInt64(), type => type.GetProperty("name").GetString() ?? string.Empty);
		var result = await CallAsync("core/search_items", new
		{
			spec = new { itemsType = "avl_unit", propName = "sys_name", propValueMask = "*", sortType = "sys_name" },
			force = 1, flags = UnitFlags, from = 0, to = 0
		});
		return result.GetProperty("items").EnumerateArray().Select(item =>
		{
			var commandId = item.TryGetProperty("cml", out var commands)
				? commands.EnumerateObject().Select(command => command.Value)
					.Where(command => command.GetProperty("n").GetString() == CommandName)
					.Select(command => command.GetProperty("id").GetInt64()).FirstOrDefault()
				: 0;
			return new WialonUnit(item.GetProperty("id").GetInt64(), item.GetProperty("nm").GetString() ?? string.Empty,
				item.TryGetProperty("hw", out var hw) && types.TryGetValue(hw.GetInt64(), out var type) ? type : string.Empty,
				item.TryGetProperty("netconn", out var online) && online.GetInt32() == 1, commandId);
		}).ToArray();
	}

	/// <summary>
	/// Writes the connect text into the unit's custom-message command (created on first use) and
	/// queues it; an offline unit receives it when it next connects.
	/// </summary>
	public async Task ConfigureAndSendConnectCommandAsync(WialonUnit unit, string command)
	{
		await CallAsync("unit/update_command_definition", new
		{
			itemId = unit.Id, id = unit.CommandId, callMode = unit.CommandId == 0 ? "create" : "update",
			n = CommandName, c = "custom_msg", l = "", p = command, a = 16
		});
		await CallAsync("unit/exec_cmd", new
		{
			itemId = unit.Id, commandName = CommandName, linkType = "", param = command, timeout = 3600, flags = 0
		});
	}

	public async Task LogoutAsync()
	{
		if (_sid is not null)
			await CallAsync("core/logout", new { });
		_sid = null;
	}

	/// <summary>Any answer carrying a non-zero "error" is a failure.</summary>
	private async Task<JsonElement> CallAsync(string svc, object parameters)
	{
		var form = new Dictionary<string, string> { ["svc"] = svc, ["params"] = JsonSerializer.Serialize(parameters) };
		if (_sid is not null) form["sid"] = _sid;
		using var response = await _http.PostAsync(_api, new FormUrlEncodedContent(form));
		response.EnsureSuccessStatusCode();
		var root = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
		if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error) && error.GetInt32() != 0)
			throw new InvalidOperationException($"Wialon error {error.GetInt32()} ({svc}).");
		return root;
	}

	public void Dispose() => _http.Dispose();
}
