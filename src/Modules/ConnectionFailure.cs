/*
 * Builds localized disconnect messages and carries the details of one failed connection.
 */
using ValraDor;

namespace ValraDor.Modules;

public static class ConnectionErrorMessage
{
    public static string Disconnected(string connectionName, string reason)
    {
        var format = LanguageManager.GetString("DisconnectedDetailsFormat");
        return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, format, connectionName, reason);
    }

    /// <summary>
    /// Falls back to the localized unknown-error text when the exception message is blank or only
    /// whitespace.
    /// </summary>
    public static string ReasonFrom(Exception exception)
    {
        var reason = exception.Message.Trim();
        return string.IsNullOrWhiteSpace(reason)
            ? LanguageManager.GetString("UnknownConnectionError")
            : reason;
    }
}

public sealed record ConnectionFailure(string ConnectionName, string Reason, bool WasConnected);
