/*
 * Kinds of user-defined value; an unset kind defaults to Number.
 */
namespace ScoreboardOcr.Core.Models;

public enum CustomParameterKind
{
    Number,
    ClockTimer,
    Indicator,
    DotCounter
}
