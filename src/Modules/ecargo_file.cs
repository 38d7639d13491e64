namespace ValraDor.Modules;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

/// <summary>
/// A <c>.ecargo</c> document: one configuration, as the mobile app records it.
/// </summary>
public sealed class EcargoFile
{
    /// <summary>
    /// Gets the format revision. A document with anything but 1 is refused rather than
    /// guessed at, so a newer format fails loudly instead of round-tripping wrongly.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Gets the configurations. A document read in must hold exactly one.
    /// </summary>
    [JsonPropertyName("configurations")]
    public List<EcargoConfiguration> Configurations { get; set; } = new();

    /// <summary>
    /// Carries any top-level keys that this reader has not learnt about, so saving does not
    /// silently drop them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>
/// One configuration inside a <c>.ecargo</c> document.
/// </summary>
public sealed class EcargoConfiguration
{
    /// <summary>Gets or sets the vehicle's kind as the app's single letter: <c>G</c>, <c>H</c>, <c>P</c> or <c>T</c>.</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "T";

    /// <summary>Gets or sets the vehicle's configuration name.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Gets or sets the axles.</summary>
    [JsonPropertyName("axes")]
    public List<EcargoAxle> Axes { get; set; } = new();

    /// <summary>
    /// Gets or sets the vehicle's own settings, as string values straight from the controls.
    /// </summary>
    [JsonPropertyName("frontData")]
    public Dictionary<string, string> FrontData { get; set; } = new();

    /// <summary>
    /// Gets or sets the app's recording date, carried through untouched.
    /// </summary>
    [JsonPropertyName("date")]
    public string? Date { get; set; }

    /// <summary>
    /// Carries any keys that this reader has not learnt about, so saving does not silently
    /// drop them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>
/// One axle inside a configuration.
/// </summary>
public sealed class EcargoAxle
{
    /// <summary>Gets or sets the axle type: <c>1</c>, <c>2</c> or <c>3</c>.</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "2";

    /// <summary>Gets or sets the formula.</summary>
    [JsonPropertyName("formula")]
    public string? Formula { get; set; }

    /// <summary>Gets or sets the lazy ride height threshold, or <see langword="null"/> when there is none.</summary>
    [JsonPropertyName("lazyThreshold")]
    public string? LazyThreshold { get; set; }

    /// <summary>Gets or sets the air blocks on the axle.</summary>
    [JsonPropertyName("blocks")]
    public List<EcargoBlock> Blocks { get; set; } = new();

    /// <summary>
    /// Gets or sets the axle's load-to-pressure table.
    /// </summary>
    [JsonPropertyName("tar")]
    public List<EcargoTarPoint> Tar { get; set; } = new();

    /// <summary>Gets or sets the lift axle addresses.</summary>
    [JsonPropertyName("lls")]
    public List<EcargoLls> Lls { get; set; } = new();

    /// <summary>
    /// Carries any keys that this reader has not learnt about, so saving does not silently
    /// drop them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>
/// One air block.
/// </summary>
public sealed class EcargoBlock
{
    /// <summary>
    /// Gets or sets the block's name.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>Gets or sets the block's address.</summary>
    [JsonPropertyName("mac")]
    public string? Mac { get; set; }

    /// <summary>
    /// Gets or sets which instance of this block the block list saves, when the list holds
    /// two of the same address.
    /// </summary>
    [JsonPropertyName("index")]
    public int Index { get; set; }
}

/// <summary>
/// One lift axle address.
/// </summary>
public sealed class EcargoLls
{
    /// <summary>Gets or sets the lift address's type.</summary>
    [JsonPropertyName("type")]
    public int Type { get; set; }

    /// <summary>Gets or sets the lift address's own address.</summary>
    [JsonPropertyName("address")]
    public int Address { get; set; }
}

/// <summary>
/// One point of an axle's load-to-pressure table.
/// </summary>
public sealed class EcargoTarPoint
{
    /// <summary>Gets or sets the axle load point.</summary>
    [JsonPropertyName("mass")]
    public string Mass { get; set; } = string.Empty;

    /// <summary>Gets or sets the air pressure at that load.</summary>
    [JsonPropertyName("pressure")]
    public string Pressure { get; set; } = string.Empty;
}
