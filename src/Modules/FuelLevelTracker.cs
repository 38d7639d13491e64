/*
 * Classifies fuel level readings and decides when a reading counts as stable.
 * FuelLevelStatus.FromLevel maps a reading to display text, localisation keys, a severity and
 * whether a gauge may be drawn, treating 6500 and 7000 as error codes. LevelStabilityTracker feeds
 * each reading into a time window that tracks minimum and maximum values. The window restarts when
 * the spread exceeds a tolerance, and the level is reported stable once the window has lasted
 * StabilityWindow.
 */
using System;

namespace ValraDor.Modules;

public enum FuelLevelError
{
    None,
    Level6500,
    Level7000
}

public enum FuelLevelSeverity
{
    Normal,
    /// <summary>Name the BLE dashboard uses for Normal.</summary>
    OK = Normal,
    Changing,
    Error
}

public sealed record FuelLevelStatus(
    FuelLevelError Error,
    string LevelText,
    string StatusKey,
    string DescriptionKey,
    FuelLevelSeverity Severity,
    bool AllowsGauge)
{
    public bool IsError => Error != FuelLevelError.None;

    public static FuelLevelStatus FromLevel(int? level, bool isStable)
    {
        // Only ordinary numeric readings allow a gauge. Null shows a dash with the waiting key,
        // and 6500 or 7000 show a localised error title instead of the number.
        return level switch
        {
            null => new FuelLevelStatus(
                FuelLevelError.None,
                "—",
                "FlsStatusWaiting",
                "FlsStatusWaiting",
                FuelLevelSeverity.Changing,
                false),
            6500 => new FuelLevelStatus(
                FuelLevelError.Level6500,
                LanguageManager.GetString("FlsLevel6500Title"),
                "FlsLevel6500Title",
                "FlsLevel6500Description",
                FuelLevelSeverity.Error,
                false),
            7000 => new FuelLevelStatus(
                FuelLevelError.Level7000,
                LanguageManager.GetString("FlsLevel7000Title"),
                "FlsLevel7000Title",
                "FlsLevel7000Description",
                FuelLevelSeverity.Error,
                false),
            _ => new FuelLevelStatus(
                FuelLevelError.None,
                level.Value.ToString(System.Globalization.CultureInfo.CurrentCulture),
                isStable ? "FlsStatusStable" : "FlsStatusChanging",
                isStable ? "FlsStatusStable" : "FlsStatusChanging",
                isStable
                    ? FuelLevelSeverity.Normal
                    : FuelLevelSeverity.Changing,
                true)
        };
    }
}

public sealed class LevelStabilityTracker(TimeSpan measurementCadence, TimeSpan stabilityWindow)
{
    /// <summary>
    /// Half a percent of the largest maximum level seen, with a floor of one count; see
    /// ExceedsWindowTolerance.
    /// </summary>
    public const double DefaultToleranceRatio = 0.005;

    private DateTimeOffset? _windowStartedAt;
    private DateTimeOffset? _lastAcceptedAt;
    private int? _windowMinimum;
    private int? _windowMaximum;
    /// <summary>
    /// Largest maxLevel passed since the window started, so the tolerance never shrinks within one
    /// window.
    /// </summary>
    private int _windowMaxLevel;

    public TimeSpan MeasurementCadence { get; set; } = measurementCadence;

    public TimeSpan StabilityWindow { get; set; } = stabilityWindow;

    public FuelLevelStatus Status { get; private set; } = FuelLevelStatus.FromLevel(null, false);

    public bool IsStable => Status.Severity == FuelLevelSeverity.Normal;

    public int? LastValidLevel { get; private set; }

