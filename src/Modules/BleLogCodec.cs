/*
 * Wraps byte payloads as marker-prefixed Base64 text and turns log text containing such tokens
 * back into readable form. Encode prepends the ESB1 bytes, XORs everything with the repeating
 * UTF-8 password and adds the marker. TryDecode reverses this and uses the recovered prefix to
 * reject a wrong password or a damaged token. BleLogDecoder replaces each token in a log line with
 * its decoded text or hex and counts successes and failures.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValraDor.Modules;

public static class BleLogCodec
{
    public const string Marker = "BLEENC1:";
    private static readonly byte[] ValidationPrefix = "ESB1"u8.ToArray();

    public static string Encode(ReadOnlySpan<byte> payload, string password)
    {
        var key = PasswordBytes(password);
        var bytes = new byte[ValidationPrefix.Length + payload.Length];
        ValidationPrefix.CopyTo(bytes, 0);
        payload.CopyTo(bytes.AsSpan(ValidationPrefix.Length));
        Xor(bytes, key);
        return Marker + Convert.ToBase64String(bytes);
    }

    public static bool TryDecode(string encoded, string password, out byte[] payload)
    {
        payload = Array.Empty<byte>();
        // Null or blank input, a missing marker or an empty password fails at once with an empty
        // payload.
        if (string.IsNullOrWhiteSpace(encoded) ||
            !encoded.StartsWith(Marker, StringComparison.Ordinal) ||
            string.IsNullOrEmpty(password))
        {
            return false;
        }

        try
        {
            var bytes = Convert.FromBase64String(encoded[Marker.Length..]);
            if (bytes.Length < ValidationPrefix.Length) return false;
            Xor(bytes, PasswordBytes(password));
            if (!bytes.AsSpan(0, ValidationPrefix.Length).SequenceEqual(ValidationPrefix))
            {
                return false;
            }
            payload = bytes[ValidationPrefix.Length..];
            return true;
        }
        catch (FormatException)
        {
            // Malformed Base64 after the marker makes the decode fail instead of throwing.
            return false;
        }
    }

    /// <summary>
    /// Printable ASCII plus tab, LF and CR is returned as text without trailing line breaks. Any
    /// other byte switches the whole payload to uppercase hex, so 41 0A gives A but 41 00 gives
    /// 4100.
    /// </summary>
    public static string FormatPayload(ReadOnlySpan<byte> payload)
    {
        var readable = true;
        foreach (var value in payload)
        {
            if (value is 9 or 10 or 13) continue;
            if (value is < 32 or > 126)
            {
                readable = false;
                break;
            }
        }
        return readable ? Encoding.ASCII.GetString(payload).TrimEnd('\r', '\n', '\0')
                        : Convert.ToHexString(payload);
    }

    private static byte[] PasswordBytes(string password)
    {
        var bytes = Encoding.UTF8.GetBytes(password ?? string.Empty);
        // An empty password becomes one zero byte, which leaves data unchanged under XOR and keeps
        // the modulo in Xor from dividing by zero.
        return bytes.Length == 0 ? [0] : bytes;
    }

    private static void Xor(Span<byte> bytes, ReadOnlySpan<byte> key)
    {
        for (var index = 0; index < bytes.Length; index++)
        {
            // The key repeats over the buffer; with a two-byte key, byte 2 uses key byte 0.
            bytes[index] = (byte)(bytes[index] ^ key[index % key.Length]);
        }
    }
}

public static partial class BleLogDecoder
{
    [System.Text.RegularExpressions.GeneratedRegex(@"BLEENC1:[A-Za-z0-9+/=]+", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex MarkerRegex();

    public static string Decode(string source, string password,
        out int decoded, out int failed)
    {
        decoded = 0;
        failed = 0;
        if (string.IsNullOrEmpty(source)) return string.Empty;

        // Lines split on CRLF or LF are rejoined with Environment.NewLine, so output line endings
        // follow the platform. The decoded and failed counts add up across all lines.
        var lines = source.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        var result = new StringBuilder(source.Length);
        for (var index = 0; index < lines.Length; index++)
        {
            if (index > 0) result.Append(Environment.NewLine);
            result.Append(DecodeLine(lines[index], password, ref decoded, ref failed));
        }
        return result.ToString();
    }

    private static string DecodeLine(string line, string password,
        ref int decoded, ref int failed)
    {
        // Text between tokens is copied unchanged. A token that fails to decode is kept verbatim
        // and counted in failed.
        var matches = MarkerRegex().Matches(line);
        if (matches.Count == 0) return line;
        var result = new StringBuilder(line.Length);
        var previous = 0;
        foreach (var match in matches.Cast<System.Text.RegularExpressions.Match>())
        {
            result.Append(line, previous, match.Index - previous);
            if (!BleLogCodec.TryDecode(match.Value, password, out var payload))
            {
                failed++;
                result.Append(match.Value);
            }
            else
            {
                decoded++;
                // HEX-строки выводятся hex-дампом; для прочих — формат ниже.
                var prefix = line.Substring(0, match.Index);
                // Either tag anywhere earlier on the line, in any case, forces hex even for a
                // printable payload.
                var isHexDump = prefix.Contains(
                    "*!BLE DATA,HEX,", StringComparison.OrdinalIgnoreCase)
                    || prefix.Contains("*&BLE DATA,HEX,", StringComparison.OrdinalIgnoreCase);
                result.Append(isHexDump
                    ? Convert.ToHexString(payload)
                    : BleLogCodec.FormatPayload(payload));
            }
            previous = match.Index + match.Length;
        }
        result.Append(line, previous, line.Length - previous);
        return result.ToString();
    }
}
