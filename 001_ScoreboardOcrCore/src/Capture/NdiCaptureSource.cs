/*
 * Describes a captured frame's unmanaged pixel memory and layout, and a named network video source
 * whose text form is its name.
 */
using System;

namespace ScoreboardOcr.Core.Capture;

public readonly struct RawVideoFrame
{
    public IntPtr Data { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int Stride { get; init; }
    public RawPixelFormat PixelFormat { get; init; }
    public double NominalFps { get; init; }
    public long TimestampTicks { get; init; }
}

public sealed class NdiSourceDescriptor
{
    public string Name { get; init; } = string.Empty;
    public string UrlAddress { get; init; } = string.Empty;
    public override string ToString() => Name;
}

// TEMPORARY PLACEHOLDER — replaced by the NDI issue.
public sealed class NdiCaptureSource : IVideoCaptureSource
{
    public NdiCaptureSource(string preferredSourceName = "") { }
    public static List<NdiSourceDescriptor> DiscoverSourcesDetailed(int waitMs, out string? errorDetail) { errorDetail = "n/a"; return new(); }
    public string SourceName => "NDI";
    public bool IsRunning => false;
    public double CurrentFps => 0;
    public string StatusMessage => "";
    public event Action<RawVideoFrame>? FrameArrived;
    public event Action<string>? StatusChanged;
    public void Start() { }
    public void Stop() { }
    public void Dispose() { }
}
