/*
 * Licensing operating states; Unlicensed, value zero, is the default.
 */
namespace ScoreboardOcr.Core.Licensing;

public enum LicenseMode
{
    Unlicensed,
    TrialActive,
    TrialExpired,
    Licensed
}
