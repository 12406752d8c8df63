/*
 * Wraps a ScoreboardPipelineCoordinator, keeping its latest UI snapshot and every status message
 * so tests can poll them until a condition holds or a deadline passes. Build it, adjust the
 * coordinator if needed, then call Start; Dispose disposes the coordinator.
 */
using System.Collections.Concurrent;
using ScoreboardOcr.Core.Engine;
using ScoreboardOcr.Core.Models;

namespace ScoreboardOcrCore.Tests;

/// <summary>
/// Runs a ScoreboardPipelineCoordinator the way the program joins it and waits for snapshots.
/// </summary>
internal sealed class PipelineHarness : IDisposable
{
    public ScoreboardPipelineCoordinator Coordinator { get; }
    public ConcurrentQueue<string> Statuses { get; } = new();
    /// <summary>
    /// Written from the UiSnapshotReady handler and read by the polling thread; only the newest
    /// snapshot is kept, so a poll can miss snapshots that came in between.
    /// </summary>
    private volatile PipelineFrameSnapshot? _last;

    public PipelineHarness(ScoreboardProfile profile)
    {
        Coordinator = new ScoreboardPipelineCoordinator(profile);
        Coordinator.UiSnapshotReady += s => _last = s;
        Coordinator.StatusMessageChanged += Statuses.Enqueue;
    }

    /// <summary>
    /// Defaults to the clean-graphic simulator with a preferred rate of 30 fps.
    /// </summary>
    public static ScoreboardProfile SimulatorProfile(VideoSourceKind source = VideoSourceKind.SimulatorCleanGraphic) =>
        new() { VideoSource = source, PreferredFps = 30 };

    public PipelineHarness Start()
    {
        Coordinator.StartCapture();
        return this;
    }

    /// <summary>Waits until a snapshot satisfies the condition; returns the last one seen, or null.</summary>
    public PipelineFrameSnapshot? WaitFor(Func<PipelineFrameSnapshot, bool> condition, int timeoutMs = 30000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            // Read once into a local so the check and the return use the same snapshot.
            var snap = _last;
            if (snap != null && condition(snap))
                return snap;
            // Polls every 50 ms; when the deadline passes with no match, the result is null.
            Thread.Sleep(50);
        }
        return null;
    }

    public bool WaitForStatus(Func<string, bool> condition, int timeoutMs = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            // Statuses is never cleared, so a message queued before this call also counts.
            if (Statuses.Any(condition))
                return true;
            Thread.Sleep(50);
        }
        return false;
    }

    public void Dispose() => Coordinator.Dispose();
}
