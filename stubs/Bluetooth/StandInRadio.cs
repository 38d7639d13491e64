// Stand-in replacement (not product code): the connection to the stand-in program's BLE radio, a TCP
// service at VALRADOR_BLE_STANDIN (host:port, default 127.0.0.1:47100) speaking one text line per message.
using System.Net.Sockets;
using System.Text;

namespace ValraDor.Stubs.Bluetooth;

internal sealed class StandInRadio : IDisposable
{
    private readonly TcpClient _client;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly object _writeLock = new();

    private StandInRadio(TcpClient client)
    {
        _client = client;
        _reader = new StreamReader(client.GetStream(), Encoding.ASCII);
        _writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\n", AutoFlush = true };
    }

    /// <summary>Opens a connection; throws when no stand-in radio is listening.</summary>
    public static StandInRadio Open()
    {
        var text = Environment.GetEnvironmentVariable("VALRADOR_BLE_STANDIN");
        if (string.IsNullOrWhiteSpace(text))
            text = "127.0.0.1:47100";
        var colon = text.LastIndexOf(':');
        var client = new TcpClient { NoDelay = true };
        try
        {
            client.Connect(text[..colon], int.Parse(text[(colon + 1)..]));
        }
        catch
        {
            client.Dispose();
            throw;
        }
        return new StandInRadio(client);
    }

    public static bool IsReachable()
    {
        try
        {
            using var radio = Open();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Send(string line)
    {
        lock (_writeLock)
            _writer.WriteLine(line);
    }

    /// <summary>The next line, or null once the stand-in has closed the connection.</summary>
    public string? ReadLine()
    {
        try
        {
            return _reader.ReadLine();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose() => _client.Dispose();
}
