/*
 * Groups settings for clock timing, display format and plausibility checks on OCR readings. The
 * clock and sanity engine reads them, and the output builders pass
 * ShowClockTenthsUnderOneMinute and ShowShotClockTenthsUnderFiveSeconds to the state's clock
 * formatters.
 */
namespace ScoreboardOcr.Core.Models;

/// <summary>
/// The defaults ask for more evidence before accepting a jump than a normal countdown: one frame
/// confirms a decrement, while a clock reset or a score or foul change needs three. The
/// allowed-reset lists are ordinary mutable lists, with a new list for each instance, so editing
/// one config's list leaves other instances untouched.
/// </summary>
public sealed class TimingAndSanityConfig
{
    /// <summary>Arranca el tick de 1/10s del reloj entre lecturas OCR (rellena los 100ms muertos).</summary>
    public bool UseInternalSubsecondsTimer { get; set; } = true;

    /// <summary>Arranca el contador de 1/10s del shotclock desde el último valor OCR confiable.</summary>
    public bool UseInternalShotClockTimer { get; set; } = true;

    /// <summary>Format include decimal when game clock is under 1 minute (so the last minute looks like NBA style).</summary>
    public bool ShowClockTenthsUnderOneMinute { get; set; } = true;

    /// <summary>Format include .X shotclock when below 5 seconds.</summary>
    public bool ShowShotClockTenthsUnderFiveSeconds { get; set; } = true;

    /// <summary>Lista de resets de shot clock aceptados (NBA std 24/14/30, FIBA 14/24, Halftime=0).</summary>
    public List<int> AllowedShotClockResets { get; set; } = new() { 24, 14, 30, 0 };

    /// <summary>Lista de resets de reloj principal aceptados (no se rechaza el cambio aún si está fuera, pero se loggea).</summary>
    public List<int> AllowedPeriodMinutesResets { get; set; } = new() { 10, 12, 8, 5, 2, 0 };

    /// <summary>Confirmación del decremento normal (default 1 frame).</summary>
    public int NormalCountdownConfirmFrames { get; set; } = 1;

    /// <summary>Confirmación de un aumento (reset válido) en el reloj principal.</summary>
    public int ResetConfirmFrames { get; set; } = 3;

    /// <summary>Confirmación de cualquier salto en marcador o faltas (más difícil de fingir).</summary>
    public int ScoreAndFoulConfirmFrames { get; set; } = 3;

    /// <summary>Habilita la corrección de motion blur referee-hit (frame estático + valor más alto).</summary>
    public bool AllowSteadyRefereeCorrection { get; set; } = true;

    /// <summary>Tiempo mínimo de estabilidad para corregir por referee-slap.</summary>
    public int SteadyRefereeCorrectionMs { get; set; } = 750;

    /// <summary>Umbral de movimiento sub-segundo: 0.018 = 1.8% del área del ROI.</summary>
    public float SubsecondMotionThreshold { get; set; } = 0.018f;

    /// <summary>Máximo tiempo que el flywheel de sub-segundos puede avanzar tras OCR fail.</summary>
    public double MaxOcclusionFlywheelSec { get; set; } = 6.0;

    /// <summary>Detecta salto de formato (10:00 → 0:59.8) y aplica +0.2s al GameClock.</summary>
    public bool AutoDetectSubMinuteClockShift { get; set; } = true;

    /// <summary>Si no hay campo BONUS explícito, inferir por faltas del equipo.</summary>
    public bool AutoBonusFromTeamFouls { get; set; } = true;

    /// <summary>Umbral de faltas de equipo para inferir bonus.</summary>
    public int BonusTeamFoulsThreshold { get; set; } = 5;
}
