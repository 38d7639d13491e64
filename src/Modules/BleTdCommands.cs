/*
 * Turns device settings and readings into text commands with named arguments, sent over a shared
 * BleCommandChannel. Each command is paired with the reply codes that count as an answer.
 * BleTdCommands keeps a session password that TryPasswordAsync, ProbeUnlockedAsync or
 * ChangePasswordAsync sets. Nearly every command returns NotSent until that password is set, and
 * then carries it as PW. BleTdAdvancedThermalCommands uses the same channel but keeps its own
 * master password, checked with GCA and sent as FP. Black box downloads and tank table writes run
 * through ConfiguratorCommandQueue, and downloads stream lines into a BlackBoxTransferCoordinator.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace ValraDor.Modules;

/// <summary>Settings reachable with the master GCA password.</summary>
public sealed class BleTdAdvancedThermalCommands
{
    /// <summary>
    /// Each array lists the reply codes that SendAsync accepts for one command; it is passed
    /// unchanged with that command.
    /// </summary>
    private static readonly string[] FuelCoefficientAcks = ["GAC"];
    private static readonly string[] BoardCorrectionAcks = ["GPC"];
    private static readonly string[] SetFuelCoefficientAcks = ["FCO", "FCE"];
    private static readonly string[] SetBoardCorrectionAcks = ["PCO", "PCE"];
    private static readonly string[] AutomaticCalibrationAcks = ["ACPO", "ACPE"];
    /// <summary>
    /// This is the channel passed in by BleTdCommands, so these commands share its connection but
    /// not its session password.
    /// </summary>
    private readonly BleCommandChannel _channel;

    public BleTdAdvancedThermalCommands(BleCommandChannel channel) => _channel = channel;

    public string? MasterPassword { get; private set; }
    /// <summary>
    /// This flag depends only on a successful GCA login; the device can still refuse later
    /// commands.
    /// </summary>
    public bool IsAuthorized => MasterPassword is not null;

    /// <summary>Forget entered GCA password without dropping the Bluetooth connection.</summary>
    public void ForgetMasterPassword() => MasterPassword = null;

    public async Task<BleCommandResult> TryMasterPasswordAsync(string password)
    {
        // A password that does not parse (for example "-5" or "abc") is never sent, and any master
        // password stored earlier stays as it was.
        if (!BleTdCommands.TryParsePassword(password, out var value)) return BleCommandResult.NotSent;
        var result = await _channel.SendAsync("GCA",
            [BleGaArgument.Integer("FP", value)],
            FuelCoefficientAcks).ConfigureAwait(false);
        // The string is stored only after the device accepts it, so SendWithMasterPassword can
        // re-parse it later without failing.
        if (result.IsSuccess) MasterPassword = password;
        return result;
    }

    /// <summary>
    /// The read uses the same GCA command as the login, sent again with the stored master password
    /// as FP.
    /// </summary>
    public Task<BleCommandResult> ReadFuelCoefficientAsync() =>
        SendWithMasterPassword("GCA", [], FuelCoefficientAcks);

    public Task<BleCommandResult> ReadBoardCorrectionAsync() =>
        SendWithMasterPassword("GPC", [], BoardCorrectionAcks);

    public Task<BleCommandResult> SetFuelCoefficientAsync(long coefficient) =>
        SendWithMasterPassword("SFC", [BleGaArgument.Integer("SFC", coefficient)],
            SetFuelCoefficientAcks);

    public Task<BleCommandResult> SetBoardCorrectionAsync(long pcp, long pcn) =>
        SendWithMasterPassword("SGC",
            [BleGaArgument.Integer("PCP", pcp), BleGaArgument.Integer("PCN", pcn)],
            SetBoardCorrectionAcks);

    /// <summary>
    /// ACP does not log in with the ordinary device password. It accepts the master
    /// GCA password followed by FP as a last argument.
    /// </summary>
    public Task<BleCommandResult> RunAutomaticCalibrationAsync(
        long fuelSignal1, long fuelSignal2, long temperature1, long temperature2) =>
        SendWithMasterPassword("ACP",
            [
                BleGaArgument.Integer("F1", fuelSignal1), BleGaArgument.Integer("F2", fuelSignal2),
                BleGaArgument.Integer("T1", temperature1), BleGaArgument.Integer("T2", temperature2)
            ],
            AutomaticCalibrationAcks);

    private Task<BleCommandResult> SendWithMasterPassword(
        string command, IReadOnlyList<BleGaArgument> arguments, IReadOnlyList<string> acks)
    {
        // The stored string is parsed again on every send because only the text is kept, not the
        // number.
        if (MasterPassword is null || !BleTdCommands.TryParsePassword(MasterPassword, out var password))
            return Task.FromResult(BleCommandResult.NotSent);
        // The capacity is one more than the caller's arguments to leave room for FP.
        var all = new List<BleGaArgument>(arguments.Count + 1);
        foreach (var argument in arguments) all.Add(argument);
        // FP always goes last here, after the command's own arguments. This is the reverse of
        // SendWithPassword in BleTdCommands, which puts PW first.
        all.Add(BleGaArgument.Integer("FP", password));
        return _channel.SendAsync(command, all, acks);
    }
}

public sealed class BleTdCommands
{
    /// <summary>
    /// Each array lists the reply codes that SendAsync accepts for the command that uses it;
    /// several commands share ModeAcks or NetworkAcks.
    /// </summary>
    private static readonly string[] GaAcks = ["AGA"];
    private static readonly string[] PasswordAcks = ["APO", "APE"];
    private static readonly string[] EmptyAcks = ["ASL"];
    private static readonly string[] FullAcks = ["ASH"];
    private static readonly string[] ManualAcks = ["ADO", "ADE"];
    private static readonly string[] TimeAcks = ["ATO", "ATE"];
    private static readonly string[] ModeAcks = ["AWO", "AWE"];
    private static readonly string[] EncryptionAcks = ["SEO", "SEE"];
    private static readonly string[] NetworkAcks = ["ANO", "ANE"];
    private static readonly string[] FrequencyAcks = ["AVO", "AVE"];
    private static readonly string[] TdQAcks = ["AZO", "AZE"];
    private static readonly string[] BoAcks = ["ABO", "ABE"];
    private static readonly string[] FastTankCalibrationAcks = ["AFO", "AFE"];
    private static readonly string[] TankTableReadAcks = ["AGF"];
    private static readonly string[] AngleCalibrationAcks = ["ASA"];
    private static readonly string[] RebootToDfuAcks = ["APR"];
    /// <summary>
    /// The streaming GL send and the coordinator use one shared inactivity timeout instead of
    /// keeping two values apart.
    /// </summary>
    private static readonly TimeSpan BlackBoxDownloadTimeout = BlackBoxTransferCoordinator.InactivityTimeout;
    private readonly BleCommandChannel _channel;
    /// <summary>
    /// A session password equal to this string means the device is open. AddPassword then leaves PW
    /// out entirely rather than sending PW 0.
    /// </summary>
    public const string NoPassword = "0";

    public BleTdCommands(BleCommandChannel channel) => _channel = channel;

    public string? SessionPassword { get; private set; }
    public bool IsUnlocked => SessionPassword is not null;
    public bool IsConnected => _channel.IsConnected;
    /// <summary>
    /// Each call builds a new object that starts without a master password, so master logins are
    /// never shared between calls.
    /// </summary>
    public BleTdAdvancedThermalCommands CreateAdvancedThermalCompensationSession() => new(_channel);

    /// <summary>
    /// This clears only the local password; the connection and any advanced session objects are
    /// untouched.
    /// </summary>
    public void Forget() => SessionPassword = null;

    public Task<BleCommandResult> RequestGaAsync() =>
        _channel.SendAsync("GA", [], GaAcks);

    public async Task<bool> ProbeUnlockedAsync()
    {
        // The first try sends PW 0 and PN 0 as an ordinary login. If it fails, SP is sent again
        // with PN 0 alone and no PW.
        if (await TryPasswordAsync(NoPassword, reportProgress: false).ConfigureAwait(false)) return true;
        var result = await _channel.SendAsync("SP",
            [BleGaArgument.Integer("PN", 0)], PasswordAcks, reportProgress: false).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            // The session is marked as open, so later commands are sent without PW.
            SessionPassword = NoPassword;
            return true;
        }
        return false;
    }

    public async Task<bool> TryPasswordAsync(string password, bool reportProgress = true)
    {
        // Parse failures, such as a negative number, return false without any traffic.
        if (!TryParsePassword(password, out var value)) return false;
        // PW and PN both get the same value, so the login sends the current password as the new
        // one too.
        var result = await _channel.SendAsync("SP",
            [BleGaArgument.Integer("PW", value), BleGaArgument.Integer("PN", value)],
            PasswordAcks, reportProgress: reportProgress).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            SessionPassword = password;
            return true;
        }
        return false;
    }

    public async Task<BleCommandResult> ChangePasswordAsync(string newPassword)
    {
        // Changing the password needs an existing session, and the new value must parse as a
        // non-negative integer.
        if (SessionPassword is null || !TryParsePassword(newPassword, out var newValue))
            return BleCommandResult.NotSent;
        var arguments = new List<BleGaArgument>();
        // The current password goes first as PW (left out when it is "0"), and then the new one as
        // PN.
        AddPassword(arguments);
        arguments.Add(BleGaArgument.Integer("PN", newValue));
        var result = await _channel.SendAsync("SP", arguments, PasswordAcks).ConfigureAwait(false);
        // The new string replaces the session password only after the device accepts it, so later
        // commands send the new PW.
        if (result.IsSuccess) SessionPassword = newPassword;
        return result;
    }

    public Task<BleCommandResult> CalibrateEmptyAsync() =>
        SendWithPassword("SL", [], EmptyAcks);

    public Task<BleCommandResult> CalibrateFullAsync() =>
        SendWithPassword("SH", [], FullAcks);

    /// <summary>TD-Q low anchor from the measured signal period.</summary>
    public Task<BleCommandResult> CalibrateTdqEmptyAsync(int measuredSignalPeriod) =>
        SendWithPassword("SL", [BleGaArgument.Integer("LK", measuredSignalPeriod)], EmptyAcks);

    public Task<BleCommandResult> CalibrateTdqFullAsync(int measuredSignalPeriod) =>
        SendWithPassword("SH", [BleGaArgument.Integer("HK", measuredSignalPeriod)], FullAcks);

    /// <summary>SD writes both calibration anchors with one command.</summary>
    public Task<BleCommandResult> SetCalibrationAsync(int empty, int full) =>
        SendWithPassword("SD", [BleGaArgument.Integer("LK", empty), BleGaArgument.Integer("HK", full)],
            ManualAcks);

    /// <summary>SD with only HK writes the high anchor.</summary>
    public Task<BleCommandResult> SetHighCalibrationAsync(int full) =>
        SendWithPassword("SD", [BleGaArgument.Integer("HK", full)], ManualAcks);

    public Task<BleCommandResult> SetTimeAsync(DateTimeOffset time) =>
        SendWithPassword("ST", [BleGaArgument.Integer("TS", time.ToUnixTimeSeconds())], TimeAcks);

    /// <summary>Analog-only = 0, analog and digital = 1.</summary>
    public Task<BleCommandResult> SetThDataFormatAsync(bool includeDigitalInputs) =>
        SendWithPassword("SW", [BleGaArgument.Integer("AM", includeDigitalInputs ? 1 : 0)],
            ModeAcks);

    public Task<BleCommandResult> SetModeAsync(TdMode mode) =>
        SendWithPassword("SW", [BleGaArgument.Integer("WM", mode.ToWm())], ModeAcks);

    public Task<BleCommandResult> SetEncryptionAsync(bool enabled) =>
        SendWithPassword("SX",
            [BleGaArgument.Integer("EM", enabled ? 1 : 0)], EncryptionAcks);

    /// <summary>TW uses its own WM values.</summary>
    public Task<BleCommandResult> SetTwModeAsync(TwMode mode) =>
        SendWithPassword("SW", [BleGaArgument.Integer("WM", mode.ToWm())], ModeAcks);

    /// <summary>SN NA sets the network address.</summary>
    public Task<BleCommandResult> SetNetworkAddressAsync(int address) =>
        SendWithPassword("SN", [BleGaArgument.Integer("NA", address)], NetworkAcks);

    public Task<BleCommandResult> SetRs485ParamsAsync(int baudrate, string parity) =>
        SendWithPassword("SN",
            [BleGaArgument.Integer("BR", baudrate), BleGaArgument.Text("PAR", parity)],
            NetworkAcks);

    /// <summary>SV sets the HV and LV frequency limits.</summary>
    public Task<BleCommandResult> SetFrequencyLimitsAsync(double upper, double lower) =>
        SendWithPassword("SV",
            [
                new BleGaArgument("HV", BleGaValueType.Integer,
                    upper.ToString(CultureInfo.InvariantCulture)),
                new BleGaArgument("LV", BleGaValueType.Integer,
                    lower.ToString(CultureInfo.InvariantCulture))
            ],
            FrequencyAcks);

    /// <summary>
    /// This builds its own list instead of calling SendWithPassword, so BO comes before PW.
    /// </summary>
    public Task<BleCommandResult> SetBoModeAsync(int mode)
    {
        if (SessionPassword is null) return Task.FromResult(BleCommandResult.NotSent);
        var args = new List<BleGaArgument> { BleGaArgument.Integer("BO", mode) };
        AddPassword(args);
        return _channel.SendAsync("SB", args, BoAcks);
    }

    public Task<BleCommandResult> EnableFastTankCalibrationAsync() =>
        SendWithPassword("SF", [], FastTankCalibrationAcks);

    public Task<BleCommandResult> ReadTankTableAsync() =>
        SendWithPassword("GF", [], TankTableReadAcks);

    /// <summary>Downloads up to 720 black box blocks in one stream.</summary>
    public async Task<(BleCommandResult Result, BlackBoxDownload? Download)>
        DownloadBlackBoxAsync(
            int blocks,
            Action<BlackBoxDownloadProgress>? progress = null,
            CancellationToken cancellationToken = default,
            bool allowMultiColumn = false)
    {
        // Nothing starts without a session; the caller gets NotSent and no download.
        if (SessionPassword is null)
            return (BleCommandResult.NotSent, null);

        var transfer = CreateBlackBoxTransfer(blocks);
        var result = await DownloadBlackBoxWithRecoveryAsync(
            transfer, blocks, allowMultiColumn,
            progress: p => progress?.Invoke(new BlackBoxDownloadProgress(
                p.ReceivedBlocks, p.ExpectedBlocks)),
            cancellationToken).ConfigureAwait(false);
        // Cancellation is checked only after the transfer returns, so a cancelled run throws here
        // instead of mapping its outcome.
        cancellationToken.ThrowIfCancellationRequested();
        return (new BleCommandResult
        {
            Outcome = result.Outcome switch
            {
                BlackBoxTransferOutcome.Complete => BleCommandOutcome.Success,
                BlackBoxTransferOutcome.Refused => BleCommandOutcome.Rejected,
                BlackBoxTransferOutcome.Disconnected => BleCommandOutcome.NotSent,
                _ => BleCommandOutcome.Timeout
            }
        }, result.Download);
    }

    /// <summary>Creates the streaming transfer for a GL download.</summary>
    public BlackBoxTransferCoordinator CreateBlackBoxTransfer(int blocks)
    {
        // Out-of-range counts are pulled into 1..MaxBlocks, so 0 becomes 1 and a count above
        // MaxBlocks becomes MaxBlocks. LL then carries that value.
        blocks = Math.Clamp(blocks, 1, BlackBoxLog.MaxBlocks);
        return new BlackBoxTransferCoordinator(
            async (attempt, token) =>
            {
                // The check runs inside the attempt delegate, so a password forgotten between
                // retries returns Unauthorized instead of sending GL.
                if (SessionPassword is null)
                    return new BleCommandResult { Outcome = BleCommandOutcome.Unauthorized };
                var arguments = new List<BleGaArgument>(1) { BleGaArgument.Integer("LL", blocks) };
                AddPassword(arguments);
                return await _channel.SendStreamingAsync(
                    "GL",
                    arguments,
                    (line, _) =>
                    {
                        // Each streamed line goes into the current attempt and then to its
                        // progress hook. Returning true ends the stream once the attempt is
                        // complete or reports a conflict.
                        attempt.Receive(line);
                        attempt.Progress?.Invoke();
                        return attempt.Complete || attempt.Conflict;
                    },
                    BlackBoxDownloadTimeout,
                    token,
                    () => attempt.MadeProgress).ConfigureAwait(false);
            },
            _channel.StopBlackBoxStreamAsync,
            () => IsConnected);
    }

    /// <summary>
    /// The count is clamped again here because callers can pass a coordinator and any count
    /// directly, not only through DownloadBlackBoxAsync.
    /// </summary>
    public Task<BlackBoxTransferResult> DownloadBlackBoxWithRecoveryAsync(
        BlackBoxTransferCoordinator transfer,
        int blocks,
        bool allowMultiColumn,
        Action<BlackBoxTransferProgress> progress,
        CancellationToken cancellationToken) =>
        ConfiguratorCommandQueue.RunAsync(
            () => transfer.RunAsync(
                Math.Clamp(blocks, 1, BlackBoxLog.MaxBlocks),
                allowMultiColumn,
                progress,
                cancellationToken),
            cancellationToken);

    /// <summary>GS stops a running GL stream.</summary>
    public Task<bool> CancelBlackBoxDownloadAsync(
        CancellationToken cancellationToken = default) =>
        _channel.SendRawTextAsync("GS", cancellationToken);

    /// <summary>
    /// Writes the tank table as 10 SF commands, each carrying the password
    /// and five rows as FLn, FTn pairs.
    /// </summary>
    public async Task<BleCommandResult> WriteTankTableAsync(
        IReadOnlyList<TdTankTableRow> rows,
        Action<int, int>? progress = null)
    {
        // Nothing is sent unless there is a session and TdTankTable.AllRowsValid accepts the rows.
        if (SessionPassword is null || !TdTankTable.AllRowsValid(rows)) return BleCommandResult.NotSent;
        return await ConfiguratorCommandQueue.RunAsync(async () => {
        var last = BleCommandResult.NotSent;
        for (var segment = 0; segment < 10; segment++)
        {
            // Progress is reported before each segment is sent, as (1, 10) up to (10, 10).
            progress?.Invoke(segment + 1, 10);
            var arguments = new List<BleGaArgument>();
            AddPassword(arguments);

            // Segment k takes rows 5k to 5k+4; for example, segment 3 sends rows 15 to 19. If
            // fewer rows remain, that segment carries only the password.
            var start = segment * 5;
            foreach (var row in rows.Skip(start).Take(5))
            {
                // A row that fails TryRead stops the write with NotSent. Segments already accepted
                // stay written on the device.
                if (!row.TryRead(out var level, out var temperature))
                    return BleCommandResult.NotSent;
                // The argument names use row.Index, not the row's position in the list, so FL and
                // FT follow each row's own index.
                arguments.Add(BleGaArgument.Integer($"FL{row.Index}", level));
                arguments.Add(BleGaArgument.Integer($"FT{row.Index}", temperature));
            }

            last = await _channel.SendAsync("SF", arguments, FastTankCalibrationAcks)
                .ConfigureAwait(false);
            // The first segment that fails ends the loop, and its result is returned; a full run
            // returns the tenth segment's result.
            if (!last.IsSuccess) return last;
        }
        return last;
        }).ConfigureAwait(false);
    }

    /// <summary>SA sets the current sensor angle as zero.</summary>
    public Task<BleCommandResult> SetZeroAngleAsync() =>
        SendWithPassword("SA", [], AngleCalibrationAcks);

    /// <summary>PR reboots the device into firmware DFU mode.</summary>
    public Task<BleCommandResult> RebootToDfuAsync() =>
        SendWithPassword("PR", [], RebootToDfuAcks);

    /// <summary>Optional ZMC, optional ZPW, then ZMD.</summary>
    public Task<BleCommandResult> SetTdQAsync(string mac, string probePassword, TdQCorrectionMode mode)
    {
        var arguments = new List<BleGaArgument>();
        // Blank or whitespace-only values leave ZMC or ZPW out; other values are trimmed and sent
        // as hex arguments.
        if (!string.IsNullOrWhiteSpace(mac))
            arguments.Add(BleGaArgument.Hex("ZMC", mac.Trim()));
        if (!string.IsNullOrWhiteSpace(probePassword))
            arguments.Add(BleGaArgument.Hex("ZPW", probePassword.Trim()));
        // ZMD is always sent, as the enum's integer value.
        arguments.Add(BleGaArgument.Integer("ZMD", (int)mode));
        return SendWithPassword("SZ", arguments, TdQAcks);
    }

    private Task<BleCommandResult> SendWithPassword(
        string command, List<BleGaArgument> arguments, IReadOnlyList<string> acks)
    {
        // Without a session, every wrapper built on this returns NotSent without touching the
        // channel.
        if (SessionPassword is null) return Task.FromResult(BleCommandResult.NotSent);
        var all = new List<BleGaArgument>();
        // PW goes first, before the command's own arguments, and is left out when the session is
        // open ("0").
        AddPassword(all);
        all.AddRange(arguments);
        return _channel.SendAsync(command, all, acks);
    }

    private void AddPassword(List<BleGaArgument> arguments)
    {
        // The stored string is parsed again on each call. A value that does not parse adds no PW
        // at all rather than failing the command.
        if (SessionPassword is not null && SessionPassword != NoPassword &&
            TryParsePassword(SessionPassword, out var value))
            arguments.Add(BleGaArgument.Integer("PW", value));
    }

    /// <summary>
    /// The parse uses the invariant culture with integer style, which allows surrounding spaces and
    /// a sign. " 42" gives 42, while "-1" fails the value &gt;= 0 check.
    /// </summary>
    public static bool TryParsePassword(string password, out long value)
    {
        return long.TryParse(password, NumberStyles.Integer,
                             CultureInfo.InvariantCulture, out value) &&
               value >= 0;
    }
}
