using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

/// <summary>The sensor a finished calibration table is written to.</summary>
public interface ITankCalibrationWriteTarget
{
    int MaxRows { get; }
    bool CanWrite { get; }
    string LimitText { get; }

    Task<TankTableWriteResult> WriteAsync(IReadOnlyList<TdTankTableRow> rows, Action<int, int>? progress = null);
}
