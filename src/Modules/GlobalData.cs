using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace ValraDor.Modules;

/// <summary>
/// One captured frame with its send flag and elapsed time, passed through the shared queue.
/// </summary>
public class ComData
{
    public byte[] Bytes { get; set; } = [];
    public bool sent { get; set; }
    public TimeSpan Elapsed { get; set; }
}
/// <summary>
/// Process-wide session state shared by every view; all members are static and last only for the
/// application's lifetime.
/// </summary>
public static class GlobalData
{
    public static bool _CheckCRC { get; set; }
    public static bool _CheckTime { get; set; }
    public static bool _SendCRC { get; set; }
    public static bool _parse { get; set; }
    //Полученные данные
    public static ConcurrentQueue<ComData> GlobalComData { get; } = new();
    /// <summary>
    /// The count starts at zero, so waiters block until the first frame is enqueued; each Release
    /// matches exactly one queued frame.
    /// </summary>
    public static SemaphoreSlim DataAvailableSignal { get; } = new(0);

    /// <summary>
    /// Index 3 in the baud rate list is expected to correspond to the 19200 default below; changing
    /// one alone makes them disagree.
    /// </summary>
    public static int Baudrateindex { get; set; } = 3;
    public static int Baundrate { get; set; } = 19200;
    public static Parity _Parity { get; set; } = Parity.None;
    public static int Databits { get; set; } = 8;
    public static StopBits _StopBits { get; set; } = StopBits.One;
    public static int format { get; set; }
    public static bool _autoScroll { get; set; } = true;
    public static int LanguageIndex { get; set; }

    // ===== Transport =====

    /// <summary>Last COM port the user successfully opened; reused for the "auto port" request.</summary>
    public static string LastPort { get; set; } = "";
    public static TransportKind Transport { get; set; } = TransportKind.Com;
    public static string IpHost { get; set; } = "192.168.0.7";
    public static int IpPort { get; set; } = 32768;
    public static string RcsHost { get; set; } = "rcs.navtelecom.ru";
    public static int RcsPort { get; set; } = 8100;
    public static string WialonHost { get; set; } = "";
    public static string WialonLoginName { get; set; } = "";
    public static string WialonTokenProtected { get; set; } = "";
    public static int WialonTokenAccessType { get; set; }
    /// <summary>
    /// Hosts that connected successfully, kept as a list that is never persisted here.
    /// </summary>
    public static List<string> WialonSuccessfulHosts { get; set; } = new();

    /// <summary>Axenta API URL, login and protected token. The password is never stored.</summary>
    public static string AxentaHost { get; set; } = "https://axenta.cloud/";
    public static string AxentaLoginName { get; set; } = "";
    public static string AxentaTokenProtected { get; set; } = "";
    /// <summary>Server the Axenta token was issued for.</summary>
    public static string AxentaTokenHost { get; set; } = "";
    public static List<string> AxentaSuccessfulHosts { get; set; } = new();
    /// <summary>Folders of the update server and of the TD firmware catalog (each ends with '/').</summary>
    public static string UpdateBaseUrl { get; set; } = AppUpdateService.UpdateBaseUrl;
    public static string TdFirmwareBaseUrl { get; set; } = BleFirmwareCatalog.TdPackageBaseUrl;

    /// <summary>RCS session id of the active connection.</summary>
    public static string RcsSessionId { get; set; } = "";
    /// <summary>Backend status keys are retranslated in the language selected at the moment of display.</summary>
    public static string RcsStatusKey { get; set; } = "RcsStatusDisconnected";
    public static string RcsStatusArgument { get; set; } = "";
    /// <summary>
    /// These initial texts are resolved once when the class loads, in whatever culture is active
    /// then; the Format methods re-read the key for the current language.
    /// </summary>
    public static string RcsStatus { get; set; } = LanguageManager.GetString(RcsStatusKey);
    public static RcsTrackerInfo? RcsTrackerIdentity { get; set; }
    public static string RcsTrackerStatusKey { get; set; } = "RcsTrackerWaiting";
    public static string RcsTrackerStatus { get; set; } = LanguageManager.GetString(RcsTrackerStatusKey);
    public static bool RcsTrackerConnected { get; set; }
    /// <summary>True when the RCS transport is usable.</summary>
    public static bool RcsReady { get; set; }

    public static string FormatRcsStatus()
    {
        string text = LanguageManager.GetString(RcsStatusKey);
        // The argument is inserted only when non-blank, so keys without a placeholder are never
        // passed to string.Format.
        return string.IsNullOrWhiteSpace(RcsStatusArgument)
            ? text
            : string.Format(text, RcsStatusArgument);
    }

    public static string FormatRcsTrackerStatus() => LanguageManager.GetString(RcsTrackerStatusKey);

    /// <summary>Which page/tab is currently shown (for navigation).</summary>
    public static string CurrentView { get; set; } = "_TerminalView";
    public static MathTankCalibrationPreferences MathTankCalibration { get; set; } = new();
    public static ThreeDimensionalTankCalibrationPreferences ThreeDimensionalTankCalibration { get; set; } = new();
    /// <summary>Whether a BLE sensor password is required.</summary>
    public static bool RequireBleSensorPassword { get; set; } = true;
    public static string Mode { get; set; } = "configurator";

    /// <summary>Call after enqueueing a frame to wake the read loop.</summary>
    public static void EnqueueComData(ComData data)
    {
        GlobalComData.Enqueue(data);
        // Enqueue happens before Release so a woken reader always finds the item.
        DataAvailableSignal.Release();
    }
}
