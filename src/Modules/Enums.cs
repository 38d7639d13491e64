/*
 * Members take values counted from zero in declaration order unless set explicitly, as the aliases
 * and all BleGaValueType members are. Inserting a member ahead of others renumbers every later
 * one, which matters wherever a value is stored or compared as a number.
 */
namespace ValraDor.Modules;

// Shared enumerations of the modules and view models. Where two generations of the code name one
// value differently, the second name is an alias of the first.

public enum TransportKind { Com, Ip, Rcs, Ble, Serial = Com }

/// <summary>
/// Succeeded shares value 0 with Success, so a switch may name only one of them; listing both is a
/// duplicate case label and does not compile.
/// </summary>
public enum ComTdCommandResult { Success, NotSent, NoAnswer, Rejected, WriteFailed, Inconclusive, Succeeded = Success }

public enum FlsScanOutcome { Completed, AlreadyRunning, PortClosed, TrackerNotConnected, WrongTransport, Success = Completed }

public enum TdRange { Range1023, Range4095 }

public enum TdCalcAlgorithm { Standard, TankTable, Basic = Standard }

public enum TdCalibrationType { WithoutFuel, WithFuel, Manual }

public enum TdQCorrectionMode { Disabled, Enabled, EnabledWithRefuelDetection }

public enum TdQStatus { Off, CorrectionOff, CorrectionOn }

public enum TwRs485Mode { Rs485Active, Rs485Passive, Frequency }

public enum TwFiltrationType { Median, Smart }

/// <summary>
/// The four aliases reuse values 1 to 4, so NoBluetoothAdapter is NotPresent. ToString on such a
/// value may return either name, since .NET does not fix which one.
/// </summary>
public enum BleAvailability
{
    Available,
    NotPresent,
    Disabled,
    NotSupported,
    ServiceUnavailable,
    NoBluetoothAdapter = NotPresent,
    BluetoothDisabled = Disabled,
    BleNotSupported = NotSupported,
    Unavailable = ServiceUnavailable
}

public enum BleCommandOutcome { Success, NotSent, Timeout, NoResponse, Rejected, Unauthorized, Disconnected }

public enum BleCommandOverlayState { Hidden, InProgress, Success, Failed }

/// <summary>
/// Every value is set explicitly, so reordering these members leaves each number unchanged.
/// </summary>
public enum BleGaValueType { Raw = 0, Integer = 1, Float = 2, String = 3, Hex = 4 }

public enum BleDuPaneMode { Configuration, Modes, Settings }

public enum BleTelemetrySource { Advertising, Connection }

public enum BlackBoxTransferHeaderFormat { ArchiveTotal, RemainingBlocks }

/// <summary>
/// Complete, Completed and Success all equal 0, and Timeout and TimedOut equal 8.
/// </summary>
public enum BlackBoxTransferOutcome
{
    Complete,
    Incomplete,
    IncompleteMissingBlocks,
    IncompleteNoData,
    Cancelled,
    Refused,
    Conflict,
    CrcRejected,
    Timeout,
    Disconnected,
    CleanupFailed,
    Completed = Complete,
    Success = Complete,
    TimedOut = Timeout
}

public enum DfuLoadError { None, NotFound, NotAZip, NoManifest, MissingFiles, NoApplication, Malformed }

public enum DfuPhase { Init, Firmware }

public enum DfuStage { PickFile, Downloading, Rebooting, Searching, Reconnecting, Updating, Done, Failed }

public enum RcsBleConnectState { Disconnected, Connecting, Connected, Already, Busy, Rejected, AttemptFailed }

/// <summary>
/// EllipticalCylinder equals Cylinder (1), so comparing a shape with either name gives the same
/// result.
/// </summary>
public enum TankShape { Rectangular, Cylinder, TorisphericalCylinder, Barrel, EllipticalCylinder = Cylinder }

public enum Tank3dCutawayFaceKind
{
    Other,
    RectangularWall,
    RectangularHorizontal,
    RectangularVertical,
    CylindricalBarrel,
    CylindricalEnd,
    EndCap
}

public enum TankCalibrationTab { Table, Chart }

public enum TankCalibrationMode { Filling, Draining }

public enum TankCalibrationStage { FileChoice, Preparing, Session }

public enum TankCalibrationPrepareResult { Ready, Aborted, Failed }

public enum TankCalibrationFinishChoice { None, SaveToSensor, CloseOnly, Cancel }

public enum MathTankCalibrationStage { Parameters, Results }

public enum ThreeDimensionalTankCalibrationStage { Design, Results }
