/*
 * vMix title output against the vMix stand-in on loopback: discovery and auto-mapping of its
 * title, the coordinator's SetText/visibility pushes over TCP and through the HTTP port fallback,
 * and the fallback's error and recovery paths.
 */
using HostStandIns;
using ScoreboardOcr.Core.Models;
using ScoreboardOcr.Core.Outputs;
using Xunit;

namespace ScoreboardOcrCore.Tests;

public class VmixOutputTests
{
    [Fact]
    public async Task DiscoveryListsTheStandInTitleAndAutoMapsItsFields()
    {
        using var hosts = StandIns.Start(out _);

        var (titles, error) = await VmixApiDiscovery.DiscoverTitlesAsync("127.0.0.1", hosts.Vmix.HttpPort);

        Assert.Null(error);
        var title = Assert.Single(titles); // the Colour input has no fields and is left out
        Assert.Equal("#2 — Scoreboard (13 txt, 2 img)", title.DisplayLabel);
        Assert.Equal(OutputConfig.CreateDefaultVmixTitleMap(), VmixApiDiscovery.AutoMapFields(title));

        var (none, noHost) = await VmixApiDiscovery.DiscoverTitlesAsync("127.0.0.1", StandIns.FreePort());
        Assert.Empty(none);
        Assert.StartsWith("No se pudo conectar con vMix API", noHost);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CoordinatorPushesTheStateIntoTheStandInTitle(bool viaHttpPort)
    {
        using var hosts = StandIns.Start(out var received);
        var profile = PipelineHarness.SimulatorProfile();
        var o = profile.Output;
        o.EnableUdpKeyValue = false;
        o.EnableXmlFile = false;
        o.EnableVmixTcpTitle = true;
        o.VmixTcpHost = "127.0.0.1";
        o.VmixHttpPort = hosts.Vmix.HttpPort;
        o.VmixTcpPort = viaHttpPort ? hosts.Vmix.HttpPort : hosts.Vmix.TcpPort;
        using var h = new PipelineHarness(profile).Start();

        var snap = h.WaitFor(s => TitleShows(hosts.Vmix, s.State, profile.Timing));

        Assert.NotNull(snap);
        Assert.Contains(received, r => r.Channel == (viaHttpPort ? "vMix HTTP" : "vMix TCP") && r.Text.Contains("SetText"));
        Assert.StartsWith(viaHttpPort ? "OK vía HTTP" : "Conectado TCP vMix", h.Coordinator.OutputDispatcher.VmixTcpStatus);
    }

    [Fact]
    public void HttpFallbackResendsEveryFieldWhenTheHostComesBackAndShowsItsErrors()
    {
        var port = StandIns.FreePort();
        var o = new OutputConfig
        {
            EnableUdpKeyValue = false, EnableXmlFile = false, EnableVmixTcpTitle = true,
            VmixTcpPort = port, VmixHttpPort = port, HeartbeatIntervalMs = 100,
        };
        var timing = new TimingAndSanityConfig();
        var state = new ScoreboardState { HomeScore = 52, Period = 3 };
        using var d = new ScoreboardOutputDispatcher();

        // vMix not running yet: the batch fails.
        d.EnqueueIfNeeded(state, o, timing, forceSend: true);
        Assert.True(StandIns.Poll(() => d.VmixTcpStatus.StartsWith("Error HTTP vMix")), d.VmixTcpStatus);

        // Once it answers, the unchanged state (sent again by the heartbeat) fills the title.
        using var hosts = StandIns.Start(out _, vmixHttpPort: port);
        Assert.True(StandIns.Poll(() =>
        {
            d.EnqueueIfNeeded(state, o, timing);
            return TitleShows(hosts.Vmix, state, timing);
        }), d.VmixTcpStatus);

        // A refused function shows vMix's answer.
        o.VmixTitleInput = "NoExiste";
        Assert.True(StandIns.Poll(() =>
        {
            d.EnqueueIfNeeded(state, o, timing, forceSend: true);
            return d.VmixTcpStatus.Contains("error 500: Input not found: NoExiste");
        }), d.VmixTcpStatus);

        // A row the title refuses for good does not hold back a later field's change, not even one
        // that changes in the same batch.
        o.VmixTitleInput = "Scoreboard";
        o.VmixTitleMap["period"] = "NoSuchField.Text";
        Assert.True(StandIns.Poll(() =>
        {
            d.EnqueueIfNeeded(state, o, timing, forceSend: true);
            return d.VmixTcpStatus.Contains("no such field: NoSuchField.Text");
        }), d.VmixTcpStatus);
        state.Period = 4;
        state.HomeTimeouts = 1;
        Assert.True(StandIns.Poll(() =>
        {
            d.EnqueueIfNeeded(state, o, timing);
            return hosts.Vmix.GetField("Scoreboard", "HomeTimeouts.Text")?.Value == "1";
        }, 3000), d.VmixTcpStatus);
    }

    /// <summary>Whether the stand-in's title shows the state as the default title map lays it out.</summary>
    private static bool TitleShows(VmixStandIn vmix, ScoreboardState s, TimingAndSanityConfig t)
    {
        string? F(string name) => vmix.GetField("Scoreboard", name)?.Value;
        bool Visible(string name) => vmix.GetField("Scoreboard", name)?.Visible == true;
        return F("Clock.Text") == s.FormatGameClock(t.ShowClockTenthsUnderOneMinute)
            && F("ShotClock.Text") == s.FormatShotClock(t.ShowShotClockTenthsUnderFiveSeconds)
            && F("HomeScore.Text") == $"{s.HomeScore}" && F("AwayScore.Text") == $"{s.AwayScore}"
            && F("HomeFouls.Text") == $"{s.HomeFouls}" && F("AwayFouls.Text") == $"{s.AwayFouls}"
            && F("Period.Text") == $"{s.Period}"
            && F("HomeTimeouts.Text") == $"{s.HomeTimeouts}" && F("AwayTimeouts.Text") == $"{s.AwayTimeouts}"
            && Visible("HomeBonus.Text") == s.HomeBonus && Visible("AwayBonus.Text") == s.AwayBonus
            && Visible("HomeArrow.Text") == (s.Possession == PossessionDirection.Home)
            && Visible("AwayArrow.Text") == (s.Possession == PossessionDirection.Away);
    }
}
