/*
 * Built-in field types number upward from Minutes at zero to GameClock at 16, then GameClockTenths at 17.
 */
namespace ScoreboardOcr.Core.Models;

public enum ScoreboardFieldType
{
    Minutes,
    Seconds,
    Tenths,
    ShotClock,
    ShotClockTenths,
    HomeScore,
    AwayScore,
    HomeFouls,
    AwayFouls,
    Period,
    HomeTimeouts,
    AwayTimeouts,
    HomeBonus,
    AwayBonus,
    PossessionHomeArrow,
    PossessionAwayArrow,
    GameClock,
    GameClockTenths,
    /// <summary>
    /// Custom is pinned at 100, outside that built-in range.
    /// </summary>
    Custom = 100
}
