/*
 * Loads a black-box log from a local file or a URL, parses it through BlackBoxAnalysisData and
 * turns it into chart segment view models. The parsed entries are kept sorted by timestamp, so an
 * imported tank table can be applied later and the segments rebuilt without reading the log again.
 * Each rebuild bumps ResetZoomToken and raises ResetZoomRequested. Opening a new log drops any
 * applied tank table. The compare and zoom-range commands switch each other off.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels
{
    public sealed class OfflineBlackBoxViewModel : ViewModelBase, ILocalizedPane
    {
        private readonly Action _back;
        private string _status = string.Empty;
        private bool _isBusy;
        private bool _compareMode;
        private bool _zoomRangeMode;
        private bool _isAnalyzeFullscreen;
        private bool _isWlnFile;
        /// <summary>
        /// Entries from the last successful parse, sorted by timestamp. They are the source for
        /// every rebuild, with or without a tank table.
        /// </summary>
        private IReadOnlyList<BlackBoxLogEntry> _loadedEntries = Array.Empty<BlackBoxLogEntry>();
        /// <summary>
        /// Null when no tank table is applied; segments then get the level legend instead of
        /// litres/gallons.
        /// </summary>
        private IReadOnlyList<TdTankTableRow>? _tankTableRows;
        private int _resetZoomToken;
        /// <summary>
        /// Copied from each parse result and passed to BuildSegments on every rebuild.
        /// </summary>
        private bool _shouldSegmentAtGaps = true;
        private bool _showFillings = true;
        private bool _showDrains = true;
        /// <summary>
        /// Present only for a Wialon analysis. It switches segments to Wialon report defaults and
        /// order, and supplies WialonEvents and WialonSensors.
        /// </summary>
        private BlackBoxAnalysisData.WialonAnalysis? _wialon;

        public ObservableCollection<BlackBoxChartSegmentViewModel> Segments { get; } = new();

        public OfflineBlackBoxViewModel(Action back)
        {
            _back = back;
            BackCommand = new RelayCommand(back);
            OpenFileCommand = new AsyncRelayCommand(OpenFileAsync);
            ApplyTankTableCommand = new AsyncRelayCommand(ApplyTankTableAsync);
            // Signals a zoom reset twice over: through the changed ResetZoomToken value and
            // through ResetZoomRequested.
            ResetZoomCommand = new RelayCommand(() =>
            {
                ResetZoomToken++;
                ResetZoomRequested?.Invoke();
            });
            // Turning zoom-range mode on switches compare mode off, and CompareCommand does the
            // reverse, so through these commands at most one mode is on. Turning a mode off leaves
            // the other alone.
            SelectZoomRangeCommand = new RelayCommand(() =>
            {
                ZoomRangeMode = !ZoomRangeMode;
                if (ZoomRangeMode)
                {
                    CompareMode = false;
                }
            });
            CompareCommand = new RelayCommand(() =>
            {
                CompareMode = !CompareMode;
                if (CompareMode)
                {
                    ZoomRangeMode = false;
                }
            });
            ToggleAnalyzeFullscreenCommand = new RelayCommand(() => IsAnalyzeFullscreen = !IsAnalyzeFullscreen);
            SetStatus("BleBlackBoxReady");
        }

        public ICommand BackCommand { get; }

        public ICommand OpenFileCommand { get; }

        public ICommand ApplyTankTableCommand { get; }

        public ICommand ResetZoomCommand { get; }

        public ICommand SelectZoomRangeCommand { get; }

        public ICommand CompareCommand { get; }

        public ICommand ToggleAnalyzeFullscreenCommand { get; }

        public event Action? ResetZoomRequested;

        public string Title => LanguageManager.GetString("OfflineBlackBoxTitle");

        public string Status
        {
            get => _status;
            private set => SetProperty(ref _status, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    RefreshCanRun();
                }
            }
        }

        public bool HasSegments => Segments.Count > 0;

        public bool CanOpenFile => !IsBusy;

        public bool CanUseGraph => HasSegments;

        /// <summary>
        /// Needs a loaded log, because applying a table only rebuilds the entries already loaded.
        /// </summary>
        public bool CanApplyTankTable => !IsBusy && _loadedEntries.Count > 0;

        public bool IsTankTableApplied => _tankTableRows != null;

        public bool CompareMode
        {
            get => _compareMode;
            private set => SetProperty(ref _compareMode, value);
        }

        public bool ZoomRangeMode
        {
            get => _zoomRangeMode;
            private set => SetProperty(ref _zoomRangeMode, value);
        }

        public bool IsAnalyzeFullscreen
        {
            get => _isAnalyzeFullscreen;
            private set => SetProperty(ref _isAnalyzeFullscreen, value);
        }

        public int ResetZoomToken
        {
            get => _resetZoomToken;
            private set => SetProperty(ref _resetZoomToken, value);
        }

        public bool IsWialonAnalysis => _wialon is not null;

        public IReadOnlyList<BlackBoxAnalysisData.WialonEvent> WialonEvents => _wialon?.Events ?? Array.Empty<BlackBoxAnalysisData.WialonEvent>();

        public IReadOnlyList<BlackBoxAnalysisData.WialonSensor> WialonSensors => _wialon?.Sensors ?? Array.Empty<BlackBoxAnalysisData.WialonSensor>();

        public bool ShowFillings
        {
            get => _showFillings;
            set => SetProperty(ref _showFillings, value);
        }

        public bool ShowDrains
        {
            get => _showDrains;
            set => SetProperty(ref _showDrains, value);
        }

        /// <summary>
        /// A cancelled dialog returns with no status change. A parse failure keeps the previous
        /// segments and shows the parser's error key. Any read or parse exception shows the generic
        /// invalid-file status.
        /// </summary>
        private async Task OpenFileAsync()
        {
            string? path = await AppBus.RequestBlackBoxOpenFileAsync();
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            IsBusy = true;
            try
            {
                string text = await File.ReadAllTextAsync(path, Encoding.UTF8);
                if (!BlackBoxAnalysisData.TryParse(text, Path.GetExtension(path), out BlackBoxAnalysisData.ParseResult parsed, out string errorKey))
                {
                    SetStatus(errorKey);
                    return;
                }

                // The previous tank table is dropped before the new entries are shown, so segments
                // use raw levels until a table is applied again.
                _tankTableRows = null;
                OnPropertyChanged(nameof(IsTankTableApplied));
                SetEntries(parsed);
                SetStatus("BleBlackBoxLoaded");
            }
            catch
            {
                SetStatus("BleBlackBoxInvalidFile");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Rejects a CSV that fails to parse or has no usable rows; an empty error key falls back
        /// to the generic import-invalid message. On success the segments are rebuilt from the
        /// already loaded entries. Unlike opening a log, this does not set IsBusy.
        /// </summary>
        private async Task ApplyTankTableAsync()
        {
            string? path = await AppBus.RequestTankTableImportFileAsync();
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                string text = await File.ReadAllTextAsync(path, Encoding.UTF8);
                if (!TdTankTable.TryParseSessionCsv(text, out IReadOnlyList<TdTankTableRow> rows, out string errorKey) || !TdTankTable.HasUsableRows(rows))
                {
                    SetStatus(errorKey.Length == 0 ? "BleTankTableImportInvalid" : errorKey);
                    return;
                }

                _tankTableRows = rows;
                OnPropertyChanged(nameof(IsTankTableApplied));
                LoadEntries();
                SetStatus("BleBlackBoxTankTableApplied");
            }
            catch
            {
                SetStatus("BleTankTableImportInvalid");
            }
        }

        /// <summary>
        /// Downloads the log as text, using a client created and disposed within the call, and
        /// always parses it as CSV whatever the URL looks like. It otherwise follows the same steps
        /// and statuses as OpenFileAsync, including dropping any applied tank table. HTTP errors
        /// end in the invalid-file status.
        /// </summary>
        public async Task LoadFromUrlAsync(Uri url)
        {
            IsBusy = true;
            try
            {
                using HttpClient client = new();
                string text = await client.GetStringAsync(url);
                if (!BlackBoxAnalysisData.TryParse(text, ".csv", out BlackBoxAnalysisData.ParseResult parsed, out string errorKey))
                {
                    SetStatus(errorKey);
                    return;
                }

                _tankTableRows = null;
                OnPropertyChanged(nameof(IsTankTableApplied));
                SetEntries(parsed);
                SetStatus("BleBlackBoxLoaded");
            }
            catch
            {
                SetStatus("BleBlackBoxInvalidFile");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Stores the parse flags and Wialon data before calling LoadEntries, because LoadEntries
        /// reads them while building the segment view models.
        /// </summary>
        private void SetEntries(BlackBoxAnalysisData.ParseResult parsed)
        {
            _shouldSegmentAtGaps = parsed.ShouldSegmentAtGaps;
            _isWlnFile = parsed.IsWlnFile;
            _wialon = parsed.Wialon;
            OnPropertyChanged(nameof(IsWialonAnalysis));
            OnPropertyChanged(nameof(WialonEvents));
            OnPropertyChanged(nameof(WialonSensors));
            _loadedEntries = parsed.Entries.OrderBy(entry => entry.Timestamp).ToList();
            LoadEntries();
        }

        /// <summary>
        /// Rebuilds every segment from scratch. The tank table, if any, is applied to the loaded
        /// entries, the result is split into segments, and the primary axis legend switches to
        /// litres/gallons when a table is applied. Afterwards it refreshes HasSegments and the
        /// enabling flags and requests a zoom reset, since old zoom ranges belonged to the replaced
        /// segments.
        /// </summary>
        private void LoadEntries()
        {
            Segments.Clear();
            IReadOnlyList<BlackBoxLogEntry> displayEntries = BlackBoxAnalysisData.ApplyTankTable(_loadedEntries, _tankTableRows);
            string primaryAxisLegendKey = IsTankTableApplied ? "BleFieldLitersGallons" : "BleFieldLevel";
            foreach (BlackBoxLogSegment segment in BlackBoxAnalysisData.BuildSegments(displayEntries, _shouldSegmentAtGaps))
            {
                // Wln files start with no channel shown and ask for a selection; a Wialon analysis
                // asks too, shows only its report channels and orders them the Wialon way.
                Segments.Add(new BlackBoxChartSegmentViewModel(
                    segment,
                    primaryAxisLegendKey,
                    channelsVisibleByDefault: !_isWlnFile,
                    requiresChannelSelection: _isWlnFile || IsWialonAnalysis,
                    wialonReportDefaults: IsWialonAnalysis,
                    wialonOrder: IsWialonAnalysis));
            }

            OnPropertyChanged(nameof(HasSegments));
            RefreshCanRun();
            ResetZoomToken++;
            ResetZoomRequested?.Invoke();
        }

        private void SetStatus(string key)
        {
            Status = LanguageManager.GetString(key);
        }

        /// <summary>
        /// Re-announces the enabling flags that depend on the busy state, the loaded entries and
        /// the segments.
        /// </summary>
        private void RefreshCanRun()
        {
            OnPropertyChanged(nameof(CanOpenFile));
            OnPropertyChanged(nameof(CanApplyTankTable));
            OnPropertyChanged(nameof(CanUseGraph));
        }

        /// <summary>
        /// Passes a language change on to the segments, which hold their own localized texts.
        /// </summary>
        public void RefreshTexts()
        {
            OnPropertyChanged(nameof(Title));
            foreach (BlackBoxChartSegmentViewModel segment in Segments)
            {
                segment.RefreshTexts();
            }
        }
    }
}
