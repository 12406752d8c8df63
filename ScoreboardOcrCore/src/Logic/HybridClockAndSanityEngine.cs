/*
 * Fuses each frame's OCR readings into one ScoreboardState that the engine owns, updates in place
 * and returns from every Update call. Update places the readings into fixed slots by field number,
 * then runs four stages in order: game clock, shot clock, scores and indicators, then custom
 * fields. The shot-clock stage reads the running and lock flags that the game-clock stage has just
 * set, so the order matters. Each stage keeps a candidate value and counts consecutive matching
 * frames before it accepts a change, with separate paths for one-second countdown steps, period or
 * possession resets and long-held corrections. While a clock is running, an internal seconds
 * counter is reduced by the elapsed time; it supplies the tenths and keeps the clock moving when
 * the digits can't be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScoreboardOcr.Core.Models;

namespace ScoreboardOcr.Core.Logic;

/// <summary>
/// All tracking state lives in instance fields and carries over from one Update call to the next,
/// and each step is measured from the previous call's timestamp, so one instance follows one feed
/// in time order.
/// </summary>
public sealed class HybridClockAndSanityEngine
{
    /// <summary>
    /// The same object is mutated and returned on every frame and by CurrentState, so any reference
    /// a caller keeps shows later frames' values.
    /// </summary>
    private readonly ScoreboardState _state = new();
    /// <summary>
    /// -1 means no frame has been processed yet, which makes the first Update use a zero time step.
    /// </summary>
    private double _lastTimestampSec = -1.0;
    /// <summary>
    /// Continuous remaining game time in seconds, including the fraction. It starts at 600 (10:00)
    /// until a lock or an override replaces it, and it is only reduced while IsClockRunning is set
    /// and the internal timer is enabled.
    /// </summary>
    private double _internalGameTimeSec = 600.0;
    /// <summary>
    /// Continuous remaining shot-clock time in seconds, kept the same way as the game time but for
    /// the shot clock.
    /// </summary>
    private double _internalShotTimeSec = 24.0;

    // ── Lock / mode state ───────────────────────────────────────────────────
    private bool _hasInitialClockLock;
    /// <summary>
    /// Before the clock and shot locks are set, a value has to be read on two consecutive frames to
    /// be shown. Once they are set, changes must pass the step, reset and correction rules. The
    /// score lock instead takes the first frame's values unchecked.
    /// </summary>
    private bool _hasInitialShotLock;
    private bool _hasInitialScoreLock;
    /// <summary>
    /// True while the clock digits are being read as SS.D or SS.hh. The enter and exit counters
    /// below count consecutive frames whose format disagrees with the current mode.
    /// </summary>
    private bool _inSubMinuteClockMode;
    private int _enterSubMinFrames;
    private int _exitSubMinFrames;
    /// <summary>
    /// Set once the shown tenths have been aligned to a static reading while the clock is stopped,
    /// so the snap happens once per stop. It is cleared whenever subsecond motion is seen.
    /// </summary>
    private bool _snappedStaticClockTenths;
    private bool _snappedStaticShotTenths;
    /// <summary>
    /// Counts consecutive blank shot-clock readings. The clock is shown as blank after max(3,
    /// ResetConfirmFrames) of them.
    /// </summary>
    private int _shotBlankFrames;

    // ── Per-second transition timestamp (used to detect clock "running") ────
    private double _lastGameWholeTickTimeSec = -10.0;
    /// <summary>
    /// Time of the last accepted whole-second change. The stall checks require a value above 0, so
    /// the -10 start keeps them from firing before the first tick.
    /// </summary>
    private double _lastShotWholeTickTimeSec = -10.0;

    // ── Occlusion tracking ──────────────────────────────────────────────────
    private double _clockOccludedSinceSec = -1.0;
    /// <summary>
    /// Time at which the clock reading first matched the shown value (-1 when unset). A running
    /// clock whose reading has stayed unchanged for over 1.18 s is stopped.
    /// </summary>
    private double _steadySameClockSinceSec = -1.0;
    /// <summary>
    /// Start of the current blank-shot-clock flywheel period, used to limit it to
    /// MaxOcclusionFlywheelSec; -1 when not occluded.
    /// </summary>
    private double _shotOccludedSinceSec = -1.0;
    private double _steadySameShotSinceSec = -1.0;

    // ── Subsecond motion tracking ───────────────────────────────────────────
    private int _prevRawClockSubsec = -1;
    /// <summary>
    /// Time of the most recent subsecond motion. The stall check uses it to stop a running clock
    /// whose tenths no longer move.
    /// </summary>
    private double _lastClockTenthsMotionSec = -10.0;
    /// <summary>
    /// Previous motion time. The gap between two motion events decides whether the motion is steady
    /// enough to start the clock (at most 0.35 s apart).
    /// </summary>
    private double _prevClockTenthsMotionSec = -10.0;
    private int _prevRawShotSubsec = -1;
    private double _lastShotTenthsMotionSec = -10.0;
    private double _prevShotTenthsMotionSec = -10.0;

    // ── Confirmation state machines (clock, shot, and arbitrary fields) ─────
    private int _candidateClockTotal = -1;
    /// <summary>
    /// Candidate for the clock's total seconds (minutes * 60 + seconds), with its consecutive-frame
    /// count and the time the candidate first appeared.
    /// </summary>
    private int _candidateClockFrames;
    private double _candidateClockSinceSec;
    private int _candidateShot = -1;
    private int _candidateShotFrames;
    private double _candidateShotSinceSec;
    /// <summary>
    /// Per-field candidate for scores, fouls, period, timeouts and bonus: the value, its
    /// consecutive frames and the time it was first seen. An entry is removed when its value is
    /// accepted or when the reading matches the current value again.
    /// </summary>
    private readonly Dictionary<ScoreboardFieldType, (int value, int frames, double sinceSec)> _fieldCandidates = new();
    /// <summary>
    /// Pending custom-field change per key: the candidate text and how many consecutive frames it
    /// has been read. Keys are compared ordinally, the same as in the seen set.
    /// </summary>
    private readonly Dictionary<string, (string value, int frames)> _customCandidates = new(StringComparer.Ordinal);

    // ── Diagnostic telemetry ────────────────────────────────────────────────
    private int _prevLoggedMin = -1;
    /// <summary>
    /// The last values written to the diagnostic log. They only decide whether a new log line is
    /// emitted.
    /// </summary>
    private int _prevLoggedSec = -1;
    private int _prevLoggedTenths = -1;
    private bool _prevLoggedRunning;
    private bool _prevLoggedSubMin;
    private bool _prevLoggedOccluded;

    /// <summary>
    /// Counts rejected jumps on the first frame of each new implausible candidate, plus blocked
    /// false exits from SS.D mode.
    /// </summary>
    public long RejectedGlitchJumpsCount { get; private set; }
    /// <summary>
    /// Text of the most recent decision. Each accepted or rejected event overwrites it.
    /// </summary>
    public string LastSanityEvent { get; private set; } = "Motor listo";
    /// <summary>
    /// When set and a listener is attached, the game-clock stage logs a FRAME line on every update,
    /// even when nothing shown has changed.
    /// </summary>
    public bool VerboseFrameLogging { get; set; }
    public event Action<string>? DiagnosticLogEmitted;

    /// <summary>
    /// Copies the event to a local variable before the null check, so the check and the call use
    /// the same delegate. Each line is stamped with local wall-clock time to the millisecond, and
    /// the tag is padded to seven characters.
    /// </summary>
    private void EmitLog(string tag, string detail)
    {
        var handler = DiagnosticLogEmitted;
        if (handler == null) return;
        string ts = DateTime.Now.ToString("HH:mm:ss.fff");
        handler($"[{ts}] [{tag,-7}] {detail}");
    }

    /// <summary>
    /// Returns the live object, not a snapshot.
    /// </summary>
    public ScoreboardState CurrentState => _state;

    /// <summary>
    /// Restores start-up behavior, so the next clock, shot and score readings are taken again as
    /// initial values. Fouls, timeouts, bonus flags, occlusion and custom values are cleared.
    /// Scores, period, the shown clock digits, running flags, internal timers and field candidates
    /// are kept.
    /// </summary>
    public void ResetLocks()
    {
        _hasInitialClockLock = false;
        _hasInitialShotLock = false;
        _hasInitialScoreLock = false;
        _inSubMinuteClockMode = false;
        _enterSubMinFrames = 0;
        _exitSubMinFrames = 0;
        _clockOccludedSinceSec = -1;
        _steadySameClockSinceSec = -1;
        _shotOccludedSinceSec = -1;
        _steadySameShotSinceSec = -1;
        _state.IsSubMinuteMode = false;
        _state.IsShotClockBlank = true;
        _state.HomeFouls = 0;
        _state.AwayFouls = 0;
        _state.HomeTimeouts = 0;
        _state.AwayTimeouts = 0;
        _state.HomeBonus = false;
        _state.AwayBonus = false;
        _state.IsClockOccluded = false;
        _state.IsShotClockOccluded = false;
        _prevRawClockSubsec = -1;
        _prevRawShotSubsec = -1;
        _customCandidates.Clear();
        _state.CustomValues.Clear();
        _state.CustomValueKinds.Clear();
    }

    /// <summary>
    /// Lets the caller edit the state directly, then rebuilds the engine's internal view from the
    /// result. Sub-minute mode follows Minutes == 0, the timers are set from the edited digits with
    /// no mid-tenth offset, and all three locks are set, so later readings are judged against the
    /// override rather than taken as initial values. For example, Minutes 0, Seconds 12 and Tenths
    /// 4 give 12.4 s and SS.D mode.
    /// </summary>
    public void ApplyManualOverride(Action<ScoreboardState> mutator)
    {
        mutator(_state);
        _inSubMinuteClockMode = _state.Minutes == 0;
        _enterSubMinFrames = 0;
        _exitSubMinFrames = 0;
        _state.IsSubMinuteMode = _inSubMinuteClockMode;
        _internalGameTimeSec = _state.Minutes * 60.0 + _state.Seconds + _state.Tenths * 0.1;
        _internalShotTimeSec = _state.ShotClock + _state.ShotClockTenths * 0.1;
        _hasInitialClockLock = true;
        _hasInitialShotLock = true;
        _hasInitialScoreLock = true;
        LastSanityEvent = "Override manual aplicado";
    }

    /// <summary>
    /// Processes one frame. nowSeconds is the frame time on the caller's timebase. Its difference
    /// from the previous call drives the internal timers; captureFps and latencyMs are only copied
    /// into the state.
    /// </summary>
    public ScoreboardState Update(
        IReadOnlyList<RawFieldReading> readings,
        TimingAndSanityConfig cfg,
        double nowSeconds,
        double captureFps = 60.0,
        double latencyMs = 0.0)
    {
        // The step is clamped to 0–0.25 s. A late frame therefore takes at most a quarter second
        // off the internal clocks, and a timestamp that goes backwards gives 0. For example, a 0.4
        // s gap gives a 0.25 s step.
        double dt = _lastTimestampSec < 0 ? 0.0 : Math.Clamp(nowSeconds - _lastTimestampSec, 0.0, 0.25);
        _lastTimestampSec = nowSeconds;

        // Readings are placed by the numeric value of their field into 24 slots. A later reading
        // for the same field overwrites an earlier one, and fields outside 0–23 (negatives fail
        // the unsigned check) are dropped here. The custom stage scans the full list instead.
        Span<bool> present = stackalloc bool[24];
        var map = new RawFieldReading[24];
        for (int i = 0; i < readings.Count; i++)
        {
            int idx = (int)readings[i].Field;
            if ((uint)idx < 24u)
            {
                present[idx] = true;
                map[idx] = readings[i];
            }
        }

        // The game clock runs first because the shot-clock stage reads IsClockRunning and the
        // clock lock set here.
        UpdateGameClock(present, map, cfg, nowSeconds, dt);
        UpdateShotClock(present, map, cfg, nowSeconds, dt);

        UpdateScoresAndIndicators(present, map, cfg, nowSeconds);

        UpdateCustomFields(readings, cfg);

        _state.CaptureFps = captureFps;
        _state.ProcessingLatencyMs = latencyMs;
        // FrameSequence rises by one on every call, whatever the readings contained.
        _state.FrameSequence++;
        _state.TimestampUtc = DateTime.UtcNow;

        return _state;
    }

    // ── Game clock ───────────────────────────────────────────────────────────
    private void UpdateGameClock(ReadOnlySpan<bool> present, RawFieldReading[] map, TimingAndSanityConfig cfg, double nowSec, double dt)
    {
        // True when the shown clock is between 0:59 and 1:01 and the raw left pair reads 58 or 59,
        // for example shown 1:00 with raw 59.x. At that point the switch to SS.D is accepted on
        // one frame, and the shown digits are left to the normal countdown path.
        static bool NearMinuteBoundary(int lockedTotal, int seconds) =>
            lockedTotal >= 59 && lockedTotal <= 61 && (seconds == 58 || seconds == 59);

        // Slot 16 is a combined reading that carries minutes, seconds, tenths and a sub-minute
        // flag. When it is present, it takes precedence over the separate minute, second and
        // tenths slots 0–2.
        bool hasFullClock = present[(int)ScoreboardFieldType.GameClock] && map[(int)ScoreboardFieldType.GameClock].ClockMinutes.HasValue && map[(int)ScoreboardFieldType.GameClock].ClockSeconds.HasValue;
        bool hasMinutes = present[(int)ScoreboardFieldType.Minutes] && map[(int)ScoreboardFieldType.Minutes].Value.HasValue;
        bool hasSeconds = present[(int)ScoreboardFieldType.Seconds] && map[(int)ScoreboardFieldType.Seconds].Value.HasValue;
        bool hasTenths = present[(int)ScoreboardFieldType.Tenths] && !map[(int)ScoreboardFieldType.Tenths].IsBlank;
        RawFieldReading tenthsReading = hasTenths ? map[(int)ScoreboardFieldType.Tenths] : default;
        int? rawMinutes = hasMinutes ? map[(int)ScoreboardFieldType.Minutes].Value : null;
        int? rawSeconds = hasSeconds ? map[(int)ScoreboardFieldType.Seconds].Value : null;
        int rawSubsec = hasTenths && tenthsReading.Value.HasValue ? tenthsReading.Value.Value : -1;
        // Tenths only matter below one minute, which is judged by either the raw minutes or the
        // shown minutes being 0.
        bool tenthsRelevant = hasTenths && (rawMinutes == 0 || _state.Minutes == 0);

        if (hasFullClock)
        {
            var full = map[(int)ScoreboardFieldType.GameClock];
            bool rawSubMinute = full.ClockIsSubMinute.GetValueOrDefault();
            int fullMinutes = full.ClockMinutes!.Value;
            int fullSeconds = full.ClockSeconds!.Value;
            int lockedTotal = _state.Minutes * 60 + _state.Seconds;

            // A change of format needs consecutive agreeing frames. While waiting, the shown clock
            // is advanced from the internal timer and this frame's digits are not used.
            if (rawSubMinute != _inSubMinuteClockMode)
            {
                if (rawSubMinute)
                {
                    _enterSubMinFrames++;
                    _exitSubMinFrames = 0;
                    // Entry is accepted on the first frame before any lock or at the 1:00
                    // boundary; otherwise it needs three frames.
                    bool fastTrack = !_hasInitialClockLock || NearMinuteBoundary(lockedTotal, fullSeconds);
                    int needed = fastTrack ? 1 : 3;
                    if (_enterSubMinFrames < needed)
                    {
                        AdvanceInternalClockWhileWaiting(cfg, nowSec, dt);
                        return;
                    }

                    _inSubMinuteClockMode = true;
                    _enterSubMinFrames = 0;
                    // At the boundary the clock is already counting 1:00 → 0:59 through the
                    // countdown path, so the digits are not overwritten. Anywhere else they jump
                    // to the reading.
                    if (!_hasInitialClockLock || !NearMinuteBoundary(lockedTotal, fullSeconds))
                    {
                        int tenths = full.ClockTenths.GetValueOrDefault();
                        _state.Minutes = 0;
                        _state.Seconds = fullSeconds;
                        _state.Tenths = tenths;
                        // A two-digit Value of 10–99 is taken as hundredths (37 → 0.37 s).
                        // Otherwise the tenths plus 0.05 place the timer in the middle of the
                        // tenth (tenths 4 → 0.45).
                        double fraction = full.Value is >= 10 and <= 99
                            ? full.Value.Value * 0.01
                            : tenths * 0.1 + 0.05;
                        _internalGameTimeSec = fullSeconds + fraction;
                        _snappedStaticClockTenths = true;
                        _candidateClockFrames = 0;
                    }
                    LastSanityEvent = "Reloj Completo → " + (full.ClockFormatHint ?? "SS.D");
                }
                else
                {
                    // While in SS.D, an exit reading with more than 20 minutes or more than 59
                    // seconds is treated as a misread. Both counters are reset and the frame only
                    // advances the internal clock.
                    if (_inSubMinuteClockMode && (fullMinutes > 20 || fullSeconds > 59))
                    {
                        _exitSubMinFrames = 0;
                        _enterSubMinFrames = 0;
                        RejectedGlitchJumpsCount++;
                        LastSanityEvent = $"Salida falsa de SS.D bloqueada ({fullMinutes:00}:{fullSeconds:00})";
                        EmitLog("BLOCK", LastSanityEvent);
                        AdvanceInternalClockWhileWaiting(cfg, nowSec, dt);
                        return;
                    }

                    _exitSubMinFrames++;
                    _enterSubMinFrames = 0;
                    // Exit needs 1 frame before any lock, 8 while the clock is running and 3 while
                    // it is stopped.
                    int needed = !_hasInitialClockLock ? 1 : _state.IsClockRunning ? 8 : 3;
                    if (_exitSubMinFrames >= needed)
                    {
                        _inSubMinuteClockMode = false;
                        _exitSubMinFrames = 0;
                        // Leaving SS.D marks the clock as stopped with zero tenths. It restarts
                        // only through a confirmed one-second step or through subsecond motion.
                        _state.Minutes = fullMinutes;
                        _state.Seconds = fullSeconds;
                        _state.Tenths = 0;
                        _state.IsSubMinuteMode = false;
                        _state.IsClockRunning = false;
                        _internalGameTimeSec = fullMinutes * 60.0 + fullSeconds;
                        _candidateClockFrames = 0;
                        _hasInitialClockLock = true;
                        string hint = full.ClockFormatHint ?? "MM:SS";
                        LastSanityEvent = $"Reloj Completo → {hint} ({fullMinutes:00}:{fullSeconds:00})";
                        return;
                    }
                    AdvanceInternalClockWhileWaiting(cfg, nowSec, dt);
                    return;
                }
            }
            else
            {
                _enterSubMinFrames = 0;
                _exitSubMinFrames = 0;
            }

            // From here on, the combined reading feeds the common path as raw minutes and seconds.
            // In SS.D mode, a tenths reading is built from it so that the motion and snap logic
            // treat it like a separate tenths field.
            rawMinutes = fullMinutes;
            rawSeconds = fullSeconds;
            if (_inSubMinuteClockMode)
            {
                tenthsRelevant = true;
                tenthsReading = new RawFieldReading(
                    ScoreboardFieldType.GameClockTenths, full.ClockTenths, full.Confidence, full.ActivityDelta,
                    !full.ClockTenths.HasValue, 1, 0, 0, null, null, null, null, null, null, CustomParameterKind.Number);
                // Value, read as hundredths, is preferred over the tenths digit, so the motion
                // check sees a finer change.
                rawSubsec = full.Value ?? full.ClockTenths ?? -1;
            }
            else
            {
                tenthsRelevant = hasTenths && fullMinutes == 0;
            }
        }
        else if (cfg.AutoDetectSubMinuteClockShift && hasMinutes && hasSeconds)
        {
            // Scoreboards that reuse the MM:SS digits as SS.D (or SS.hh) under one minute.
            var secondsReading = map[(int)ScoreboardFieldType.Seconds];
            // left and right are the two digit pairs read in the minute and second positions. In
            // SS.D they stand for seconds and tenths or hundredths.
            int left = rawMinutes!.Value;
            int right = rawSeconds!.Value;
            int digits = secondsReading.DetectedDigitCount;
            int lockedTotal = _state.Minutes * 60 + _state.Seconds;

            // Three shapes count as sub-minute. The first is a one-digit right part, as in 45 and
            // 7. The second is a right part of 60–99, which can't be seconds, as in 12 and 83. The
            // third is a left part of 21–59, above the 20-minute range accepted as MM:SS, as in 34
            // and 05.
            bool looksSubMinute =
                (digits == 1 && left >= 0 && left <= 59 && right >= 0 && right <= 9)
                || (right > 59 && right <= 99 && left >= 0 && left <= 59)
                || (left > 20 && left <= 59 && right >= 0 && right <= 99);
            bool enterSubMinute = looksSubMinute || (_hasInitialClockLock && NearMinuteBoundary(lockedTotal, left));
            bool subsecMoving = secondsReading.ActivityDelta >= 0.015f
                || (_prevRawClockSubsec >= 0 && right != _prevRawClockSubsec);
            // While in SS.D, a two-digit reading whose left pair equals the shown seconds and
            // whose right pair is moving is kept as SS.hh rather than taken as MM:SS.
            bool stillSubMinute = _inSubMinuteClockMode && digits == 2 && subsecMoving && left == _state.Seconds;
            // Only a two-digit reading of at most 20:59 that matches none of the sub-minute
            // patterns counts toward leaving SS.D.
            bool looksNormal = digits == 2 && left >= 0 && left <= 20 && right >= 0 && right <= 59
                && !enterSubMinute && !stillSubMinute;

            if (!_inSubMinuteClockMode)
            {
                if (enterSubMinute)
                {
                    _enterSubMinFrames++;
                    bool fastTrack = !_hasInitialClockLock || NearMinuteBoundary(lockedTotal, left);
                    // Until enough frames agree, the method returns here, before any timer or
                    // display update for this frame.
                    if (_enterSubMinFrames < (fastTrack ? 1 : 3))
                        return;

                    _inSubMinuteClockMode = true;
                    _enterSubMinFrames = 0;
                    _exitSubMinFrames = 0;
                    if (!_hasInitialClockLock || !NearMinuteBoundary(lockedTotal, left))
                    {
                        // With two digits the right pair is hundredths, so 83 → tenths 8. With one
                        // digit the right pair is already the tenths.
                        int tenths = digits >= 2 ? Math.Clamp(right / 10, 0, 9) : Math.Clamp(right, 0, 9);
                        _state.Minutes = 0;
                        _state.Seconds = left;
                        _state.Tenths = tenths;
                        // For example, left 12 and right 83 with two digits gives 12.83 s, while
                        // left 45 and right 7 with one digit gives 45.75 s.
                        _internalGameTimeSec = left + (digits >= 2 ? right * 0.01 : tenths * 0.1 + 0.05);
                        _snappedStaticClockTenths = true;
                        _candidateClockFrames = 0;
                    }
                    LastSanityEvent = "Formato reloj < 1:00 detectado (SS.D)";
                }
                else
                {
                    _enterSubMinFrames = 0;
                }
            }
            else if (looksNormal)
            {
                _exitSubMinFrames++;
                // Returning to MM:SS takes three consecutive normal-looking frames. The clock is
                // then shown stopped at the read value.
                if (_exitSubMinFrames >= 3)
                {
                    _inSubMinuteClockMode = false;
                    _exitSubMinFrames = 0;
                    _enterSubMinFrames = 0;
                    _state.Minutes = left;
                    _state.Seconds = right;
                    _state.Tenths = 0;
                    _state.IsSubMinuteMode = false;
                    _state.IsClockRunning = false;
                    _internalGameTimeSec = left * 60.0 + right;
                    _candidateClockFrames = 0;
                    _hasInitialClockLock = true;
                    LastSanityEvent = $"Vuelta a formato normal MM:SS ({left:00}:{right:00})";
                    return;
                }
            }
            else
            {
                _exitSubMinFrames = 0;
            }

            // Each SS.D frame is rewritten as 0 minutes with seconds = left, so the common path
            // compares against the shown seconds. rawSubsec keeps the raw right pair for the
            // motion checks and for hundredths.
            if (_inSubMinuteClockMode && left >= 0 && left <= 59 && right >= 0 && right <= 99)
            {
                int tenths = digits >= 2 ? Math.Clamp(right / 10, 0, 9) : Math.Clamp(right, 0, 9);
                tenthsRelevant = true;
                tenthsReading = new RawFieldReading(
                    ScoreboardFieldType.GameClockTenths, tenths, secondsReading.Confidence, secondsReading.ActivityDelta,
                    secondsReading.IsBlank, 1, 0, 0, null, null, null, null, null, null, CustomParameterKind.Number);
                rawSubsec = right;
                rawSeconds = left;
                rawMinutes = 0;
            }
        }

        _state.IsSubMinuteMode = _inSubMinuteClockMode;
        bool useTenths = tenthsRelevant && !tenthsReading.IsBlank;
        // The threshold is held to 0.008–0.06 whatever the configuration says.
        float motionThreshold = Math.Clamp(cfg.SubsecondMotionThreshold, 0.008f, 0.06f);
        // A change only counts when this frame and the previous frame both have valid subsecond
        // values. The stored value is reset to -1 whenever tenths aren't used, so resumed tenths
        // need one frame before a change can count.
        bool subsecChanged = useTenths && rawSubsec >= 0 && _prevRawClockSubsec >= 0 && rawSubsec != _prevRawClockSubsec;
        bool subsecActivity = useTenths && tenthsReading.ActivityDelta >= motionThreshold;
        _prevRawClockSubsec = useTenths && rawSubsec >= 0 ? rawSubsec : -1;

        if (subsecChanged || subsecActivity)
        {
            double sincePrevMotion = nowSec - _prevClockTenthsMotionSec;
            _prevClockTenthsMotionSec = nowSec;
            _lastClockTenthsMotionSec = nowSec;
            _snappedStaticClockTenths = false;
            // Motion only starts the clock when two motion events fall within 0.35 s, the clock is
            // locked and the internal timer is enabled. A single flicker therefore leaves the
            // clock stopped.
            if (cfg.UseInternalSubsecondsTimer && !_state.IsClockRunning && _hasInitialClockLock && sincePrevMotion <= 0.35)
            {
                _state.IsClockRunning = true;
                _lastGameWholeTickTimeSec = nowSec;
                _steadySameClockSinceSec = -1;
                LastSanityEvent = "Inicio reloj detectado en subsegundos";
            }
        }

        // The internal time is reduced by the clamped step and never goes below zero.
        if (_state.IsClockRunning && cfg.UseInternalSubsecondsTimer && dt > 0)
            _internalGameTimeSec = Math.Max(0.0, _internalGameTimeSec - dt);

        float confidence = hasFullClock
            ? map[(int)ScoreboardFieldType.GameClock].Confidence
            : hasMinutes && hasSeconds ? Math.Min(map[(int)ScoreboardFieldType.Minutes].Confidence, map[(int)ScoreboardFieldType.Seconds].Confidence) : 0f;
        // Digits outside 0–99 and 0–59, or confidence below 0.5, make the frame unreadable. A
        // running, locked clock then coasts on the internal timer.
        bool readable = rawMinutes is >= 0 and <= 99 && rawSeconds is >= 0 and <= 59 && confidence >= 0.5f;

        bool coastOnInternal = false;
        if (!readable)
        {
            if (_state.IsClockRunning && _hasInitialClockLock && cfg.UseInternalSubsecondsTimer)
                coastOnInternal = true;
        }
        else
        {
            int minutes = rawMinutes!.Value;
            int seconds = rawSeconds!.Value;
            int rawTotal = minutes * 60 + seconds;
            int shownTotal = _state.Minutes * 60 + _state.Seconds;

            if (!_hasInitialClockLock)
            {
                // Before any lock, the same total must be read on two consecutive frames. The
                // timer then starts from it, in the middle of the read tenth or at the read
                // hundredths.
                if (ConfirmCandidate(ref _candidateClockTotal, ref _candidateClockFrames, ref _candidateClockSinceSec, rawTotal, nowSec) >= 2)
                {
                    _hasInitialClockLock = true;
                    int tenths = useTenths && tenthsReading.Value is >= 0 and <= 9 ? tenthsReading.Value.Value : 0;
                    _state.Minutes = minutes;
                    _state.Seconds = seconds;
                    _state.Tenths = tenths;
                    double fraction = _inSubMinuteClockMode && rawSubsec >= 10 ? rawSubsec * 0.01 : tenths * 0.1 + 0.05;
                    _internalGameTimeSec = rawTotal + Math.Clamp(fraction, 0.0, 0.99);
                    _snappedStaticClockTenths = true;
                    LastSanityEvent = _inSubMinuteClockMode
                        ? $"Reloj enganchado en {seconds:00}.{tenths}"
                        : $"Reloj enganchado en {minutes:00}:{seconds:00}";
                }
            }
            else if (rawTotal == shownTotal)
            {
                // A reading that matches the shown value clears any pending candidate, ends
                // occlusion, restarts the tick time and starts the steady-reading timer used by
                // the stall check.
                _candidateClockTotal = rawTotal;
                _candidateClockFrames = 0;
                if (_state.IsClockOccluded)
                {
                    _state.IsClockOccluded = false;
                    _clockOccludedSinceSec = -1;
                    _lastGameWholeTickTimeSec = nowSec;
                    LastSanityEvent = $"Cámara despejada — reloj re-sincronizado en {minutes:00}:{seconds:00}";
                }
                if (_steadySameClockSinceSec < 0)
                    _steadySameClockSinceSec = nowSec;
            }
            else
            {
                int frames = ConfirmCandidate(ref _candidateClockTotal, ref _candidateClockFrames, ref _candidateClockSinceSec, rawTotal, nowSec);
                bool oneSecondDown = rawTotal == shownTotal - 1;
                int delta = rawTotal - shownTotal;
                // After occlusion the internal timer may have drifted. A reading up to 3 s below
                // the shown value is accepted at once when it is 1 s below, otherwise after 3
                // frames; a reading up to 3 s above needs 5 frames.
                bool occlusionResync = _state.IsClockOccluded
                    && ((delta < 0 && delta >= -3 && (delta == -1 || frames >= 3))
                        || (delta > 0 && delta <= 3 && frames >= 5));
                // A running clock that reads two seconds less than shown counts as a normal tick
                // once more than 1.5 s have passed since the last tick.
                bool skippedSecond = _state.IsClockRunning && rawTotal == shownTotal - 2 && nowSec - _lastGameWholeTickTimeSec > 1.5;
                // The seconds must be 0 and the minutes must be one of the configured reset
                // values. For example, 10:00 qualifies if 10 is listed.
                bool periodReset = seconds == 0 && cfg.AllowedPeriodMinutesResets.Contains(minutes);
                // Any other value that has been held since the candidate first appeared for at
                // least SteadyRefereeCorrectionMs is accepted. Each change of the candidate value
                // restarts that time.
                bool steadyCorrection = cfg.AllowSteadyRefereeCorrection
                    && (nowSec - _candidateClockSinceSec) * 1000.0 >= cfg.SteadyRefereeCorrectionMs;

                if ((oneSecondDown || skippedSecond) && frames >= Math.Max(1, cfg.NormalCountdownConfirmFrames))
                {
                    _state.Minutes = minutes;
                    _state.Seconds = seconds;
                    _state.IsClockRunning = true;
                    _state.IsClockOccluded = false;
                    _clockOccludedSinceSec = -1;
                    _steadySameClockSinceSec = -1;
                    _lastGameWholeTickTimeSec = nowSec;
                    _lastClockTenthsMotionSec = nowSec;
                    _snappedStaticClockTenths = false;
                    // The timer is set to the top of the new second, so the tenths count down from
                    // 9. For example, a reading of 5:32 gives 332.99 s.
                    _internalGameTimeSec = rawTotal + 0.99;
                    _candidateClockFrames = 0;
                }
                else if (occlusionResync)
                {
                    int tenths = useTenths && tenthsReading.Value is >= 0 and <= 9 ? tenthsReading.Value.Value : 0;
                    _state.Minutes = minutes;
                    _state.Seconds = seconds;
                    _state.Tenths = tenths;
                    _state.IsClockOccluded = false;
                    _clockOccludedSinceSec = -1;
                    _steadySameClockSinceSec = nowSec;
                    _lastGameWholeTickTimeSec = nowSec;
                    _internalGameTimeSec = rawTotal + tenths * 0.1 + 0.05;
                    _candidateClockFrames = 0;
                    LastSanityEvent = $"Re-sincronizado tras oclusión en {minutes:00}:{seconds:00}";
                }
                else
                {
                    // Near the minute boundary a running clock can briefly show "1:00"; demand more frames there.
                    int resetFrames = _state.IsClockRunning && shownTotal >= 58 && shownTotal <= 62
                        ? Math.Max(8, cfg.ResetConfirmFrames)
                        : Math.Max(2, cfg.ResetConfirmFrames);

                    // A period reset stops the clock, leaves SS.D and sets the timer to exactly
                    // the read total.
                    if (periodReset && frames >= resetFrames)
                    {
                        _state.Minutes = minutes;
                        _state.Seconds = 0;
                        _state.Tenths = 0;
                        _state.IsClockRunning = false;
                        _state.IsClockOccluded = false;
                        _clockOccludedSinceSec = -1;
                        _steadySameClockSinceSec = -1;
                        _inSubMinuteClockMode = false;
                        _state.IsSubMinuteMode = false;
                        _internalGameTimeSec = rawTotal;
                        _candidateClockFrames = 0;
                        LastSanityEvent = $"Reset de periodo detectado ({minutes:00}:00)";
                    }
                    else if (steadyCorrection)
                    {
                        int tenths = useTenths && tenthsReading.Value is >= 0 and <= 9 ? tenthsReading.Value.Value : 0;
                        _state.Minutes = minutes;
                        _state.Seconds = seconds;
                        _state.Tenths = tenths;
                        _state.IsClockOccluded = false;
                        _clockOccludedSinceSec = -1;
                        _steadySameClockSinceSec = nowSec;
                        _internalGameTimeSec = rawTotal + tenths * 0.1 + 0.05;
                        _snappedStaticClockTenths = true;
                        _candidateClockFrames = 0;
                        LastSanityEvent = $"Ajuste arbitral estable aceptado ({minutes:00}:{seconds:00})";
                    }
                    else
                    {
                        // Only the first frame of a new candidate is counted as a rejected jump,
                        // so a misread that is held over several frames counts once.
                        if (!oneSecondDown && !periodReset && frames == 1)
                        {
                            RejectedGlitchJumpsCount++;
                            LastSanityEvent = $"Salto de reloj bloqueado ({shownTotal / 60:00}:{shownTotal % 60:00} -> {minutes:00}:{seconds:00})";
                            EmitLog("BLOCK", LastSanityEvent);
                        }
                        if (_state.IsClockRunning && cfg.UseInternalSubsecondsTimer)
                            coastOnInternal = true;
                    }
                }
            }
        }

        // Coasting records the start of the occlusion once, then shows the internal time for up to
        // max(1, MaxOcclusionFlywheelSec) s. For example, an internal time of 95.37 s is shown as
        // 1:35.3.
        if (coastOnInternal && _state.IsClockRunning)
        {
            if (_clockOccludedSinceSec < 0)
            {
                _clockOccludedSinceSec = nowSec;
                LastSanityEvent = "Oclusión de cámara — reloj interno en inercia (Flywheel)";
            }
            _steadySameClockSinceSec = -1;
            double occludedFor = nowSec - _clockOccludedSinceSec;
            if (occludedFor <= Math.Max(1.0, cfg.MaxOcclusionFlywheelSec))
            {
                _state.IsClockOccluded = true;
                int whole = Math.Max(0, (int)Math.Floor(_internalGameTimeSec));
                _state.Minutes = whole / 60;
                _state.Seconds = whole % 60;
                _state.Tenths = Math.Clamp((int)Math.Floor((_internalGameTimeSec - whole) * 10.0), 0, 9);
                _lastGameWholeTickTimeSec = nowSec;
                _lastClockTenthsMotionSec = nowSec;
                // When the coasting timer reaches zero, the clock is marked stopped.
                if (whole == 0 && _internalGameTimeSec <= 0.01)
                    _state.IsClockRunning = false;

                // The flywheel state is logged only when the shown seconds or tenths change, or on
                // the first occluded frame.
                if (_state.Seconds != _prevLoggedSec || _state.Tenths != _prevLoggedTenths || !_prevLoggedOccluded)
                {
                    EmitLog("FLYWHEEL", $"Out={_state.FormatGameClock(true),-6} (OCL) | Int={_internalGameTimeSec:0.000}s | dt={dt * 1000.0:0.0}ms | Ocluido={occludedFor:0.00}s");
                    _prevLoggedMin = _state.Minutes;
                    _prevLoggedSec = _state.Seconds;
                    _prevLoggedTenths = _state.Tenths;
                    _prevLoggedOccluded = true;
                }
                // Coasting returns here, skipping the stall checks, tenths handling and normal
                // logging for this frame.
                return;
            }

            // Past the time limit the clock is stopped but stays marked as occluded. It holds the
            // last coasted digits until a matching or resync reading clears the flag.
            _state.IsClockRunning = false;
            _state.IsClockOccluded = true;
            LastSanityEvent = $"Cámara obstruida > {cfg.MaxOcclusionFlywheelSec:0.#}s — reloj pausado por seguridad";
            return;
        }

        // A running clock stops in three cases. Its read tenths may not move for 0.26 s in SS.D or
        // 0.175 s otherwise. Its reading may stay unchanged, or no whole tick may come, for over
        // 1.18 s. Or it may reach 0:00 with the timer at zero.
        if (_state.IsClockRunning)
        {
            double tenthsStallSec = _inSubMinuteClockMode ? 0.26 : 0.175;
            bool tenthsStalled = useTenths && _lastClockTenthsMotionSec > 0 && nowSec - _lastClockTenthsMotionSec > tenthsStallSec;
            bool secondsStalled = (_steadySameClockSinceSec > 0 && nowSec - _steadySameClockSinceSec > 1.18)
                || (_lastGameWholeTickTimeSec > 0 && nowSec - _lastGameWholeTickTimeSec > 1.18);
            if (tenthsStalled || secondsStalled
                || (_state.Minutes == 0 && _state.Seconds == 0 && _internalGameTimeSec <= 0.01))
            {
                _state.IsClockRunning = false;
                LastSanityEvent = "Parada de reloj detectada";
            }
        }

        if (cfg.UseInternalSubsecondsTimer)
        {
            if (_state.IsClockRunning)
            {
                // While running, the shown tenths come from the internal fraction above the shown
                // whole seconds, clamped to 0–0.99. For example, 0:12 shown with 12.47 s internal
                // gives tenths 4; internal time below the shown second gives 0.
                int whole = _state.Minutes * 60 + _state.Seconds;
                double frac = Math.Clamp(_internalGameTimeSec - whole, 0.0, 0.99);
                _state.Tenths = Math.Clamp((int)Math.Floor(frac * 10.0), 0, 9);
            }
            else if (useTenths && tenthsReading.Value is >= 0 and <= 9 && !_snappedStaticClockTenths)
            {
                // Once stopped, the shown tenths and the timer are aligned once to the read
                // tenths, or to the hundredths in SS.D, so a later restart counts down from the
                // displayed value.
                _state.Tenths = tenthsReading.Value.Value;
                double fraction = _inSubMinuteClockMode && rawSubsec >= 10 ? rawSubsec * 0.01 : _state.Tenths * 0.1 + 0.05;
                _internalGameTimeSec = _state.Minutes * 60 + _state.Seconds + Math.Clamp(fraction, 0.0, 0.99);
                _snappedStaticClockTenths = true;
                EmitLog("SNAP", $"Parado -> fija décima estática {_state.FormatGameClock(true)} (rawT={tenthsReading.Value})");
            }
        }
        else if (useTenths && tenthsReading.Value is >= 0 and <= 9)
        {
            // Without the internal timer, the read tenths are displayed directly on every frame.
            _state.Tenths = tenthsReading.Value.Value;
        }

        // Building the log line is skipped entirely when no listener is attached.
        if (DiagnosticLogEmitted != null)
        {
            bool changed = _state.Minutes != _prevLoggedMin
                || _state.Seconds != _prevLoggedSec
                || _state.Tenths != _prevLoggedTenths
                || _state.IsClockRunning != _prevLoggedRunning
                || _state.IsSubMinuteMode != _prevLoggedSubMin
                || _state.IsClockOccluded != _prevLoggedOccluded;

            if (changed || VerboseFrameLogging)
            {
                string raw;
                if (hasFullClock)
                {
                    string fullTenths = map[(int)ScoreboardFieldType.GameClock].ClockTenths?.ToString() ?? "-";
                    raw = $"{map[(int)ScoreboardFieldType.GameClock].ClockMinutes:00}:{map[(int)ScoreboardFieldType.GameClock].ClockSeconds:00}.{fullTenths} [{map[(int)ScoreboardFieldType.GameClock].ClockFormatHint}]";
                }
                else if (!rawMinutes.HasValue || !rawSeconds.HasValue)
                {
                    raw = "OCULTO/BLANCO";
                }
                else
                {
                    string rawTenths = tenthsReading.Value?.ToString() ?? "-";
                    raw = $"{rawMinutes:00}:{rawSeconds:00} (t={rawTenths})";
                }

                // The mode shows OCL first, because occlusion can overlap either clock format.
                string mode = _state.IsClockOccluded ? "OCL" : _state.IsSubMinuteMode ? "SS.D" : "MM:SS";
                string runState = _state.IsClockRunning ? "RUN" : "STOP";
                string tag = changed ? "CLOCK" : "FRAME";
                EmitLog(tag, $"Out={_state.FormatGameClock(true),-6} ({runState}/{mode}) | Int={_internalGameTimeSec:0.000}s | dt={dt * 1000.0:0.0}ms | Raw={raw} | Mov={tenthsReading.ActivityDelta:0.000} | {LastSanityEvent}");

                _prevLoggedMin = _state.Minutes;
                _prevLoggedSec = _state.Seconds;
                _prevLoggedTenths = _state.Tenths;
                _prevLoggedRunning = _state.IsClockRunning;
                _prevLoggedSubMin = _state.IsSubMinuteMode;
                _prevLoggedOccluded = _state.IsClockOccluded;
            }
        }
    }

    // ── Shot clock ───────────────────────────────────────────────────────────
    private void UpdateShotClock(ReadOnlySpan<bool> present, RawFieldReading[] map, TimingAndSanityConfig cfg, double nowSec, double dt)
    {
        // When slot 3 is absent from this frame, the shot clock is shown blank and stopped at
        // once, with no confirmation.
        if (!present[(int)ScoreboardFieldType.ShotClock])
        {
            _state.IsShotClockBlank = true;
            _state.IsShotClockRunning = false;
            _state.IsShotClockOccluded = false;
            return;
        }

        var shot = map[(int)ScoreboardFieldType.ShotClock];
        bool hasTenthsField = present[(int)ScoreboardFieldType.ShotClockTenths];
        RawFieldReading tenthsReading = hasTenthsField ? map[(int)ScoreboardFieldType.ShotClockTenths] : default;

        // A blank reading while the shot clock is running may be occlusion. The flywheel is only
        // used when the game clock isn't locked or the game time exceeds the shot clock by more
        // than 1 s. For example, with game 0:20 and shot 14, 20 > 15 allows it.
        if (shot.IsBlank)
        {
            int gameTotal = _state.Minutes * 60 + _state.Seconds;
            bool mayBeOccluded = _state.IsShotClockRunning && cfg.UseInternalShotClockTimer
                && (!_hasInitialClockLock || gameTotal > _state.ShotClock + 1);
            if (mayBeOccluded)
            {
                if (_shotOccludedSinceSec < 0)
                    _shotOccludedSinceSec = nowSec;

                // Within the occlusion limit, the shown shot clock follows the internal time and
                // the frame ends here.
                if (nowSec - _shotOccludedSinceSec <= Math.Max(1.0, cfg.MaxOcclusionFlywheelSec))
                {
                    _state.IsShotClockOccluded = true;
                    _internalShotTimeSec = Math.Max(0.0, _internalShotTimeSec - dt);
                    int whole = Math.Clamp((int)Math.Floor(_internalShotTimeSec), 0, 99);
                    _state.ShotClock = whole;
                    _state.ShotClockTenths = Math.Clamp((int)Math.Floor((_internalShotTimeSec - whole) * 10.0), 0, 9);
                    _lastShotWholeTickTimeSec = nowSec;
                    _lastShotTenthsMotionSec = nowSec;
                    if (_internalShotTimeSec <= 0.01)
                        _state.IsShotClockRunning = false;
                    return;
                }
            }

            // Otherwise, consecutive blank frames are counted, and the clock is only shown blank
            // after max(3, ResetConfirmFrames) of them.
            _shotBlankFrames++;
            if (_shotBlankFrames >= Math.Max(3, cfg.ResetConfirmFrames))
            {
                _state.IsShotClockBlank = true;
                _state.IsShotClockRunning = false;
                _state.IsShotClockOccluded = false;
                _shotOccludedSinceSec = -1;
            }
            return;
        }

        _shotBlankFrames = 0;
        _state.IsShotClockBlank = false;

        bool useTenths = hasTenthsField && !tenthsReading.IsBlank;
        float motionThreshold = Math.Clamp(cfg.SubsecondMotionThreshold, 0.008f, 0.06f);
        int rawSubsec = useTenths && tenthsReading.Value.HasValue ? tenthsReading.Value.Value : -1;
        bool subsecChanged = useTenths && rawSubsec >= 0 && _prevRawShotSubsec >= 0 && rawSubsec != _prevRawShotSubsec;
        bool subsecActivity = useTenths && tenthsReading.ActivityDelta >= motionThreshold;
        _prevRawShotSubsec = rawSubsec >= 0 ? rawSubsec : -1;

        if (subsecChanged || subsecActivity)
        {
            double sincePrevMotion = nowSec - _prevShotTenthsMotionSec;
            _prevShotTenthsMotionSec = nowSec;
            _lastShotTenthsMotionSec = nowSec;
            _snappedStaticShotTenths = false;
            // Motion starts the shot clock under the same rule as the game clock: two motion
            // events within 0.35 s after a lock, with the internal timer enabled.
            if (cfg.UseInternalShotClockTimer && !_state.IsShotClockRunning && _hasInitialShotLock && sincePrevMotion <= 0.35)
            {
                _state.IsShotClockRunning = true;
                _lastShotWholeTickTimeSec = nowSec;
            }
        }

        // While running, the internal shot time drops and the shown whole seconds follow it one
        // step at a time, each step counting as a whole tick. A drop of more than one second
        // within a frame leaves ShotClock unchanged.
        if (_state.IsShotClockRunning && cfg.UseInternalShotClockTimer && dt > 0)
        {
            _internalShotTimeSec = Math.Max(0.0, _internalShotTimeSec - dt);
            int whole = Math.Clamp((int)Math.Floor(_internalShotTimeSec), 0, 99);
            if (whole == _state.ShotClock - 1 && whole >= 0)
            {
                _state.ShotClock = whole;
                _lastShotWholeTickTimeSec = nowSec;
            }
        }

        if (shot.Value is >= 0 and <= 99)
        {
            int value = shot.Value.Value;
            if (!_hasInitialShotLock)
            {
                // Before the lock, the same value must be read on two consecutive frames. The
                // timer then starts in the middle of the read tenth.
                if (ConfirmCandidate(ref _candidateShot, ref _candidateShotFrames, ref _candidateShotSinceSec, value, nowSec) >= 2)
                {
                    _hasInitialShotLock = true;
                    int tenths = tenthsReading.Value is >= 0 and <= 9 ? tenthsReading.Value.Value : 0;
                    _state.ShotClock = value;
                    _state.ShotClockTenths = tenths;
                    _internalShotTimeSec = value + tenths * 0.1 + 0.05;
                    _snappedStaticShotTenths = true;
                }
            }
            else if (value == _state.ShotClock)
            {
                // A matching reading clears the candidate and any occlusion, and it starts the
                // steady-reading time.
                _candidateShot = value;
                _candidateShotFrames = 0;
                _state.IsShotClockOccluded = false;
                _shotOccludedSinceSec = -1;
                if (_steadySameShotSinceSec < 0)
                    _steadySameShotSinceSec = nowSec;
            }
            else
            {
                int frames = ConfirmCandidate(ref _candidateShot, ref _candidateShotFrames, ref _candidateShotSinceSec, value, nowSec);
                bool oneSecondDown = value == _state.ShotClock - 1;
                int gap = Math.Abs(value - _state.ShotClock);
                // After occlusion, a reading within 3 s either way is accepted at once when it is
                // at most 1 s away, otherwise after 3 frames.
                bool occlusionResync = _state.IsShotClockOccluded && gap <= 3 && (gap <= 1 || frames >= 3);
                // The value must be one of the configured reset values. For example, if 24 is
                // listed, a reading of 24 is accepted after max(2, ResetConfirmFrames) frames and
                // the shot clock is shown stopped.
                bool possessionReset = cfg.AllowedShotClockResets.Contains(value);
                bool steadyCorrection = cfg.AllowSteadyRefereeCorrection
                    && (nowSec - _candidateShotSinceSec) * 1000.0 >= cfg.SteadyRefereeCorrectionMs;

                if (oneSecondDown && frames >= Math.Max(1, cfg.NormalCountdownConfirmFrames))
                {
                    _state.ShotClock = value;
                    _state.IsShotClockRunning = true;
                    _state.IsShotClockOccluded = false;
                    _shotOccludedSinceSec = -1;
                    _steadySameShotSinceSec = -1;
                    _lastShotWholeTickTimeSec = nowSec;
                    _lastShotTenthsMotionSec = nowSec;
                    _snappedStaticShotTenths = false;
                    // The timer moves to the top of the new second only when it differs from it by
                    // more than 0.18 s. For example, with value 17 the expected time is 17.99 s:
                    // an internal 17.90 is kept, while 17.50 is replaced.
                    double expected = value + 0.99;
                    if (Math.Abs(_internalShotTimeSec - expected) > 0.18)
                        _internalShotTimeSec = expected;
                    _candidateShotFrames = 0;
                }
                else if (occlusionResync)
                {
                    int tenths = tenthsReading.Value is >= 0 and <= 9 ? tenthsReading.Value.Value : 0;
                    _state.ShotClock = value;
                    _state.ShotClockTenths = tenths;
                    _state.IsShotClockOccluded = false;
                    _shotOccludedSinceSec = -1;
                    _steadySameShotSinceSec = nowSec;
                    _lastShotWholeTickTimeSec = nowSec;
                    _internalShotTimeSec = value + tenths * 0.1 + 0.05;
                    _candidateShotFrames = 0;
                }
                else if (possessionReset && frames >= Math.Max(2, cfg.ResetConfirmFrames))
                {
                    _state.ShotClock = value;
                    _state.ShotClockTenths = 0;
                    _internalShotTimeSec = value;
                    _state.IsShotClockRunning = false;
                    _state.IsShotClockOccluded = false;
                    _shotOccludedSinceSec = -1;
                    _steadySameShotSinceSec = -1;
                    _candidateShotFrames = 0;
                    LastSanityEvent = $"Reset de posesión ({value}s)";
                }
                else if (steadyCorrection)
                {
                    int tenths = tenthsReading.Value is >= 0 and <= 9 ? tenthsReading.Value.Value : 0;
                    _state.ShotClock = value;
                    _state.ShotClockTenths = tenths;
                    _internalShotTimeSec = value + tenths * 0.1 + 0.05;
                    _snappedStaticShotTenths = true;
                    _candidateShotFrames = 0;
                    LastSanityEvent = $"Ajuste arbitral de posesión aceptado ({value}s)";
                }
                else if (!oneSecondDown && !possessionReset && frames == 1)
                {
                    // A jump that fits no rule is counted once, on its first frame, and the shown
                    // value stays.
                    RejectedGlitchJumpsCount++;
                    LastSanityEvent = $"Salto de posesión bloqueado ({_state.ShotClock}s -> {value}s)";
                }
            }
        }

        // A running shot clock stops in several cases. Its tenths may not move for 0.175 s, or no
        // whole tick may come for 1.18 s. The timer may reach zero. Or the game clock may be
        // locked and stopped with its seconds slot present, once 0.25 s have passed since the last
        // shot tick.
        if (_state.IsShotClockRunning)
        {
            bool tenthsStalled = useTenths && _lastShotTenthsMotionSec > 0 && nowSec - _lastShotTenthsMotionSec > 0.175;
            bool secondsStalled = _lastShotWholeTickTimeSec > 0 && nowSec - _lastShotWholeTickTimeSec > 1.18;
            bool gameClockStopped = _hasInitialClockLock && !_state.IsClockRunning && present[(int)ScoreboardFieldType.Seconds]
                && nowSec - _lastShotWholeTickTimeSec > 0.25;
            if (tenthsStalled || secondsStalled || gameClockStopped || _internalShotTimeSec <= 0.01)
                _state.IsShotClockRunning = false;
        }

        if (cfg.UseInternalShotClockTimer)
        {
            if (_state.IsShotClockRunning)
            {
                // While running, the shown tenths come from the internal fraction above the shown
                // whole seconds, clamped to 0–0.99.
                double frac = Math.Clamp(_internalShotTimeSec - _state.ShotClock, 0.0, 0.99);
                _state.ShotClockTenths = Math.Clamp((int)Math.Floor(frac * 10.0), 0, 9);
            }
            else if (useTenths && tenthsReading.Value is >= 0 and <= 9 && !_snappedStaticShotTenths)
            {
                // When stopped, the shown tenths and the timer are aligned once to the read
                // tenths.
                _state.ShotClockTenths = tenthsReading.Value.Value;
                _internalShotTimeSec = _state.ShotClock + _state.ShotClockTenths * 0.1 + 0.05;
                _snappedStaticShotTenths = true;
            }
        }
        else if (useTenths && tenthsReading.Value is >= 0 and <= 9)
        {
            _state.ShotClockTenths = tenthsReading.Value.Value;
        }
    }

    // ── Scores, fouls, period, timeouts, bonus and possession ───────────────
    private void UpdateScoresAndIndicators(ReadOnlySpan<bool> present, RawFieldReading[] map, TimingAndSanityConfig cfg, double nowSec)
    {
        // Confirmation always needs at least two frames, whatever the configuration says.
        int confirm = Math.Max(2, cfg.ScoreAndFoulConfirmFrames);

        // On the first call after start-up or ResetLocks, scores, fouls and period are copied from
        // the frame with no checks. The lock is set even when none of them were present.
        if (!_hasInitialScoreLock)
        {
            if (present[(int)ScoreboardFieldType.HomeScore] && map[(int)ScoreboardFieldType.HomeScore].Value.HasValue) _state.HomeScore = map[(int)ScoreboardFieldType.HomeScore].Value!.Value;
            if (present[(int)ScoreboardFieldType.AwayScore] && map[(int)ScoreboardFieldType.AwayScore].Value.HasValue) _state.AwayScore = map[(int)ScoreboardFieldType.AwayScore].Value!.Value;
            if (present[(int)ScoreboardFieldType.HomeFouls] && map[(int)ScoreboardFieldType.HomeFouls].Value.HasValue) _state.HomeFouls = map[(int)ScoreboardFieldType.HomeFouls].Value!.Value;
            if (present[(int)ScoreboardFieldType.AwayFouls] && map[(int)ScoreboardFieldType.AwayFouls].Value.HasValue) _state.AwayFouls = map[(int)ScoreboardFieldType.AwayFouls].Value!.Value;
            if (present[(int)ScoreboardFieldType.Period] && map[(int)ScoreboardFieldType.Period].Value.HasValue) _state.Period = map[(int)ScoreboardFieldType.Period].Value!.Value;
            _hasInitialScoreLock = true;
        }
        else
        {
            // Scores may only rise by 1 to 3 and fouls by exactly 1. A decrease is accepted only
            // as a confirmed reset to 0 or as a long-held correction.
            _state.HomeScore = FilterBoundedStep(ScoreboardFieldType.HomeScore, _state.HomeScore, present, map, 1, 3, true, confirm, cfg, nowSec);
            _state.AwayScore = FilterBoundedStep(ScoreboardFieldType.AwayScore, _state.AwayScore, present, map, 1, 3, true, confirm, cfg, nowSec);
            _state.HomeFouls = FilterBoundedStep(ScoreboardFieldType.HomeFouls, _state.HomeFouls, present, map, 1, 1, true, confirm, cfg, nowSec);
            _state.AwayFouls = FilterBoundedStep(ScoreboardFieldType.AwayFouls, _state.AwayFouls, present, map, 1, 1, true, confirm, cfg, nowSec);
        }

        // Period values 0–9 are debounced with no step check. Readings outside that range are
        // ignored.
        if (present[(int)ScoreboardFieldType.Period] && map[(int)ScoreboardFieldType.Period].Value is >= 0 and <= 9)
            _state.Period = FilterSimpleDebounce(ScoreboardFieldType.Period, _state.Period, map[(int)ScoreboardFieldType.Period].Value!.Value, confirm, nowSec);

        if (present[(int)ScoreboardFieldType.HomeTimeouts] && map[(int)ScoreboardFieldType.HomeTimeouts].Value.HasValue)
            _state.HomeTimeouts = FilterSimpleDebounce(ScoreboardFieldType.HomeTimeouts, _state.HomeTimeouts, map[(int)ScoreboardFieldType.HomeTimeouts].Value!.Value, confirm, nowSec);

        if (present[(int)ScoreboardFieldType.AwayTimeouts] && map[(int)ScoreboardFieldType.AwayTimeouts].Value.HasValue)
            _state.AwayTimeouts = FilterSimpleDebounce(ScoreboardFieldType.AwayTimeouts, _state.AwayTimeouts, map[(int)ScoreboardFieldType.AwayTimeouts].Value!.Value, confirm, nowSec);

        // Bonus flags are debounced as 1/0 over two fixed frames. Any confirmed value other than 1
        // reads as false.
        bool hasHomeBonus = present[(int)ScoreboardFieldType.HomeBonus] && map[(int)ScoreboardFieldType.HomeBonus].Value.HasValue;
        bool hasAwayBonus = present[(int)ScoreboardFieldType.AwayBonus] && map[(int)ScoreboardFieldType.AwayBonus].Value.HasValue;
        bool homeBonus = hasHomeBonus
            && FilterSimpleDebounce(ScoreboardFieldType.HomeBonus, _state.HomeBonus ? 1 : 0, map[(int)ScoreboardFieldType.HomeBonus].Value!.Value, 2, nowSec) == 1;
        bool awayBonus = hasAwayBonus
            && FilterSimpleDebounce(ScoreboardFieldType.AwayBonus, _state.AwayBonus ? 1 : 0, map[(int)ScoreboardFieldType.AwayBonus].Value!.Value, 2, nowSec) == 1;
        bool hasHomeFouls = present[(int)ScoreboardFieldType.HomeFouls];
        bool hasAwayFouls = present[(int)ScoreboardFieldType.AwayFouls];

        // A bonus reading takes precedence. Without one, the flag is derived from the team fouls
        // reaching BonusTeamFoulsThreshold, if that option is on and the foul slot is present.
        if (hasHomeBonus)
            _state.HomeBonus = homeBonus;
        else if (cfg.AutoBonusFromTeamFouls && hasHomeFouls)
            _state.HomeBonus = _state.HomeFouls >= cfg.BonusTeamFoulsThreshold;

        if (hasAwayBonus)
            _state.AwayBonus = awayBonus;
        else if (cfg.AutoBonusFromTeamFouls && hasAwayFouls)
            _state.AwayBonus = _state.AwayFouls >= cfg.BonusTeamFoulsThreshold;

        // Exactly one lit side sets the possession direction. Neither side lit, with both slots
        // present, sets None. Both sides lit, or a missing slot, keeps the previous direction.
        bool homePossession = present[(int)ScoreboardFieldType.PossessionHomeArrow] && map[(int)ScoreboardFieldType.PossessionHomeArrow].Value == 1;
        bool awayPossession = present[(int)ScoreboardFieldType.PossessionAwayArrow] && map[(int)ScoreboardFieldType.PossessionAwayArrow].Value == 1;
        if (homePossession && !awayPossession)
            _state.Possession = PossessionDirection.Home;
        else if (awayPossession && !homePossession)
            _state.Possession = PossessionDirection.Away;
        else if (!homePossession && !awayPossession && present[(int)ScoreboardFieldType.PossessionHomeArrow] && present[(int)ScoreboardFieldType.PossessionAwayArrow])
            _state.Possession = PossessionDirection.None;
    }

    /// <summary>
    /// Accepts a new value for a counter that normally only rises in small steps. A delta within
    /// [minDelta, maxDelta] is accepted after confirmFrames frames. A drop to 0 is accepted after
    /// max(confirmFrames + 2, 5) frames when allowZeroReset is set. Any value held for
    /// SteadyRefereeCorrectionMs is accepted. For example, a score of 45 read as 48 for 2 frames is
    /// accepted, while 54 only gets through as a held correction.
    /// </summary>
    private int FilterBoundedStep(
        ScoreboardFieldType field,
        int current,
        ReadOnlySpan<bool> present,
        RawFieldReading[] map,
        int minDelta,
        int maxDelta,
        bool allowZeroReset,
        int confirmFrames,
        TimingAndSanityConfig cfg,
        double nowSec)
    {
        int idx = (int)field;
        // A missing reading keeps the current value and leaves any pending candidate as it is.
        if (!present[idx] || !map[idx].Value.HasValue)
            return current;

        int raw = map[idx].Value!.Value;
        if (raw == current)
        {
            _fieldCandidates.Remove(field);
            return current;
        }

        // A new or different value restarts the count at 1 and records the time. The same value
        // adds a frame and keeps the original time.
        if (!_fieldCandidates.TryGetValue(field, out var cand) || cand.value != raw)
            cand = (raw, 1, nowSec);
        else
            cand = (raw, cand.frames + 1, cand.sinceSec);
        _fieldCandidates[field] = cand;

        int delta = raw - current;
        bool plausibleStep = delta >= minDelta && delta <= maxDelta;
        bool zeroReset = allowZeroReset && raw == 0;
        bool steadyCorrection = cfg.AllowSteadyRefereeCorrection
            && (nowSec - cand.sinceSec) * 1000.0 >= cfg.SteadyRefereeCorrectionMs;

        if (plausibleStep && cand.frames >= confirmFrames)
        {
            _fieldCandidates.Remove(field);
            return raw;
        }
        // The zero-reset check comes after the step check, so a step that is also a drop to 0
        // needs the longer wait.
        if (zeroReset && cand.frames >= Math.Max(confirmFrames + 2, 5))
        {
            _fieldCandidates.Remove(field);
            return 0;
        }
        if (steadyCorrection)
        {
            _fieldCandidates.Remove(field);
            return raw;
        }
        return current;
    }

    // ── Custom user-defined fields ───────────────────────────────────────────
    // Mapped straight from the raw reading into the state dictionary. Numbers and
    // dot counters reuse the consecutive-frame confirmation pattern of the scorebug
    // fields (so a single OCR flicker never makes a value blink); timers and
    // indicators need two matching frames before a change is accepted.
    // A field that disappears from the readings is removed from the dictionary, and
    // an unreadable frame simply keeps the last known value.
    private void UpdateCustomFields(IReadOnlyList<RawFieldReading> readings, TimingAndSanityConfig cfg)
    {
        // The seen set is only created when a custom reading appears. If none appear, every stored
        // custom value is removed below.
        HashSet<string>? seen = null;
        // Numeric custom fields need between 1 and 6 frames, taken from the score confirmation
        // setting.
        int confirm = Math.Clamp(cfg.ScoreAndFoulConfirmFrames, 1, 6);

        for (int i = 0; i < readings.Count; i++)
        {
            var r = readings[i];
            if (r.Field != ScoreboardFieldType.Custom || string.IsNullOrWhiteSpace(r.CustomKey)) continue;

            string key = r.CustomKey!;
            (seen ??= new HashSet<string>(StringComparer.Ordinal)).Add(key);

            // The kind is stored on every frame, even while the value itself is waiting for
            // confirmation.
            _state.CustomValueKinds[key] = r.CustomKind;

            string candidate;
            int requiredFrames;
            switch (r.CustomKind)
            {
                // Timers are formatted as SS.D when flagged sub-minute (seconds 7 with tenths 3
                // gives "07.3"), otherwise as MM:SS. A blank timer gives an empty string, and a
                // reading that is neither keeps the previous value.
                case CustomParameterKind.ClockTimer:
                    if (r.ClockMinutes.HasValue && r.ClockSeconds.HasValue)
                        candidate = r.ClockIsSubMinute == true
                            ? $"{r.ClockSeconds.Value:00}.{r.ClockTenths ?? 0}"
                            : $"{r.ClockMinutes.Value:00}:{r.ClockSeconds.Value:00}";
                    else if (r.IsBlank)
                        candidate = string.Empty;
                    else
                        continue;
                    requiredFrames = 2;
                    break;
                case CustomParameterKind.Indicator:
                    // A missing value counts as 0, and only exactly 1 gives "1".
                    candidate = (r.Value ?? 0) == 1 ? "1" : "0";
                    requiredFrames = 2;
                    break;
                case CustomParameterKind.DotCounter:
                    // A missing dot count is stored as "0" rather than skipped.
                    candidate = (r.Value ?? 0).ToString();
                    requiredFrames = confirm;
                    break;
                default:
                    // Other kinds store the number as text, with an empty string for blank. A
                    // frame with neither keeps the previous value.
                    if (r.IsBlank)
                        candidate = string.Empty;
                    else if (r.Value.HasValue)
                        candidate = r.Value.Value.ToString();
                    else
                        continue;
                    requiredFrames = confirm;
                    break;
            }

            // The first time a key is read, its value is stored with no confirmation.
            if (!_state.CustomValues.TryGetValue(key, out var current))
            {
                _state.CustomValues[key] = candidate;
                _customCandidates.Remove(key);
                continue;
            }

            if (string.Equals(current, candidate, StringComparison.Ordinal))
            {
                _customCandidates.Remove(key);
                continue;
            }

            // Consecutive frames of the same candidate text are counted. A different text restarts
            // the count at 1.
            if (!_customCandidates.TryGetValue(key, out var cc) || !string.Equals(cc.value, candidate, StringComparison.Ordinal))
            {
                cc = (candidate, 1);
            }
            else
            {
                cc = (candidate, cc.frames + 1);
            }

            if (cc.frames >= requiredFrames)
            {
                _state.CustomValues[key] = candidate;
                _customCandidates.Remove(key);
            }
            else
            {
                _customCandidates[key] = cc;
            }
        }

        // Drop custom fields the user removed (or that no longer appear in any preset).
        if (_state.CustomValues.Count > 0)
        {
            // Keys missing from this frame's readings are collected first, because a Dictionary
            // can't be modified while it is being enumerated. Each one is then removed along with
            // its kind and its pending candidate.
            List<string>? toRemove = null;
            foreach (var k in _state.CustomValues.Keys)
            {
                if (seen != null && seen.Contains(k)) continue;
                (toRemove ??= new List<string>()).Add(k);
            }
            if (toRemove != null)
            {
                foreach (var k in toRemove)
                {
                    _state.CustomValues.Remove(k);
                    _state.CustomValueKinds.Remove(k);
                    _customCandidates.Remove(k);
                }
            }
        }
    }

    /// <summary>
    /// Accepts any new value after confirmFrames consecutive frames of it, with no range or step
    /// check. It shares _fieldCandidates with FilterBoundedStep, keyed by field.
    /// </summary>
    private int FilterSimpleDebounce(ScoreboardFieldType field, int current, int raw, int confirmFrames, double nowSec)
    {
        if (raw == current)
        {
            _fieldCandidates.Remove(field);
            return current;
        }

        if (!_fieldCandidates.TryGetValue(field, out var cand) || cand.value != raw)
            cand = (raw, 1, nowSec);
        else
            cand = (raw, cand.frames + 1, cand.sinceSec);
        _fieldCandidates[field] = cand;

        if (cand.frames >= confirmFrames)
        {
            _fieldCandidates.Remove(field);
            return raw;
        }
        return current;
    }

    /// <summary>
    /// Used while a clock-format switch is pending. It shows the internal time and marks subsecond
    /// motion, so the tenths stall check doesn't stop the clock while it waits. The tick time is
    /// refreshed only when the whole second changes.
    /// </summary>
    private void AdvanceInternalClockWhileWaiting(TimingAndSanityConfig cfg, double nowSec, double dt)
    {
        if (!_state.IsClockRunning || !cfg.UseInternalSubsecondsTimer || dt <= 0)
            return;

        int previousTotal = _state.Minutes * 60 + _state.Seconds;
        _internalGameTimeSec = Math.Max(0.0, _internalGameTimeSec - dt);
        int whole = Math.Max(0, (int)Math.Floor(_internalGameTimeSec));
        _state.Minutes = whole / 60;
        _state.Seconds = whole % 60;
        _state.Tenths = Math.Clamp((int)Math.Floor((_internalGameTimeSec - whole) * 10.0), 0, 9);
        _lastClockTenthsMotionSec = nowSec;
        if (whole != previousTotal)
        {
            _lastGameWholeTickTimeSec = nowSec;
            _steadySameClockSinceSec = -1;
        }
    }

    /// <summary>
    /// Counts consecutive frames of the same raw value. A different value restarts the count at 1
    /// and records when it first appeared. For example, the readings 65, 65, 64 return 1, 2, 1.
    /// </summary>
    private static int ConfirmCandidate(ref int candVal, ref int candFrames, ref double candSince, int raw, double nowSec)
    {
        if (candVal != raw)
        {
            candVal = raw;
            candFrames = 1;
            candSince = nowSec;
        }
        else
        {
            candFrames++;
        }
        return candFrames;
    }
}
