/*
 * Turns scoreboard snapshots into key-value text and XML and pushes them to several outputs from
 * one background worker. Callers feed EnqueueIfNeeded, which queues a snapshot only on a data
 * change, a forced send or a due heartbeat. A two-slot channel that drops its oldest entry keeps
 * the worker on recent states. For each state the worker builds both payloads and stores them for
 * the preview properties and the local HTTP feed. It then calls the title-control client, UDP
 * sender, XML file writer, HTTP server check and JSON post, in that order. UDP, file, HTTP and
 * JSON failures go to LastOutputError rather than being thrown, and Dispose cancels the shared
 * token before tearing down sockets and listeners.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using ScoreboardOcr.Core.Models;

namespace ScoreboardOcr.Core.Outputs;

public sealed class ScoreboardOutputDispatcher : IDisposable
{
    /// <summary>
    /// Each queued item carries its own config pair, so the worker sends with the settings that
    /// were passed when that snapshot was enqueued.
    /// </summary>
    private readonly Channel<(ScoreboardState State, OutputConfig Cfg, TimingAndSanityConfig Timing)> _channel;
    private readonly Task _workerTask;
    /// <summary>
    /// One token shared by the worker loop, the title-control push and the JSON post; Dispose
    /// cancels it to stop all three.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Created on first UDP send and reused. The host and port fields below record what
    /// _cachedEndPoint was built from, so parsing and DNS run only when either changes.
    /// </summary>
    private Socket? _udpSocket;
    private int _cachedUdpPort;
    private string _cachedUdpHost = string.Empty;
    private IPEndPoint? _cachedEndPoint;

    /// <summary>
    /// The current feed listener and the port it was started on; EnsureHttpXmlServer compares both
    /// against config on every processed state.
    /// </summary>
    private HttpListener? _httpXmlListener;
    private int _activeHttpXmlPort;

    /// <summary>
    /// The 400 ms timeout bounds how long one JSON post can hold up the single worker before it
    /// reaches the next queued state.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMilliseconds(400) };

    /// <summary>
    /// Baseline for change detection, read and replaced only in EnqueueIfNeeded, so it tracks what
    /// was queued rather than what the worker finished sending.
    /// </summary>
    private ScoreboardState? _lastQueuedState;
    /// <summary>
    /// Volatile because the worker writes these while the HTTP feed task and the preview getters
    /// read them from other threads; the initial empty element lets the feed answer with XML before
    /// the first state arrives.
    /// </summary>
    private volatile string _latestXmlPayload = "<scoreboard />";
    private volatile string _latestKeyValuePayload = string.Empty;
    private readonly VmixTcpTitleClient _vmixTcp = new();

    /// <summary>
    /// Measures time since the last enqueue of any kind, so a change also postpones the next
    /// heartbeat.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _heartbeatWatch = System.Diagnostics.Stopwatch.StartNew();

    public long TotalUdpPacketsSent { get; private set; }
    public long TotalXmlWrites { get; private set; }
    public long TotalVmixCommandsSent => _vmixTcp.TotalCommandsSent;
    public bool IsVmixTcpConnected => _vmixTcp.IsConnected;
    public string VmixTcpStatus => _vmixTcp.LastStatus;
    public string LatestVmixPreview => _vmixTcp.LastCommandsPreview;
    public string LatestKeyValuePreview => _latestKeyValuePayload;
    public string LatestXmlPreview => _latestXmlPayload;
    public string LastOutputError { get; private set; } = string.Empty;
    public volatile bool OutputsBlockedByLicense;

    public void ForceVmixFullSync() => _vmixTcp.ForceFullSync();

    public ScoreboardOutputDispatcher()
    {
        // Capacity 2 with DropOldest: if the worker is busy, a new snapshot pushes out the oldest
        // queued one, so callers never block and the backlog never exceeds two states. Only the
        // worker reads; several threads may write.
        _channel = Channel.CreateBounded<(ScoreboardState, OutputConfig, TimingAndSanityConfig)>(new BoundedChannelOptions(2)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });

        // The worker starts at construction and runs until Dispose cancels it.
        _workerTask = Task.Run(ProcessLoopAsync);
    }

    public void EnqueueIfNeeded(ScoreboardState current, OutputConfig outCfg, TimingAndSanityConfig timingCfg, bool forceSend = false)
    {
        if (OutputsBlockedByLicense) return; // Bloqueo de salida en caso de trial expirado

        // forceSend skips the comparison; otherwise HasDataChanged decides against the last queued
        // snapshot, using the same tenths display flags the payloads use.
        bool changed = forceSend || current.HasDataChanged(_lastQueuedState, timingCfg.ShowClockTenthsUnderOneMinute, timingCfg.ShowShotClockTenthsUnderFiveSeconds);
        // A HeartbeatIntervalMs of 0 or less turns heartbeats off. Example: with 1000, an
        // unchanged state is queued again once 1000 ms have passed since the last enqueue.
        bool heartbeatDue = outCfg.HeartbeatIntervalMs > 0 && _heartbeatWatch.ElapsedMilliseconds >= outCfg.HeartbeatIntervalMs;

        if (!changed && !heartbeatDue)
        {
            return;
        }

        // The Clone() result is both queued and kept as the new baseline, and the watch restarts
        // so the heartbeat counts from this enqueue.
        var snapshot = current.Clone();
        _lastQueuedState = snapshot;
        _heartbeatWatch.Restart();

        // The result is ignored; with DropOldest, TryWrite only fails once Dispose has completed
        // the writer.
        _channel.Writer.TryWrite((snapshot, outCfg, timingCfg));
    }

    public static string BuildKeyValuePayload(ScoreboardState s, OutputConfig cfg, TimingAndSanityConfig timing)
    {
        // Resolves the output name for an id: a KeyMap entry that is present and not blank,
        // otherwise the id itself. Example: KeyMap {home_score: HS} gives the line HS=87.
        string K(string id) => cfg.KeyMap.TryGetValue(id, out var val) && !string.IsNullOrWhiteSpace(val) ? val : id;

        // Lines are name=value pairs ended by CRLF, in a fixed order, with custom values last.
        var sb = new StringBuilder(384);
        string strClock = s.FormatGameClock(timing.ShowClockTenthsUnderOneMinute);
        string strShot = s.FormatShotClock(timing.ShowShotClockTenthsUnderFiveSeconds);
        // Possession is written as home, visitor, or an empty value for any other direction.
        string possStr = s.Possession == PossessionDirection.Home ? "home" : s.Possession == PossessionDirection.Away ? "visitor" : "";

        sb.Append(K("clock")).Append('=').Append(strClock).Append("\r\n");
        // clock_mmss, minutes and seconds are zero-padded to two digits, so 5 minutes 7 seconds
        // gives 05:07, while clock carries the formatted display string.
        sb.Append(K("clock_mmss")).Append('=').Append($"{s.Minutes:00}:{s.Seconds:00}").Append("\r\n");
        sb.Append(K("minutes")).Append('=').Append($"{s.Minutes:00}").Append("\r\n");
        sb.Append(K("seconds")).Append('=').Append($"{s.Seconds:00}").Append("\r\n");
        sb.Append(K("tenths")).Append('=').Append(s.Tenths).Append("\r\n");

        sb.Append(K("shotclock")).Append('=').Append(strShot).Append("\r\n");
        // A blank shot clock produces an empty value instead of a number.
        sb.Append(K("shotclock_int")).Append('=').Append(s.IsShotClockBlank ? "" : s.ShotClock.ToString()).Append("\r\n");
        sb.Append(K("shotclock_tenths")).Append('=').Append(s.ShotClockTenths).Append("\r\n");

        sb.Append(K("home_score")).Append('=').Append(s.HomeScore).Append("\r\n");
        sb.Append(K("away_score")).Append('=').Append(s.AwayScore).Append("\r\n");
        sb.Append(K("home_fouls")).Append('=').Append(s.HomeFouls).Append("\r\n");
        sb.Append(K("away_fouls")).Append('=').Append(s.AwayFouls).Append("\r\n");
        sb.Append(K("period")).Append('=').Append(s.Period).Append("\r\n");
        sb.Append(K("home_timeouts")).Append('=').Append(s.HomeTimeouts).Append("\r\n");
        sb.Append(K("away_timeouts")).Append('=').Append(s.AwayTimeouts).Append("\r\n");
        sb.Append(K("home_bonus")).Append('=').Append(s.HomeBonus ? "1" : "0").Append("\r\n");
        sb.Append(K("away_bonus")).Append('=').Append(s.AwayBonus ? "1" : "0").Append("\r\n");
        sb.Append(K("possession")).Append('=').Append(possStr).Append("\r\n");

        // Custom keys also pass through K, so KeyMap can rename them the same way as the fixed
        // fields.
        foreach (var kv in s.CustomValues)
        {
            sb.Append(K(kv.Key)).Append('=').Append(kv.Value).Append("\r\n");
        }

        return sb.ToString();
    }

    public static string BuildXmlPayload(ScoreboardState s, OutputConfig cfg, TimingAndSanityConfig timing)
    {
        // Builds an element name from the mapped name by trimming it and keeping only letters,
        // digits, '_' and '-'. It falls back to the id, encoded as an XML name, if nothing is left
        // or the result starts with a digit. Example: "Home Score!" becomes HomeScore, while "24s"
        // for shotclock falls back to shotclock.
        string Tag(string id)
        {
            string raw = cfg.KeyMap.TryGetValue(id, out var val) && !string.IsNullOrWhiteSpace(val) ? val.Trim() : id;
            var sb = new StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
            }
            if (sb.Length == 0 || char.IsDigit(sb[0])) return System.Xml.XmlConvert.EncodeLocalName(id);
            return sb.ToString();
        }

        // Escapes markup characters in text values; a null result becomes empty.
        string Esc(string val) => System.Security.SecurityElement.Escape(val) ?? string.Empty;

        string strClock = s.FormatGameClock(timing.ShowClockTenthsUnderOneMinute);
        string strShot = s.FormatShotClock(timing.ShowShotClockTenthsUnderFiveSeconds);
        string possStr = s.Possession == PossessionDirection.Home ? "home" : s.Possession == PossessionDirection.Away ? "visitor" : "";

        var sb = new StringBuilder(640);
        // Same fields in the same order as the key-value payload, each as a child element of
        // scoreboard indented by two spaces.
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        sb.AppendLine("<scoreboard>");

        sb.Append("  <").Append(Tag("clock")).Append('>').Append(Esc(strClock)).Append("</").Append(Tag("clock")).AppendLine(">");
        sb.Append("  <").Append(Tag("clock_mmss")).Append('>').Append($"{s.Minutes:00}:{s.Seconds:00}").Append("</").Append(Tag("clock_mmss")).AppendLine(">");
        sb.Append("  <").Append(Tag("minutes")).Append('>').Append($"{s.Minutes:00}").Append("</").Append(Tag("minutes")).AppendLine(">");
        sb.Append("  <").Append(Tag("seconds")).Append('>').Append($"{s.Seconds:00}").Append("</").Append(Tag("seconds")).AppendLine(">");
        sb.Append("  <").Append(Tag("tenths")).Append('>').Append(s.Tenths).Append("</").Append(Tag("tenths")).AppendLine(">");

        sb.Append("  <").Append(Tag("shotclock")).Append('>').Append(Esc(strShot)).Append("</").Append(Tag("shotclock")).AppendLine(">");
        sb.Append("  <").Append(Tag("shotclock_int")).Append('>').Append(s.IsShotClockBlank ? "" : s.ShotClock.ToString()).Append("</").Append(Tag("shotclock_int")).AppendLine(">");
        sb.Append("  <").Append(Tag("shotclock_tenths")).Append('>').Append(s.ShotClockTenths).Append("</").Append(Tag("shotclock_tenths")).AppendLine(">");

        sb.Append("  <").Append(Tag("home_score")).Append('>').Append(s.HomeScore).Append("</").Append(Tag("home_score")).AppendLine(">");
        sb.Append("  <").Append(Tag("away_score")).Append('>').Append(s.AwayScore).Append("</").Append(Tag("away_score")).AppendLine(">");
        sb.Append("  <").Append(Tag("home_fouls")).Append('>').Append(s.HomeFouls).Append("</").Append(Tag("home_fouls")).AppendLine(">");
        sb.Append("  <").Append(Tag("away_fouls")).Append('>').Append(s.AwayFouls).Append("</").Append(Tag("away_fouls")).AppendLine(">");
        sb.Append("  <").Append(Tag("period")).Append('>').Append(s.Period).Append("</").Append(Tag("period")).AppendLine(">");
        sb.Append("  <").Append(Tag("home_timeouts")).Append('>').Append(s.HomeTimeouts).Append("</").Append(Tag("home_timeouts")).AppendLine(">");
        sb.Append("  <").Append(Tag("away_timeouts")).Append('>').Append(s.AwayTimeouts).Append("</").Append(Tag("away_timeouts")).AppendLine(">");
        sb.Append("  <").Append(Tag("home_bonus")).Append('>').Append(s.HomeBonus ? "1" : "0").Append("</").Append(Tag("home_bonus")).AppendLine(">");
        sb.Append("  <").Append(Tag("away_bonus")).Append('>').Append(s.AwayBonus ? "1" : "0").Append("</").Append(Tag("away_bonus")).AppendLine(">");
        sb.Append("  <").Append(Tag("possession")).Append('>').Append(possStr).Append("</").Append(Tag("possession")).AppendLine(">");

        // Custom values are escaped, and their keys go through Tag like the fixed ids.
        foreach (var kv in s.CustomValues)
        {
            string tag = Tag(kv.Key);
            sb.Append("  <").Append(tag).Append('>').Append(Esc(kv.Value)).Append("</").Append(tag).AppendLine(">");
        }

        sb.AppendLine("</scoreboard>");
        return sb.ToString();
    }

    private async Task ProcessLoopAsync()
    {
        try
        {
            // Runs until the token is cancelled; each item yields one pass over all enabled
            // outputs.
            await foreach (var (state, cfg, timing) in _channel.Reader.ReadAllAsync(_cts.Token))
            {
                // Both payloads are built and published even when outputs are blocked, so the
                // previews and the HTTP feed still show the latest state.
                string kvPayload = BuildKeyValuePayload(state, cfg, timing);
                string xmlPayload = BuildXmlPayload(state, cfg, timing);

                _latestKeyValuePayload = kvPayload;
                _latestXmlPayload = xmlPayload;

                // Checked again here because the flag may be set after a state was already queued.
                if (!OutputsBlockedByLicense)
                {
                    // Awaited first, so the other outputs for this state wait until the
                    // title-control push finishes.
                    await _vmixTcp.PushStateAsync(state, cfg, timing, _cts.Token);

                    if (cfg.EnableUdpKeyValue)
                    {
                        SendUdpDatagram(kvPayload, cfg.UdpHost, cfg.UdpPort);
                    }

                    if (cfg.EnableXmlFile && !string.IsNullOrWhiteSpace(cfg.XmlFilePath))
                    {
                        WriteXmlNonBlocking(xmlPayload, cfg.XmlFilePath);
                    }

                    // Called on every pass, so turning the feed on or off or changing its port
                    // takes effect with the next state.
                    EnsureHttpXmlServer(cfg.EnableHttpXmlEndpoint, cfg.HttpXmlPort);

                    if (cfg.EnableCharacterWorksHttpJson && !string.IsNullOrWhiteSpace(cfg.CharacterWorksHttpEndpoint))
                    {
                        await SendCharacterWorksHttpJsonAsync(state, cfg, timing);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void SendUdpDatagram(string payload, string host, int port)
    {
        try
        {
            // IPv4 datagram socket, created once and reused for every send.
            _udpSocket ??= new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            if (_cachedEndPoint == null || _cachedUdpHost != host || _cachedUdpPort != port)
            {
                // A host that is not a literal address is resolved through DNS; the first IPv4
                // result is used, or loopback if none is IPv4.
                if (!IPAddress.TryParse(host, out var ip))
                {
                    var hostAddresses = Dns.GetHostAddresses(host);
                    ip = Array.Find(hostAddresses, x => x.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
                }
                // The port is clamped to 1..65535, so 0 becomes 1 and 70000 becomes 65535. The raw
                // port is cached so the comparison above matches the config value.
                _cachedEndPoint = new IPEndPoint(ip, Math.Clamp(port, 1, 65535));
                _cachedUdpHost = host;
                _cachedUdpPort = port;
            }

            var bytes = Encoding.UTF8.GetBytes(payload);
            _udpSocket.SendTo(bytes, _cachedEndPoint);
            TotalUdpPacketsSent++;
        }
        catch (Exception ex)
        {
            // An error overwrites LastOutputError and skips the counter; the next state tries
            // again.
            LastOutputError = $"Error UDP ({host}:{port}): {ex.Message}";
        }
    }

    private void WriteXmlNonBlocking(string xml, string targetPath)
    {
        try
        {
            // A relative path resolves against the process's current directory, and a missing
            // folder is created first.
            string fullPath = Path.GetFullPath(targetPath);
            string? folder = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            var data = Encoding.UTF8.GetBytes(xml);
            // FileMode.Create truncates any existing file; FileShare.ReadWrite lets other programs
            // keep the file open while it is rewritten.
            using var fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            fs.Write(data, 0, data.Length);
            fs.Flush();
            TotalXmlWrites++;
        }
        catch (Exception ex)
        {
            LastOutputError = "Error XML (" + targetPath + "): " + ex.Message;
        }
    }

    private void EnsureHttpXmlServer(bool enable, int port)
    {
        if (!enable)
        {
            StopHttpXmlServer();
            return;
        }

        if (_httpXmlListener != null && _httpXmlListener.IsListening && _activeHttpXmlPort == port)
        {
            return;
        }

        // Any other case, including a port change, stops the old listener before starting one on
        // the requested port.
        StopHttpXmlServer();

        try
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            _httpXmlListener = listener;
            _activeHttpXmlPort = port;

            // The serving loop captures this listener instance, so a replaced listener's loop ends
            // when that listener is stopped.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var ctx = await listener.GetContextAsync();
                        // Any path containing kv, in any case, gets the key-value text, and all
                        // others get the XML. Example: /feed/KV returns text, /scoreboard returns
                        // XML.
                        bool isKv = ctx.Request.Url?.AbsolutePath.Contains("kv", StringComparison.OrdinalIgnoreCase) == true;
                        var buf = Encoding.UTF8.GetBytes(isKv ? _latestKeyValuePayload : _latestXmlPayload);
                        ctx.Response.ContentType = isKv ? "text/plain; charset=utf-8" : "application/xml; charset=utf-8";
                        ctx.Response.ContentLength64 = buf.Length;
                        await ctx.Response.OutputStream.WriteAsync(buf);
                        ctx.Response.Close();
                    }
                    catch 
                    { 
                        // A client that goes away mid-answer fails only its own request; the loop
                        // ends once the listener is stopped and GetContextAsync throws.
                        if (!listener.IsListening) break; 
                    }
                }
            });
        }
        catch (Exception ex)
        {
            // If starting fails the field stays null, so the next pass tries to start again.
            LastOutputError = $"Aviso servidor HTTP XML puerto {port}: {ex.Message}";
        }
    }

    private void StopHttpXmlServer()
    {
        if (_httpXmlListener != null)
        {
            try
            {
                // Errors while stopping are ignored; clearing the field is what makes
                // EnsureHttpXmlServer start a fresh listener.
                _httpXmlListener.Stop();
                _httpXmlListener.Close();
            }
            catch { }
            _httpXmlListener = null;
        }
    }

    private async Task SendCharacterWorksHttpJsonAsync(ScoreboardState s, OutputConfig cfg, TimingAndSanityConfig timing)
    {
        try
        {
            // Unlike K, this uses a mapping that exists even when it is blank.
            string Key(string id) => cfg.KeyMap.TryGetValue(id, out var val) ? val : id;

            // Seven set_text commands for clock, shot clock, scores, fouls and period, all on the
            // configured channel; custom values are not included. JSON property names come from
            // the anonymous type's members.
            var payload = new[]
            {
                new { action = "set_text", layer = Key("clock"), value = s.FormatGameClock(timing.ShowClockTenthsUnderOneMinute), channel = cfg.CharacterWorksChannel },
                new { action = "set_text", layer = Key("shotclock"), value = s.FormatShotClock(timing.ShowShotClockTenthsUnderFiveSeconds), channel = cfg.CharacterWorksChannel },
                new { action = "set_text", layer = Key("home_score"), value = s.HomeScore.ToString(), channel = cfg.CharacterWorksChannel },
                new { action = "set_text", layer = Key("away_score"), value = s.AwayScore.ToString(), channel = cfg.CharacterWorksChannel },
                new { action = "set_text", layer = Key("home_fouls"), value = s.HomeFouls.ToString(), channel = cfg.CharacterWorksChannel },
                new { action = "set_text", layer = Key("away_fouls"), value = s.AwayFouls.ToString(), channel = cfg.CharacterWorksChannel },
                new { action = "set_text", layer = Key("period"), value = s.Period.ToString(), channel = cfg.CharacterWorksChannel }
            };

            var json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // A post that runs past 400 ms or is cancelled throws and is recorded below.
            await _httpClient.PostAsync(cfg.CharacterWorksHttpEndpoint, content, _cts.Token);
        }
        catch (Exception ex)
        {
            LastOutputError = "Error HTTP CharacterWorks (5201): " + ex.Message;
        }
    }

    public void Dispose()
    {
        // Cancelling first stops the worker and any awaited send; completing the writer makes
        // later TryWrite calls fail.
        _cts.Cancel();
        _channel.Writer.TryComplete();
        
        // Waits at most 300 ms for the worker, ignores errors from the wait and continues
        // teardown.
        try { _workerTask.Wait(300); } catch { }

        StopHttpXmlServer();
        _vmixTcp.Dispose();
        _udpSocket?.Dispose();
        _httpClient.Dispose();
        // The token source is disposed last, after everything that used its token.
        _cts.Dispose();
    }
}
