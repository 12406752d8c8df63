/*
 * Raw frame pixel layouts; Bgra32, value zero, is the default.
 */
namespace ScoreboardOcr.Core.Capture;

public enum RawPixelFormat
{
    Bgra32,
    Uyvy422,
    Argb32,
    Rgba32
}
