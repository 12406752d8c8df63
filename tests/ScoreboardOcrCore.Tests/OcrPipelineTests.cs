using ScoreboardOcr.Core.Capture;
using System.Runtime.InteropServices;
using ScoreboardOcr.Core.Engine;
using ScoreboardOcr.Core.Logic;
using ScoreboardOcr.Core.Models;
using ScoreboardOcr.Core.Vision;
using Xunit;

namespace ScoreboardOcrCore.Tests;

/// <summary>
/// Reads the simulator's board through the coordinator: digits, clocks, custom fields, the learned
/// glyph catalog and the anchor reference; also the shot-clock logic, the simulator's teardown and
/// the anchor's whole-frame scan on their own.
/// </summary>
public class OcrPipelineTests
{
    private const int Timeout = 60000;

    private static ScoreboardProfile Profile(VideoSourceKind kind)
    {
        var p = PipelineHarness.SimulatorProfile(kind);
        if (kind == VideoSourceKind.SimulatorCleanGraphic)
        {
            // The graphic simulator projects its board onto these corners.
            p.QuadTopLeft = new(0.15, 0.15);
            p.QuadTopRight = new(0.85, 0.15);
            p.QuadBottomRight = new(0.85, 0.82);
            p.QuadBottomLeft = new(0.15, 0.82);
        }
        return p;
    }

    private static SimulatorCaptureSource Sim(PipelineHarness h) =>
        Assert.IsType<SimulatorCaptureSource>(h.Coordinator.ActiveCaptureSource);

    private static RawFieldReading Raw(PipelineFrameSnapshot s, ScoreboardFieldType field) =>
        s.RawReadings.First(r => r.Field == field);

    private static bool Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    [Theory]
    [InlineData(VideoSourceKind.SimulatorLedArena)]
    [InlineData(VideoSourceKind.SimulatorCleanGraphic)]
    public void SimulatorBoardIsReadIntoStateAndGlitchJumpsAreRejected(VideoSourceKind kind)
    {
        using var h = new PipelineHarness(Profile(kind)).Start();
        var sim = Sim(h);
        sim.SetClockRunning(false);
        sim.ResetPeriod(10, 3);
        sim.AddFoul(home: true);

        // Simulator after the reset: 10:00, shot clock 24, scores 76-74, fouls 1-0, period 3,
        // timeouts 2-1.
        static bool Board(ScoreboardState s, int home) =>
            s.Minutes == 10 && s.Seconds == 0 && s.ShotClock == 24 && !s.IsShotClockBlank &&
            s.HomeScore == home && s.AwayScore == 74 && s.HomeFouls == 1 && s.AwayFouls == 0 &&
            s.Period == 3 && s.HomeTimeouts == 2 && s.AwayTimeouts == 1;
        Assert.NotNull(h.WaitFor(s => Board(s.State, 76), Timeout));

        sim.AddScore(home: true, 2);
        Assert.NotNull(h.WaitFor(s => Board(s.State, 78), Timeout));

        // Two frames jump the seconds by 27 and the shot clock to 19: both are refused.
        var logic = h.Coordinator.LogicEngine;
        long rejected = logic.RejectedGlitchJumpsCount;
        sim.InjectCameraGlitch();
        Assert.True(Until(() => logic.RejectedGlitchJumpsCount > rejected));
        long seq = h.WaitFor(_ => true)!.State.FrameSequence;
        var after = h.WaitFor(s => s.State.FrameSequence > seq + 5, Timeout);
        Assert.NotNull(after);
        Assert.True(Board(after.State, 78));
    }

    [Fact]
    public void RunningShotClockKeepsRunningWhenItsTimerTurnsTheSecondWithTheDigits()
    {
        // The operator set 21.5; the board runs from there and the digits are read on every frame
        // at 50 fps.
        var logic = new HybridClockAndSanityEngine();
        var cfg = new TimingAndSanityConfig();
        logic.ApplyManualOverride(s => { s.ShotClock = 21; s.ShotClockTenths = 5; });
        for (int k = 0; k <= 150; k++)
        {
            double t = k / 50.0;
            int shown = (int)Math.Floor(21.5 - t);
            var state = logic.Update(new[] { new RawFieldReading(ScoreboardFieldType.ShotClock, shown, 1f, 0f, false) }, cfg, t);
            if (k > 25) Assert.True(state.IsShotClockRunning, $"stopped at {t:0.00} s showing {shown}");
        }
    }

    [Fact]
    public void SimulatorDisposeWaitsForASlowFrameHandler()
    {
        var sim = new SimulatorCaptureSource();
        using var inHandler = new ManualResetEventSlim();
        bool handlerDone = false;
        sim.FrameArrived += _ =>
        {
            inHandler.Set();
            Thread.Sleep(600);
            Volatile.Write(ref handlerDone, true);
        };
        sim.Start();
        Assert.True(inHandler.Wait(Timeout));
        // The frame buffers may be freed only once the handler is done with them.
        sim.Dispose();
        Assert.True(Volatile.Read(ref handlerDone));
    }

