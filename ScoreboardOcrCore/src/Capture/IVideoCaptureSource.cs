/*
 * Contract shared by the network receiver and the simulator: start, stop, status, frame rate,
 * per-frame event.
 */
using System;

namespace ScoreboardOcr.Core.Capture;

public interface IVideoCaptureSource : IDisposable
{
    string SourceName { get; }
    bool IsRunning { get; }
    double CurrentFps { get; }
    string StatusMessage { get; }
    event Action<RawVideoFrame> FrameArrived;
    event Action<string> StatusChanged;
    void Start();
    void Stop();
}
