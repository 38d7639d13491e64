/*
 * Exposes stored GlobalData settings through named static properties. Each get and set passes
 * straight through, with no validation, conversion or change notification. A write here is
 * therefore seen by any code that reads GlobalData directly.
 */
namespace ValraDor.Modules;

/// <summary>
/// ViewModel-facing facade over persisted Settings state held in GlobalData.
/// </summary>
public static class ApplicationSettingsState
{
    public static bool AutoScroll
    {
        get => GlobalData._autoScroll;
        set => GlobalData._autoScroll = value;
    }

    public static bool SendCrc
    {
        get => GlobalData._SendCRC;
        set => GlobalData._SendCRC = value;
    }

    public static bool CheckCrc
    {
        get => GlobalData._CheckCRC;
        set => GlobalData._CheckCRC = value;
    }

    public static bool CheckTime
    {
        get => GlobalData._CheckTime;
        set => GlobalData._CheckTime = value;
    }

    /// <summary>
    /// ParseAnswers is backed by GlobalData._parse; the facade names differ from the stored names.
    /// </summary>
    public static bool ParseAnswers
    {
        get => GlobalData._parse;
        set => GlobalData._parse = value;
    }

    public static int LanguageIndex
    {
        get => GlobalData.LanguageIndex;
        set => GlobalData.LanguageIndex = value;
    }

    public static string Mode
    {
        get => GlobalData.Mode;
        set => GlobalData.Mode = value;
    }

    public static bool RequireBleSensorPassword
    {
        get => GlobalData.RequireBleSensorPassword;
        set => GlobalData.RequireBleSensorPassword = value;
    }

    /// <summary>
    /// RcsHost and RcsPort are written independently, so a reader between the two writes can see a
    /// new host with the old port.
    /// </summary>
    public static string RcsHost
    {
        get => GlobalData.RcsHost;
        set => GlobalData.RcsHost = value;
    }

    public static int RcsPort
    {
        get => GlobalData.RcsPort;
        set => GlobalData.RcsPort = value;
    }
}