    /// <summary>
    /// Error codes clear the whole window, while a null reading keeps the window and LastValidLevel
    /// but reports waiting. The first valid reading starts a window. Later readings either restart
    /// it when the spread grows past tolerance or, at most once per MeasurementCadence, widen its
    /// minimum and maximum. Readings within tolerance that arrive sooner than that are not
    /// recorded, but stability is still checked against their time.
    /// </summary>
    public FuelLevelStatus Add(int? level, int maxLevel, DateTimeOffset observedAt)
    {
        var error = DetectError(level);
        if (error != FuelLevelError.None)
        {
            ResetWindow();
            Status = FuelLevelStatus.FromLevel(level, false);
            return Status;
        }

        if (level is null)
        {
            Status = FuelLevelStatus.FromLevel(null, false);
            return Status;
        }

        LastValidLevel = level.Value;
        // A maxLevel below 1 is treated as 1.
        var normalizedMaxLevel = Math.Max(1, maxLevel);
        var changedBeyondWindow = ExceedsWindowTolerance(level.Value, normalizedMaxLevel);
        if (changedBeyondWindow)
        {
            StartWindow(level.Value, normalizedMaxLevel, observedAt);
            _lastAcceptedAt = observedAt;
        }
        else if (!_lastAcceptedAt.HasValue || observedAt - _lastAcceptedAt.Value >= MeasurementCadence)
        {
            AddToWindow(level.Value, normalizedMaxLevel, observedAt);
            _lastAcceptedAt = observedAt;
        }

        var isStable = HasStableWindow(observedAt);
        Status = FuelLevelStatus.FromLevel(level.Value, isStable);
        return Status;
    }

    public void Reset()
    {
        ResetWindow();
        LastValidLevel = null;
        Status = FuelLevelStatus.FromLevel(null, false);
    }

    public static FuelLevelError DetectError(int? level)
    {
        return level switch
        {
            6500 => FuelLevelError.Level6500,
            7000 => FuelLevelError.Level7000,
            _ => FuelLevelError.None
        };
    }

    /// <summary>
    /// Maps levels 1 to maxLevel onto 0 to 1, clamped. Example: level 2048 with maxLevel 4095 gives
    /// 2047 / 4094 = 0.5, while a null level or a maxLevel of 1 or less gives 0.
    /// </summary>
    public static double FractionForLevel(int? level, int maxLevel)
    {
        if (level is null || maxLevel <= 1)
        {
            return 0;
        }

        var range = maxLevel - 1d;
        return Math.Clamp((level.Value - 1d) / range, 0, 1);
    }

    private void AddToWindow(int level, int maxLevel, DateTimeOffset observedAt)
    {
        if (_windowStartedAt is null)
        {
            StartWindow(level, maxLevel, observedAt);
            return;
        }

        var minimum = Math.Min(_windowMinimum!.Value, level);
        var maximum = Math.Max(_windowMaximum!.Value, level);
        _windowMinimum = minimum;
        _windowMaximum = maximum;
        _windowMaxLevel = Math.Max(_windowMaxLevel, maxLevel);
    }

    private bool ExceedsWindowTolerance(int level, int maxLevel)
    {
        if (_windowStartedAt is null)
        {
            return false;
        }

        var minimum = Math.Min(_windowMinimum!.Value, level);
        var maximum = Math.Max(_windowMaximum!.Value, level);
        var referenceMaxLevel = Math.Max(_windowMaxLevel, maxLevel);
        // Example: maxLevel 4095 gives floor(20.475) = 20. With a window of 1000 to 1010, a
        // reading of 1025 makes the spread 25 and restarts the window, while 1015 does not. With
        // maxLevel 100 the floor is 0, so the tolerance becomes 1.
        var tolerance = Math.Max(1, (int)Math.Floor(referenceMaxLevel * DefaultToleranceRatio));
        return maximum - minimum > tolerance;
    }

    private bool HasStableWindow(DateTimeOffset observedAt)
    {
        // Stability depends only on the window's age, so each restart pushes the stable point back
        // by a full StabilityWindow.
        return _windowStartedAt is not null && observedAt - _windowStartedAt.Value >= StabilityWindow;
    }

    private void StartWindow(int level, int maxLevel, DateTimeOffset observedAt)
    {
        _windowStartedAt = observedAt;
        _windowMinimum = level;
        _windowMaximum = level;
        _windowMaxLevel = maxLevel;
    }

    private void ResetWindow()
    {
        _windowStartedAt = null;
        _lastAcceptedAt = null;
        _windowMinimum = null;
        _windowMaximum = null;
        _windowMaxLevel = 0;
    }
}
