namespace ValraDor.Modules;

/// <summary>
/// Outcome of one BLE request; Message is the reply that ended the wait, when one arrived.
/// </summary>
public sealed record BleCommandResult
{
    public static BleCommandResult NotSent { get; } = new() { Outcome = BleCommandOutcome.NotSent };

    public BleCommandOutcome Outcome { get; init; }
    public BleGaMessage? Message { get; init; }

    public bool IsSuccess => Outcome == BleCommandOutcome.Success;

    /// <summary>The sensor answered and refused: a negative ack or a password warning.</summary>
    public bool IsRefusal => Outcome is BleCommandOutcome.Rejected or BleCommandOutcome.Unauthorized;
}

/// <summary>
/// One request argument, sent in the same NAME:TYPE:VALUE form as the sensor's reply fields.
/// </summary>
public sealed record BleGaArgument(string Name, BleGaValueType Type, string Value)
{
    public static BleGaArgument Integer(string name, long value) =>
        new(name, BleGaValueType.Integer, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public static BleGaArgument Hex(string name, string value) => new(name, BleGaValueType.Hex, value);

    public static BleGaArgument Text(string name, string value) => new(name, BleGaValueType.String, value);

    public override string ToString() => $"{Name}:{(int)Type}:{Value}";
}
