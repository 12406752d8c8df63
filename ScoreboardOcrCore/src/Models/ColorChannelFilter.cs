/*
 * LED color filter choices; an unset value means Luminance, value zero.
 */
namespace ScoreboardOcr.Core.Models;

public enum ColorChannelFilter
{
    Luminance,
    RedLed,
    AmberYellowLed,
    GreenLed,
    BlueWhite,
    InvertedDarkOnLight,
    Auto
}
