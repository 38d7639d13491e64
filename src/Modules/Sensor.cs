/*
 * One sensor by address; null Status means not identified, and a null Serial displays as a dash.
 */
namespace ValraDor.Modules;

public sealed record Sensor(
    int Address,
    uint? Serial,
    string? FirmwareVersion,
    byte? ModelCode,
    string? ModelName,
    FlsStatus? Status)
{
    public string SerialText => Serial?.ToString() ?? "—";
    public bool IsIdentified => Status?.IsSupportedWiredTd == true;
    public bool IsAngleChannel { get; init; }
}
