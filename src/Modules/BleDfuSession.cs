/*
 * Performs a firmware update over Bluetooth LE using the Secure DFU control-point protocol.
 * WaitForBootloaderAsync scans advertisements until one device address appears. UpdateAsync then
 * connects, finds the control-point and packet characteristics, turns off receipt notifications,
 * and sends the init packet and then the firmware image. Each object is created, streamed through
 * the packet characteristic, checked by CRC, and executed. Control requests are strictly one at a
 * time: each request stores a completion in _pending under _sync, and the next notification from
 * the control point completes it. Cleanup clears all connection state on every exit path and on
 * Dispose.
 */
using System.Runtime.Versioning;
using InTheHand.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace ValraDor.Modules;

[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class BleDfuSession : IDfuSession, IDisposable
{
    // Control Point opcodes of the nRF5 SDK Secure DFU protocol.
    private const byte OpCreate = 0x01;
    private const byte OpSetPrn = 0x02;
    private const byte OpCalcCrc = 0x03;
    private const byte OpExecute = 0x04;
    private const byte OpSelect = 0x06;
    /// <summary>
    /// Every reply starts with this byte, followed by the echoed request opcode, a result code and
    /// an optional little-endian payload.
    /// </summary>
    private const byte OpResponse = 0x60;
    /// <summary>
    /// Object types passed to Select and Create: the command object carries the init packet, and
    /// data objects carry the firmware.
    /// </summary>
    private const byte ObjTypeCommand = 0x01;
    private const byte ObjTypeData = 0x02;
    private const byte ResultSuccess = 0x01;

    // nRF BLE DFU service.
    private const string DfuServiceMarker = "FE59";
    /// <summary>
    /// Matched with StartsWith against the upper-cased UUID text of each characteristic in a
    /// matching service.
    /// </summary>
    private const string ControlPointPrefix = "8EC90001";
    private const string PacketPrefix = "8EC90002";

    /// <summary>
    /// Packet writes are split into pieces of at most this many bytes.
    /// </summary>
    private const int PacketChunkSize = 20;
    /// <summary>
    /// Limits resends of one object when its CRC or offset check fails; a missing or failed control
    /// reply ends the transfer at once instead.
    /// </summary>
    private const int MaxObjectAttempts = 3;
    /// <summary>
    /// Applies to each control request separately, counted from when its write completes.
    /// </summary>
    private static readonly TimeSpan ControlTimeout = TimeSpan.FromSeconds(40);

    /// <summary>
    /// Guards the connection fields, which are read on the notification callback thread as well as
    /// the calling thread.
    /// </summary>
    private readonly object _sync = new();
    private BluetoothDevice? _device;
    private GattCharacteristic? _controlPoint;
    private GattCharacteristic? _packet;
    private EventHandler<GattCharacteristicValueChangedEventArgs>? _notifyHandler;
    /// <summary>
    /// Holds the completion for the single outstanding control request; a notification takes it and
    /// clears it, so later notifications with nothing pending are dropped.
    /// </summary>
    private TaskCompletionSource<byte[]>? _pending;

    /// <summary>
    /// Resolves to the matched address as upper-case hex without padding, for example 0xA1B2C3
    /// gives "A1B2C3", or to null on timeout or cancellation rather than throwing.
    /// </summary>
    public async Task<string?> WaitForBootloaderAsync( ulong bootloaderAddress, TimeSpan timeout, CancellationToken cancellationToken )
    {
        var watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active,
        };
        // Continuations run asynchronously so the awaiting code does not run inside the watcher's
        // event callback.
        var found = new TaskCompletionSource<string?>( TaskCreationOptions.RunContinuationsAsynchronously );
        void onReceived( BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args ) {
            if( args.BluetoothAddress == bootloaderAddress ) {
                found.TrySetResult( args.BluetoothAddress.ToString( "X", System.Globalization.CultureInfo.InvariantCulture ) );
            }
        }
        watcher.Received += onReceived;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource( cancellationToken );
        cts.CancelAfter( timeout );
        // Only the first TrySetResult wins, so a late timeout after a match cannot overwrite the
        // address.
        using var registration = cts.Token.Register( () => found.TrySetResult( null ) );
        try {
            watcher.Start();
            return await found.Task.ConfigureAwait( false );
        }
        finally {
            watcher.Received -= onReceived;
            // Exceptions from stopping the watcher are swallowed so they cannot replace the result
            // being returned.
            try { watcher.Stop(); } catch { }
        }
    }

    /// <summary>
    /// Steps run in protocol order: connect, set receipt notifications, send the init object, then
    /// the firmware. Any failure, cancellation or exception becomes false, and the finally block
    /// always releases the link.
    /// </summary>
    public async Task<bool> UpdateAsync( string deviceId, DfuPackage package, IProgress<DfuProgress>? progress, CancellationToken cancellationToken )
    {
        var connected = false;
        try {
            connected = await ConnectAsync( deviceId, cancellationToken ).ConfigureAwait( false );
            if( !connected ) {
                return false;
            }
            // A value of 0 means the device sends no receipt notifications during packet writes.
            // This matters because any control-point notification completes the pending request.
            if( !await SetPrnAsync( 0, cancellationToken ).ConfigureAwait( false ) ) {
                return false;
            }
            if( !await TransferInitAsync( package.InitPacket, progress, cancellationToken ).ConfigureAwait( false ) ) {
                return false;
            }
            return await TransferFirmwareAsync( package.Firmware, progress, cancellationToken ).ConfigureAwait( false );
        }
        catch( OperationCanceledException ) {
            return false;
        }
        catch( Exception ) {
            return false;
        }
        finally {
            Cleanup();
        }
    }

    /// <summary>
    /// Returns false when the device, its connection or either DFU characteristic is missing.
    /// Throws if cancellation is requested after discovery.
    /// </summary>
    private async Task<bool> ConnectAsync( string deviceId, CancellationToken cancellationToken )
    {
        var device = await BluetoothDevice.FromIdAsync( deviceId ).ConfigureAwait( false );
        if( device is null ) {
            return false;
        }
        // The device is stored before connecting so Cleanup can release the link on any exit.
        lock( _sync ) {
            _device = device;
        }
        await device.Gatt.ConnectAsync().ConfigureAwait( false );
        if( !device.Gatt.IsConnected ) {
            return false;
        }
        GattCharacteristic? control = null;
        GattCharacteristic? packet = null;
        var services = await device.Gatt.GetPrimaryServicesAsync().ConfigureAwait( false );
        foreach( var service in services ) {
            // Services are matched by whether their upper-cased UUID text contains the marker
            // anywhere; if several services match, later characteristics overwrite earlier ones.
            if( !service.Uuid.ToString().ToUpperInvariant().Contains( DfuServiceMarker, StringComparison.Ordinal ) ) {
                continue;
            }
            var characteristics = await service.GetCharacteristicsAsync().ConfigureAwait( false );
            foreach( var characteristic in characteristics ) {
                var uuid = characteristic.Uuid.ToString().ToUpperInvariant();
                if( uuid.StartsWith( ControlPointPrefix, StringComparison.Ordinal ) ) {
                    control = characteristic;
                }
                else if( uuid.StartsWith( PacketPrefix, StringComparison.Ordinal ) ) {
                    packet = characteristic;
                }
            }
        }
        if( control is null || packet is null ) {
            return false;
        }
        // Checked before the handler is attached, so a cancelled call leaves no subscription
        // behind.
        cancellationToken.ThrowIfCancellationRequested();
        var handler = new EventHandler<GattCharacteristicValueChangedEventArgs>( OnControlNotified );
        control.CharacteristicValueChanged += handler;
        // The characteristics and handler are published together so other threads see either none
        // or all of them.
        lock( _sync ) {
            _controlPoint = control;
            _packet = packet;
            _notifyHandler = handler;
        }
        // Notifications are enabled only after the handler is attached and the fields are
        // published, so the first reply cannot arrive unhandled.
        await control.StartNotificationsAsync().ConfigureAwait( false );
        return true;
    }

    private void OnControlNotified( object? sender, GattCharacteristicValueChangedEventArgs args )
    {
        // Empty notifications are ignored, which keeps an empty array free to serve as the timeout
        // signal in SendControlAsync.
        var value = args.Value is null ? Array.Empty<byte>() : args.Value.ToArray();
        if( value.Length == 0 ) {
            return;
        }
        lock( _sync ) {
            var pending = _pending;
            _pending = null;
            pending?.TrySetResult( value );
        }
    }

    /// <summary>
    /// Returns the raw reply, or null when no control point is connected or no reply comes within
    /// ControlTimeout. Throws OperationCanceledException if the caller's token was cancelled.
    /// </summary>
    private async Task<byte[]?> SendControlAsync( byte[] request, CancellationToken cancellationToken )
    {
        var completion = new TaskCompletionSource<byte[]>( TaskCreationOptions.RunContinuationsAsynchronously );
        GattCharacteristic? control;
        lock( _sync ) {
            control = _controlPoint;
            // The completion is registered before the write so that a reply arriving before the
            // write call returns is still caught.
            _pending = completion;
        }
        if( control is null ) {
            return null;
        }
        await control.WriteValueWithResponseAsync( request ).ConfigureAwait( false );
        using var cts = CancellationTokenSource.CreateLinkedTokenSource( cancellationToken );
        cts.CancelAfter( ControlTimeout );
        // Timeout and cancellation both complete with an empty array; the length check below tells
        // them apart from a real reply.
        using var registration = cts.Token.Register( () => completion.TrySetResult( Array.Empty<byte>() ) );
        var response = await completion.Task.ConfigureAwait( false );
        if( response.Length == 0 ) {
            cancellationToken.ThrowIfCancellationRequested();
            return null;
        }
        return response;
    }

    private async Task<bool> SetPrnAsync( ushort value, CancellationToken cancellationToken )
    {
        // The value is encoded little-endian after the opcode, so 0x0102 is sent as bytes 02 01.
        var response = await SendControlAsync( new byte[] { OpSetPrn, (byte)( value & 0xFF ), (byte)( value >> 8 ) }, cancellationToken ).ConfigureAwait( false );
        return IsSuccess( response, OpSetPrn );
    }

    private async Task<(uint MaxSize, uint Offset, uint Crc)?> SelectAsync( byte objectType, CancellationToken cancellationToken )
    {
        var response = await SendControlAsync( new byte[] { OpSelect, objectType }, cancellationToken ).ConfigureAwait( false );
        // The 15-byte minimum covers the three header bytes plus three 4-byte fields at offsets 3,
        // 7 and 11.
        if( !IsSuccess( response, OpSelect ) || response!.Length < 15 ) {
            return null;
        }
        return ( ReadU32( response, 3 ), ReadU32( response, 7 ), ReadU32( response, 11 ) );
    }

    private async Task<bool> CreateAsync( byte objectType, uint size, CancellationToken cancellationToken )
    {
        // Six bytes: opcode, object type, then the object size as a little-endian 32-bit value.
        var request = new byte[6];
        request[0] = OpCreate;
        request[1] = objectType;
        WriteU32( request, 2, size );
        var response = await SendControlAsync( request, cancellationToken ).ConfigureAwait( false );
        return IsSuccess( response, OpCreate );
    }

    private async Task<(uint Offset, uint Crc)?> CalcCrcAsync( CancellationToken cancellationToken )
    {
        var response = await SendControlAsync( new byte[] { OpCalcCrc }, cancellationToken ).ConfigureAwait( false );
        // The 11-byte minimum covers the header plus the offset at byte 3 and the CRC at byte 7.
        if( !IsSuccess( response, OpCalcCrc ) || response!.Length < 11 ) {
            return null;
        }
        return ( ReadU32( response, 3 ), ReadU32( response, 7 ) );
    }

    private async Task<bool> ExecuteAsync( CancellationToken cancellationToken )
    {
        var response = await SendControlAsync( new byte[] { OpExecute }, cancellationToken ).ConfigureAwait( false );
        return IsSuccess( response, OpExecute );
    }

    /// <summary>
    /// Writes data[start..start+length] without response, and throws if the packet characteristic
    /// has been cleared.
    /// </summary>
    private async Task WritePacketAsync( byte[] data, int start, int length, CancellationToken cancellationToken )
    {
        GattCharacteristic? packet;
        lock( _sync ) {
            packet = _packet;
        }
        if( packet is null ) {
            throw new InvalidOperationException( "DFU packet characteristic is gone." );
        }
        var end = start + length;
        var offset = start;
        while( offset < end ) {
            cancellationToken.ThrowIfCancellationRequested();
            // For a length of 45, the pieces are 20, 20 and 5 bytes; the last piece is shortened,
            // and the loop ends once offset passes end.
            var take = Math.Min( PacketChunkSize, end - offset );
            var chunk = new byte[take];
            Array.Copy( data, offset, chunk, 0, take );
            await packet.WriteValueWithoutResponseAsync( chunk ).ConfigureAwait( false );
            offset += PacketChunkSize;
        }
    }

    /// <summary>
    /// The init packet must fit in a single command object; it is rejected if it is empty or larger
    /// than the MaxSize reported by Select.
    /// </summary>
    private async Task<bool> TransferInitAsync( byte[] init, IProgress<DfuProgress>? progress, CancellationToken cancellationToken )
    {
        var selected = await SelectAsync( ObjTypeCommand, cancellationToken ).ConfigureAwait( false );
        if( selected is null ) {
            return false;
        }
        var maxSize = selected.Value.MaxSize;
        if( init.Length == 0 || (uint)init.Length > maxSize ) {
            return false;
        }
        progress?.Report( new DfuProgress( DfuPhase.Init, 0, init.Length ) );
        var expectedCrc = Crc32.Compute( init );
        for( var attempt = 0; attempt < MaxObjectAttempts; attempt++ ) {
            if( !await CreateAsync( ObjTypeCommand, (uint)init.Length, cancellationToken ).ConfigureAwait( false ) ) {
                return false;
            }
            await WritePacketAsync( init, 0, init.Length, cancellationToken ).ConfigureAwait( false );
            var status = await CalcCrcAsync( cancellationToken ).ConfigureAwait( false );
            if( status is null ) {
                return false;
            }
            // The device reports its received offset and CRC. Both must equal the full init length
            // and the locally computed CRC before Execute commits the object; otherwise the object
            // is recreated and resent.
            if( (int)status.Value.Offset == init.Length && status.Value.Crc == expectedCrc ) {
                if( !await ExecuteAsync( cancellationToken ).ConfigureAwait( false ) ) {
                    return false;
                }
                progress?.Report( new DfuProgress( DfuPhase.Init, init.Length, init.Length ) );
                return true;
            }
        }
        return false;
    }

    private async Task<bool> TransferFirmwareAsync( byte[] firmware, IProgress<DfuProgress>? progress, CancellationToken cancellationToken )
    {
        var selected = await SelectAsync( ObjTypeData, cancellationToken ).ConfigureAwait( false );
        // A MaxSize of 0 would make every chunk empty and the loop would never advance, so it is
        // rejected.
        if( selected is null || selected.Value.MaxSize == 0 ) {
            return false;
        }
        var pageSize = selected.Value.MaxSize;
        progress?.Report( new DfuProgress( DfuPhase.Firmware, 0, firmware.Length ) );
        var offset = 0;
        var runningCrc = 0u;
        while( offset < firmware.Length ) {
            // The image is sent in pieces of at most MaxSize bytes; for 10000 bytes and MaxSize
            // 4096, the chunks are 4096, 4096 and 1808, ending at offsets 4096, 8192 and 10000.
            var chunkLength = (int)Math.Min( pageSize, (uint)( firmware.Length - offset ) );
            // The CRC runs over the whole image sent so far, not just this chunk, because the
            // device reports a CRC covering every byte it has received.
            var numbered = Crc32.Update( runningCrc, firmware.AsSpan( offset, chunkLength ) );
            var expectedOffset = (uint)( offset + chunkLength );
            var committed = false;
            for( var attempt = 0; attempt < MaxObjectAttempts; attempt++ ) {
                if( !await CreateAsync( ObjTypeData, (uint)chunkLength, cancellationToken ).ConfigureAwait( false ) ) {
                    return false;
                }
                await WritePacketAsync( firmware, offset, chunkLength, cancellationToken ).ConfigureAwait( false );
                var status = await CalcCrcAsync( cancellationToken ).ConfigureAwait( false );
                if( status is null ) {
                    return false;
                }
                if( status.Value.Offset == expectedOffset && status.Value.Crc == numbered ) {
                    if( !await ExecuteAsync( cancellationToken ).ConfigureAwait( false ) ) {
                        return false;
                    }
                    committed = true;
                    break;
                }
            }
            if( !committed ) {
                return false;
            }
            // The offset and running CRC advance only after the chunk has been executed, so a
            // retry resends the same bytes against the same starting CRC.
            offset = (int)expectedOffset;
            runningCrc = numbered;
            progress?.Report( new DfuProgress( DfuPhase.Firmware, offset, firmware.Length ) );
        }
        return true;
    }

    private static bool IsSuccess( byte[]? response, byte expectedOpcode )
    {
        return response is not null
            && response.Length >= 3
            && response[0] == OpResponse
            && response[1] == expectedOpcode
            && response[2] == ResultSuccess;
    }

    private static uint ReadU32( byte[] buffer, int offset )
    {
        // Little-endian: bytes 78 56 34 12 give 0x12345678.
        return (uint)( buffer[offset] | ( buffer[offset + 1] << 8 ) | ( buffer[offset + 2] << 16 ) | ( buffer[offset + 3] << 24 ) );
    }

    private static void WriteU32( byte[] buffer, int offset, uint value )
    {
        buffer[offset] = (byte)( value & 0xFF );
        buffer[offset + 1] = (byte)( ( value >> 8 ) & 0xFF );
        buffer[offset + 2] = (byte)( ( value >> 16 ) & 0xFF );
        buffer[offset + 3] = (byte)( ( value >> 24 ) & 0xFF );
    }

    /// <summary>
    /// Fields are taken and cleared under the lock first, so a second call finds nothing left to
    /// release. The unsubscribe, notification stop and disconnect each swallow their own exceptions
    /// so that every step is attempted.
    /// </summary>
    private void Cleanup()
    {
        BluetoothDevice? device;
        GattCharacteristic? control;
        EventHandler<GattCharacteristicValueChangedEventArgs>? handler;
        lock( _sync ) {
            device = _device;
            control = _controlPoint;
            handler = _notifyHandler;
            _device = null;
            _controlPoint = null;
            _packet = null;
            _notifyHandler = null;
            _pending = null;
        }
        if( control is not null && handler is not null ) {
            try { control.CharacteristicValueChanged -= handler; } catch { }
            try { control.StopNotificationsAsync(); } catch { }
        }
        if( device is not null ) {
            try { device.Gatt.Disconnect(); } catch { }
        }
    }

    /// <summary>
    /// Disposal only releases the current connection; the instance can still be used for another
    /// update.
    /// </summary>
    public void Dispose()
    {
        Cleanup();
    }
}
