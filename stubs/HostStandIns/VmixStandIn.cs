/*
 * STAND-IN for vMix's two control APIs as ScoreboardOcr's outputs use them: the TCP API (port
 * 8099), which takes "FUNCTION <Name> <query>" lines and answers each with "OK <command>" or
 * "ERR <reason>", and the HTTP API (port 8088), where GET /api returns the input list as XML
 * (what VmixApiDiscovery.ParseVmixApiXml reads) and GET /api/?Function=<Name>&... runs a function
 * (200, or 500 with the reason). The inputs and their text and image fields come from
 * vmix-titles.json; SetText, SetTextVisibleOn/Off and SetImageVisibleOn/Off change them, so the
 * next GET /api shows the new values (visibility as a visible="False" attribute). Every other
 * function is refused. Each command is reported through the log delegate.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace HostStandIns;

/// <summary>Una entrada de vMix con sus campos de texto e imagen (nombre → valor).</summary>
public sealed class VmixInputData
{
    public int Number { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ShortTitle { get; set; } = string.Empty;
    public Dictionary<string, string> Text { get; set; } = new();
    public Dictionary<string, string> Image { get; set; } = new();
    /// <summary>Campos ocultos por SetTextVisibleOff / SetImageVisibleOff.</summary>
    public HashSet<string> Hidden { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class VmixStandIn : IDisposable
{
    private readonly object _lock = new();
    private readonly List<VmixInputData> _inputs;
    private readonly Action<string, string> _log;
    private readonly TcpListener _tcp;
    private readonly MiniHttpServer _http;

    public int TcpPort { get; }
    public int HttpPort => _http.Port;

    public VmixStandIn(string dataFile, IPAddress bind, int tcpPort, int httpPort, Action<string, string> log)
    {
        _log = log;
        var data = JsonSerializer.Deserialize<VmixData>(File.ReadAllText(dataFile),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
        _inputs = data?.Inputs ?? new List<VmixInputData>();
        foreach (var input in _inputs)
        {
            // Los nombres de campo se buscan sin distinguir mayúsculas.
            input.Text = new Dictionary<string, string>(input.Text, StringComparer.OrdinalIgnoreCase);
            input.Image = new Dictionary<string, string>(input.Image, StringComparer.OrdinalIgnoreCase);
        }

        _tcp = new TcpListener(bind, tcpPort);
        _tcp.Start();
        TcpPort = ((IPEndPoint)_tcp.LocalEndpoint).Port;
        _ = AcceptTcpLoopAsync();
        _http = new MiniHttpServer(bind, httpPort, HandleHttp);
    }

    private sealed class VmixData
    {
        public List<VmixInputData> Inputs { get; set; } = new();
    }

    /// <summary>Valor actual de un campo (texto o imagen) y si está visible; null si no existe.</summary>
    public (string Value, bool Visible)? GetField(string input, string field)
    {
        lock (_lock)
        {
            var i = FindInput(input);
            if (i is null) return null;
            if (!i.Text.TryGetValue(field, out var v) && !i.Image.TryGetValue(field, out v)) return null;
            return (v, !i.Hidden.Contains(field));
        }
    }

    /// <summary>El XML de GET /api: &lt;vmix&gt;&lt;inputs&gt;&lt;input ...&gt;&lt;text name=...&gt;valor&lt;/text&gt;...</summary>
    public string BuildApiXml()
    {
        lock (_lock)
        {
            var inputs = new XElement("inputs");
            foreach (var i in _inputs)
            {
                var el = new XElement("input",
                    new XAttribute("key", i.Key), new XAttribute("number", i.Number), new XAttribute("type", i.Type),
                    new XAttribute("title", i.Title), new XAttribute("shortTitle", i.ShortTitle), i.Title);
                el.Add(Fields("text", i.Text, i.Hidden));
                el.Add(Fields("image", i.Image, i.Hidden));
                inputs.Add(el);
            }
            return new XElement("vmix", new XElement("version", "stand-in"), inputs).ToString();
        }

        static IEnumerable<XElement> Fields(string tag, Dictionary<string, string> fields, HashSet<string> hidden) =>
            fields.Select((f, index) => new XElement(tag, new XAttribute("index", index), new XAttribute("name", f.Key),
                hidden.Contains(f.Key) ? new XAttribute("visible", "False") : null, f.Value));
    }

    /// <summary>
    /// Ejecuta una función de vMix. Devuelve null si se aplicó, o el motivo del rechazo.
    /// </summary>
    public string? ApplyFunction(string function, string query)
    {
        var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq < 0) args[WebUtility.UrlDecode(pair)] = string.Empty;
            else args[WebUtility.UrlDecode(pair[..eq])] = WebUtility.UrlDecode(pair[(eq + 1)..]);
        }

        lock (_lock)
        {
            args.TryGetValue("Input", out var inputName);
            var input = FindInput(inputName ?? string.Empty);
            if (input is null) return $"Input not found: {inputName}";
            args.TryGetValue("SelectedName", out var name);
            name ??= string.Empty;

            bool isText = input.Text.ContainsKey(name), isImage = input.Image.ContainsKey(name);
            switch (function.ToLowerInvariant())
            {
                case "settext" when isText:
                    input.Text[name] = args.TryGetValue("Value", out var value) ? value : string.Empty;
                    return null;
                case "settextvisibleon" when isText:
                case "setimagevisibleon" when isImage:
                    input.Hidden.Remove(name);
                    return null;
                case "settextvisibleoff" when isText:
                case "setimagevisibleoff" when isImage:
                    input.Hidden.Add(name);
                    return null;
                case "settext" or "settextvisibleon" or "settextvisibleoff" or "setimagevisibleon" or "setimagevisibleoff":
                    return $"{function}: the input '{inputName}' has no such field: {name}";
                default:
                    return $"Function not supported by the stand-in: {function}";
            }
        }
    }

    // vMix identifica una entrada por key (GUID), número, o título / título corto (distingue mayúsculas).
    private VmixInputData? FindInput(string id) =>
        _inputs.FirstOrDefault(i => i.Key.Equals(id, StringComparison.OrdinalIgnoreCase) || i.Number.ToString() == id)
        ?? _inputs.FirstOrDefault(i => i.Title == id || i.ShortTitle == id);

    private HttpResponseData HandleHttp(HttpRequestData req)
    {
        if (!req.Path.TrimEnd('/').Equals("/api", StringComparison.OrdinalIgnoreCase))
            return new HttpResponseData(404, "text/plain; charset=utf-8", "Not found");

        var function = req.Query.Split('&').Select(p => p.Split('=', 2))
            .FirstOrDefault(p => p[0].Equals("Function", StringComparison.OrdinalIgnoreCase) && p.Length == 2)?[1];
        if (function is null)
        {
            _log("vMix HTTP", $"{req.Method} {req.Path} (lista de inputs)");
            return new HttpResponseData(200, "text/xml; charset=utf-8", BuildApiXml());
        }

        var error = ApplyFunction(WebUtility.UrlDecode(function), req.Query);
        _log("vMix HTTP", $"{req.Method} {req.Path}?{WebUtility.UrlDecode(req.Query)} -> {error ?? "OK"}");
        return error is null
            ? new HttpResponseData(200, "text/plain; charset=utf-8", "Function completed successfully.")
            : new HttpResponseData(500, "text/plain; charset=utf-8", error);
    }

    private async Task AcceptTcpLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _tcp.AcceptTcpClientAsync(); }
            catch { return; } // listener stopped
            _ = Task.Run(() => ServeTcpAsync(client));
        }
    }

    private async Task ServeTcpAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.UTF8);
                string? line;
                while ((line = await reader.ReadLineAsync()) is not null)
                {
                    if (line.Length == 0) continue;
                    // "FUNCTION SetText Input=X&SelectedName=Y&Value=Z"
                    var parts = line.Split(' ', 3);
                    string? error = parts[0].Equals("FUNCTION", StringComparison.OrdinalIgnoreCase) && parts.Length >= 2
                        ? ApplyFunction(parts[1], parts.Length == 3 ? parts[2] : string.Empty)
                        : $"Unknown command: {parts[0]}";
                    _log("vMix TCP", $"{WebUtility.UrlDecode(line)} -> {error ?? "OK"}");
                    var reply = error is null ? "OK " + line : "ERR " + error;
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(reply + "\r\n"));
                }
            }
            catch (IOException) { } // the client hung up
        }
    }

    public void Dispose()
    {
        _tcp.Stop();
        _http.Dispose();
    }
}
