/*
 * Cleans typed MAC text by keeping only the hex digits, uppercasing them, cutting them to twelve
 * and grouping them in pairs with colons.
 */
using System;
using System.Linq;

namespace ValraDor.Modules;

/// <summary>Keeps a MAC typed by hand in canonical FF:FF:FF:FF:FF:FF form.</summary>
public static class MacFormat
{
    public const int HexDigits = 12;

    public static string Normalize(string? value)
    {
        string hex = new string((value ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        if (hex.Length > HexDigits)
            hex = hex[..HexDigits];

        // An odd count leaves a single trailing digit as its own group, so "aa-bb-c" becomes
        // "AA:BB:C".
        int groups = (hex.Length + 1) / 2;
        return string.Join(":", Enumerable.Range(0, groups).Select(i => hex.Substring(i * 2, Math.Min(2, hex.Length - i * 2))));
    }

    public static bool IsComplete(string? value) => (value ?? string.Empty).Count(Uri.IsHexDigit) == HexDigits;

    public static string ToHex(string? value) => new string((value ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
}
