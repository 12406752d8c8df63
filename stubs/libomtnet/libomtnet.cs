/*
 * STAND-IN for the Open Media Transport .NET library (libomtnet). It declares only the members
 * OmtCaptureSource uses. Discovery finds no sender on this network; a receiver opened on a typed
 * address delivers a 1280x720 BGRA test pattern (colour bars with a moving bar) at about 50 fps.
 * On Windows, reference the real library instead.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace libomtnet;

public enum OMTFrameType
{
    None = 0,
    Metadata = 1,
    Video = 2,
    Audio = 4
}

public enum OMTPreferredVideoFormat
{
    UYVY = 0,
    UYVYorBGRA = 1,
    BGRA = 2
}

[Flags]
public enum OMTReceiveFlags
{
    None = 0
}

public enum OMTQuality
{
    Default = 0,
    Low = 1,
    Medium = 50,
    High = 100
}

public enum OMTCodec
{
    UYVY = 0x59565955,
    BGRA = 0x41524742,
    UYVA = 0x41565955
}

public struct OMTMediaFrame
{
    public OMTFrameType Type;
    public IntPtr Data;
    public int Width;
    public int Height;
    public int Codec;
    public int Stride;
    public float FrameRate;
}

public static class OMTLogging
{
    public static string Filename { get; private set; } = string.Empty;

    public static void SetFilename(string filename) => Filename = filename;
}

public sealed class OMTDiscovery
{
    private static readonly OMTDiscovery Instance = new();

    public static OMTDiscovery GetInstance() => Instance;

    /// <summary>No OMT sender announces itself on this network.</summary>
    public string[] GetAddresses() => [];
}

public sealed class OMTReceive : IDisposable
{
    private const int Width = 1280;
    private const int Height = 720;
    private const float FrameRate = 50f;

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private IntPtr _buffer = Marshal.AllocHGlobal(Width * Height * 4);
    private long _frameIndex;

    public string Address { get; }
    public OMTQuality Quality { get; private set; } = OMTQuality.Default;

    public OMTReceive(string address, OMTFrameType frameTypes, OMTPreferredVideoFormat format, OMTReceiveFlags flags)
    {
        Address = address;
    }

    public void SetSuggestedQuality(OMTQuality quality) => Quality = quality;

    /// <summary>
    /// Waits for the next frame time within the timeout and fills the frame; the pixel memory
    /// stays valid until the next call or Dispose.
    /// </summary>
    public bool Receive(OMTFrameType frameTypes, int timeoutMs, ref OMTMediaFrame frame)
    {
        if (_buffer == IntPtr.Zero || (frameTypes & OMTFrameType.Video) == 0)
            return false;

        double due = _frameIndex * 1000.0 / FrameRate;
        double wait = due - _clock.Elapsed.TotalMilliseconds;
        if (wait > timeoutMs)
        {
            Thread.Sleep(Math.Max(0, timeoutMs));
            return false;
        }
        if (wait > 0)
            Thread.Sleep(TimeSpan.FromMilliseconds(wait));

        DrawPattern(_frameIndex++);
        frame.Type = OMTFrameType.Video;
        frame.Data = _buffer;
        frame.Width = Width;
        frame.Height = Height;
        frame.Codec = (int)OMTCodec.BGRA;
        frame.Stride = Width * 4;
        frame.FrameRate = FrameRate;
        return true;
    }

    private unsafe void DrawPattern(long index)
    {
        uint[] bars = [0xFFC0C0C0, 0xFFC0C000, 0xFF00C0C0, 0xFF00C000, 0xFFC000C0, 0xFFC00000, 0xFF0000C0];
        int movingX = (int)(index * 8 % Width);
        var px = (uint*)_buffer;
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                bool moving = x >= movingX && x < movingX + 24;
                px[y * Width + x] = moving ? 0xFFFFFFFF : bars[x * bars.Length / Width];
            }
        }
    }

    public void Dispose()
    {
        if (_buffer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_buffer);
            _buffer = IntPtr.Zero;
        }
    }
}
