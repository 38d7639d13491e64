// Stand-in (not product code): the RCS relay server. A configurator registers with an NTCB frame
// "*!RCSC" + u32 type and gets "*#RCSC<8-char session id>"; a tracker that was told
// "*!CNCT_RCS host,port,id" connects and logs in with "*!RCST<id>" (this stand-in's own tracker
// login); the server then reports "*#RCSD" 00 to the configurator and relays every non-empty body
// both ways until either side leaves ("*#RCSD" 63 when the tracker goes). Empty keep-alive frames
// from the configurator are answered with an empty frame.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIn;

public sealed class RcsRelayServer(SensorWorld world, int port, bool autoAttach) : IStandInService
{
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    public string Name => $"RCS relay server on 127.0.0.1:{port}" + (autoAttach ? " (tracker attaches to every new session)" : "");

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try
        {
            while (true)
                _ = ServeAsync(new NtcbPeer(await listener.AcceptTcpClientAsync(cancellationToken), 1, 0), cancellationToken);
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task ServeAsync(NtcbPeer peer, CancellationToken cancellationToken)
    {
        using var _ = peer;
        try
        {
            var first = await peer.ReadAsync(cancellationToken);
            var text = first == null ? "" : Encoding.ASCII.GetString(first);
            if (text.StartsWith("*!RCSC"))
                await ServeConfiguratorAsync(peer, cancellationToken);
            else if (text.StartsWith("*!RCST") && _sessions.TryGetValue(text[6..], out var session))
                await ServeTrackerAsync(session, peer, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidDataException)
        {
        }
    }

    private async Task ServeConfiguratorAsync(NtcbPeer peer, CancellationToken cancellationToken)
    {
        var session = new Session(peer);
        string id;
        do
            id = string.Concat(Enumerable.Range(0, 8).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[Random.Shared.Next(32)]));
        while (!_sessions.TryAdd(id, session));
        try
        {
            peer.Send(Encoding.ASCII.GetBytes("*#RCSC" + id));
            if (autoAttach)
                world.ConnectTrackerToRcs($"*!CNCT_RCS 127.0.0.1,{port},{id}");
            while (await peer.ReadAsync(cancellationToken) is { } body)
            {
                if (body.Length == 0)
                    peer.Send([]);
                else
                    session.Tracker?.Send(body);
            }
        }
        finally
        {
            _sessions.TryRemove(id, out _);
            session.Tracker?.Dispose();
        }
    }

    private static async Task ServeTrackerAsync(Session session, NtcbPeer tracker, CancellationToken cancellationToken)
    {
        session.Tracker?.Dispose();
        session.Tracker = tracker;
        session.Configurator.Send([.. "*#RCSD"u8, 0x00]);
        try
        {
            while (await tracker.ReadAsync(cancellationToken) is { } body)
                if (body.Length > 0)
                    session.Configurator.Send(body);
        }
        finally
        {
            if (session.Tracker == tracker)
            {
                session.Tracker = null;
                session.Configurator.Send([.. "*#RCSD"u8, 0x63]);
            }
        }
    }

    private sealed class Session(NtcbPeer configurator)
    {
        public NtcbPeer Configurator { get; } = configurator;
        public NtcbPeer? Tracker { get; set; }
    }
}

/// <summary>One TCP peer speaking NTCB frames: "@NTC", receiver, sender (u32 LE), body length (u16 LE), body XOR, header XOR.</summary>
public sealed class NtcbPeer(TcpClient client, uint receiver, uint sender) : IDisposable
{
    private readonly NetworkStream _stream = client.GetStream();

    /// <summary>Next frame's body; null once the peer has closed.</summary>
    public async Task<byte[]?> ReadAsync(CancellationToken cancellationToken)
    {
        var header = new byte[16];
        if (await _stream.ReadAtLeastAsync(header, 16, false, cancellationToken) < 16)
            return null;
        if (!header.AsSpan(0, 4).SequenceEqual("@NTC"u8) || Xor(header.AsSpan(0, 15)) != header[15])
            throw new InvalidDataException("Not an NTCB frame.");
        var body = new byte[BitConverter.ToUInt16(header, 12)];
        await _stream.ReadExactlyAsync(body, cancellationToken);
        if (Xor(body) != header[14])
            throw new InvalidDataException("NTCB body checksum failed.");
        return body;
    }

    /// <summary>Writes one whole frame; a peer already gone is ignored, its read loop ends it.</summary>
    public void Send(byte[] body)
    {
        var frame = new byte[16 + body.Length];
        "@NTC"u8.CopyTo(frame);
        BitConverter.GetBytes(receiver).CopyTo(frame, 4);
        BitConverter.GetBytes(sender).CopyTo(frame, 8);
        BitConverter.GetBytes((ushort)body.Length).CopyTo(frame, 12);
        frame[14] = Xor(body);
        frame[15] = Xor(frame.AsSpan(0, 15));
        body.CopyTo(frame, 16);
        lock (_stream)
        {
            try
            {
                _stream.Write(frame);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
            }
        }
    }

    public void Send(string text) => Send(Encoding.ASCII.GetBytes(text));

    private static byte Xor(ReadOnlySpan<byte> data)
    {
        byte value = 0;
        foreach (byte b in data)
            value ^= b;
        return value;
    }

    public void Dispose() => client.Dispose();
}
