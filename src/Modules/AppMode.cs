using System;

namespace ValraDor.Modules;

public static class AppMode
{
    public const string Technician = "technician";
    public const string Configurator = "configurator";

    /// <summary>
    /// Null, empty or unknown values fall back to Technician. Only a case-insensitive match to
    /// configurator selects Configurator.
    /// </summary>
    public static string Normalize(string? value) =>
        string.Equals(value, Configurator, StringComparison.OrdinalIgnoreCase)
            ? Configurator
            : Technician;
}