    [Fact]
    public void CustomNumberFieldReadsLikeTheBuiltInOneAndFieldsMayChangeWhileCapturing()
    {
        var p = Profile(VideoSourceKind.SimulatorLedArena);
        var home = p.Fields.First(f => f.Field == ScoreboardFieldType.HomeScore);
        p.Fields.Add(new FieldRoiConfig
        {
            Field = ScoreboardFieldType.Custom, CustomKey = "PuntosLocal", DisplayName = "Puntos",
            CustomKind = CustomParameterKind.Number, MaxDigits = 3,
            X = home.X, Y = home.Y, Width = home.Width, Height = home.Height
        });
        using var h = new PipelineHarness(p).Start();

        var snap = h.WaitFor(s => s.State.CustomValues.GetValueOrDefault("PuntosLocal") == "76", Timeout);
        Assert.NotNull(snap);
        Assert.Equal(CustomParameterKind.Number, snap.State.CustomValueKinds["PuntosLocal"]);

        // The App adds and removes custom fields on the UI thread while frames are being read.
        var extra = new FieldRoiConfig { Field = ScoreboardFieldType.Custom, CustomKey = "Extra", X = 0.3, Y = 0.5, Width = 0.1, Height = 0.2 };
        var end = DateTime.UtcNow.AddSeconds(2);
        while (DateTime.UtcNow < end)
        {
            p.Fields.Add(extra);
            Thread.Sleep(1);
            p.Fields.Remove(extra);
        }
        long seq = h.WaitFor(_ => true)!.State.FrameSequence;
        Assert.NotNull(h.WaitFor(s => s.State.FrameSequence > seq, Timeout));

        // A timer box over the shot clock and its tenths reads seconds with a decimal; its value is
        // the whole seconds.
        p.Fields.Add(new FieldRoiConfig
        {
            Field = ScoreboardFieldType.Custom, CustomKey = "Posesion", CustomKind = CustomParameterKind.ClockTimer,
            X = 0.415, Y = 0.48, Width = 0.218, Height = 0.28
        });
        var timer = h.WaitFor(s => s.RawReadings.Any(r => r.CustomKey == "Posesion" && r.ClockIsSubMinute == true && r.ClockSeconds >= 10), Timeout);
        Assert.NotNull(timer);
        var reading = timer.RawReadings.First(r => r.CustomKey == "Posesion");
        Assert.Equal(reading.ClockSeconds, reading.Value);

        // A box at the bottom-right edge of the smallest board ("Aplicar Resize" allows 160×80) is
        // read with the size that remains.
        p.RectifiedWidth = 160;
        p.RectifiedHeight = 80;
        p.Fields.Add(new FieldRoiConfig { Field = ScoreboardFieldType.Custom, CustomKey = "Borde", X = 0.98, Y = 0.98, Width = 0.1, Height = 0.1 });
        Assert.NotNull(h.WaitFor(s => s.RectifiedWidth == 160 && s.RawReadings.Any(r => r.CustomKey == "Borde"), Timeout));
    }

    [Fact]
    public void LearnedGlyphsDecideTheReadingAndTheCatalogCanBeEdited()
    {
        var p = Profile(VideoSourceKind.SimulatorLedArena);
        using var h = new PipelineHarness(p);
        var c = h.Coordinator;
        c.OcrEngine.InspectedField = ScoreboardFieldType.Period;
        h.Start();

        // The simulator shows period 4.
        Assert.NotNull(h.WaitFor(s => Raw(s, ScoreboardFieldType.Period).Value == 4, Timeout));
        Assert.True(c.LearnCurrentInspectedDigit(4));
        var sample = Assert.Single(c.GetLearnedCharactersSnapshot());
        Assert.Equal(4, sample.Digit);
        Assert.Equal(384, sample.Mask16x24.Length);

        // A loaded profile whose unverified glyph carries a wrong label does not change the reading.
        p.LearnedGlyphs[0].Digit = 7;
        p.LearnedGlyphs[0].IsUserVerified = false;
        c.LoadProfile(p, restartSource: false);
        long seq = h.WaitFor(_ => true)!.State.FrameSequence;
        Assert.Equal(4, Raw(h.WaitFor(s => s.State.FrameSequence > seq + 5, Timeout)!, ScoreboardFieldType.Period).Value);

        // Relabelled by the user, the same glyph decides.
        Assert.True(c.UpdateLearnedCharacterValue(sample.Id, 7));
        Assert.NotNull(h.WaitFor(s => Raw(s, ScoreboardFieldType.Period).Value == 7, Timeout));
        Assert.NotNull(h.WaitFor(s => s.State.Period == 7, Timeout));

        // Label -1: "not a digit", so the period box reads blank.
        Assert.True(c.UpdateLearnedCharacterValue(sample.Id, -1));
        Assert.NotNull(h.WaitFor(s => Raw(s, ScoreboardFieldType.Period) is { IsBlank: true, Value: null }, Timeout));

        // Glyphs captured from the live frame are unverified; clearing those keeps the relabelled one.
        int captured = c.CaptureVisibleCharactersNow(onlyInspectedField: false);
        Assert.True(captured > 0);
        Assert.Equal(captured + 1, c.GetLearnedCharactersSnapshot().Count);
        Assert.Equal(captured, c.ClearUnverifiedLearnedCharacters());
        Assert.Equal(sample.Id, Assert.Single(c.GetLearnedCharactersSnapshot()).Id);

        Assert.True(c.DeleteLearnedCharacter(sample.Id));
        Assert.False(c.DeleteLearnedCharacter(sample.Id));
        Assert.Empty(p.LearnedGlyphs);
        Assert.NotNull(h.WaitFor(s => Raw(s, ScoreboardFieldType.Period).Value == 4, Timeout));

        // A lamp field has no digit to learn: the period's last digit is not taken in its place.
        c.OcrEngine.InspectedField = ScoreboardFieldType.HomeBonus;
        seq = h.WaitFor(_ => true)!.State.FrameSequence;
        Assert.NotNull(h.WaitFor(s => s.State.FrameSequence > seq + 1, Timeout));
        Assert.False(c.LearnCurrentInspectedDigit(3));
        Assert.Empty(p.LearnedGlyphs);
    }

