namespace ValraDor.Modules;

using System;

using System.IO;

/// <summary>
/// Resolves a folder underneath Documents rather than a Store package's private data.
/// </summary>
internal static class DiagnosticPaths
{
    internal static string GetFolderPath()
    {
        // Resolves to a ValraDor folder in the user's Documents; Replace creates it on first
        // write.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "ValraDor");
    }
}
