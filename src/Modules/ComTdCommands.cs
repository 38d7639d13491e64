/*
 * Drives one sensor over the shared ObteTec link. Each method builds a frame with Gen, sends it to
 * the address read from the supplied delegate, and turns the reply into a ComTdCommandResult or a
 * parsed value. Writes go through SendWithPasswordAsync, which first replays the session password
 * with command 248 and only then sends the frame. SendAndExpectAsync classifies the reply to every
 * such exchange. HasPassword, IsUnlocked and the session password are updated from those outcomes,
 * and reply timeouts follow the current transport.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using ValraDor;

namespace ValraDor.Modules;

public sealed class ComTdCommands
{
    private static readonly TimeSpan ComTimeout = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan RcsTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Evaluated on every access, so a change of GlobalData.Transport applies from the next request
    /// on: 15 s for Rcs, 500 ms otherwise.
    /// </summary>
    private static TimeSpan Timeout => GlobalData.Transport == TransportKind.Rcs ? RcsTimeout : ComTimeout;
    /// <summary>
    /// Called on every use of Address, so commands follow whatever address the provider currently
    /// returns.
    /// </summary>
    private readonly System.Func<byte> _addressProvider;
    /// <summary>
    /// Replayed with command 248 before every protected command; it is 0 after Reset or after a
    /// successful CheckPasswordAsync.
    /// </summary>
    private uint _sessionPassword;

    public ComTdCommands(System.Func<byte> addressProvider)
    {
        _addressProvider = addressProvider;
        // An instance starts as unlocked with no password until a check or a rejected unlock says
        // otherwise.
        IsUnlocked = true;
    }

    public byte Address => _addressProvider();
    /// <summary>
    /// Setting this replaces the replayed password without touching HasPassword or IsUnlocked.
    /// </summary>
    public uint SessionPassword
    {
        get => _sessionPassword;
        set => _sessionPassword = value;
    }
    public bool HasPassword { get; private set; }
    public bool IsUnlocked { get; private set; }
    /// <summary>
    /// Raised when the replayed session password is refused before a protected command.
    /// </summary>
    public event Action? PasswordRejected;

    /// <summary>
    /// Probes with password 0. Success means the sensor needs no password, so the state is cleared.
    /// Rejected marks it as protected and locked. NoAnswer or Inconclusive leave the state as it
    /// was, and the return value is then the earlier HasPassword.
    /// </summary>
    public async Task<bool> CheckPasswordAsync(CancellationToken cancellationToken = default)
    {
        var result = await SendAndExpectAsync(Gen.GenerateProtectedUInt32(248, Address, 0), 248, cancellationToken);
        if (result == ComTdCommandResult.Success)
        {
            _sessionPassword = 0;
            HasPassword = false;
            IsUnlocked = true;
        }
        else if (result == ComTdCommandResult.Rejected)
        {
            HasPassword = true;
            IsUnlocked = false;
        }

        return HasPassword;
    }

    /// <summary>
    /// Returns to the constructor's state and forgets the session password.
    /// </summary>
    public void Reset()
    {
        _sessionPassword = 0;
        HasPassword = false;
        IsUnlocked = true;
    }

    public Task<FlsStatus?> ReadStatusAsync(CancellationToken cancellationToken = default) => RequestStatusAsync(Address, cancellationToken);
    public Task<FlsIdentity?> ReadIdentityAsync(CancellationToken cancellationToken = default) => RequestIdentityAsync(Address, cancellationToken);

    /// <summary>
    /// The text is parsed as a decimal uint after trimming, so "abc", "-1" or "4294967296" return
    /// NotSent without anything being sent. Unlike CheckPasswordAsync, a Rejected reply leaves the
    /// stored state unchanged.
    /// </summary>
    public async Task<ComTdCommandResult> EnterPasswordAsync(string password, CancellationToken cancellationToken = default)
    {
        if (!uint.TryParse(password.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return ComTdCommandResult.NotSent;
        var result = await SendAndExpectAsync(Gen.GenerateProtectedUInt32(248, Address, value), 248, cancellationToken);
        if (result == ComTdCommandResult.Success)
        {
            _sessionPassword = value;
            HasPassword = value != 0;
            IsUnlocked = true;
        }

        return result;
    }

    /// <summary>
    /// The current session password unlocks first, then command 247 carries the new value. On
    /// success the new value is replayed by later protected commands, and setting 0 clears
    /// HasPassword.
    /// </summary>
    public async Task<ComTdCommandResult> SetPasswordAsync(string password, CancellationToken cancellationToken = default)
    {
        if (!uint.TryParse(password.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return ComTdCommandResult.NotSent;
        var result = await SendWithPasswordAsync(Gen.GenerateProtectedUInt32(247, Address, value), 247, cancellationToken);
        if (result == ComTdCommandResult.Success)
        {
            _sessionPassword = value;
            HasPassword = value != 0;
            IsUnlocked = true;
        }

        return result;
    }

    public async Task<ComTdCommandResult> ChangeAddressAsync(byte newAddress, CancellationToken cancellationToken = default)
    {
        // No answer to the change is counted as success, because after the change the sensor is
        // expected to reply from the new address, which this request does not listen on.
        return await SendWithPasswordAsync(Gen.ChangeAddress(Address, newAddress), 251, cancellationToken, silenceIsSuccess: true);
    }

    public async Task<ComTdCommandResult> SetModeAsync(byte mode, bool thermalCompensation, bool medianFiltration, int filtration, bool transmitAngle = false, CancellationToken cancellationToken = default)
    {
        // Low four bits hold filtration. For example, filtration 18 becomes 2, and filtration 5
        // with thermal compensation on, median on and angle off gives 0x45. Bit 0x80 is set when
        // compensation is off.
        var configuration = (byte)(filtration & 0x0F);
        if (!thermalCompensation)
            configuration |= 0x80;
        if (medianFiltration)
            configuration |= 0x40;
        if (transmitAngle)
            configuration |= 0x10;
        return await SendWithPasswordAsync(Gen.GenerateProtectedCommand(242, Address, mode, configuration), 242, cancellationToken);
    }

    public async Task<int?> ReadTiltAngleAsync(CancellationToken cancellationToken = default)
    {
        // The angle is asked from the next address, with 255 wrapping to 0.
        var angleAddress = unchecked((byte)(Address + 1));
        var response = await ObteTec.RequestAsync(Gen.GenerateSimpleRequest(2, angleAddress), angleAddress, 6, Timeout, cancellationToken);
        if (response == null || response.Length < 6 || response[0] != 62 || response[2] != 6)
            return null;
        var raw = BitConverter.ToUInt16(response, 4);
        // Turns the 16-bit value into a signed one: 0xFFFE (65534) becomes 65534 − 65536 = −2,
        // while 0x7FFF stays 32767.
        return raw > 0x7FFF ? raw - 0x10000 : raw;
    }

    /// <summary>
    /// The expected reply codes, 250 and 245, differ from the values 3 and 4 passed to
    /// GenSetEmptyFull.
    /// </summary>
    public async Task<ComTdCommandResult> CalibrateEmptyAsync(CancellationToken cancellationToken = default) => await SendWithPasswordAsync(Gen.GenSetEmptyFull(3, Address), 250, cancellationToken);
    public async Task<ComTdCommandResult> CalibrateFullAsync(CancellationToken cancellationToken = default) => await SendWithPasswordAsync(Gen.GenSetEmptyFull(4, Address), 245, cancellationToken);
    public async Task<ComTdCommandResult> SetEmptyAsync(uint value, CancellationToken cancellationToken = default) => await SendWithPasswordAsync(Gen.GenerateProtectedUInt32(237, Address, value), 237, cancellationToken);
    public async Task<ComTdCommandResult> SetFullAsync(uint value, CancellationToken cancellationToken = default) => await SendWithPasswordAsync(Gen.GenerateProtectedUInt32(236, Address, value), 236, cancellationToken);

    public async Task<(ComTdCommandResult Result, IReadOnlyList<TdTankTableRow>? Rows)> ReadTankTableAsync(CancellationToken cancellationToken = default)
    {
        // Reading the table sends no password first.
        var response = await ObteTec.RequestAsync(Gen.GenerateRequest(239, Address), Address, 239, Timeout, cancellationToken);
        if (response == null)
            return (ComTdCommandResult.NoAnswer, null);
        // Any reply that fails parsing is reported as Rejected, not only a refusal.
        var rows = TryParseTankTable(response);
        return rows == null ? (ComTdCommandResult.Rejected, null) : (ComTdCommandResult.Success, rows);
    }

    public async Task<ComTdCommandResult> WriteTankTableAsync(IReadOnlyList<TdTankTableRow> rows, CancellationToken cancellationToken = default) =>
        await SendWithPasswordAsync(Gen.GenerateTankTableWrite(Address, rows), 241, cancellationToken);

    public async Task<ComTdCommandResult> SetEmergencyLampAsync(byte percent, CancellationToken cancellationToken = default) =>
        await SendWithPasswordAsync(Gen.GenerateProtectedCommand(238, Address, percent), 238, cancellationToken);

    public async Task<ComTdCommandResult> SetZeroAngleAsync(CancellationToken cancellationToken = default) =>
        await SendWithPasswordAsync(Gen.GenerateProtectedCommand(170, Address), 170, cancellationToken);

    public async Task<ComTdCommandResult> SetSlavePollingAsync(IReadOnlyList<byte> active, IReadOnlyList<byte> addresses, CancellationToken cancellationToken = default) =>
        await SendWithPasswordAsync(Gen.GenerateSlavePolling(Address, active, addresses), 173, cancellationToken);

    public async Task<ComTdCommandResult> SetRs232IntervalAsync(ushort seconds, CancellationToken cancellationToken = default) =>
        await ObteTec.RunExclusiveAsync(async () =>
        {
            // Repeats the unlock step of SendWithPasswordAsync inside the exclusive run, so the
            // unlock and the write are passed to ObteTec.RunExclusiveAsync as one operation.
            var unlock = await SendAndExpectAsync(Gen.GenerateProtectedUInt32(248, Address, _sessionPassword), 248, cancellationToken);
            if (unlock != ComTdCommandResult.Success)
            {
                if (unlock == ComTdCommandResult.Rejected)
                {
                    IsUnlocked = false;
                    HasPassword = true;
                    PasswordRejected?.Invoke();
                }
                return unlock;
            }

            // No reply is awaited, so Success only means the send returned true.
            return await ObteTec.SendWithoutResponseAsync(Gen.GenerateProtectedUInt16(171, Address, seconds), cancellationToken)
                ? ComTdCommandResult.Success : ComTdCommandResult.WriteFailed;
        }, cancellationToken);

    /// <summary>
    /// Static so any address can be polled without an instance. The result is null on no reply,
    /// otherwise whatever Parse.TryParseF0 returns.
    /// </summary>
    public static async Task<FlsStatus?> RequestStatusAsync(byte address, CancellationToken cancellationToken = default)
    {
        var response = await ObteTec.RequestAsync(Gen.GenerateSimpleRequest(0, address), address, 240, Timeout, cancellationToken);
        return response == null ? null : Parse.TryParseF0(response);
    }

    public static async Task<FlsIdentity?> RequestIdentityAsync(byte address, CancellationToken cancellationToken = default)
    {
        var response = await ObteTec.RequestAsync(Gen.GenerateSimpleRequest(1, address), address, 252, Timeout, cancellationToken);
        return response == null ? null : Parse.TryParseFC(response);
    }

    /// <summary>
    /// If the unlock does not succeed, the frame itself is never sent and the unlock result is
    /// returned. silenceIsSuccess only turns an unanswered second request into Success; an
    /// unanswered unlock still returns NoAnswer.
    /// </summary>
    private async Task<ComTdCommandResult> SendWithPasswordAsync(byte[] frame, byte command, CancellationToken cancellationToken, bool silenceIsSuccess = false)
    {
        var unlock = await SendAndExpectAsync(Gen.GenerateProtectedUInt32(248, Address, _sessionPassword), 248, cancellationToken);
        if (unlock != ComTdCommandResult.Success)
        {
            if (unlock == ComTdCommandResult.Rejected)
            {
                IsUnlocked = false;
                HasPassword = true;
                PasswordRejected?.Invoke();
            }
            return unlock;
        }
        var result = await SendAndExpectAsync(frame, command, cancellationToken);
        return silenceIsSuccess && result == ComTdCommandResult.NoAnswer ? ComTdCommandResult.Success : result;
    }

    private async Task<ComTdCommandResult> SendAndExpectAsync(byte[] frame, byte command, CancellationToken cancellationToken)
    {
        // Both the expected command code and 253 are accepted as replies.
        var response = await ObteTec.RequestAnyAsync(frame, Address, new HashSet<byte> { command, 253 }, Timeout, cancellationToken);
        if (response == null)
            return ComTdCommandResult.NoAnswer;
        // A 253 in the third byte counts as Rejected whatever the first byte is. For command 242,
        // [62, addr, 242, …] is Success, [62, addr, 253] is Rejected, and anything else is
        // Inconclusive.
        if (response.Length >= 3 && response[2] == 253)
            return ComTdCommandResult.Rejected;
        return response.Length >= 3 && response[0] == 62 && response[2] == command ? ComTdCommandResult.Success : ComTdCommandResult.Inconclusive;
    }

    private static IReadOnlyList<TdTankTableRow>? TryParseTankTable(byte[] frame)
    {
        // 84 bytes are 3 header bytes, 20 levels at bytes 3–42, 20 volumes at bytes 43–82 and the
        // CRC at 83. The CRC taken over the whole frame, trailing byte included, must come out 0.
        if (frame.Length != 84 || frame[0] != 62 || frame[2] != 239 || FormatCRC.CalculateCrc8(frame) != 0)
            return null;
        var rows = new List<TdTankTableRow>();
        for (var i = 0; i < 20; i++)
        {
            var level = BitConverter.ToUInt16(frame, 3 + i * 2);
            var liters = BitConverter.ToUInt16(frame, 43 + i * 2);
            // Rows are numbered from 1, and values are kept as invariant-culture strings.
            rows.Add(new TdTankTableRow { Index = i + 1, Level = level.ToString(CultureInfo.InvariantCulture), Liters = liters.ToString(CultureInfo.InvariantCulture) });
        }
        return rows;
    }
}
