/*
 * Turns a ScoreboardState into vMix title commands and delivers them over a persistent TCP socket,
 * or as one HTTP GET per command when the configured port equals the HTTP API port. PushStateAsync
 * is the per-tick entry point: it picks the transport, reconnects with a throttle, then calls
 * BuildDiffCommands with the shared _lastPushedValues cache so that only layers whose value
 * changed are sent. That cache and _forceFullSyncNext are the shared state. Every reconnect,
 * disconnect or input change clears the cache and sets the flag, so the next push resends every
 * mapped field. LastStatus, LastCommandsPreview and TotalCommandsSent report the outcome to
 * callers.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using ScoreboardOcr.Core.Models;

namespace ScoreboardOcr.Core.Outputs;

/// <summary>
/// Cliente TCP para vMix: interfaz nativa sin loopback HTTP (<1ms vs ~5ms).
/// vMix acepta comandos por la misma API URL via TCP:
///   FUNCTION SetText Input={guid}&SelectedName={layer}&Value={valor}
/// Puerto TCP por defecto: 8099.
/// Cada comando termina con \r\n.
///
/// Optimización clave: en vez de SetText por cada counter por tick (24 fps),
/// mantenemos un diccionario de lo último empujado y solo emitimos el delta.
/// El refresh completo se dispara con ForceFullSync(), al reconectar o al cambiar de input.
/// </summary>
public sealed class VmixTcpTitleClient : IDisposable
{
    /// <summary>Reusa socket keep-alive — vMix soporta sesiones long-lived.</summary>
    private TcpClient? _client;
    private NetworkStream? _stream;
    /// <summary>
    /// Host and port of the current socket or of the last connect attempt; a push to a different
    /// pair drops the socket before reconnecting.
    /// </summary>
    private string _connectedHost = string.Empty;
    private int _connectedPort;
    /// <summary>
    /// Input the cache belongs to; once it changes, cached values no longer describe what the new
    /// title shows, so the cache is wiped.
    /// </summary>
    private string _lastInputName = string.Empty;
    /// <summary>
    /// Time since the last connect attempt; PushStateAsync restarts it on each attempt and skips
    /// attempts within 1500 ms of the previous one.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _reconnectWatch = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// False until the first attempt, so the very first push connects without waiting out the
    /// throttle.
    /// </summary>
    private bool _hasAttemptedConnect;
    /// <summary>
    /// Cliente HTTP fallback. Si el usuario pone puerto 8088 (HTTP API) en vez de 8099 (TCP),
    /// el output cae al HTTP interno de vMix en vez de TCP. Latencia ~5ms vs <1ms TCP.
    /// </summary>
    private readonly HttpClient _httpFallback = new()
    {
        Timeout = TimeSpan.FromMilliseconds(500),
    };
    /// <summary>
    /// Set only after a whole HTTP batch succeeds; it lets IsConnected report true while no TCP
    /// socket exists.
    /// </summary>
    private volatile bool _httpFallbackConnected;

    /// <summary>Diccionario de lo último empujado, para enviar sólo deltas por tick.</summary>
    private readonly Dictionary<string, string> _lastPushedValues = new(StringComparer.Ordinal);

    /// <summary>Buffer reutilizable para drenar respuestas sin alocar.</summary>
    private readonly byte[] _drainBuf = new byte[1024];

    /// <summary>Cuando true, el próximo push manda TODOS los comandos (forzar refresh completo).</summary>
    private volatile bool _forceFullSyncNext = true;

    public string LastStatus { get; private set; } = "Desconectado";
    public string LastCommandsPreview { get; private set; } = string.Empty;
    /// <summary>
    /// Grows by the number of command lines in each delivered batch, not by the number of pushes.
    /// </summary>
    public long TotalCommandsSent { get; private set; }
    /// <summary>
    /// True for a connected TCP socket with its stream, or after the last HTTP batch succeeded.
    /// </summary>
    public bool IsConnected => (_client is { Connected: true } && _stream is not null) || _httpFallbackConnected;

    /// <summary>Marca el próximo push como un full sync (mandar todos los campos sin filtrar por diff).
    /// Útil al cambiar de input o tras reconexión.</summary>
    public void ForceFullSync() => _forceFullSyncNext = true;

    /// <summary>
    /// Construye la lista de comandos vMix (un comando por campo del scoreboard).
    /// Cada line es un FUNCTION SetText con &Input y &SelectedName y &Value.
    /// En modo "diff" (forceAll=false), sólo agrega campos cuyo valor cambió.
    /// </summary>
    public static (string text, int cmdCount) BuildDiffCommands(
        ScoreboardState s, OutputConfig cfg, TimingAndSanityConfig timing,
        Dictionary<string, string>? previousValues, bool forceAll)
    {
        // Without a target input no command can be addressed, so nothing is built; callers treat a
        // count of 0 as nothing to send.
        if (string.IsNullOrWhiteSpace(cfg.VmixTitleInput))
        {
            return (string.Empty, 0);
        }

        // A null or empty map falls back to the defaults, so a config saved with no entries still
        // drives the standard layers.
        var map = cfg.VmixTitleMap is { Count: > 0 }
            ? cfg.VmixTitleMap
            : OutputConfig.CreateDefaultVmixTitleMap();
        // The input is encoded once and reused in every command line.
        var input = EncodeVmixParam(cfg.VmixTitleInput.Trim());
        var clock = s.FormatGameClock(timing.ShowClockTenthsUnderOneMinute);
        var shotClock = s.FormatShotClock(timing.ShowShotClockTenthsUnderFiveSeconds);

        // Standard fields are always sent as SetText; a field is skipped when its key has no layer
        // or a blank layer in the map.
        var campos = new (string Name, string Value)[]
        {
            ("clock", clock),
            ("shotclock", shotClock),
            ("home_score", s.HomeScore.ToString()),
            ("away_score", s.AwayScore.ToString()),
            ("home_fouls", s.HomeFouls.ToString()),
            ("away_fouls", s.AwayFouls.ToString()),
            ("period", s.Period.ToString()),
            ("home_timeouts", s.HomeTimeouts.ToString()),
            ("away_timeouts", s.AwayTimeouts.ToString()),
        };

        var sb = new StringBuilder(512);
        var cmdCount = 0;

        foreach (var (name, valueStr) in campos)
        {
            if (!map.TryGetValue(name, out var layer) || string.IsNullOrWhiteSpace(layer))
            {
                continue;
            }

            var trimmedLayer = layer.Trim();
            // The cache is keyed by layer, not by field key, with "T:" marking text state; two
            // fields mapped to the same layer share one entry.
            var cacheKey = "T:" + trimmedLayer;
            // Diff check, active only with forceAll false and a cache present. Example: home_score
            // cached as "52" and still 52 gives no command; when it becomes 54, one SetText line
            // is written and the cache becomes "54".
            if (!forceAll && previousValues is not null
                && previousValues.TryGetValue(cacheKey, out var prev)
                && prev == valueStr)
            {
                continue; // unchanged since last push — skip
            }

            sb.Append("FUNCTION SetText Input=")
                .Append(input)
                .Append("&SelectedName=")
                .Append(EncodeVmixParam(trimmedLayer))
                .Append("&Value=")
                .Append(EncodeVmixParam(valueStr))
                .Append("\r\n");
            // The cache is updated while the text is built, before sending; a failed send clears
            // the cache again (through Disconnect on the TCP path).
            if (previousValues is not null)
            {
                previousValues[cacheKey] = valueStr;
            }
            cmdCount++;
        }

        // Bonus and possession reduce to on/off; each arrow is compared with Home or Away
        // separately, so at most one arrow is on and both are off for any other direction.
        foreach (var (key, active, label) in new[]
                 {
                     ("home_bonus", s.HomeBonus, "BONUS"),
                     ("away_bonus", s.AwayBonus, "BONUS"),
                     ("home_arrow", s.Possession == PossessionDirection.Home, "◀"),
                     ("away_arrow", s.Possession == PossessionDirection.Away, "▶"),
                 })
        {
            if (!map.TryGetValue(key, out var layer) || string.IsNullOrWhiteSpace(layer))
            {
                continue;
            }

            var trimmedLayer = layer.Trim();
            var valueStr = active ? "1" : "0";
            // The prefix records which mode the cached state was sent in. Turning
            // VmixToggleIndicatorVisibility on changes the key from "T:HomeBonus.Text" to
            // "V:HomeBonus.Text", finds nothing cached, and so resends the indicator in the new
            // mode.
            var cacheKey = (cfg.VmixToggleIndicatorVisibility ? "V:" : "T:") + trimmedLayer;
            if (!forceAll && previousValues is not null
                && previousValues.TryGetValue(cacheKey, out var prev)
                && prev == valueStr)
            {
                continue;
            }

            // Visibility mode keeps the layer's designed content and only shows or hides it.
            if (cfg.VmixToggleIndicatorVisibility)
            {
                // A layer name ending in ".Source", in any case, gets the image visibility
                // functions; any other name gets the text ones.
                var isImageLayer = trimmedLayer.EndsWith(".Source", StringComparison.OrdinalIgnoreCase);
                var fn = isImageLayer
                    ? (active ? "SetImageVisibleOn" : "SetImageVisibleOff")
                    : (active ? "SetTextVisibleOn" : "SetTextVisibleOff");
                sb.Append("FUNCTION ")
                    .Append(fn)
                    .Append(" Input=")
                    .Append(input)
                    .Append("&SelectedName=")
                    .Append(EncodeVmixParam(trimmedLayer))
                    .Append("\r\n");
            }
            else
            {
                // Text mode writes the label when on and an empty value when off, e.g. HomeBonus
                // true writes "BONUS" and false clears the layer.
                sb.Append("FUNCTION SetText Input=")
                    .Append(input)
                    .Append("&SelectedName=")
                    .Append(EncodeVmixParam(trimmedLayer))
                    .Append("&Value=")
                    .Append(EncodeVmixParam(active ? label : string.Empty))
                    .Append("\r\n");
            }

            if (previousValues is not null)
            {
                previousValues[cacheKey] = valueStr;
            }
            cmdCount++;
        }

        // Custom values are looked up first as "custom:" plus key, then as the bare key, so a map
        // can address them either way.
        foreach (var custom in s.CustomValues)
        {
            string? layer = null;
            if (!map.TryGetValue("custom:" + custom.Key, out layer) || string.IsNullOrWhiteSpace(layer))
            {
                // A failed bare-key lookup leaves layer null, which the next check skips.
                map.TryGetValue(custom.Key, out layer);
            }
            if (string.IsNullOrWhiteSpace(layer))
            {
                continue;
            }

            var trimmedLayer = layer.Trim();
            // A key missing from CustomValueKinds yields default(CustomParameterKind).
            s.CustomValueKinds.TryGetValue(custom.Key, out var kind);
            var isIndicator = kind == CustomParameterKind.Indicator;

            // Custom indicators use visibility commands only while the toggle setting is on;
            // otherwise their raw value is written as text like any other custom value.
            if (isIndicator && cfg.VmixToggleIndicatorVisibility)
            {
                // Only the exact string "1" counts as on; any other value, "true" included, hides
                // the layer.
                var active = custom.Value == "1";
                var valueStr = active ? "1" : "0";
                var cacheKey = "V:" + trimmedLayer;
                if (!forceAll && previousValues is not null
                    && previousValues.TryGetValue(cacheKey, out var prev)
                    && prev == valueStr)
                {
                    continue;
                }

                var isImageLayer = trimmedLayer.EndsWith(".Source", StringComparison.OrdinalIgnoreCase);
                var fn = isImageLayer
                    ? (active ? "SetImageVisibleOn" : "SetImageVisibleOff")
                    : (active ? "SetTextVisibleOn" : "SetTextVisibleOff");
                sb.Append("FUNCTION ")
                    .Append(fn)
                    .Append(" Input=")
                    .Append(input)
                    .Append("&SelectedName=")
                    .Append(EncodeVmixParam(trimmedLayer))
                    .Append("\r\n");
                if (previousValues is not null)
                {
                    previousValues[cacheKey] = valueStr;
                }
                cmdCount++;
            }
            else
            {
                // The text path writes the value as given, encoded, and caches it under "T:".
                var valueStr = custom.Value;
                var cacheKey = "T:" + trimmedLayer;
                if (!forceAll && previousValues is not null
                    && previousValues.TryGetValue(cacheKey, out var prev)
                    && prev == valueStr)
                {
                    continue;
                }

                sb.Append("FUNCTION SetText Input=")
                    .Append(input)
                    .Append("&SelectedName=")
                    .Append(EncodeVmixParam(trimmedLayer))
                    .Append("&Value=")
                    .Append(EncodeVmixParam(valueStr))
                    .Append("\r\n");
                if (previousValues is not null)
                {
                    previousValues[cacheKey] = valueStr;
                }
                cmdCount++;
            }
        }

        // The batch is one string of CRLF-terminated lines, ready for a single socket write or for
        // splitting into GETs.
        return (sb.ToString(), cmdCount);
    }

    public async Task PushStateAsync(ScoreboardState state, OutputConfig cfg, TimingAndSanityConfig timing, CancellationToken ct)
    {
        if (!cfg.EnableVmixTcpTitle)
        {
            // Turning the output off closes the socket and wipes the cache, so turning it back on
            // starts with a full sync.
            if (IsConnected) Disconnect("Desactivado");
            return;
        }

        var host = string.IsNullOrWhiteSpace(cfg.VmixTcpHost) ? "127.0.0.1" : cfg.VmixTcpHost.Trim();
        // The port is clamped into the valid TCP range, e.g. 0 becomes 1 and 70000 becomes 65535.
        var port = Math.Clamp(cfg.VmixTcpPort, 1, 65535);
        var inputName = cfg.VmixTitleInput?.Trim() ?? string.Empty;

        // Solo generar preview si no hay uno cached o forzamos un sync total.
        if (string.IsNullOrEmpty(LastCommandsPreview) || _forceFullSyncNext)
        {
            // A null cache builds a complete preview without touching _lastPushedValues, so making
            // the preview never suppresses a real send.
            var (preview, _) = BuildDiffCommands(state, cfg, timing, null, forceAll: true);
            // An empty result, as when no input is set, keeps the previous preview.
            if (!string.IsNullOrEmpty(preview))
            {
                LastCommandsPreview = preview;
            }
        }

        // With no input there is no addressable title, so the status explains it and no connection
        // is attempted.
        if (string.IsNullOrEmpty(inputName))
        {
            LastStatus = "Falta nombre/GUID de Input del GT Title";
            return;
        }

        // FALLBACK al API REST de vMix si el usuario puso el puerto HTTP (8088).
        // El TCP de vMix (8099) implementa el mismo lenguaje de comandos que la API HTTP.
        if (port == cfg.VmixHttpPort)
        {
            // Moving to HTTP closes any open socket; Disconnect also clears the cache, so HTTP
            // starts with a full sync.
            if (_client is not null)
            {
                Disconnect("Cambiando a HTTP API...");
            }
            await PushViaHttpApiAsync(state, cfg, timing, host, port, inputName, ct);
            return;
        }

        // From here on IsConnected reflects only the TCP socket.
        _httpFallbackConnected = false;

        // Cambió destino / input → cierran todo y forzamos reconexion
        if (_connectedHost != host || _connectedPort != port)
        {
            // A new host or port drops the socket; the reconnect below opens one to the new
            // target.
            Disconnect("Cambiando destino...");
        }
        else if (_lastInputName != inputName)
        {
            // Same target with a different input keeps the socket and resets only the diff state.
            _lastInputName = inputName;
            _lastPushedValues.Clear();
            _forceFullSyncNext = true;
        }

        if (!IsConnected)
        {
            // No spamear reconexión más de 1 vez / 1.5s
            if (_hasAttemptedConnect && _reconnectWatch.ElapsedMilliseconds < 1500)
            {
                // Inside the throttle window the tick is dropped and LastStatus keeps the previous
                // failure text.
                return;
            }
            _hasAttemptedConnect = true;
            _reconnectWatch.Restart();

            // On failure TryConnectAsync has already set LastStatus.
            if (!await TryConnectAsync(host, port, ct))
            {
                return;
            }

            // Tras reconectar, forzamos full sync para que vMix se sincronice
            _lastInputName = inputName;
            // After a fresh connect the layer values in vMix are unknown, so the cache is
            // discarded and everything is resent. The input name is recorded here because a
            // destination change skipped that step above.
            _lastPushedValues.Clear();
            _forceFullSyncNext = true;
        }

        // Drenar respuestas pendientes de vMix ANTES de mandar — algunas versiones
        // de vMix responden "OK FUNCTION ..." y si el buffer crece Send bloquea.
        DrainResponsesNonBlocking();

        // The flag is read before building and cleared after, so a forced full sync is used up by
        // this one batch.
        var useFullSync = _forceFullSyncNext;
        var (payload, cmdCount) = BuildDiffCommands(state, cfg, timing, _lastPushedValues, useFullSync);
        _forceFullSyncNext = false;

        // When nothing changed or no layer is mapped, nothing is written and LastStatus stays as
        // it was.
        if (cmdCount == 0 || string.IsNullOrEmpty(payload))
        {
            // Nada cambió — no spamear vMix.
            return;
        }

        try
        {
            var bytes = Encoding.UTF8.GetBytes(payload);
            // WriteAsync (no Async-then-fire-and-forget) es ya asíncrono y
            // respeta backpressure del socket. FlushAsync fuerza el envío.
            await _stream!.WriteAsync(bytes, ct);
            await _stream.FlushAsync(ct);
            // Counters and preview update only after the flush returns, so a failed write adds
            // nothing.
            TotalCommandsSent += cmdCount;
            LastCommandsPreview = payload;

            // Drenar respuestas de vMix (eco de comandos OK + posibles errores).
            var response = DrainResponsesNonBlocking();
            // A reply containing "ERR", in any case, sets an error status instead of the OK
            // status; the socket stays open.
            if (response.Contains("ERR", StringComparison.OrdinalIgnoreCase))
            {
                LastStatus = $"vMix TCP {host}:{port} respondió error: {response.Trim()}";
                return;
            }

            LastStatus = $"Conectado TCP vMix {host}:{port} OK ({TotalCommandsSent} cmds)";
        }
        catch (Exception ex)
        {
            // Any write failure drops the socket and clears the cache, so the next attempt after
            // the 1500 ms throttle reconnects and sends a full sync.
            Disconnect($"Reintentando conexión TCP {host}:{port} (recuerda: TCP vMix es 8099) — {ex.Message}");
        }
    }

    /// <summary>
    /// Fallback: cuando el usuario configura el puerto HTTP de vMix (8088) en vez del TCP
    /// (8099), el formato del comando es el mismo (vMix aceptó los mismos comandos por ambos
    /// protocolos legacy). Lo que cambia es la latencia: TCP es keep-alive persistente,
    /// HTTP requiere un GET por comando. Para mitigar, sólo se envían los comandos del diff.
    /// </summary>
    private async Task PushViaHttpApiAsync(ScoreboardState state, OutputConfig cfg, TimingAndSanityConfig timing,
        string host, int httpPort, string inputName, CancellationToken ct)
    {
        // Track input change to trigger full resync
        if (_lastInputName != inputName)
        {
            // The same input-change rule as the TCP path, needed here because this path never
            // reaches that bookkeeping.
            _lastInputName = inputName;
            _lastPushedValues.Clear();
            _forceFullSyncNext = true;
        }

        // The flag is read before building and cleared after, as on the TCP path.
        var useFullSync = _forceFullSyncNext;
        var (payload, cmdCount) = BuildDiffCommands(state, cfg, timing, _lastPushedValues, useFullSync);
        _forceFullSyncNext = false;

        if (cmdCount == 0 || string.IsNullOrEmpty(payload))
        {
            return;
        }

        try
        {
            // vMix HTTP API acepta una sola FUNCTION por GET. Para bulk, hacemos loop
            // con cada comando — pero ya con referencia cached de cliente + diff, así
            // que típicamente solo van 1-3 comandos por tick en steady state.
            var lines = payload.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            // Each command line becomes one GET, sent in order; a non-success status does not stop
            // the lines after it, which are already in the cache.
            var refused = false;
            foreach (var line in lines)
            {
                // Only lines that start with "FUNCTION " become requests.
                if (!line.StartsWith("FUNCTION ", StringComparison.Ordinal))
                {
                    continue;
                }

                // Format: FUNCTION SetText Input=X&SelectedName=Y&Value=Z
                // Convertir a URL: http://host:8088/api/?Function=SetText&Input=X&...
                var rest = line.Substring("FUNCTION ".Length);
                // Example: "FUNCTION SetTextVisibleOn
                // Input=Scoreboard&SelectedName=HomeBonus.Text" splits into fnName
                // "SetTextVisibleOn" and the params
                // "Input=Scoreboard&SelectedName=HomeBonus.Text". BuildDiffCommands has already
                // percent-encoded the params, so they go into the query after Function= unchanged.
                var spaceIdx = rest.IndexOf(' ');
                if (spaceIdx <= 0) continue;
                var fnName = rest.Substring(0, spaceIdx);
                var paramsStr = rest.Substring(spaceIdx + 1);
                var url = $"http://{host}:{httpPort}/api/?Function={fnName}&{paramsStr}";

                // Each GET is bounded by the 500 ms client timeout as well as by ct.
                using var resp = await _httpFallback.GetAsync(url, ct);
                if (!resp.IsSuccessStatusCode)
                {
                    // The response body goes into the status so the user sees the message vMix
                    // returned.
                    var errBody = await resp.Content.ReadAsStringAsync(ct);
                    LastStatus = $"vMix HTTP :{httpPort} error {(int)resp.StatusCode}: {errBody.Trim()}";
                    _httpFallbackConnected = false;
                    refused = true;
                }
            }

            // Totals, preview and the connected flag update only when every line succeeded.
            if (refused) return;
            TotalCommandsSent += cmdCount;
            LastCommandsPreview = payload;
            _httpFallbackConnected = true;
            LastStatus = $"OK vía HTTP :{httpPort} ({TotalCommandsSent} cmds) — pon TCP=8099 para <1ms";
        }
        catch (Exception ex)
        {
            // Timeouts and connection errors end up here; the fallback counts as disconnected
            // until a later batch succeeds, and that batch resends every mapped field.
            _httpFallbackConnected = false;
            _lastPushedValues.Clear();
            _forceFullSyncNext = true;
            LastStatus = $"Error HTTP vMix {host}:{httpPort}: {ex.Message}";
        }
    }

    private async Task<bool> TryConnectAsync(string host, int port, CancellationToken ct)
    {
        // With Nagle off, small command batches leave at once instead of waiting to be
        // coalesced.
        var client = new TcpClient
        {
            NoDelay = true, // disable Nagle — cada comando va al wire ya
        };
        try
        {
            // Timeout de connect 400ms para no trabar el loop OCR.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token aborts the connect after 400 ms or when the caller's token fires,
            // whichever comes first.
            connectCts.CancelAfter(400);

            // The target is recorded before connecting, so the ticks after a failed attempt do
            // not take it for a new destination.
            _connectedHost = host;
            _connectedPort = port;
            await client.ConnectAsync(host, port, connectCts.Token);
            // The socket fields are assigned only after ConnectAsync returns, so a failed connect
            // leaves _client and _stream unchanged.
            _client = client;
            _stream = client.GetStream();
            LastStatus = $"Conectado a vMix {host}:{port}";
            return true;
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user through the status; the unused socket
            // is released.
            client.Dispose();
            LastStatus = $"Sin conexión con vMix {host}:{port} ({ex.Message})";
            return false;
        }
    }

    /// <summary>
    /// Lee cualquier respuesta pendiente de vMix sin bloquear. vMix responde
    /// "OK <eco del comando>" o "ERR <motivo>" por cada FUNCTION. Si nunca
    /// drenamos, el buffer crece y Send eventualmente bloquea.
    /// </summary>
    private string DrainResponsesNonBlocking()
    {
        var responseText = string.Empty;
        try
        {
            // Reads only while the stream reports data already waiting, so the drain never waits
            // on the socket; with no stream or no data it returns an empty string.
            while (_stream is { DataAvailable: true })
            {
                var n = _stream.Read(_drainBuf, 0, _drainBuf.Length);
                // A zero-byte read means the peer closed the connection, so the loop stops.
                if (n <= 0) break;
                responseText += Encoding.UTF8.GetString(_drainBuf, 0, n);
            }
        }
        catch
        {
            // Drenar es best-effort; las excepciones se ignoran.
        }
        return responseText;
    }

    public void Disconnect(string reason = "Desconectado")
    {
        // Each dispose is guarded so that a failure closing one does not block the other or the
        // state reset below.
        try { _stream?.Dispose(); } catch { }
        try { _client?.Dispose(); } catch { }
        _stream = null;
        _client = null;
        _httpFallbackConnected = false;
        // Clearing the cache and setting the force flag make the next successful connection or
        // HTTP batch resend every mapped field.
        _lastPushedValues.Clear();
        _forceFullSyncNext = true;
        LastStatus = reason;
    }

    /// <summary>
    /// Escapa los caracteres especiales del parametro vMix para mantener el comando
    /// en una sola línea. El parser de vMix usa & como separador de params;
    /// URL-encoding mínimo lo cubre.
    /// </summary>
    private static string EncodeVmixParam(string value)
    {
        // Null or empty gives an empty string, so text mode emits "&Value=" with nothing after it
        // and clears the layer.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Uri.EscapeDataString escapa todo lo que no sea unreserved (letras, dígitos, -._~).
        return Uri.EscapeDataString(value)
            .Replace("%3A", ":", StringComparison.OrdinalIgnoreCase); // vMix entiende ":" literal en nombres de layer
    }

    public void Dispose()
    {
        // Closes the socket through Disconnect, then releases the shared HttpClient.
        Disconnect("Cerrado");
        _httpFallback.Dispose();
    }
}
