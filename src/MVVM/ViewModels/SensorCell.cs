/*
 * Holds one sensor's values as bindable text and two on/off flags. Each field marked
 * [ObservableProperty] gets a generated public property, with the underscore dropped and the first
 * letter capitalized (_additionalAddr becomes AdditionalAddr), which raises change notifications
 * when set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValraDor.MVVM.ViewModels
{
    public partial class SensorCell : ObservableObject
    {
        /// <summary>
        /// Every string field starts empty rather than null, so bindings show blank text until a
        /// value is assigned.
        /// </summary>
        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private string _fw = string.Empty;

        [ObservableProperty]
        private string _addr = string.Empty;

        [ObservableProperty]
        private string _additionalAddr = string.Empty;

        [ObservableProperty]
        private string _last = string.Empty;

        [ObservableProperty]
        private string _rssi = string.Empty;

        [ObservableProperty]
        private string _battery = string.Empty;

        [ObservableProperty]
        private string _level = string.Empty;

        [ObservableProperty]
        private string _temp = string.Empty;

        [ObservableProperty]
        private string _cnt = string.Empty;

        [ObservableProperty]
        private string _filtration = string.Empty;

        [ObservableProperty]
        private string _range = string.Empty;

        [ObservableProperty]
        private string _convertation = string.Empty;

        [ObservableProperty]
        private string _mac = string.Empty;

        /// <summary>
        /// Both flags start false by default.
        /// </summary>
        [ObservableProperty]
        private bool _thermalCompensation;

        [ObservableProperty]
        private bool _additionalInfo;
    }
}
