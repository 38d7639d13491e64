/*
 * Talks to the Axenta service: it normalizes the site address, logs in or accepts a token, lists
 * tracked objects and sends connect commands to them. Every request goes through SendAsync, which
 * adds the token header when asked, serializes bodies as JSON and turns error responses into
 * AxentaApiException. Authorized calls need LoginAsync or UseToken first, or they throw before
 * anything is sent. Tokens can be stored encrypted for the current Windows user.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValraDor.Modules;

public sealed record AxentaObject(int Id, string Name, bool IsOnline, bool CanSendCommands)
{
	public string ConnectionStatus => IsOnline
		? LanguageManager.GetString("AxentaStatusOnline")
		: LanguageManager.GetString("AxentaStatusOffline");
}

public sealed class AxentaClient : IDisposable
{
	public const string DefaultHost = "https://axenta.cloud/";

	private readonly HttpClient _http;
	private readonly bool _ownsHttpClient;
	private readonly Uri _site;
	private string? _token;

	public string AccessToken => _token ?? string.Empty;

	public AxentaClient(string host, HttpMessageHandler? handler = null)
	{
		_site = NormalizeSite(host);
		_http = handler is null ? new HttpClient() : new HttpClient(handler);
		_http.Timeout = TimeSpan.FromSeconds(20);
		_ownsHttpClient = true;
	}

	public static Uri NormalizeSite(string host)
	{
		var value = host.Trim();
		if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
		if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
			uri.Scheme is not ("https" or "http"))
		{
			throw new ArgumentException("Enter a valid Axenta URL.", nameof(host));
		}
		return new Uri(uri.GetLeftPart(UriPartial.Authority));
	}

	public static bool IsDefaultHost(string host)
	{
		try
		{
			// Compares only host and port, ignoring case. Text that NormalizeSite rejects counts
			// as not the default.
			return Uri.Compare(NormalizeSite(host), NormalizeSite(DefaultHost),
				UriComponents.HostAndPort, UriFormat.Unescaped,
				StringComparison.OrdinalIgnoreCase) == 0;
		}
		catch (ArgumentException)
		{
			return false;
		}
	}

	public void UseToken(string token)
	{
		if (string.IsNullOrWhiteSpace(token))
			throw new ArgumentException("The Axenta token is required.", nameof(token));
		_token = token;
	}

	public async Task LoginAsync(string username, string password,
		CancellationToken cancellationToken = default)
	{
		// Login is the one call sent without the Authorization header. The returned token replaces
		// any earlier one.
		using var response = await SendAsync(HttpMethod.Post, "api/auth/login/",
			new { username, password }, false, cancellationToken);
		if (!response.RootElement.TryGetProperty("token", out var token) ||
			string.IsNullOrWhiteSpace(token.GetString()))
		{
			throw new InvalidOperationException("Axenta did not return an access token.");
		}
		_token = token.GetString();
	}

	public async Task<IReadOnlyList<AxentaObject>> GetObjectsAsync(
		CancellationToken cancellationToken = default)
	{
		using var response = await SendAsync(HttpMethod.Get, "api/objects/", null, true,
			cancellationToken);
		if (response.RootElement.ValueKind != JsonValueKind.Array)
			return Array.Empty<AxentaObject>();
		// The sequence is materialized with ToArray before the JsonDocument is disposed, because
		// its elements cannot be read after that. A missing id throws. The online and command
		// flags count only when they are the JSON literal true.
		return response.RootElement.EnumerateArray().Select(item =>
		{
			var id = item.GetProperty("id").GetInt32();
			var name = item.TryGetProperty("name", out var value)
				? value.GetString() ?? string.Empty
				: string.Empty;
			var isOnline = item.TryGetProperty("connectedStatus", out var online) &&
				online.ValueKind == JsonValueKind.True;
			var canSend = item.TryGetProperty("deviceCanSendCommands", out var send) &&
				send.ValueKind == JsonValueKind.True;
			return new AxentaObject(id, name, isOnline, canSend);
		}).ToArray();
	}

	public async Task SendConnectCommandAsync(AxentaObject item, string command,
		CancellationToken cancellationToken = default)
	{
		// Refused locally, before any request, for objects the service marks as unable to take
		// commands.
		if (!item.CanSendCommands)
			throw new InvalidOperationException(LanguageManager.GetString("AxentaCommandUnavailable"));
		using var _ = await SendAsync(HttpMethod.Post, $"api/objects/{item.Id}/send_command/",
			new { connect = command }, true, cancellationToken);
	}

	private async Task<JsonDocument> SendAsync(HttpMethod method, string relativePath,
		object? body, bool authorize, CancellationToken cancellationToken)
	{
		using var request = new HttpRequestMessage(method, new Uri(_site, relativePath));
		if (authorize)
		{
			// Checked here so an authorized call without a token fails without a network round
			// trip.
			if (string.IsNullOrWhiteSpace(_token))
				throw new InvalidOperationException(LanguageManager.GetString("AxentaNotAuthenticated"));
			request.Headers.TryAddWithoutValidation("Authorization", "Token " + _token);
		}
		if (body is not null)
			request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8,
				"application/json");

		using var response = await _http.SendAsync(request, cancellationToken);
		var text = await response.Content.ReadAsStringAsync(cancellationToken);
		// The body is read before the status check so that a JSON error message from the service
		// can become the exception text. Without one, a localized message with the numeric status
		// is used.
		if (!response.IsSuccessStatusCode)
		{
			var error = ReadError(text);
			throw new AxentaApiException(response.StatusCode,
				string.IsNullOrWhiteSpace(error)
					? string.Format(LanguageManager.GetString("AxentaServiceError"), (int)response.StatusCode)
					: error);
		}
		// An empty success body becomes an empty object, so callers still get a document they can
		// query and dispose.
		return string.IsNullOrWhiteSpace(text) ? JsonDocument.Parse("{}") : JsonDocument.Parse(text);
	}

	/// <summary>
	/// Returns the first string value among msg, detail and message, in that order. A body that is
	/// not JSON, or an object holding none of these as a string, yields an empty string.
	/// </summary>
	private static string ReadError(string body)
	{
		try
		{
			using var document = JsonDocument.Parse(body);
			var root = document.RootElement;
			foreach (var name in new[] { "msg", "detail", "message" })
			{
				if (root.TryGetProperty(name, out var value) &&
					value.ValueKind == JsonValueKind.String)
				{
					return value.GetString() ?? string.Empty;
				}
			}
		}
		catch (JsonException)
		{
		}
		return string.Empty;
	}

	public void Dispose()
	{
		if (_ownsHttpClient) _http.Dispose();
	}
}

/// <summary>
/// Keeps the HTTP status of a failed response next to the message that SendAsync chose.
/// </summary>
public sealed class AxentaApiException : InvalidOperationException
{
	public AxentaApiException(HttpStatusCode statusCode, string message) : base(message)
	{
		StatusCode = statusCode;
	}

	public HttpStatusCode StatusCode { get; }
}

/// <summary>
/// Encrypts tokens with Windows DPAPI in current-user scope plus a fixed entropy, so the same
/// entropy is needed to read them back. On other systems Protect returns an empty string and
/// TryUnprotect returns false.
/// </summary>
public static class AxentaTokenProtection
{
	private static readonly byte[] Entropy =
		Encoding.UTF8.GetBytes("ValraDor.Axenta.v1");

	public static string Protect(string token)
	{
		if (string.IsNullOrWhiteSpace(token) || !OperatingSystem.IsWindows()) return string.Empty;
		var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy,
			DataProtectionScope.CurrentUser);
		return Convert.ToBase64String(data);
	}

	/// <summary>
	/// Bad base64, data that fails to decrypt, or a blank decrypted value all return false.
	/// </summary>
	public static bool TryUnprotect(string protectedToken, out string token)
	{
		token = string.Empty;
		if (string.IsNullOrWhiteSpace(protectedToken) || !OperatingSystem.IsWindows())
			return false;
		try
		{
			var data = ProtectedData.Unprotect(Convert.FromBase64String(protectedToken), Entropy,
				DataProtectionScope.CurrentUser);
			token = Encoding.UTF8.GetString(data);
			return !string.IsNullOrWhiteSpace(token);
		}
		catch (CryptographicException)
		{
			return false;
		}
		catch (FormatException)
		{
			return false;
		}
	}
}
