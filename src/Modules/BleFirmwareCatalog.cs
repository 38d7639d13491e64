/*
 * Decides whether a TD device's reported firmware needs an update and fetches the package for it.
 * CheckTdAsync normalizes the reported version, gets the guide text through a shared TdGuideCache,
 * and CheckTdGuide matches it against the guide's range lines to build a status.
 * GetOrDownloadPackageAsync takes an UpdateAvailable status and, under a per-path lock, either
 * reuses a local zip that loads as a package or downloads, validates and moves in a new one. Most
 * failures are recorded in ApplicationDiagnostics and become a Hidden status or a null path.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;

namespace ValraDor.Modules;

public sealed class BleFirmwareCatalog
{
    private static string TdGuideUrl => GlobalData.TdFirmwareBaseUrl + "GUIDE.txt";
    internal const string TdPackageBaseUrl = "https://downloads.example/download/_ftp/other/AUTOFW/TD/";
    /// <summary>
    /// There is one gate per package path, matched ignoring case. A second caller for the same file
    /// waits, then reuses the first caller's result, while different versions download in parallel.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PackageGates =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>
    /// Guide text is kept for 15 minutes after a non-blank download. The fetch ignores callers'
    /// tokens, so one caller cancelling does not abort the shared request; the 12-second client
    /// timeout bounds it instead.
    /// </summary>
    private static readonly TdGuideCache TdGuideCache = new(
        async _ => await Http
            .GetStringAsync(TdGuideUrl, CancellationToken.None)
            .ConfigureAwait(false),
        TimeProvider.System,
        TimeSpan.FromMinutes(15));

    public async Task<BleFirmwareUpdateStatus> CheckTdAsync(
        string? currentFirmware, CancellationToken cancellationToken = default)
    {
        // A string with no usable version, such as blank or 12345, gives Hidden without fetching
        // the guide.
        if (!TryNormalizeVersion(currentFirmware, out var current, out var currentText))
            return BleFirmwareUpdateStatus.Hidden;

        try
        {
            var guide = await TdGuideCache.GetAsync(cancellationToken).ConfigureAwait(false);
            return CheckTdGuide(current, currentText, guide);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // This caller's own cancellation returns Hidden without being logged.
            return BleFirmwareUpdateStatus.Hidden;
        }
        catch (Exception exception)
        {
            ApplicationDiagnostics.Record(
                "Firmware", "Could not check the TD firmware version.", exception);
            return BleFirmwareUpdateStatus.Hidden;
        }
    }

    /// <summary>
    /// Starts or joins the guide download without checking any version, so a later CheckTdAsync can
    /// reuse the cached text.
    /// </summary>
    public static Task PreloadTdGuideAsync(CancellationToken cancellationToken = default)
        => TdGuideCache.GetAsync(cancellationToken);

    public async Task<string?> GetOrDownloadPackageAsync(
        BleFirmwareUpdateStatus status, CancellationToken cancellationToken = default)
    {
        // Anything but an UpdateAvailable status carrying both a version and a URI yields null
        // without touching disk.
        if (status.State != BleFirmwareUpdateState.UpdateAvailable
            || status.LatestVersion is null
            || status.PackageUri is null)
        {
            return null;
        }
        // Latest 1.3.0 gives TD_130.zip in a TD folder beside the persistence file. If that path
        // has no directory part, the folder is relative to the current directory.
        var fileName = $"TD_{VersionToFileSuffix(status.LatestVersion)}.zip";
        var directory = Path.Combine(
            Path.GetDirectoryName(Persistence.GetFilePath()) ?? string.Empty, "TD");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, fileName);
        var gate = PackageGates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        // The wait comes before the try, so a cancelled wait never releases a gate it did not
        // take.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A file already at the path that loads as a package is reused. This also covers a
            // caller that waited while another finished the same download.
            if (DfuPackage.Load(path).Package is not null) return path;
            // Downloading to a side file means a partial or invalid download never occupies the
            // final name.
            var temporaryPath = path + ".download";

            try
            {
                using var response = await Http.GetAsync(
                    status.PackageUri, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken)
                                 .ConfigureAwait(false))
                await using (var target = File.Create(temporaryPath))
                    await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
                if (DfuPackage.Load(temporaryPath).Package is null)
                {
                    TryDelete(temporaryPath);
                    ApplicationDiagnostics.Record(
                        "Firmware", "Downloaded TD firmware package failed validation.");
                    return null;
                }
                // Overwrite replaces any file at the path that failed to load as a package above.
                File.Move(temporaryPath, path, overwrite: true);
                return path;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // On cancellation the partial file is removed and the exception reaches the caller
                // instead of a null result.
                TryDelete(temporaryPath);
                throw;
            }
            catch (Exception exception)
            {
                TryDelete(temporaryPath);
                ApplicationDiagnostics.Record(
                    "Firmware", "Could not download TD firmware package.", exception);
                return null;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public static BleFirmwareUpdateStatus CheckTdGuide(
        Version current, string currentText, string? guide)
    {
        if (string.IsNullOrWhiteSpace(guide))
            return BleFirmwareUpdateStatus.Hidden;

        using var reader = new StringReader(guide);
        while (reader.ReadLine() is { } line)
        {
            if (!TryParseGuideLine(
                    line, out var first, out var last, out var latest, out var latestText))
                continue;
            if (current.CompareTo(first) < 0 || current.CompareTo(last) > 0)
                continue;
            var uri = new Uri(GlobalData.TdFirmwareBaseUrl + "TD_" + VersionToFileSuffix(latestText) + ".zip");
            return current.Equals(latest)
                ? new BleFirmwareUpdateStatus(
                    BleFirmwareUpdateState.Recent, currentText, latestText, uri)
                : new BleFirmwareUpdateStatus(
                    BleFirmwareUpdateState.UpdateAvailable, currentText, latestText, uri);
        }
        return BleFirmwareUpdateStatus.Hidden;
    }

    /// <summary>
    /// Reduces a free-form firmware string to a three-part Version plus its dotted text. On
    /// failure, both outputs stay 0.0.0 and empty.
    /// </summary>
    public static bool TryNormalizeVersion(
        string? value, out Version version, out string normalized)
    {
        version = new Version(0, 0, 0);
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value)) return false;

        var raw = value.Trim();
        var builder = new StringBuilder();
        var sawDigit = false;
        // Characters before the first digit or dot are skipped, and the next other character ends
        // the scan. So v1.2.3-beta yields 1.2.3, and A1B2 yields just 1.
        foreach (var c in raw)
        {
            if (char.IsDigit(c) || c == '.')
            {
                builder.Append(c);
                sawDigit = true;
            }
            else if (sawDigit)
            {
                break;
            }
        }

        var number = builder.ToString().Trim('.');
        if (number.Length == 0) return false;
        // A dotless run is read one digit per part: 123 gives 1.2.3 and 12 gives 1.2. Runs of 1, 4
        // or 5 digits are all rejected.
        if (!number.Contains('.', StringComparison.Ordinal))
        {
            var digits = new string(number.Where(char.IsDigit).ToArray());
            if (digits.Length is < 2 or > 4) return false;
            number = string.Join(".", digits.ToCharArray());
        }

        var parts = number.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Empty pieces from doubled dots are dropped first, so 1..2 is two parts. A missing third
        // part stays 0, giving 1.2.0.
        if (parts.Length is < 2 or > 3) return false;
        var components = new int[3];
        for (var index = 0; index < parts.Length; index++)
        {
            if (!int.TryParse(
                    parts[index],
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out components[index]) || components[index] < 0)
                return false;
        }

        version = new Version(components[0], components[1], components[2]);
        normalized = $"{components[0]}.{components[1]}.{components[2]}";
        return true;
    }

    /// <summary>
    /// Accepts lines shaped range;latest, where range is one version or first-last with first not
    /// above last, as in 1.0-1.2.9;1.3.0. Any other shape, such as extra semicolons, returns false.
    /// </summary>
    private static bool TryParseGuideLine(
        string line, out Version first, out Version last, out Version latest, out string latestText)
    {
        first = last = latest = new Version(0, 0, 0);
        latestText = string.Empty;
        var columns = line.Split(';', StringSplitOptions.TrimEntries);
        if (columns.Length != 2 || !TryNormalizeVersion(columns[1], out latest, out latestText))
            return false;

        var rangeParts = columns[0].Split('-', StringSplitOptions.TrimEntries);
        if (rangeParts.Length == 1)
        {
            if (!TryNormalizeVersion(rangeParts[0], out first, out _)) return false;
            last = first;
            return true;
        }
        if (rangeParts.Length != 2
            || !TryNormalizeVersion(rangeParts[0], out first, out _)
            || !TryNormalizeVersion(rangeParts[1], out last, out _)
            || first.CompareTo(last) > 0)
            return false;
        return true;
    }

    /// <summary>
    /// Keeps only the digits, so 1.10.2 becomes 1102.
    /// </summary>
    private static string VersionToFileSuffix(string version)
        => new(version.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Deletion errors are ignored, so cleanup never replaces the failure already being handled.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}

/// <summary>
/// Shares one guide download among all callers and keeps a non-blank result until the TTL passes.
/// _sync guards both _task and _expiresAt.
/// </summary>
internal sealed class TdGuideCache(
    Func<CancellationToken, Task<string>> download,
    TimeProvider clock,
    TimeSpan ttl)
{
    private readonly object _sync = new();
    private Task<string>? _task;
    private DateTimeOffset _expiresAt;

    public Task<string> GetAsync(CancellationToken cancellationToken = default)
    {
        Task<string> task;
        lock (_sync)
        {
            var now = clock.GetUtcNow();
            // A finished task is reused only while the expiry from a non-blank download lies
            // ahead. An unfinished one is joined, and otherwise a new download replaces _task.
            if (_task is { IsCompletedSuccessfully: true } && _expiresAt > now)
                task = _task;
            else if (_task is { IsCompleted: false })
                task = _task;
            else
                task = _task = DownloadAndCacheAsync();
        }
        // Each caller can stop waiting on its own token while the shared download keeps running.
        return task.WaitAsync(cancellationToken);
    }

    private async Task<string> DownloadAndCacheAsync()
    {
        try
        {
            var guide = await download(CancellationToken.None).ConfigureAwait(false);
            // A blank or failed download leaves _expiresAt in the past, so the next GetAsync
            // starts over. The null returned on failure reaches CheckTdGuide, which turns it into
            // Hidden.
            if (!string.IsNullOrWhiteSpace(guide))
            {
                lock (_sync) _expiresAt = clock.GetUtcNow() + ttl;
            }
            return guide;
        }
        catch (Exception exception)
        {
            ApplicationDiagnostics.Record(
                "Firmware", "Could not retrieve the TD firmware guide.", exception);
            return null!;
        }
    }
}
