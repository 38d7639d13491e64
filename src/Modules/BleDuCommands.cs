/*
 * Builds text commands for a BLE command channel and sends them. GA goes out on its own with no
 * arguments. The setter methods pass their integer arguments through Send, which checks the
 * password, appends it as a PW argument and accepts either the command's acknowledgement or that
 * acknowledgement with "E" added.
 */
namespace ValraDor.Modules;

/// <summary>
/// BLE facade: a GA session followed by SW/SA/SD/ST/SXP one-shot writes with
/// PW inside the arguments.
/// </summary>
public sealed class BleDuCommands
{
    /// <summary>
    /// Acknowledgement accepted for the GA request.
    /// </summary>
    private static readonly string[] GaAcks = { "AGA" };

    private readonly BleCommandChannel channel;

    public BleDuCommands( BleCommandChannel channel )
    {
        this.channel = channel;
    }

    public Task<BleCommandResult> RequestGaAsync()
    {
        return channel.SendAsync( "GA", null, GaAcks );
    }

    public Task<BleCommandResult> SetModeAsync( int mode, string? password )
    {
        return Send( "SW", new[] { BleGaArgument.Integer( "WM", mode ) }, password, "AWO" );
    }

    public Task<BleCommandResult> SetZeroAsync( string? password )
    {
        return Send( "SA", Array.Empty<BleGaArgument>(), password, "ASA" );
    }

    public Task<BleCommandResult> SetAnglesAsync( int top, int bottom, string? password )
    {
        return Send(
            "SD",
            new[] { BleGaArgument.Integer( "HK", top ), BleGaArgument.Integer( "LK", bottom ) },
            password,
            "ADO" );
    }

    public Task<BleCommandResult> SetDelayAsync( int on, int off, string? password )
    {
        return Send(
            "ST",
            new[] { BleGaArgument.Integer( "TO", on ), BleGaArgument.Integer( "TF", off ) },
            password,
            "ATO" );
    }

    public Task<BleCommandResult> SetDeltaAsync( int delta, string? password )
    {
        return Send( "SD", new[] { BleGaArgument.Integer( "LK", delta ) }, password, "ADO" );
    }

    public Task<BleCommandResult> SetFilteringAsync( int level, string? password )
    {
        return Send( "SW", new[] { BleGaArgument.Integer( "FM", level ) }, password, "AWO" );
    }

    public Task<BleCommandResult> SetAdvancedAsync( string parameter, int value, string? password )
    {
        return Send( "SXP", new[] { BleGaArgument.Integer( parameter, value ) }, password, "AXPO" );
    }

    /// <summary>
    /// If the password does not parse, nothing is sent and NotSent is returned. Otherwise PW is
    /// added after the caller's arguments, and for example "ADO" or "ADOE" completes the call.
    /// </summary>
    private Task<BleCommandResult> Send( string command, IReadOnlyList<BleGaArgument> args, string? password, string ack )
    {
        if( !BleTdCommands.TryParsePassword( password, out var pw ) ) {
            return Task.FromResult( BleCommandResult.NotSent );
        }
        var all = new List<BleGaArgument>( args.Count + 1 );
        all.AddRange( args );
        all.Add( BleGaArgument.Integer( "PW", pw ) );
        return channel.SendAsync( command, all, new[] { ack, ack + "E" } );
    }
}