    [Fact]
    public void AnchorReferenceNeedsAPreviewFrameAndContrastAndRestoreBringsTheQuadBack()
    {
        var p = Profile(VideoSourceKind.SimulatorLedArena);
        // First a plain stretch of the board, left of the period digit (board units).
        p.Anchor.X = 0.2; p.Anchor.Y = 0.42; p.Anchor.Width = 0.05; p.Anchor.Height = 0.05;
        using var h = new PipelineHarness(p);
        var c = h.Coordinator;

        Assert.False(c.CaptureAnchorReference(out var message));
        Assert.False(string.IsNullOrEmpty(message));
        Assert.False(c.RestoreAnchorBaseQuad());

        h.Start();
        Assert.NotNull(h.WaitFor(s => s.FullPreviewBgra != null, Timeout));
        Assert.False(c.CaptureAnchorReference(out message));
        Assert.False(p.Anchor.Enabled);

        // The clock's colon, between the minute and second digits.
        p.Anchor.X = 0.46; p.Anchor.Y = 0.14; p.Anchor.Width = 0.035; p.Anchor.Height = 0.2;
        Assert.True(c.CaptureAnchorReference(out message), message);
        Assert.True(p.Anchor.Enabled);
        var baseQuad = (p.QuadTopLeft, p.QuadTopRight, p.QuadBottomRight, p.QuadBottomLeft);

        c.StopCapture();
        p.QuadTopLeft = new(0.2, 0.2);
        p.QuadBottomRight = new(0.8, 0.9);
        Assert.True(c.RestoreAnchorBaseQuad());
        Assert.Equal(baseQuad, (p.QuadTopLeft, p.QuadTopRight, p.QuadBottomRight, p.QuadBottomLeft));
    }

    [Fact]
    public void SmallAnchorIsFoundAgainByTheWholeFrameScanAfterAPan()
    {
        // A small sign of three bars, 0.05 by 0.06 of a 640x360 frame, that the camera's pan moves
        // from (0.3, 0.3) to (0.6, 0.55); the board's region is the whole frame.
        const int W = 640, H = 360;
        byte[] Frame(double x0, double y0)
        {
            var px = new byte[W * H * 4];
            int bx = (int)(x0 * W), by = (int)(y0 * H), bw = 32, bh = 22;
            for (int y = 0; y < bh; y++)
                for (int x = 0; x < bw; x++)
                {
                    bool lit = x < 6 || (x >= 13 && x < 19) || (x >= 26 && y < 11);
                    int i = ((by + y) * W + bx + x) * 4;
                    px[i] = px[i + 1] = px[i + 2] = lit ? (byte)230 : (byte)30;
                }
            return px;
        }
        bool Run(byte[] px, Func<RawVideoFrame, bool> call)
        {
            var pin = GCHandle.Alloc(px, GCHandleType.Pinned);
            try
            {
                return call(new RawVideoFrame { Data = pin.AddrOfPinnedObject(), Width = W, Height = H, Stride = W * 4, PixelFormat = RawPixelFormat.Bgra32 });
            }
            finally { pin.Free(); }
        }
        var p = new ScoreboardProfile { QuadTopLeft = new(0, 0), QuadTopRight = new(1, 0), QuadBottomRight = new(1, 1), QuadBottomLeft = new(0, 1) };
        p.Anchor.X = 0.3; p.Anchor.Y = 0.3; p.Anchor.Width = 0.05; p.Anchor.Height = 0.06;
        var tracker = new StaticAnchorTracker();
        Assert.True(Run(Frame(0.3, 0.3), f => tracker.CaptureReferenceFromFullFrame(in f, p, out _)));

        var panned = Frame(0.6, 0.55);
        for (int i = 0; i < 8 && tracker.TotalCorrections == 0; i++)
            Run(panned, f => tracker.TrackInFullFrameAndAdjustQuad(in f, p));

        Assert.Equal(1, tracker.GlobalRecoveries);
        Assert.Equal(0.3, p.QuadTopLeft.X, 2);
        Assert.Equal(0.25, p.QuadTopLeft.Y, 2);
    }
}
