/*
 * Reads and writes the application's settings file in the diagnostics folder through
 * SettingsManager, moving values between the loaded Settings object and the static stores
 * ApplicationSettingsState and GlobalData. Load also seeds the saved command and telemetry lists
 * on TerminalViewModel and TelemetryViewModel. Load has three outcomes: no file gives first-run
 * defaults, a readable file is mapped field by field with fallbacks for blank or out-of-range
 * values, and a failing read backs the file up and resets the mode and both lists. Save builds a
 * Settings snapshot from the same stores, and a failure to write is recorded rather than thrown.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.Modules
{
    public static class Persistence
    {
        /// <summary>
        /// Changing this name leaves existing files unread, so Load takes the first-run branch.
        /// </summary>
        private const string SettingsFileName = "SettingsV3.xml";

        /// <summary>
        /// CreateDirectory has no effect when the folder already exists, so every call can repeat
        /// it; callers always get a path that exists.
        /// </summary>
        public static string GetFolderPath()
        {
            var folderPath = DiagnosticPaths.GetFolderPath();
            Directory.CreateDirectory(folderPath);
            return folderPath;
        }

        /// <summary>
        /// Has the side effect of creating the folder through GetFolderPath.
        /// </summary>
        public static string GetFilePath()
        {
            return Path.Combine(GetFolderPath(), SettingsFileName);
        }

        public static void Load()
        {
            var filePath = GetFilePath();
            // First run: only language, mode and the two lists are set here, and every other
            // stored value keeps its initial value; this branch uses "configurator" mode, while a
            // bad file in the catch uses "technician".
            if (!File.Exists(filePath))
            {
                ApplicationSettingsState.LanguageIndex = LanguageManager.GetSystemLanguageIndex();
                ApplicationSettingsState.Mode = "configurator";
                TerminalViewModel.OldCommandElements = new ObservableCollection<CommandElement>();
                TelemetryViewModel.OldTelemetryElements = new ObservableCollection<TelemetryElement>();
                return;
            }

            // Assignments run in order, so if a later step throws, the values assigned before it
            // stay applied when the catch runs.
            try
            {
                var manager = new SettingsManager();
                var loaded = manager.LoadSettings(filePath);

                ApplicationSettingsState.AutoScroll = loaded.Autoscroll;
                ApplicationSettingsState.SendCrc = loaded.SendCRC;
                ApplicationSettingsState.CheckCrc = loaded.CheckCRC;
                ApplicationSettingsState.CheckTime = loaded.CheckTime;
                ApplicationSettingsState.ParseAnswers = loaded.Parse;
                GlobalData.Baundrate = loaded.Baundrate;
                GlobalData.Baudrateindex = loaded.Baudrateindex;
                GlobalData._Parity = loaded.Parity;
                GlobalData.Databits = loaded.Databits;
                GlobalData._StopBits = loaded._StopBits;
                GlobalData.format = loaded.format;
                // Null strings from the file become empty, so later code reading these fields
                // never sees null.
                GlobalData.LastPort = loaded.lastport ?? string.Empty;
                // A blank stored host keeps the current value instead of overwriting it.
                ApplicationSettingsState.RcsHost = string.IsNullOrWhiteSpace(loaded.RcsHost) ? ApplicationSettingsState.RcsHost : loaded.RcsHost;
                int savedRcsPort = loaded.RcsPort;
                // Only a valid TCP/UDP port range is accepted: a stored 0 or 70000 keeps the
                // current port, while 5000 replaces it.
                ApplicationSettingsState.RcsPort = savedRcsPort is >= 1 and <= 65535 ? loaded.RcsPort : ApplicationSettingsState.RcsPort;
                GlobalData.WialonHost = loaded.WialonHost ?? string.Empty;
                GlobalData.WialonLoginName = loaded.WialonLoginName ?? string.Empty;
                GlobalData.WialonTokenProtected = loaded.WialonTokenProtected ?? string.Empty;
                GlobalData.WialonTokenAccessType = loaded.WialonTokenAccessType;
                // Blank entries are dropped and duplicates are removed ignoring case, keeping the
                // first occurrence; for example "hostA", "HOSTA", " " becomes just "hostA". A
                // missing list becomes empty.
                GlobalData.WialonSuccessfulHosts = (loaded.WialonSuccessfulHosts ?? [])
                    .Where(host => !string.IsNullOrWhiteSpace(host))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // A blank stored host falls back to a fixed default address.
                GlobalData.AxentaHost = string.IsNullOrWhiteSpace(loaded.AxentaHost)
                    ? "https://axenta.cloud/"
                    : loaded.AxentaHost;
                GlobalData.AxentaLoginName = loaded.AxentaLoginName ?? string.Empty;
                GlobalData.AxentaTokenProtected = loaded.AxentaTokenProtected ?? string.Empty;
                GlobalData.AxentaTokenHost = loaded.AxentaTokenHost ?? string.Empty;
                GlobalData.AxentaSuccessfulHosts = (loaded.AxentaSuccessfulHosts ?? [])
                    .Where(host => !string.IsNullOrWhiteSpace(host))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                GlobalData.UpdateBaseUrl = string.IsNullOrWhiteSpace(loaded.UpdateBaseUrl) ? GlobalData.UpdateBaseUrl : loaded.UpdateBaseUrl;
                GlobalData.TdFirmwareBaseUrl = string.IsNullOrWhiteSpace(loaded.TdFirmwareBaseUrl) ? GlobalData.TdFirmwareBaseUrl : loaded.TdFirmwareBaseUrl;
                // The culture code is preferred; without it the numeric index is clamped to the
                // supported range, so with three cultures a stored 7 becomes 2 and -1 becomes 0.
                ApplicationSettingsState.LanguageIndex = string.IsNullOrWhiteSpace(loaded.LanguageCode)
                    ? Math.Clamp(loaded.SelectedLanguage, 0, LanguageManager.SupportedCultureCodes.Length - 1)
                    : LanguageManager.GetLanguageIndex(loaded.LanguageCode);
                GlobalData.CurrentView = string.IsNullOrWhiteSpace(loaded.Window) ? "_TerminalView" : loaded.Window;
                // A stored mode is passed through AppMode.Normalize; a blank one means
                // "technician".
                ApplicationSettingsState.Mode = string.IsNullOrWhiteSpace(loaded.Mode)
                    ? "technician"
                    : AppMode.Normalize(loaded.Mode);
                ApplicationSettingsState.RequireBleSensorPassword = loaded.RequireBleSensorPassword;
                // Missing calibration sections are replaced with new default objects, so these
                // fields are never left null.
                GlobalData.MathTankCalibration = loaded.MathTankCalibration ?? new MathTankCalibrationPreferences();
                GlobalData.ThreeDimensionalTankCalibration = loaded.ThreeDimensionalTankCalibration
                    ?? new ThreeDimensionalTankCalibrationPreferences();

                // A missing list becomes an empty collection, so the view models can always
                // enumerate the saved elements.
                TerminalViewModel.OldCommandElements = loaded.CommandElements ?? new ObservableCollection<CommandElement>();
                TelemetryViewModel.OldTelemetryElements = loaded.TelemetryElements ?? new ObservableCollection<TelemetryElement>();
            }
            catch (Exception exception)
            {
                // Keeps a copy of the bad file before it can be overwritten by a later Save, then
                // resets the mode and both lists and shows a localized warning.
                BackupUnreadableSettings(filePath, exception);
                ApplicationSettingsState.Mode = "technician";
                TerminalViewModel.OldCommandElements = new ObservableCollection<CommandElement>();
                TelemetryViewModel.OldTelemetryElements = new ObservableCollection<TelemetryElement>();
                AppBus.RaiseError(LanguageManager.GetString("SettingsRecoveryWarning"));
            }
        }

        /// <summary>
        /// Copies the stores into a Settings object field by field; the index and its culture code
        /// are both written, and Load prefers the code when it reads them back.
        /// </summary>
        public static void Save(System.Collections.Generic.IEnumerable<CommandElement> commandElements,
                                System.Collections.Generic.IEnumerable<TelemetryElement> telemetryElements)
        {
            // The host lists are copied with ToList, and the element sequences are copied into new
            // collections, so the object being written is separate from the live lists.
            var settings = new Settings
            {
                Autoscroll = ApplicationSettingsState.AutoScroll,
                SendCRC = ApplicationSettingsState.SendCrc,
                CheckCRC = ApplicationSettingsState.CheckCrc,
                CheckTime = ApplicationSettingsState.CheckTime,
                Parse = ApplicationSettingsState.ParseAnswers,
                Baundrate = GlobalData.Baundrate,
                Baudrateindex = GlobalData.Baudrateindex,
                Parity = GlobalData._Parity,
                Databits = GlobalData.Databits,
                _StopBits = GlobalData._StopBits,
                format = GlobalData.format,
                SelectedLanguage = ApplicationSettingsState.LanguageIndex,
                LanguageCode = LanguageManager.GetCultureCode(ApplicationSettingsState.LanguageIndex),
                lastport = GlobalData.LastPort,
                RcsHost = ApplicationSettingsState.RcsHost,
                RcsPort = ApplicationSettingsState.RcsPort,
                WialonHost = GlobalData.WialonHost,
                WialonLoginName = GlobalData.WialonLoginName,
                WialonTokenProtected = GlobalData.WialonTokenProtected,
                WialonTokenAccessType = GlobalData.WialonTokenAccessType,
                WialonSuccessfulHosts = GlobalData.WialonSuccessfulHosts.ToList(),
                AxentaHost = GlobalData.AxentaHost,
                AxentaLoginName = GlobalData.AxentaLoginName,
                AxentaTokenProtected = GlobalData.AxentaTokenProtected,
                AxentaTokenHost = GlobalData.AxentaTokenHost,
                AxentaSuccessfulHosts = GlobalData.AxentaSuccessfulHosts.ToList(),
                UpdateBaseUrl = GlobalData.UpdateBaseUrl,
                TdFirmwareBaseUrl = GlobalData.TdFirmwareBaseUrl,
                Window = GlobalData.CurrentView,
                Mode = ApplicationSettingsState.Mode,
                RequireBleSensorPassword = ApplicationSettingsState.RequireBleSensorPassword,
                MathTankCalibration = GlobalData.MathTankCalibration,
                ThreeDimensionalTankCalibration = GlobalData.ThreeDimensionalTankCalibration,
                CommandElements = new ObservableCollection<CommandElement>(commandElements),
                TelemetryElements = new ObservableCollection<TelemetryElement>(telemetryElements)
            };

            // Errors are recorded in diagnostics and not rethrown, so callers get no signal that
            // the save failed.
            try
            {
                var manager = new SettingsManager();
                manager.SaveSettings(settings, GetFilePath());
            }
            catch (Exception exception)
            {
                ApplicationDiagnostics.Record("Settings", "Could not save settings.", exception);
            }
        }

        /// <summary>
        /// Backs up the file only if it still exists. A failed backup is recorded on its own, and
        /// the original read error is always recorded after it.
        /// </summary>
        private static void BackupUnreadableSettings(string filePath, Exception exception)
        {
            try
            {
                if (File.Exists(filePath))
                    new SettingsManager().BackupUnreadableSettings(filePath);
            }
            catch (Exception backupException)
            {
                ApplicationDiagnostics.Record("Settings", "Could not back up unreadable settings.", backupException);
            }

            ApplicationDiagnostics.Record("Settings", "Unreadable settings were replaced with defaults.", exception);
        }
    }
}
