/*
 * Starts the coordinator on OMT and NDI network sources and checks three outcomes: frames arrive,
 * discovery lists exactly one NDI source, and an empty OMT address or an unmatched NDI name ends
 * in a status message. StartSource builds a profile from the source kind and device name and
 * starts a PipelineHarness. AssertFramesArrive waits for a first snapshot, then polls until
 * CurrentFps turns positive.
 */
using ScoreboardOcr.Core.Capture;
using ScoreboardOcr.Core.Models;
using Xunit;

namespace ScoreboardOcrCore.Tests;

/// <summary>
/// The OMT and NDI capture jobs through the coordinator, against the stand-ins in stubs/
/// (libomtnet, libvmx.dll and the NDI runtime libndi.so.6).
/// </summary>
public class NetworkCaptureTests
{
    /// <summary>
    /// The name the single discovered NDI source must carry and the one the active-source status
    /// names.
    /// </summary>
    private const string StandInNdiSource = "NDI-STANDIN (Test Pattern)";

    private static PipelineHarness StartSource(VideoSourceKind kind, string device) =>
        new PipelineHarness(new ScoreboardProfile { VideoSource = kind, SelectedDeviceName = device, PreferredFps = 30 }).Start();

    private static void AssertFramesArrive(PipelineHarness h)
    {
        // A first snapshot proves frames flow, but CurrentFps can still read zero then, so it is
        // polled for up to 15 seconds.
        Assert.NotNull(h.WaitFor(_ => true));
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (h.Coordinator.ActiveCaptureSource!.CurrentFps <= 0 && DateTime.UtcNow < deadline)
            Thread.Sleep(50);
        Assert.True(h.Coordinator.ActiveCaptureSource.CurrentFps > 0);
    }

    [Fact]
    public void OmtReceiverOnATypedAddressFeedsThePipeline()
    {
        using var h = StartSource(VideoSourceKind.OmtNetwork, "127.0.0.1:6400");
        AssertFramesArrive(h);
    }

    [Fact]
    public void OmtWithoutAddressReportsThatNoSenderWasFound()
    {
        // With no address, the source has only discovery to go on.
        using var h = StartSource(VideoSourceKind.OmtNetwork, "");
        Assert.True(h.WaitForStatus(s => s.Contains("No se encontraron fuentes OMT")));
    }

    [Fact]
    public void NdiDiscoveryListsTheStandInSource()
    {
        var sources = NdiCaptureSource.DiscoverSourcesDetailed(900, out var error);
        // A null error means discovery itself ran without failing.
        Assert.Null(error);
        Assert.Equal(StandInNdiSource, Assert.Single(sources).Name);
    }

    /// <summary>
    /// The exact name, a lowercase part of it, and an empty string must all select the same source,
    /// as the status prefix shows.
    /// </summary>
    [Theory]
    [InlineData(StandInNdiSource)]
    [InlineData("test pattern")]
    [InlineData("")]
    public void NdiSourceByNamePartOfNameOrFirstFoundFeedsThePipeline(string device)
    {
        using var h = StartSource(VideoSourceKind.NdiNetwork, device);
        AssertFramesArrive(h);
        Assert.Contains(h.Statuses, s => s.StartsWith($"NDI activo [{StandInNdiSource}]"));
    }

    [Fact]
    public void NdiNameMatchingNoSourceStopsWithAStatus()
    {
        using var h = StartSource(VideoSourceKind.NdiNetwork, "PC-REGIA (CAM 9)");
        Assert.True(h.WaitForStatus(s => s == "No se encontró la fuente NDI 'PC-REGIA (CAM 9)' en la red."));
        // After the status message, the source is expected to stop on its own; this is polled for
        // up to 5 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (h.Coordinator.ActiveCaptureSource!.IsRunning && DateTime.UtcNow < deadline)
            Thread.Sleep(50);
        Assert.False(h.Coordinator.ActiveCaptureSource.IsRunning);
    }
}
