/*
 * Collects tank dimensions and sensor settings and turns them into a level-to-litres table through
 * MathTankCalibrationCalculator. Inputs are stored in GlobalData.MathTankCalibration, and the
 * input properties read and write that object directly. Generating parses the inputs, asks for a
 * CSV path the first time, loads the rows and switches from the Parameters stage to Results. After
 * that, each Level or Liters edit, added row or deleted row rewrites the CSV through a coalescing
 * queue. Finishing saves the file and, when a write target was supplied, can also upload the rows
 * to the sensor.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels
{
    /// <summary>
    /// Входные данные и черновик таблицы расчетной калибровки резервуара.
    /// </summary>
    public sealed class MathTankCalibrationViewModel : ViewModelBase, ILocalizedPane, IDisposable
    {
        /// <summary>
        /// Null puts the pane in file-only mode: IsSensorBacked and CanSaveToSensor are false,
        /// SensorLimitText is empty, and FinishAsync closes right after saving the CSV.
        /// </summary>
        private readonly ITankCalibrationWriteTarget? _writeTarget;
        private readonly Action _close;
        private readonly Action _backFromParameters;
        private MathTankCalibrationStage _stage;
        private TankCalibrationTab _selectedTab;
        /// <summary>
        /// Path of the session CSV, unset until the first successful generate asks for one; later
        /// generates and every auto-save reuse it. While it is blank, HasFile is false and
        /// WriteFileAsync writes nothing.
        /// </summary>
        private string _filePath;
        private string _status = string.Empty;
        private string _busyText = string.Empty;
        private bool _isBusy;
        /// <summary>
        /// Together with _writePending this coalesces auto-saves: while one write runs, further
        /// requests only raise _writePending, and QueueFileWriteAsync loops once more afterwards.
        /// </summary>
        private bool _writeInFlight;
        private bool _writePending;
        /// <summary>
        /// Set only while ReplaceRows rebuilds the collection, so the row change handler neither
        /// refreshes state nor queues a save for each copied row.
        /// </summary>
        private bool _suppressRowWrites;
        private bool _disposed;

        /// <summary>
        /// Строки таблицы, отображаемые в режиме результатов.
        /// </summary>
        public ObservableCollection<TdTankTableRow> Rows { get; } = new();

        /// <summary>
        /// closePane is the pane's exit. When showTankCalibrationMethod is given, Back goes there
        /// from the Parameters stage; otherwise Back closes too. The instance subscribes to
        /// AppBus.LanguageChanged here, and Dispose removes that subscription.
        /// </summary>
        public MathTankCalibrationViewModel(
            Action closePane,
            Action? showTankCalibrationMethod = null,
            ITankCalibrationWriteTarget? writeTarget = null)
        {
            _close = closePane;
            _backFromParameters = showTankCalibrationMethod ?? closePane;
            _writeTarget = writeTarget;
            _stage = MathTankCalibrationStage.Parameters;
            _selectedTab = TankCalibrationTab.Table;
            GenerateCommand = new AsyncRelayCommand(GenerateAsync);
            BackCommand = new RelayCommand(Back);
            FinishCommand = new AsyncRelayCommand(FinishAsync);
            AddRowCommand = new RelayCommand(AddRow);
            DeleteRowCommand = new RelayCommand<TdTankTableRow>(DeleteRow);
            SelectTableCommand = new RelayCommand(() => SelectedTab = TankCalibrationTab.Table);
            SelectChartCommand = new RelayCommand(() => SelectedTab = TankCalibrationTab.Chart);
            AppBus.LanguageChanged += RefreshTexts;
        }

        public ICommand GenerateCommand { get; }

        public ICommand BackCommand { get; }

        public ICommand FinishCommand { get; }

        public ICommand AddRowCommand { get; }

        public ICommand DeleteRowCommand { get; }

        public ICommand SelectTableCommand { get; }

        public ICommand SelectChartCommand { get; }

        /// <summary>
        /// Every input property goes through this object rather than a field, so values live in
        /// GlobalData and are read back from there on each get.
        /// </summary>
        private MathTankCalibrationPreferences Preferences => GlobalData.MathTankCalibration;

        public string Title => LanguageManager.GetString("MathTankTitle");

        public string Status
        {
            get => _status;
            private set => SetProperty(ref _status, value);
        }

        public string BusyText
        {
            get => _busyText;
            private set => SetProperty(ref _busyText, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    RefreshCommands();
                }
            }
        }

        public bool ShowParameters => Stage == MathTankCalibrationStage.Parameters;

        public bool ShowResults => Stage == MathTankCalibrationStage.Results;

        public bool IsTableTab => SelectedTab == TankCalibrationTab.Table;

        public bool IsChartTab => SelectedTab == TankCalibrationTab.Chart;

        /// <summary>
        /// ShapeIndex 0 is the rectangular case, which needs width and height; 1 and 2 are cylinder
        /// cases that need an outer diameter, with 1 the flat cylinder and 2 the torispherical one.
        /// </summary>
        public bool IsRectangular => ShapeIndex == 0;

        public bool IsCylinder => ShapeIndex is 1 or 2;

        public bool IsFlatCylinder => ShapeIndex == 1;

        public bool IsTorispherical => ShapeIndex == 2;

        public bool HasFile => !string.IsNullOrWhiteSpace(_filePath);

        public string FileName => HasFile ? Path.GetFileName(_filePath) ?? string.Empty : string.Empty;

        public string FileFolder => HasFile ? Path.GetDirectoryName(_filePath) ?? string.Empty : string.Empty;

        /// <summary>
        /// Признак, что расчет должен записать результат в датчик. False — только файл на ПК.
        /// </summary>
        public bool IsSensorBacked => _writeTarget != null;

        /// <summary>
        /// Напоминание о лимите таблицы датчика. Пусто в файловом режиме.
        /// </summary>
        public string SensorLimitText => _writeTarget?.LimitText ?? string.Empty;

        /// <summary>
        /// Можно ли записать текущую таблицу на датчик прямо сейчас.
        /// </summary>
        public bool CanSaveToSensor =>
            _writeTarget != null
            && _writeTarget.CanWrite
            && Rows.Count > 0
            && Rows.Count <= _writeTarget.MaxRows
            && TdTankTable.AllRowsValidForSession(Rows);

        /// <summary>
        /// Unlike CanSaveToSensor, this ignores the sensor row limit and the target's state. It
        /// only needs the pane idle, at least one row, and every row valid for a session.
        /// </summary>
        public bool CanFinish => !IsBusy && Rows.Count > 0 && TdTankTable.AllRowsValidForSession(Rows);

        public MathTankCalibrationStage Stage
        {
            get => _stage;
            private set
            {
                if (SetProperty(ref _stage, value))
                {
                    OnPropertyChanged(nameof(ShowParameters));
                    OnPropertyChanged(nameof(ShowResults));
                }
            }
        }

        public TankCalibrationTab SelectedTab
        {
            get => _selectedTab;
            set
            {
                if (SetProperty(ref _selectedTab, value))
                {
                    OnPropertyChanged(nameof(IsTableTab));
                    OnPropertyChanged(nameof(IsChartTab));
                }
            }
        }

        /// <summary>
        /// Reads and writes are clamped to 0..2, so setting 5 stores 2 and a stored -1 reads back
        /// as 0. Only a real change raises notifications, including the four shape flags derived
        /// from the index.
        /// </summary>
        public int ShapeIndex
        {
            get => Math.Clamp(Preferences.Shape, 0, 2);
            set
            {
                int normalized = Math.Clamp(value, 0, 2);
                if (Preferences.Shape == normalized)
                {
                    return;
                }

                Preferences.Shape = normalized;
                OnPropertyChanged(nameof(ShapeIndex));
                OnPropertyChanged(nameof(IsRectangular));
                OnPropertyChanged(nameof(IsCylinder));
                OnPropertyChanged(nameof(IsFlatCylinder));
                OnPropertyChanged(nameof(IsTorispherical));
            }
        }

        public string WidthCm
        {
            get => Preferences.WidthCm;
            set => SetPreference(Preferences.WidthCm, value, v => Preferences.WidthCm = v);
        }

        public string LengthCm
        {
            get => Preferences.LengthCm;
            set => SetPreference(Preferences.LengthCm, value, v => Preferences.LengthCm = v);
        }

        public string HeightCm
        {
            get => Preferences.HeightCm;
            set => SetPreference(Preferences.HeightCm, value, v => Preferences.HeightCm = v);
        }

        public string OuterDiameterCm
        {
            get => Preferences.OuterDiameterCm;
            set => SetPreference(Preferences.OuterDiameterCm, value, v => Preferences.OuterDiameterCm = v);
        }

        public string SensorLengthCm
        {
            get => Preferences.SensorLengthCm;
            set => SetPreference(Preferences.SensorLengthCm, value, v => Preferences.SensorLengthCm = v);
        }

        public string DistanceToBottomCm
        {
            get => Preferences.DistanceToBottomCm;
            set => SetPreference(Preferences.DistanceToBottomCm, value, v => Preferences.DistanceToBottomCm = v);
        }

        public string WallThicknessCm
        {
            get => Preferences.WallThicknessCm;
            set => SetPreference(Preferences.WallThicknessCm, value, v => Preferences.WallThicknessCm = v);
        }

        public string TotalVolumeLiters
        {
            get => Preferences.TotalVolumeLiters;
            set => SetPreference(Preferences.TotalVolumeLiters, value, v => Preferences.TotalVolumeLiters = v);
        }

        public string RowCount
        {
            get => Preferences.RowCount;
            set => SetPreference(Preferences.RowCount, value, v => Preferences.RowCount = v);
        }

        /// <summary>
        /// Index 0 maps to 1023 and any other index to 4095. On read, only a stored 1023 gives 0;
        /// every other stored value, such as 4095 or 0, gives 1.
        /// </summary>
        public int MeasurementRangeIndex
        {
            get => Preferences.SensorMeasurementRange == 1023 ? 0 : 1;
            set
            {
                int normalized = value == 0 ? 1023 : 4095;
                if (Preferences.SensorMeasurementRange == normalized)
                {
                    return;
                }

                Preferences.SensorMeasurementRange = normalized;
                OnPropertyChanged(nameof(MeasurementRangeIndex));
            }
        }

        /// <summary>
        /// Null becomes empty and the comparison is ordinal, so assigning the same text again
        /// raises nothing. The property name comes in through CallerMemberName and is the name
        /// announced on change.
        /// </summary>
        private void SetPreference(
            string current,
            string value,
            Action<string> setter,
            [CallerMemberName] string? propertyName = null)
        {
            string normalized = value ?? string.Empty;
            if (!string.Equals(current, normalized, StringComparison.Ordinal))
            {
                setter(normalized);
                OnPropertyChanged(propertyName);
            }
        }

        /// <summary>
        /// Runs validation, calculation, file selection and saving in that order. Any early return
        /// leaves the stage and rows untouched. Each early return sets a status message, except
        /// when the user cancels the file dialog.
        /// </summary>
        private async Task GenerateAsync()
        {
            if (IsBusy || !TryBuildInput(out MathTankCalibrationInput input))
            {
                SetStatus("MathTankInvalidValue");
                return;
            }

            MathTankCalibrationResult result = MathTankCalibrationCalculator.Calculate(input);
            if (!result.IsSuccess)
            {
                SetStatus(result.ErrorKey);
                return;
            }

            string? filePath = _filePath;
            if (string.IsNullOrWhiteSpace(filePath))
            {
                filePath = await AppBus.RequestTankCalibrationNewFileAsync("mathematical-tank-calibration.csv");
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return;
                }
            }

            _filePath = filePath;
            ReplaceRows(result.Rows);
            // The stage still moves to Results when saving fails, so the new table is shown. The
            // status then keeps the save-failure message from WriteFileAsync instead of the
            // generated message.
            bool written = await WriteFileAsync();
            Stage = MathTankCalibrationStage.Results;
            if (written)
            {
                SetStatus("MathTankGenerated");
            }
            RefreshCommands();
        }

        /// <summary>
        /// Parses the inputs as numbers and builds the calculator input; the result says whether
        /// all required fields parsed. Length, sensor length, distance to bottom, wall thickness
        /// and row count are always required, plus width and height for a rectangular tank or outer
        /// diameter for a cylinder.
        /// </summary>
        private bool TryBuildInput(out MathTankCalibrationInput input)
        {
            input = new MathTankCalibrationInput();
            // The non-short-circuit & runs every parse, so all out variables are assigned even
            // after an earlier failure.
            bool ok = TryDouble(LengthCm, out double length)
                & TryDouble(SensorLengthCm, out double sensorLength)
                & TryDouble(DistanceToBottomCm, out double distanceToBottom)
                & TryDouble(WallThicknessCm, out double wallThickness)
                & int.TryParse(RowCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rowCount);
            if (IsRectangular)
            {
                ok &= TryDouble(WidthCm, out _) && TryDouble(HeightCm, out _);
            }
            else
            {
                ok &= TryDouble(OuterDiameterCm, out _);
            }

            // Total volume is optional: blank passes null to the calculator, while text that does
            // not parse fails the whole input at once.
            double? total = null;
            if (!string.IsNullOrWhiteSpace(TotalVolumeLiters))
            {
                if (!TryDouble(TotalVolumeLiters, out double parsedTotal))
                {
                    return false;
                }

                total = parsedTotal;
            }

            // Dimensions the current shape does not use may be blank and become 0 through
            // ParseOrZero. The shape is cast straight from the 0..2 index, so the index must match
            // TankShape's numeric values.
            input = new MathTankCalibrationInput
            {
                Shape = (TankShape)ShapeIndex,
                WidthCm = ParseOrZero(WidthCm),
                LengthCm = length,
                HeightCm = ParseOrZero(HeightCm),
                OuterDiameterCm = ParseOrZero(OuterDiameterCm),
                SensorLengthCm = sensorLength,
                DistanceToBottomCm = distanceToBottom,
                WallThicknessCm = wallThickness,
                SensorMeasurementRange = MeasurementRangeIndex == 0 ? 1023 : 4095,
                TotalVolumeLiters = total,
                RowCount = rowCount,
            };
            return ok;
        }

        /// <summary>
        /// In Results it returns to Parameters and keeps the rows and file path. In Parameters it
        /// leaves through the back action chosen in the constructor.
        /// </summary>
        private void Back()
        {
            if (Stage == MathTankCalibrationStage.Results)
            {
                Stage = MathTankCalibrationStage.Parameters;
            }
            else
            {
                _backFromParameters();
            }
        }

        /// <summary>
        /// Возвращает true, если Esc/Back обработан внутри пошагового расчета.
        /// </summary>
        public bool TryGoBack()
        {
            // Always reports the key as handled, because Back either changes the stage or hands
            // off to the back action itself.
            Back();
            return true;
        }

        /// <summary>
        /// Saves the CSV first and stops if that fails. Without a write target the pane then
        /// closes. With one, the user picks cancel, close only, or upload, and only a successful
        /// upload closes the pane.
        /// </summary>
        private async Task FinishAsync()
        {
            if (!CanFinish)
            {
                return;
            }

            // Результат расчета всегда остается файлом на ПК.
            if (!await WriteFileAsync())
            {
                return;
            }

            // Датчика нет — просто закрываем.
            if (_writeTarget == null)
            {
                _close();
                return;
            }

            // Даем выбрать догрузку в датчик или просто закрыть файл.
            TankCalibrationFinishChoice choice =
                await AppBus.RequestTankCalibrationFinishChoiceAsync(CanSaveToSensor);
            if (choice == TankCalibrationFinishChoice.Cancel)
            {
                return;
            }

            if (choice == TankCalibrationFinishChoice.CloseOnly)
            {
                _close();
                return;
            }

            // На случай, если лимит или подключение поменялись, пока открыт диалог.
            if (!CanSaveToSensor)
            {
                // This one status covers every reason CanSaveToSensor can be false, not only too
                // many rows.
                SetStatus("BleTankCalibrationTooManyRows");
                return;
            }

            // IsBusy stays true for the whole upload, which makes CanFinish false, and the finally
            // block clears it even if WriteAsync throws.
            IsBusy = true;
            BusyText = LanguageManager.GetString("BleTankTableSavingSegment");
            try
            {
                // The progress callback rewrites BusyText by formatting the same resource string
                // with the segment and total as arguments, such as segment 2 and total 5.
                TankTableWriteResult result = await _writeTarget.WriteAsync(
                    Rows,
                    (segment, total) => BusyText = string.Format(
                        CultureInfo.CurrentCulture,
                        LanguageManager.GetString("BleTankTableSavingSegment"),
                        segment,
                        total));
                SetStatus(result.StatusKey);
                if (result.IsSuccess)
                {
                    _close();
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void AddRow()
        {
            // A new row gets the next 1-based index and is hooked up before it is added, so its
            // later edits auto-save. It is also saved once right away.
            var row = new TdTankTableRow { Index = Rows.Count + 1 };
            AttachRow(row);
            Rows.Add(row);
            RefreshCommands();
            _ = QueueFileWriteAsync();
        }

        private void DeleteRow(TdTankTableRow? row)
        {
            if (row is null || !Rows.Remove(row))
            {
                return;
            }

            // Unhooks the removed row, then renumbers the rest from 1. Index changes do not
            // trigger saves, so one explicit save follows.
            row.PropertyChanged -= OnRowPropertyChanged;
            ReindexRows();
            RefreshCommands();
            _ = QueueFileWriteAsync();
        }

        /// <summary>
        /// Copies Level and Liters into fresh rows numbered from 1 instead of adding the source
        /// objects, after unhooking the old rows. It does not save; GenerateAsync writes the file
        /// right after calling it.
        /// </summary>
        private void ReplaceRows(IReadOnlyList<TdTankTableRow> rows)
        {
            _suppressRowWrites = true;
            foreach (TdTankTableRow row in Rows)
            {
                row.PropertyChanged -= OnRowPropertyChanged;
            }

            Rows.Clear();
            foreach (TdTankTableRow source in rows)
            {
                var row = new TdTankTableRow { Index = Rows.Count + 1, Level = source.Level, Liters = source.Liters };
                AttachRow(row);
                Rows.Add(row);
            }

            _suppressRowWrites = false;
            RefreshCommands();
        }

        private void AttachRow(TdTankTableRow row)
        {
            row.PropertyChanged += OnRowPropertyChanged;
        }

        private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only Level and Liters edits count as content changes. Index and other properties are
            // ignored, as is every change while ReplaceRows runs.
            if (!_suppressRowWrites && e.PropertyName is nameof(TdTankTableRow.Level) or nameof(TdTankTableRow.Liters))
            {
                RefreshCommands();
                _ = QueueFileWriteAsync();
            }
        }

        private void ReindexRows()
        {
            for (int i = 0; i < Rows.Count; i++)
            {
                Rows[i].Index = i + 1;
            }
        }

        /// <summary>
        /// Callers start this without awaiting after each change. If a write is running, the
        /// request only marks a pending write, and the running loop writes again. Each write
        /// serialises the current Rows, so one extra pass covers any number of requests made
        /// meanwhile.
        /// </summary>
        private async Task QueueFileWriteAsync()
        {
            if (_writeInFlight)
            {
                _writePending = true;
                return;
            }

            _writeInFlight = true;
            try
            {
                do
                {
                    _writePending = false;
                    await WriteFileAsync();
                }
                while (_writePending);
            }
            finally
            {
                _writeInFlight = false;
            }
        }

        /// <summary>
        /// Returns true without writing when no path is set, so callers treat "no file yet" as
        /// success. Any exception from writing becomes the save-failed status and a false result.
        /// </summary>
        private async Task<bool> WriteFileAsync()
        {
            if (string.IsNullOrWhiteSpace(_filePath))
            {
                return true;
            }

            try
            {
                await File.WriteAllTextAsync(_filePath, TdTankTable.ToSessionCsv(Rows), Encoding.UTF8);
                return true;
            }
            catch
            {
                SetStatus("TankCalibrationSaveFailed");
                return false;
            }
        }

        private void SetStatus(string key)
        {
            Status = LanguageManager.GetString(key);
        }

        /// <summary>
        /// Re-announces every value that depends on the rows, the busy state or the file path;
        /// called after each of those changes.
        /// </summary>
        private void RefreshCommands()
        {
            OnPropertyChanged(nameof(CanFinish));
            OnPropertyChanged(nameof(CanSaveToSensor));
            OnPropertyChanged(nameof(SensorLimitText));
            OnPropertyChanged(nameof(HasFile));
            OnPropertyChanged(nameof(FileName));
            OnPropertyChanged(nameof(FileFolder));
        }

        public void RefreshTexts()
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(SensorLimitText));
        }

        /// <summary>
        /// Trims, then tries the current culture and then the invariant one. With a comma-decimal
        /// culture such as ru-RU, both "12,5" and "12.5" give 12.5. Null or unparsable text gives
        /// false.
        /// </summary>
        private static bool TryDouble(string value, out double result)
            => double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out result)
               || double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);

        /// <summary>
        /// Gives 0 for blank or unparsable text, for the dimensions the current shape may leave
        /// empty.
        /// </summary>
        private static double ParseOrZero(string value) => TryDouble(value, out double result) ? result : 0;

        /// <summary>
        /// A second call returns at once. Detaches from AppBus and from every row, so the instance
        /// no longer reacts to language changes or row edits.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            AppBus.LanguageChanged -= RefreshTexts;
            foreach (TdTankTableRow row in Rows)
            {
                row.PropertyChanged -= OnRowPropertyChanged;
            }
        }
    }
}
