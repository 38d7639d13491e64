/*
 * Builds the chart view models for one black-box log segment. The constructor collects every
 * channel name found in the segment's entries, or uses a single "Level" channel when there are
 * none. It sorts the names by rank and gives each channel a cycling color and a starting
 * visibility. Any property change on a channel bumps SelectionVersion, so a chart bound to it can
 * redraw. The show/hide commands set every channel at once, and RefreshTexts re-raises the
 * localized texts so bindings fetch new LanguageManager strings.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class BlackBoxChartSegmentViewModel : ViewModelBase
{
    /// <summary>
    /// A channel's position in these arrays is its sort rank, so the first listed channel sorts
    /// first.
    /// </summary>
    private static readonly string[] PreferredWlnChannels = ["IO_25", "IO_9", "IO_270", "IO_273"];
    private static readonly string[] PreferredWialonChannels = ["IO_270", "IO_273", "IO_25", "IO_9"];
    private static readonly string[] ChannelColors =
    [
        "#126CF2", "#DE2A2B", "#1DA837", "#EB9118", "#874BB4", "#009688", "#5A5A5A",
    ];

    public BlackBoxChartSegmentViewModel(
        BlackBoxLogSegment segment,
        string axisLabelKey = "BleFieldLevel",
        bool channelsVisibleByDefault = true,
        bool requiresChannelSelection = false,
        bool wialonReportDefaults = false,
        bool wialonOrder = false)
    {
        Segment = segment;
        AxisLabelKey = axisLabelKey;
        RequiresChannelSelection = requiresChannelSelection;
        // The set is case-insensitive, so "Level" and "level" coming from different entries merge
        // into one channel.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in segment.Entries)
            foreach (var name in entry.Channels.Keys)
                names.Add(name);

        if (names.Count == 0)
            names.Add("Level");

        // Colors repeat after seven channels; for example, the eighth channel gets 7 % 7 = 0, the
        // first color again.
        var colorIndex = 0;
        foreach (var name in names
                     .OrderBy(name => ChannelSortRank(name, wialonOrder))
                     .ThenBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            // When wialonReportDefaults is set, only names starting with "Report:" start visible
            // and channelsVisibleByDefault is ignored.
            var channel = new BlackBoxChannelViewModel(
                name,
                ChannelColors[colorIndex++ % ChannelColors.Length],
                wialonReportDefaults
                    ? name.StartsWith("Report:", StringComparison.OrdinalIgnoreCase)
                    : channelsVisibleByDefault);
            // Any raised property change on the channel counts here, not only IsVisible.
            channel.PropertyChanged += (_, _) =>
            {
                SelectionVersion++;
                OnPropertyChanged(nameof(SelectionVersion));
            };
            Channels.Add(channel);
        }

        ShowAllCommand = new RelayCommand(() => SetChannels(true));
        HideAllCommand = new RelayCommand(() => SetChannels(false));
    }

    public BlackBoxLogSegment Segment { get; }

    public string AxisLabelKey { get; }
    public string AxisLabel => LanguageManager.GetString(AxisLabelKey);
    public ObservableCollection<BlackBoxChannelViewModel> Channels { get; } = [];
    public bool HasMultipleChannels => Channels.Count > 1;
    public bool RequiresChannelSelection { get; }
    /// <summary>
    /// The selection UI is offered when it is explicitly required or when there is more than one
    /// channel.
    /// </summary>
    public bool HasChannelSelection => RequiresChannelSelection || HasMultipleChannels;
    public int SelectionVersion { get; private set; }
    public ICommand ShowAllCommand { get; }
    public ICommand HideAllCommand { get; }

    public int Index => Segment.Index;
    public string Title => string.Format(LanguageManager.GetString("BleBlackBoxSegmentTitle"), Index);
    public string SpanText =>
        string.Format(
            CultureInfo.CurrentCulture,
            LanguageManager.GetString("BleBlackBoxSegmentSpan"),
            Segment.Start.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            Segment.End.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            Segment.Count);

    private string _comparisonText = string.Empty;
    public string ComparisonText
    {
        get => _comparisonText;
        set
        {
            // HasComparison is recomputed only when the text actually changes, and whitespace-only
            // text counts as no comparison.
            if (SetProperty(ref _comparisonText, value))
                HasComparison = !string.IsNullOrWhiteSpace(value);
        }
    }

    private bool _hasComparison;
    public bool HasComparison
    {
        get => _hasComparison;
        private set => SetProperty(ref _hasComparison, value);
    }

    private void SetChannels(bool visible)
    {
        foreach (var channel in Channels)
            channel.IsVisible = visible;
    }

    /// <summary>
    /// Ranks are -100 for "Report:" names, 0–3 for the preferred list, 100 for names containing
    /// "fuel" and 200 otherwise; the caller breaks ties alphabetically. For example, without
    /// wialonOrder "IO_9" gets 1, "Fuel tank" gets 100 and "Lux" gets 200.
    /// </summary>
    private static int ChannelSortRank(string name, bool wialonOrder)
    {
        if (name.StartsWith("Report:", StringComparison.OrdinalIgnoreCase))
            return -100;
        var preferred = wialonOrder ? PreferredWialonChannels : PreferredWlnChannels;
        var index = Array.FindIndex(preferred, channel => string.Equals(channel, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) return index;
        return name.Contains("fuel", StringComparison.OrdinalIgnoreCase) ? 100 : 200;
    }

    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(SpanText));
        OnPropertyChanged(nameof(AxisLabel));
    }
}

public sealed class BlackBoxChannelViewModel : ViewModelBase
{
    public BlackBoxChannelViewModel(string name, string colorHex, bool isVisible = true)
    {
        Name = name;
        ColorHex = colorHex;
        // This constructor argument overrides the field's default of true.
        _isVisible = isVisible;
    }

    public string Name { get; }
    public string ColorHex { get; }

    private bool _isVisible = true;
    public bool IsVisible { get => _isVisible; set => SetProperty(ref _isVisible, value); }

    public string Label => GetLabel(Name);

    /// <summary>
    /// Report names get a localized prefix plus any text from the em dash onward. For example,
    /// "Report: Speed — km/h" becomes the localized speed text, a space, and "— km/h".
    /// </summary>
    public static string GetLabel(string name)
    {
        if (name.StartsWith("Report: Fuel level", StringComparison.OrdinalIgnoreCase))
            return LanguageManager.GetString("WialonReportFuelLevel") +
                   (name.IndexOf('—') is >= 0 and var dash ? " " + name[dash..].Trim() : string.Empty);

        if (name.StartsWith("Report: Speed", StringComparison.OrdinalIgnoreCase))
            return LanguageManager.GetString("WialonReportSpeed") +
                   (name.IndexOf('—') is >= 0 and var dash ? " " + name[dash..].Trim() : string.Empty);

        if (name.StartsWith("Report: Temperature", StringComparison.OrdinalIgnoreCase))
            return LanguageManager.GetString("WialonReportTemperature") +
                   (name.IndexOf('—') is >= 0 and var dash ? " " + name[dash..].Trim() : string.Empty);

        // These are exact, case-sensitive matches, unlike the prefix checks above; any unmatched
        // name is shown unchanged.
        return name switch
        {
            "Level" => LanguageManager.GetString("BleFieldLevel"),
            "Temperature" => LanguageManager.GetString("BleFieldTemperature"),
            "Pressure" => LanguageManager.GetString("BleFieldPressure"),
            "Lux" => LanguageManager.GetString("BleShortLuminosity"),
            "Humidity" => LanguageManager.GetString("BleFieldHumidity"),
            "Hall" => LanguageManager.GetString("BleShortHall"),
            "DIN 1" => LanguageManager.GetString("BleThInputOne"),
            "DIN 2" => LanguageManager.GetString("BleThInputTwo"),
            _ => name,
        };
    }
}
