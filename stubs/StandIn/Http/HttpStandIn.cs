// Stand-in (not product code): one local HTTP server for the web services ValraDor calls — the
// Axenta API (AxentaApi.cs), the Wialon login page and Remote API (WialonApi.cs), the update server
// (updates/ConfiguratorVersion.txt, updates/Configurator_setup.exe) and the TD firmware catalog
// (firmware/TD/GUIDE.txt and TD_<digits>.zip Nordic DFU packages the BLE stand-in bootloader takes).
// Point the program's settings at http://127.0.0.1:<port>/... (README).
using System.IO.Compression;
using System.Net;
using System.Text;
using StandIn.Ble;

namespace StandIn;

public sealed class HttpStandIn(SensorWorld world, StandInOptions options) : IStandInService
{
    private readonly int _port = options.GetInt("http-port", 47180);
    private readonly string _appVersion = options.Get("update-version", "99.0.0");
    private readonly string _tdLatest = options.Get("td-latest", "1.4.9");
    private readonly AxentaApi _axenta = new(world, options.Get("axenta-user", "demo"), options.Get("axenta-password", "demo-pass"));
    private readonly WialonApi _wialon = new(world, options.Get("wialon-user", "demo"), options.Get("wialon-password", "demo-pass"));

    public string Name => $"HTTP on http://127.0.0.1:{_port}/: Axenta (api/), Wialon (login.html, wialon/ajax.html), updates/, firmware/TD/";

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        listener.Start();
        using var stop = cancellationToken.Register(listener.Stop);
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        var body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
        HttpAnswer answer;
        if (path.StartsWith("/api/", StringComparison.Ordinal))
            answer = _axenta.Handle(request.HttpMethod, path, request.Headers["Authorization"], body);
        else if (path is "/login.html" or "/wialon/ajax.html")
            answer = _wialon.Handle(request.HttpMethod, path, request.Url.Query, body);
        else
            answer = ServeFile(path);

        var response = context.Response;
        response.StatusCode = answer.Status;
        response.ContentType = answer.ContentType;
        if (answer.Location is not null)
            response.RedirectLocation = answer.Location;
        response.ContentLength64 = answer.Body.Length;
        await response.OutputStream.WriteAsync(answer.Body);
        response.Close();
    }

    /// <summary>The update server's two files and the firmware catalog; a catalog line maps every version up to the latest to it.</summary>
    private HttpAnswer ServeFile(string path)
    {
        var suffix = new string(_tdLatest.Where(char.IsDigit).ToArray());
        return path switch
        {
            "/updates/ConfiguratorVersion.txt" => HttpAnswer.Text(_appVersion),
            "/updates/Configurator_setup.exe" => new HttpAnswer(200, "application/octet-stream",
                Encoding.ASCII.GetBytes($"#!/bin/sh\necho 'ValraDor {_appVersion} setup (stand-in): nothing to install'\n")),
            "/firmware/TD/GUIDE.txt" => HttpAnswer.Text($"0.0.0-{_tdLatest};{_tdLatest}\r\n"),
            _ when path == $"/firmware/TD/TD_{suffix}.zip" => new HttpAnswer(200, "application/zip", BuildDfuPackage(uint.Parse(suffix))),
            _ => new HttpAnswer(404, "text/plain", "Not found"u8.ToArray())
        };
    }

    /// <summary>
    /// A Nordic DFU zip (manifest.json, application .bin and its unsigned init packet .dat) whose
    /// init packet carries <paramref name="version"/> as fw_version.
    /// </summary>
    public static byte[] BuildDfuPackage(uint version)
    {
        var image = new byte[6144];
        new Random((int)version).NextBytes(image);
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            void Add(string name, byte[] data)
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(data);
            }
            Add("manifest.json", Encoding.UTF8.GetBytes(
                "{\"manifest\":{\"application\":{\"bin_file\":\"TD_" + version + ".bin\",\"dat_file\":\"TD_" + version + ".dat\"}}}"));
            Add($"TD_{version}.bin", image);
            Add($"TD_{version}.dat", BleDfuTarget.BuildInitPacket(version, image.Length));
        }
        return stream.ToArray();
    }
}

/// <summary>One HTTP answer of the stand-in.</summary>
public sealed record HttpAnswer(int Status, string ContentType, byte[] Body, string? Location = null)
{
    public static HttpAnswer Json(int status, string json) => new(status, "application/json", Encoding.UTF8.GetBytes(json));

    public static HttpAnswer Text(string text) => new(200, "text/plain", Encoding.UTF8.GetBytes(text));
}
