// Stand-in (not product code): the BLE units of the shared simulated world.
using StandIn.Ble;

namespace StandIn;

public sealed partial class SensorWorld
{
    /// <summary>Every simulated BLE unit, reached by the BLE radio service and the RCS tracker alike.</summary>
    public IReadOnlyList<BleSensorSim> BleSensors { get; } = BleSensorSim.CreateDefaults();
}
