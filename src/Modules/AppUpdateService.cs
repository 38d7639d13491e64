/*
 * Checks a remote version file against the running version, then downloads the installer into the
 * app's data folder and starts it. Both network calls share one HttpClient. The path returned by a
 * download is what TryLaunchInstaller opens. Failures other than cancellation are recorded in
 * diagnostics and come back as false or null instead of being thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace ValraDor.Modules;

public sealed class AppUpdateService
{
	public const string UpdateBaseUrl = "https://www.updates.example/download/_ftp/other/";
	public const string RemoteVersionFileName = "ConfiguratorVersion.txt";
	public const string RemoteSetupFileName = "Configurator_setup.exe";

	private readonly HttpClient _http;

	/// <summary>
	/// Without an injected client, a new one is created for this instance.
	/// </summary>
	public AppUpdateService(HttpClient? http = null)
	{
		_http = http ?? new HttpClient();
	}

	public Uri VersionUri { get; } = new(GlobalData.UpdateBaseUrl + RemoteVersionFileName);
	public Uri SetupUri { get; } = new(GlobalData.UpdateBaseUrl + RemoteSetupFileName);

	/// <summary>
	/// Surrounding whitespace is trimmed before parsing. Null or unparseable text gives false, and
	/// so does an equal version. A missing component sorts below zero, so a remote "1.2.0" counts
	/// as newer than a local 1.2.
	/// </summary>
	public static bool IsRemoteVersionNewer(string? remoteVersion, Version localVersion)
	{
		return Version.TryParse(remoteVersion?.Trim(), out var detectedVersion) &&
			detectedVersion > localVersion;
	}

	public async Task<bool> IsUpdateAvailableAsync(Version localVersion,
		CancellationToken cancellationToken = default)
	{
		// The exception filter lets exceptions through once the token is cancelled, so
		// cancellation reaches the caller instead of reading as "no update".
		try
		{
			var remoteVersion = await _http.GetStringAsync(VersionUri, cancellationToken);
			return IsRemoteVersionNewer(remoteVersion, localVersion);
		}
		catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
		{
			ApplicationDiagnostics.Record("Updater", "Could not check for application updates.", ex);
			return false;
		}
	}

	public Task<string?> DownloadSetupAsync(CancellationToken cancellationToken = default)
	{
		return DownloadSetupAsync(null, cancellationToken);
	}

	public async Task<string?> DownloadSetupAsync(IProgress<double>? progress,
		CancellationToken cancellationToken = default)
	{
		var destination = Path.Combine(Persistence.GetFolderPath(), RemoteSetupFileName);
		// Streaming into a side file and moving it only after the copy finishes keeps a
		// half-written download from ever sitting under the final name.
		var temporaryPath = destination + ".download";

		try
		{
			// ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
			// instead of buffered whole in memory.
			using var response = await _http.GetAsync(SetupUri,
				HttpCompletionOption.ResponseHeadersRead, cancellationToken);
			response.EnsureSuccessStatusCode();

			var totalBytes = response.Content.Headers.ContentLength ?? 0L;
			await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
			await using (var output = File.Create(temporaryPath))
			{
				var buffer = new byte[81920];
				long downloadedBytes = 0;
				// Progress is reported only when the server sends a positive Content-Length. For
				// example, with 1,000,000 bytes the first 81,920-byte read reports 8.192.
				var hasKnownTotal = totalBytes > 0;
				if (hasKnownTotal)
					progress?.Report(0);
				while (true)
				{
					var bytesRead = await input.ReadAsync(buffer, cancellationToken);
					if (bytesRead <= 0)
						break;
					await output.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
					downloadedBytes += bytesRead;
					if (hasKnownTotal)
						progress?.Report(Math.Clamp(downloadedBytes * 100d / totalBytes,
							0d, 100d));
				}
			}

			if (totalBytes > 0)
				progress?.Report(100);
			File.Move(temporaryPath, destination, true);
			return destination;
		}
		catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				// Cleanup is best effort, so a failed delete cannot replace the error that is
				// recorded below.
				if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
			}
			catch
			{
			}

			ApplicationDiagnostics.Record("Updater", "Could not download the application update.", ex);
			return null;
		}
	}

	public static bool TryLaunchInstaller(string path)
	{
		try
		{
			Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
			return true;
		}
		catch (Exception ex)
		{
			ApplicationDiagnostics.Record("Updater", "Could not launch the downloaded installer.", ex);
			return false;
		}
	}
}
