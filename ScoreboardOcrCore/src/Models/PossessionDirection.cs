/*
 * Possession states; None, value zero, is the default when unset.
 */
namespace ScoreboardOcr.Core.Models;

public enum PossessionDirection
{
    None,
    Home,
    Away
}
