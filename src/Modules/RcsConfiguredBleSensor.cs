/*
 * Holds one configured sensor slot read from the RCS, with values fixed at construction, plus
 * localized display strings for the name, type and slot.
 */
namespace ValraDor.Modules;

public sealed class RcsConfiguredBleSensor
{
    public RcsConfiguredBleSensor(int slot, string typeCode, string mac, string name)
    {
        Slot = slot;
        TypeCode = typeCode;
        Mac = mac;
        Name = name;
    }

    public int Slot { get; }
    public string TypeCode { get; }
    public string Mac { get; }
    public string Name { get; }
    /// <summary>
    /// A blank name falls back to a slot label, e.g. "Sensor 3".
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Name)
        ? Name
        : $"Sensor {Slot}";
    /// <summary>
    /// Codes "2" and "7" share the same temperature label; any other code is inserted into the
    /// unknown-type text, e.g. "5".
    /// </summary>
    public string DisplayType => TypeCode switch
    {
        "1" => LanguageManager.GetString("RcsBleTypeFls"),
        "2" => LanguageManager.GetString("RcsBleTypeTemperature"),
        "3" => LanguageManager.GetString("RcsBleTypeTilt"),
        "7" => LanguageManager.GetString("RcsBleTypeTemperature"),
        _ => string.Format(LanguageManager.GetString("RcsBleTypeUnknown"), TypeCode)
    };

    public string SlotDisplay => string.Format(LanguageManager.GetString("RcsBleSlot"), Slot);
}
