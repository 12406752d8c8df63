/*
 * The coordinator's UDP, XML file, HTTP XML/key-value feed and CharacterWorks outputs against the
 * host stand-ins on loopback, with a KeyMap rename, and the licence block that stops them all; the
 * feed goes on serving after a client leaves mid-answer.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Xml.Linq;
using ScoreboardOcr.Core.Models;
using ScoreboardOcr.Core.Outputs;
using Xunit;

namespace ScoreboardOcrCore.Tests;

public class OutputDispatcherTests
{
    [Fact]
    public void OutputsReachEveryEnabledTargetOnlyWhileNotBlockedByLicense()
    {
        // received collects what the hosts get, as entries with Channel and Text, which Last reads
        // below.
        using var hosts = StandIns.Start(out var received);
        var folder = Path.Combine(Path.GetTempPath(), $"sbocr-out-{Guid.NewGuid():N}");
        var xmlPath = Path.Combine(folder, "scoreboard.xml");
        var feedPort = StandIns.FreePort();
        var profile = PipelineHarness.SimulatorProfile();
        var o = profile.Output;
        o.EnableUdpKeyValue = true;
        o.UdpHost = "127.0.0.1";
        o.UdpPort = hosts.Udp.Port;
        o.EnableXmlFile = true;
        o.XmlFilePath = xmlPath;
        o.EnableHttpXmlEndpoint = true;
        o.HttpXmlPort = feedPort;
        o.EnableCharacterWorksHttpJson = true;
        o.CharacterWorksHttpEndpoint = $"http://127.0.0.1:{hosts.CharacterWorks.Port}/";
        o.KeyMap["home_score"] = "Local";
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // Returns null when the feed does not answer, so a blocked feed reads as null.
        string? Get(string path)
        {
            try { return http.GetStringAsync($"http://localhost:{feedPort}{path}").GetAwaiter().GetResult(); }
            catch (HttpRequestException) { return null; }
        }

        try
        {
            using var h = new PipelineHarness(profile);
            var dispatcher = h.Coordinator.OutputDispatcher;
            // Set before Start so that no output can leave with the first frames.
            dispatcher.OutputsBlockedByLicense = true;
            h.Start();
            Assert.NotNull(h.WaitFor(_ => true));
            // Forcing a send gives the block something to stop.
            h.Coordinator.ForceSendOutputsNow();
            Thread.Sleep(1500); // nothing may arrive: a bounded wait is the only way to see that

            Assert.Empty(received);
            Assert.False(File.Exists(xmlPath));
            Assert.Null(Get("/"));
            Assert.Equal(0, dispatcher.TotalUdpPacketsSent);

            // Unblocking plus a forced send should make every enabled output deliver.
            dispatcher.OutputsBlockedByLicense = false;
            h.Coordinator.ForceSendOutputsNow();

            // LastOrDefault on an empty match yields a default tuple whose Text is null, which
            // becomes an empty string.
            string Last(string channel) => received.LastOrDefault(r => r.Channel == channel).Text ?? string.Empty;
            // One condition covering UDP, the XML file, both feed paths and CharacterWorks, each
            // required to show the snapshot's home score; it is retried on every polled snapshot
            // until all of them agree.
            var snap = h.WaitFor(s =>
            {
                var home = $"{s.State.HomeScore}";
                var cw = Last("CharacterWorks");
                // The CharacterWorks text is parsed as a JSON array from its first '['; one item
                // must have layer Local, value equal to the score, and channel live1.
                return KeyValues(Last("UDP")).GetValueOrDefault("Local") == home
                    && ReadXml(xmlPath)?.Element("Local")?.Value == home
                    && (Get("/scoreboard.xml") is { } xml && XElement.Parse(xml).Element("Local")?.Value == home)
                    && KeyValues(Get("/kv") ?? "").GetValueOrDefault("Local") == home
                    && cw.Contains('[') && JsonDocument.Parse(cw[cw.IndexOf('[')..]).RootElement.EnumerateArray()
                        .Any(c => c.GetProperty("layer").GetString() == "Local" && c.GetProperty("value").GetString() == home
                                  && c.GetProperty("channel").GetString() == "live1");
            });

            Assert.NotNull(snap);
            // The KeyMap replaces the key rather than adding a second one.
            Assert.DoesNotContain("home_score=", Last("UDP"));
        }
        finally
        {
            // Runs even when an assertion fails, removing the written XML folder.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void HttpFeedKeepsServingAfterAClientLeavesMidAnswer()
    {
        var port = StandIns.FreePort();
        // Only the HTTP feed is enabled, so nothing else competes with it.
        var o = new OutputConfig { EnableUdpKeyValue = false, EnableXmlFile = false, EnableHttpXmlEndpoint = true, HttpXmlPort = port };
        var timing = new TimingAndSanityConfig();
        var state = new ScoreboardState { HomeScore = 52 };
        // 16 << 20 = 16,777,216 characters, so the answer is still being written when the client
        // resets.
        state.CustomValues["notas"] = new string('x', 16 << 20); // far more than the socket buffers hold
        using var d = new ScoreboardOutputDispatcher();
        d.EnqueueIfNeeded(state, o, timing, forceSend: true);

        // A client reads the start of the answer, then resets the connection.
        Assert.True(StandIns.Poll(() =>
        {
            // A linger of true with a zero timeout makes disposal send a reset instead of a normal
            // close, cutting the answer mid-write.
            using var c = new TcpClient { ReceiveBufferSize = 4096, LingerState = new LingerOption(true, 0) };
            try
            {
                c.Connect(IPAddress.Loopback, port);
                c.GetStream().Write("GET / HTTP/1.1\r\nHost: localhost\r\n\r\n"u8);
                // Reads up to 64 bytes of the answer; connection errors return false so Poll tries
                // again until the feed is up.
                return c.GetStream().Read(new byte[64]) > 0;
            }
            catch (IOException) { return false; }
            catch (SocketException) { return false; }
        }));

        // With the large value removed, the next answer is small enough to read whole.
        state.CustomValues.Clear();
        d.EnqueueIfNeeded(state, o, timing, forceSend: true);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // Passes only if the feed still answers after the reset and serves the republished state:
        // no notas element and home equal to 52.
        Assert.True(StandIns.Poll(() =>
        {
            var xml = XElement.Parse(http.GetStringAsync($"http://localhost:{port}/").GetAwaiter().GetResult());
            return xml.Element("notas") is null && xml.Element("home")?.Value == "52";
        }, 10000));
    }

    /// <summary>
    /// Splits CRLF lines at their first '=', drops lines without one, and keeps the last value for
    /// a repeated key; for example, "a=1\r\nb=x=y\r\na=2" gives a=2 and b=x=y.
    /// </summary>
    private static Dictionary<string, string> KeyValues(string text) =>
        text.Split("\r\n").Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.Last()[1]);

    private static XElement? ReadXml(string path)
    {
        // Null while the file is missing or half written; any other exception still fails the
        // test.
        try { return XDocument.Load(path).Root; }
        catch (Exception e) when (e is IOException or System.Xml.XmlException) { return null; } // mid-write
    }
}
