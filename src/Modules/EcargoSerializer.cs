namespace ValraDor.Modules;

using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Reads and writes the <c>.ecargo</c> vehicle-configuration format, the one the mobile
/// app exchanges with its pendant.
/// </summary>
public static class EcargoSerializer
{
    /// <summary>
    /// The serialiser settings, shared rather than rebuilt per call. The camelCase names come
    /// from the document classes' own attributes rather than a naming policy, and output is
    /// indented and left unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    /// <summary>
    /// Parses an <c>.ecargo</c> document. Refuses one whose <c>schemaVersion</c> is not 1
    /// and one that does not hold exactly one configuration.
    /// </summary>
    /// <exception cref="JsonException">Not JSON at all.</exception>
    /// <exception cref="FormatException">A revision this reader does not understand, or not exactly one configuration.</exception>
    public static EcargoFile Read(string json)
    {
        // Unknown keys go into ExtensionData rather than being rejected, so a round trip keeps
        // them.
        EcargoFile? file = JsonSerializer.Deserialize<EcargoFile>(json, Options);

        // A missing configurations list leaves the default empty list, which fails the count check
        // here instead of giving a null.
        if (file is null || file.SchemaVersion != 1 || file.Configurations.Count != 1)
        {
            throw new FormatException("Expected a schemaVersion 1 .ecargo file with exactly one configuration.");
        }

        return file;
    }

    /// <summary>
    /// Writes a document out as indented JSON.
    /// </summary>
    public static string Write(EcargoFile file)
    {
        return JsonSerializer.Serialize(file, Options);
    }
}
