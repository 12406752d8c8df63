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
