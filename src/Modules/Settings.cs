/*
 * Holds user preferences that SettingsManager writes and reads as XML; each public read-write
 * property becomes an element of the same name, so renaming one makes its stored value load as the
 * default.
 */
using ValraDor.MVVM.ViewModels;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Xml.Serialization;

namespace ValraDor.Modules;

public class Settings
{
    public bool Autoscroll { get; set; }
    public bool SendCRC { get; set; }
    public int Baundrate { get; set; }
    public int Baudrateindex { get; set; }

    public bool CheckCRC { get; set; }
    public bool CheckTime { get; set; }
    public bool Parse { get; set; }
    /// <summary>
    /// Serial-port framing values; XmlSerializer stores these enums by member name.
    /// </summary>
    public Parity Parity { get; set; }
    public int Databits { get; set; }
    public StopBits _StopBits { get; set; }
    public int format { get; set; }
    public int SelectedLanguage { get; set; }
    public string LanguageCode { get; set; } = string.Empty;

    public string lastport { get; set; } = string.Empty;
    /// <summary>
    /// Initializers act as defaults: XmlSerializer builds the object with the parameterless
    /// constructor first, so any element missing from an older file keeps the value set here.
    /// </summary>
    public string RcsHost { get; set; } = "rcs.navtelecom.ru";
    public int RcsPort { get; set; } = 8100;
    public string WialonHost { get; set; } = string.Empty;
    public string WialonLoginName { get; set; } = string.Empty;
    public string WialonTokenProtected { get; set; } = string.Empty;
    public int WialonTokenAccessType { get; set; }
    public List<string> WialonSuccessfulHosts { get; set; } = new();
    public string AxentaHost { get; set; } = "https://axenta.cloud/";
    public string AxentaLoginName { get; set; } = string.Empty;
    public string AxentaTokenProtected { get; set; } = string.Empty;
    public string AxentaTokenHost { get; set; } = string.Empty;
    public List<string> AxentaSuccessfulHosts { get; set; } = new();
    /// <summary>
    /// These defaults are read from other classes when each Settings is constructed, not when the
    /// file is written.
    /// </summary>
    public string UpdateBaseUrl { get; set; } = AppUpdateService.UpdateBaseUrl;
    public string TdFirmwareBaseUrl { get; set; } = BleFirmwareCatalog.TdPackageBaseUrl;
    public string Window { get; set; } = "_TerminalView";
    public string Mode { get; set; } = string.Empty;
    public bool RequireBleSensorPassword { get; set; } = true;
    public MathTankCalibrationPreferences MathTankCalibration { get; set; } = new();
    public ThreeDimensionalTankCalibrationPreferences ThreeDimensionalTankCalibration { get; set; } = new();
    /// <summary>
    /// Collections start empty and non-null, so code can add to them even before any file is
    /// loaded.
    /// </summary>
    public ObservableCollection<CommandElement> CommandElements { get; set; } = new ObservableCollection<CommandElement>();
    public ObservableCollection<TelemetryElement> TelemetryElements { get; set; } = new();
}
