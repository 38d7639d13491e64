namespace ValraDor.Modules;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Writes diagnostics only beneath the user's profile, replacing one bounded file at a time.
/// </summary>
internal sealed class DiagnosticLogWriter
{
    internal const string InstallerFileName = "Installer.log";
    internal const string LaunchFileName = "LastLaunch.log";
    internal const string CrashFileName = "LastCrash.log";

    private readonly Func<string> _folderPath;
    private readonly object _gate = new();
    private readonly StringBuilder _launch = new();

    internal DiagnosticLogWriter(Func<string>? folderPath = null)
    {
        // A folder provider can be passed in so the files land somewhere other than Documents; by
        // default the path is resolved again on every write.
        _folderPath = folderPath ?? DiagnosticPaths.GetFolderPath;
    }

    /// <summary>Gets the profile-specific diagnostic folder.</summary>
    internal string FolderPath => _folderPath();
    /// <summary>
    /// Starts a replacement manifest for the new launch.
    /// </summary>
    /// <param name="header">Provides redacted launch metadata for this write.</param>
    internal void BeginLaunch(string header)
    {
        // The in-memory launch text is cleared so LastLaunch.log holds only the current launch,
        // not an accumulation across launches.
        lock (_gate)
        {
            _launch.Clear();
            _launch.AppendLine(Sanitize(header));
            Replace(LaunchFileName, _launch.ToString());
        }
    }

    /// <summary>
    /// Publishes a complete bounded manifest with the launch line appended atomically.
    /// </summary>
    /// <param name="message">Carries the value required by AppendLaunch(string).</param>
    internal void AppendLaunch(string message)
    {
        lock (_gate)
        {
            // The whole manifest is rewritten on each append, so the file on disk is always a
            // complete copy of the buffer rather than a partial append.
            this._launch.AppendLine(this.FormatLine(message));
            this.Replace(LaunchFileName, this._launch.ToString());
        }
    }

    /// <summary>
    /// Atomically replaces the one bounded manifest for the latest fatal exception.
    /// </summary>
    /// <param name="header">Carries the value required by WriteCrash(string, System.Exception, System.Collections.Generic.IEnumerable&lt;ApplicationDiagnostic&gt;).</param>
    /// <param name="exception">Carries the value required by WriteCrash(string, System.Exception, System.Collections.Generic.IEnumerable&lt;ApplicationDiagnostic&gt;).</param>
    /// <param name="trail">Provides the ordered values maintained by this object.</param>
    internal void WriteCrash(string header, Exception exception, IEnumerable<ApplicationDiagnostic> trail)
    {
        // The crash text is built outside the lock so only the file replacement is serialised with
        // launch writes.
        var builder = new StringBuilder();

        builder.AppendLine(Sanitize(header));
        builder.AppendLine(this.FormatLine("Unhandled exception:"));
        builder.AppendLine(Sanitize(exception.ToString()));
        builder.AppendLine();
        builder.AppendLine("Recent application diagnostics:");

        foreach (ApplicationDiagnostic entry in trail)
        {
            // The line is sanitised after formatting, so a credential inside the area or message
            // is redacted as well.
            builder.AppendLine(Sanitize($"[{entry.OccurredAt:O}] {entry.Area}: {entry.Message}"));

            if (!string.IsNullOrWhiteSpace(entry.Exception))
            {
                builder.AppendLine(Sanitize(entry.Exception));
            }
        }

        lock (_gate)
        {
            this.Replace(CrashFileName, builder.ToString());
        }
    }

    /// <summary>
    /// Redacts credential-shaped values before log text is persisted.
    /// </summary>
    /// <param name="value">Carries the value required by Sanitize(string).</param>
    /// <returns>Returns the string value produced by Sanitize(string).</returns>
    internal static string Sanitize(string value)
    {
        // Only the value is replaced; the key, separator and matching quotes are kept, so
        // "token=abc" becomes "token=[REDACTED]". An optional "bearer " scheme falls inside the
        // match and is redacted too.
        return SensitiveValue.Replace(
            value,
            match => $"{match.Groups["key"].Value}{match.Groups["separator"].Value}" +
                     $"{match.Groups["quote"].Value}[REDACTED]{match.Groups["quote"].Value}");
    }

    private string FormatLine(string message) =>
        $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {Sanitize(message)}";

    private void Replace(string fileName, string contents)
    {
        try
        {
            string folder = this._folderPath();

            Directory.CreateDirectory(folder);

            string destination = Path.Combine(folder, fileName);
            // A unique hidden temporary name in the same folder keeps concurrent writers apart and
            // lets the move replace the destination in one step, so a reader never sees a
            // half-written file.
            string temporary = Path.Combine(folder, $".{fileName}.{Guid.NewGuid():N}.tmp");

            // UTF-8 without a byte-order mark.
            File.WriteAllText(temporary, contents, new UTF8Encoding(false));
            File.Move(temporary, destination, true);
        }
        catch
        {
            // Diagnostics must never compound the failure being recorded.
        }
    }

    private static readonly Regex SensitiveValue = new(
        "(?ix)(?<key>[\\\"']?(?:password|passwd|token|secret|authorization|api[_-]?key)[\\\"']?)" +
        "\\s*(?<separator>[:=])\\s*(?<quote>[\\\"']?)(?<scheme>bearer\\s+)?(?<value>[^\\s,;\\]\\}&\\\"']+)",
        RegexOptions.Compiled);
}
