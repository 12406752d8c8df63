/*
 * Generates a synthetic basketball scoreboard video feed with no camera. A background loop paces
 * itself to 50 or 60 fps and advances the game and shot clocks by real elapsed time. Each frame is
 * rendered in two stages: the board is drawn flat into a 560x280 BGRA buffer, then copied into the
 * 1280x720 output through a precomputed per-pixel lookup table that applies a fixed perspective
 * warp. Public actions change scores, fouls, timeouts, possession and clocks under a lock, which
 * the render step also takes to snapshot state. Both unmanaged buffers are allocated in the
 * constructor and reused for every frame until Dispose frees them.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using ScoreboardOcr.Core.Models;
using ScoreboardOcr.Core.Vision;

namespace ScoreboardOcr.Core.Capture;

/// <summary>
/// Genera una señal en vivo procedimental a 50/60 fps.
/// 1. Dibuja el marcador virtual en una superficie interna del tamaño del modelo normalizado (560x280).
/// 2. Proyecta la superficie virtual sobre 1280x720 usando la homografía del marcador.
/// 3. Produce un fotograma BGRA32 con la animación temporal completa de la emisión.
/// </summary>
public sealed class SimulatorCaptureSource : IVideoCaptureSource
{
    // Segmentos del display de 7 segmentos (bit0..bit6 = a,b,c,d,e,f,g)
    private static readonly byte[] SegMasks = new byte[]
    {
        0b0111111, // 0: a,b,c,d,e,f
        0b0000110, // 1: b,c
        0b1011011, // 2: a,b,g,e,d
        0b1001111, // 3: a,b,g,c,d
        0b1100110, // 4: f,g,b,c
        0b1101101, // 5: a,f,g,c,d
        0b1111101, // 6: a,f,g,e,c,d
        0b0000111, // 7: a,b,c
        0b1111111, // 8: a,b,c,d,e,f,g
        0b1101111  // 9: a,b,c,d,f,g
    };

    // Fuente 5x7 para dígitos grandes de espectador (0-9)
    private static readonly ushort[][] Font5x7 = new ushort[][]
    {
        new ushort[] { 0x0E, 0x11, 0x11, 0x11, 0x11, 0x11, 0x0E }, // 0
        new ushort[] { 0x04, 0x0C, 0x04, 0x04, 0x04, 0x04, 0x0E }, // 1
        new ushort[] { 0x0E, 0x11, 0x01, 0x06, 0x08, 0x10, 0x1F }, // 2
        new ushort[] { 0x0E, 0x11, 0x01, 0x06, 0x01, 0x11, 0x0E }, // 3
        new ushort[] { 0x02, 0x06, 0x0A, 0x12, 0x1F, 0x02, 0x02 }, // 4
        new ushort[] { 0x1F, 0x10, 0x1E, 0x01, 0x01, 0x11, 0x0E }, // 5
        new ushort[] { 0x0E, 0x10, 0x1E, 0x11, 0x11, 0x11, 0x0E }, // 6
        new ushort[] { 0x1F, 0x01, 0x02, 0x04, 0x08, 0x08, 0x08 }, // 7
        new ushort[] { 0x0E, 0x11, 0x11, 0x0E, 0x11, 0x11, 0x0E }, // 8
        new ushort[] { 0x0E, 0x11, 0x11, 0x0F, 0x01, 0x01, 0x0E }  // 9
    };

    /// <summary>
    /// Fixed in the constructor; it selects the palette, the digit style and the projection
    /// corners, and the LUT is built only there.
    /// </summary>
    private readonly bool _graphicStyle;
    private int _targetFps;
    private Thread? _thread;
    private volatile bool _running;
    /// <summary>
    /// Unmanaged 1280x720x4 output buffer; every emitted frame points at this same memory, so its
    /// contents change with the next render.
    /// </summary>
    private nint _frameBuffer;
    /// <summary>
    /// Unmanaged 560x280x4 flat board surface; it is redrawn each frame and is only read through
    /// the projection LUT.
    /// </summary>
    private nint _boardBuffer;

    // Superficie interna LED: proporción 560x280 ≈ 2:1 (idénticos al modelo normalizado)
    private const int BoardW = 560;
    private const int BoardH = 280;

    public string SourceName => _graphicStyle ? $"Simulador Gráfico Digital ({_targetFps} fps)" : $"Simulador Cámara Pabellón LED ({_targetFps} fps)";
    public bool IsRunning => _running;
    /// <summary>
    /// Reports the measured rate once it exceeds 1 fps, and the requested target before that.
    /// </summary>
    public double CurrentFps => _measuredFps > 1 ? _measuredFps : _targetFps;
    public event Action<RawVideoFrame>? FrameArrived;
    public event Action<string>? StatusChanged;

    // Estado interno del simulador
    private readonly int _width = 1280;
    private readonly int _height = 720;
    /// <summary>
    /// Protects the game state fields below, which the public actions write and which
    /// StepSimulation and RenderFrame read.
    /// </summary>
    private readonly object _stateLock = new object();
    private double _gameTimeRemainingSec = 58.4; // 0-600s
    private double _shotTimeRemainingSec = 24.0; // 0-24s
    private bool _clockRunning = true;
    private int _homeScore = 76;
    private int _awayScore = 74;
    private int _homeFouls = 4;
    private int _awayFouls = 5;
    private int _period = 4;
    private int _homeTimeouts = 2;
    private int _awayTimeouts = 1;
    private PossessionDirection _possession = PossessionDirection.Home;
    /// <summary>
    /// Count of upcoming rendered frames whose displayed clock values are corrupted; RenderFrame
    /// decrements it.
    /// </summary>
    private int _injectGlitchFrames;
    private double _measuredFps;
    public string StatusMessage { get; private set; } = "Inactivo";

    // LUT para la proyección perspectiva de la pantalla interna plana al fotograma 1280x720
    private int[] _inverseProjLut = Array.Empty<int>();

    public SimulatorCaptureSource(bool graphicStyle = false, int targetFps = 60)
    {
        _graphicStyle = graphicStyle;
        // Any value other than 50 becomes 60, so 30 or 59 both give 60.
        _targetFps = targetFps == 50 ? 50 : 60;
        _frameBuffer = Marshal.AllocHGlobal(_width * _height * 4);
        _boardBuffer = Marshal.AllocHGlobal(BoardW * BoardH * 4);
        // The LUT depends on _graphicStyle and the frame size, so it must be built after they are
        // set.
        BuildPerspectiveProjectionLut();
    }

    public void SetTargetFps(int fps)
    {
        // Takes effect on the loop's next pass, because RunLoop recomputes its interval every
        // iteration.
        _targetFps = fps == 50 ? 50 : 60;
    }

    // ---- Acciones manuales de usuario en el simulador ----
    public void ToggleClockRunning()
    {
        lock (_stateLock) _clockRunning = !_clockRunning;
    }

    public void SetClockRunning(bool running)
    {
        lock (_stateLock) _clockRunning = running;
    }

    public void ResetShotClock(int seconds)
    {
        lock (_stateLock) _shotTimeRemainingSec = seconds;
    }

    public void ResetPeriod(int minutes, int period)
    {
        lock (_stateLock)
        {
            // Resets both clocks and the team fouls but keeps scores, timeouts and possession.
            _gameTimeRemainingSec = minutes * 60.0;
            _shotTimeRemainingSec = 24.0;
            _period = period;
            _homeFouls = 0;
            _awayFouls = 0;
        }
    }

    public void AddScore(bool home, int delta)
    {
        lock (_stateLock)
        {
            if (home)
                _homeScore = Math.Clamp(_homeScore + delta, 0, 199);
            else
                _awayScore = Math.Clamp(_awayScore + delta, 0, 199);
        }
    }

    public void AddFoul(bool home)
    {
        lock (_stateLock)
        {
            // Fouls wrap from 9 back to 0 to fit one digit; RenderFrame lights the bonus box at 5
            // or more.
            if (home) _homeFouls = (_homeFouls + 1) % 10;
            else _awayFouls = (_awayFouls + 1) % 10;
        }
    }

    public void CycleTimeouts(bool home)
    {
        lock (_stateLock)
        {
            // Cycles 0, 1, 2, 3, 0; three dots are drawn, so 3 lights all of them.
            if (home) _homeTimeouts = (_homeTimeouts + 1) % 4;
            else _awayTimeouts = (_awayTimeouts + 1) % 4;
        }
    }

    public void TogglePossessionArrow()
    {
        lock (_stateLock)
        {
            // Any value other than Home or Away resets to Home.
            _possession = _possession switch
            {
                PossessionDirection.Home => PossessionDirection.Away,
                PossessionDirection.Away => PossessionDirection.Home,
                _ => PossessionDirection.Home
            };
        }
    }

    public void InjectCameraGlitch()
    {
        lock (_stateLock) _injectGlitchFrames = 2; // inyecta 2 fotogramas de corte de señal ruidosa para probar protección
    }

    public void Start()
    {
        if (_running) return;
        _running = true;
        _thread = new Thread(RunLoop)
        {
            Name = "Scoreboard-Simulator-50-60fps",
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal
        };
        _thread.Start();
        // StatusChanged is raised on the calling thread after the loop thread has started.
        StatusMessage = $"Simulando señal en vivo a {_targetFps} fps";
        StatusChanged?.Invoke(StatusMessage);
    }

    private void RunLoop()
    {
        var sw = Stopwatch.StartNew();
        var measureSw = Stopwatch.StartNew();
        double prev = sw.Elapsed.TotalSeconds;
        int frames = 0;

        while (_running)
        {
            // Recomputed on each pass, so a new target applies at once: 1/60 is about 16.67 ms and
            // 1/50 is 20 ms.
            double desiredInterval = 1.0 / _targetFps;
            double now = sw.Elapsed.TotalSeconds;
            double elapsed = now - prev;

            if (elapsed < desiredInterval)
            {
                double remaining = desiredInterval - elapsed;
                // Dormir parte del tiempo restante y hacer spin-wait para precisión submilisegundo
                if (remaining * 1000 > 2.0)
                {
                    Thread.Sleep(1);
                    continue;
                }
                Thread.SpinWait(200);
                continue;
            }

            // prev takes the actual start time of this frame rather than prev plus the interval,
            // so a late frame does not trigger a burst of catch-up frames.
            prev = now;
            // dt is capped at 0.1 s, so after a long stall the clocks jump forward by at most 100
            // ms in one step.
            StepSimulation(Math.Min(elapsed, 0.1));
            RenderFrame();

            frames++;
            if (measureSw.Elapsed.TotalSeconds >= 0.5)
            {
                // Measured over half-second windows; for example, 30 frames in 0.5 s gives 60.
                _measuredFps = frames / measureSw.Elapsed.TotalSeconds;
                frames = 0;
                measureSw.Restart();
            }

            var frame = new RawVideoFrame
            {
                Data = _frameBuffer,
                Width = _width,
                Height = _height,
                Stride = _width * 4,
                PixelFormat = RawPixelFormat.Bgra32,
                NominalFps = CurrentFps,
                TimestampTicks = Stopwatch.GetTimestamp()
            };

            // Handlers run on the loop thread before the next render, so the buffer stays
            // unchanged only until they return, and their work delays the next frame.
            FrameArrived?.Invoke(frame);
        }
    }

    // Paso de simulación matemática continua (independiente del fps)
    private void StepSimulation(double dt)
    {
        lock (_stateLock)
        {
            // Both clocks count down only while the clock runs, by real elapsed seconds, so their
            // speed does not depend on the frame rate.
            if (_clockRunning)
            {
                _gameTimeRemainingSec -= dt;
                // When the game clock reaches zero it restarts a full 600 s period and resets the
                // shot clock, so the feed keeps looping.
                if (_gameTimeRemainingSec <= 0)
                {
                    _gameTimeRemainingSec = 600.0;
                    _shotTimeRemainingSec = 24.0;
                }

                _shotTimeRemainingSec -= dt;
                // The shot clock resets at 0.05 s or below rather than at exactly zero, so 0.0
                // shows only briefly.
                if (_shotTimeRemainingSec <= 0.05)
                {
                    _shotTimeRemainingSec = 24.0;
                }
            }
        }
    }

    // Render público síncrono
    public void RenderSingleFrameSynchronously()
    {
        // Renders on the caller's thread without advancing the clocks, and it uses up a pending
        // glitch frame just as the loop would.
        RenderFrame();
    }

    public RawVideoFrame GetCurrentFrameSnapshot()
    {
        // Describes the current buffer without rendering; NominalFps here is the target rate, not
        // the measured one.
        return new RawVideoFrame
        {
            Data = _frameBuffer,
            Width = _width,
            Height = _height,
            Stride = _width * 4,
            PixelFormat = RawPixelFormat.Bgra32,
            NominalFps = _targetFps,
            TimestampTicks = Stopwatch.GetTimestamp()
        };
    }

    // ---- Rasterización de la pantalla LED interna y proyección 3D ----
    private void RenderFrame()
    {
        int mins, secs, tenths, shotInt, shotTenths;
        int hScore, aScore, hFouls, aFouls, period;
        int hTo, aTo;
        bool hBonus, aBonus;
        PossessionDirection poss;

        // All state is copied under the lock, so the pixel work runs outside it and one frame
        // never mixes values from before and after a user action.
        lock (_stateLock)
        {
            double gameTime = Math.Max(0, _gameTimeRemainingSec);
            // For example, 125.5 s gives mins 2, secs 5 and tenths 5; the clamps keep
            // floating-point rounding from producing 60 seconds or 10 tenths.
            mins = (int)(gameTime / 60.0);
            double gameSecs = gameTime - mins * 60.0;
            secs = Math.Clamp((int)Math.Floor(gameSecs), 0, 59);
            tenths = Math.Clamp((int)Math.Floor((gameSecs - secs) * 10.0), 0, 9);

            double shotTime = Math.Max(0, _shotTimeRemainingSec);
            // For example, 20.75 s gives shotInt 20 and shotTenths 7.
            shotInt = Math.Clamp((int)Math.Floor(shotTime), 0, 99);
            shotTenths = Math.Clamp((int)Math.Floor((shotTime - shotInt) * 10.0), 0, 9);

            // Glitch injection visual
            if (_injectGlitchFrames > 0)
            {
                _injectGlitchFrames--;
                secs = (secs + 27) % 60; // salto ilegal
                shotInt = 19; // discontinuidad
            }

            hScore = _homeScore;
            aScore = _awayScore;
            hFouls = _homeFouls;
            aFouls = _awayFouls;
            period = _period;
            hTo = _homeTimeouts;
            aTo = _awayTimeouts;
            hBonus = hFouls >= 5;
            aBonus = aFouls >= 5;
            poss = _possession;
        }

        // The board must be fully drawn before projection, because the projection reads every
        // board pixel through the LUT.
        RenderBoardSurface(mins, secs, tenths, shotInt, shotTenths, hScore, aScore, hFouls, aFouls, period, hTo, aTo, hBonus, aBonus, poss);
        ProjectBoardOntoFrame();
    }

    private unsafe void RenderBoardSurface(int mins, int secs, int tenths, int shotInt, int shotTenths,
        int hScore, int aScore, int hFouls, int aFouls, int period, int hTo, int aTo, bool hBonus, bool aBonus, PossessionDirection poss)
    {
        uint* b = (uint*)_boardBuffer;
        uint bg = _graphicStyle ? 0xFF141A24 : 0xFF0B0D10;
        // The whole surface is cleared each frame, so nothing from the previous frame survives.
        for (int i = 0; i < BoardW * BoardH; i++)
        {
            b[i] = bg;
        }

        // Borde exterior del visor de marcador
        DrawRectBorder(b, BoardW, BoardH, 2, 2, BoardW - 4, BoardH - 4, 0xFF3A4454, 2);

        // ---- Paleta de colores LED ----
        uint ledWhite = _graphicStyle ? 0xFFFFF4D0 : 0xFFFFC420;
        uint ledRed = _graphicStyle ? 0xFFFF5252 : 0xFFFF2424;
        uint ledGreen = _graphicStyle ? 0xFF55FF88 : 0xFF28EE58;
        uint ledDim = _graphicStyle ? 0xFF1E2633 : 0xFF181A1E;

        // 1. Minutos (2 dígitos grandes) y separador de dos puntos
        DrawMultiDigit(b, nx: 0.325, ny: 0.11, nw: 0.135, nh: 0.25, value: mins, slots: 2, padZero: true, fg: ledWhite, dim: ledDim);

        // Dos puntos grandes de reloj de baloncesto (separador de minutos/segundos)
        DrawFilledCircle(b, 267, 53, 4, ledWhite);
        DrawFilledCircle(b, 267, 78, 4, ledWhite);

        // 2. Segundos (2 dígitos grandes) y décimas
        DrawMultiDigit(b, nx: 0.495, ny: 0.11, nw: 0.135, nh: 0.25, value: secs, slots: 2, padZero: true, fg: ledWhite, dim: ledDim);
        DrawMultiDigit(b, nx: 0.645, ny: 0.17, nw: 0.065, nh: 0.19, value: tenths, slots: 1, padZero: true, fg: ledWhite, dim: ledDim);

        // 3. Marcador local / visitante de 3 dígitos extremos
        DrawMultiDigit(b, nx: 0.055, ny: 0.13, nw: 0.21, nh: 0.27, value: hScore, slots: 3, padZero: false, fg: ledRed, dim: ledDim);
        DrawMultiDigit(b, nx: 0.735, ny: 0.13, nw: 0.21, nh: 0.27, value: aScore, slots: 3, padZero: false, fg: ledRed, dim: ledDim);

        // 4. Reloj de posesión inferior (24.9 -> "24 . 9") centrado
        DrawMultiDigit(b, nx: 0.415, ny: 0.48, nw: 0.14, nh: 0.28, value: shotInt, slots: 2, padZero: false, fg: ledRed, dim: ledDim);
        // Décimas
        DrawMultiDigit(b, nx: 0.568, ny: 0.55, nw: 0.065, nh: 0.21, value: shotTenths, slots: 1, padZero: true, fg: ledRed, dim: ledDim);

        // 5. Faltas de equipo / periodo
        DrawMultiDigit(b, nx: 0.105, ny: 0.50, nw: 0.09, nh: 0.23, value: hFouls, slots: 1, padZero: true, fg: ledWhite, dim: ledDim);
        DrawMultiDigit(b, nx: 0.805, ny: 0.50, nw: 0.09, nh: 0.23, value: aFouls, slots: 1, padZero: true, fg: ledWhite, dim: ledDim);
        DrawMultiDigit(b, nx: 0.280, ny: 0.52, nw: 0.075, nh: 0.21, value: period, slots: 1, padZero: true, fg: ledGreen, dim: ledDim);

        // 6. Timeouts (puntos de equipo abajo-izquierda y abajo-derecha)
        DrawTimeoutDots(b, nx: 0.060, ny: 0.80, nw: 0.15, nh: 0.11, litCount: hTo, total: 3, fg: ledWhite, dim: ledDim);
        DrawTimeoutDots(b, nx: 0.790, ny: 0.80, nw: 0.15, nh: 0.11, litCount: aTo, total: 3, fg: ledWhite, dim: ledDim);

        // 7. Bonus / Posesión (pequeños recuadros inferiores)
        DrawIndicatorBox(b, nx: 0.240, ny: 0.80, nw: 0.065, nh: 0.11, color: hBonus ? ledRed : ledDim);
        DrawIndicatorBox(b, nx: 0.695, ny: 0.80, nw: 0.065, nh: 0.11, color: aBonus ? ledRed : ledDim);

        // Exactly one of the two possession boxes is lit when possession is Home or Away.
        DrawIndicatorBox(b, nx: 0.345, ny: 0.80, nw: 0.065, nh: 0.11, color: poss == PossessionDirection.Home ? ledRed : ledDim);
        DrawIndicatorBox(b, nx: 0.590, ny: 0.80, nw: 0.065, nh: 0.11, color: poss == PossessionDirection.Away ? ledRed : ledDim);
    }

    private unsafe void DrawMultiDigit(uint* buf, double nx, double ny, double nw, double nh, int value, int slots, bool padZero, uint fg, uint dim)
    {
        int x0 = (int)Math.Round(nx * BoardW);
        int y0 = (int)Math.Round(ny * BoardH);
        int w = Math.Max(8, (int)Math.Round(nw * BoardW));
        int h = Math.Max(12, (int)Math.Round(nh * BoardH));
        // Each slot gets an equal share of the width; for the minutes that is 76/2 = 38 px, inset
        // 3 px on each side to give a 32x64 digit.
        int step = w / slots;

        string str = padZero ? value.ToString().PadLeft(slots, '0') : value.ToString().PadLeft(slots, ' ');
        // Values longer than the slot count keep only their rightmost digits, so 123 in two slots
        // shows 23.
        if (str.Length > slots) str = str[^slots..];

        for (int s = 0; s < slots; s++)
        {
            char ch = str[s];
            int dx = x0 + s * step + 3;
            int dw = Math.Max(6, step - 6);
            int dy = y0 + 3;
            int dh = Math.Max(10, h - 6);

            if (ch >= '0' && ch <= '9')
            {
                if (_graphicStyle)
                    DrawGraphicBlockDigit(buf, dx, dy, dw, dh, ch - '0', fg);
                else
                    DrawSevenSegDigit(buf, dx, dy, dw, dh, ch - '0', fg, dim);
            }
            else if (!_graphicStyle)
            {
                // A blank slot is still drawn as an all-dim digit in LED style, while graphic
                // style leaves the background there.
                DrawSevenSegDigit(buf, dx, dy, dw, dh, -1, fg, dim);
            }
        }
    }

    private static unsafe void DrawSevenSegDigit(uint* buf, int x, int y, int w, int h, int digit, uint fg, uint dim)
    {
        // Digits outside 0..9 get an empty mask, so all seven segments are dim.
        byte mask = digit >= 0 && digit <= 9 ? SegMasks[digit] : (byte)0;

        // Segment thickness is a sixth of the smaller side, with a minimum of 3; a 32x64 digit
        // gets 5 px.
        int thickness = Math.Max(3, Math.Min(w, h) / 6);
        int midY = h / 2;

        // Segmento a (arriba)
        FillLedBar(buf, x + thickness, y, w - 2 * thickness, thickness, (mask & 0x01) != 0 ? fg : dim);
        // Segmento b (arriba derecha)
        FillLedBar(buf, x + w - thickness, y + thickness, thickness, midY - thickness, (mask & 0x02) != 0 ? fg : dim);
        // Segmento c (abajo derecha)
        FillLedBar(buf, x + w - thickness, y + midY + thickness / 2, thickness, midY - thickness, (mask & 0x04) != 0 ? fg : dim);
        // Segmento d (abajo)
        FillLedBar(buf, x + thickness, y + h - thickness, w - 2 * thickness, thickness, (mask & 0x08) != 0 ? fg : dim);
        // Segmento e (abajo izquierda)
        FillLedBar(buf, x, y + midY + thickness / 2, thickness, midY - thickness, (mask & 0x10) != 0 ? fg : dim);
        // Segmento f (arriba izquierda)
        FillLedBar(buf, x, y + thickness, thickness, midY - thickness, (mask & 0x20) != 0 ? fg : dim);
        // Segmento g (mitad)
        FillLedBar(buf, x + thickness, y + midY - thickness / 2, w - 2 * thickness, thickness, (mask & 0x40) != 0 ? fg : dim);
    }

    private static unsafe void DrawGraphicBlockDigit(uint* buf, int x, int y, int w, int h, int digit, uint fg)
    {
        // Scales the 5x7 glyph into the box by nearest neighbour: row r reads glyph row r*7/h and
        // column c reads c*5/w. Only lit cells are written, so unlit cells keep the background;
        // digit must be 0..9.
        var pattern = Font5x7[digit];
        for (int r = 0; r < h; r++)
        {
            int pr = Math.Clamp((r * 7) / h, 0, 6);
            int my = y + r;
            if ((uint)my >= BoardH) continue;

            for (int c = 0; c < w; c++)
            {
                int pc = Math.Clamp((c * 5) / w, 0, 4);
                // Glyph column 0 is bit 4, so the leftmost column comes from the highest of the
                // five bits.
                bool on = ((pattern[pr] >> (4 - pc)) & 1) != 0;
                if (on)
                {
                    int mx = x + c;
                    if ((uint)mx < BoardW)
                        buf[my * BoardW + mx] = fg;
                }
            }
        }
    }

    private static unsafe void FillLedBar(uint* buf, int x, int y, int w, int h, uint color)
    {
        // Clipped to the board, so negative or overhanging coordinates are cut off, and a zero or
        // negative size draws nothing.
        for (int yy = Math.Max(0, y); yy < Math.Min(BoardH, y + h); yy++)
        {
            for (int xx = Math.Max(0, x); xx < Math.Min(BoardW, x + w); xx++)
            {
                buf[yy * BoardW + xx] = color;
            }
        }
    }

    private static unsafe void DrawTimeoutDots(uint* buf, double nx, double ny, double nw, double nh, int litCount, int total, uint fg, uint dim)
    {
        int x0 = (int)(nx * BoardW);
        int y0 = (int)(ny * BoardH);
        int w = (int)(nw * BoardW);
        int h = (int)(nh * BoardH);
        // Dots are centred in equal slots; the radius is a third of the smaller of slot width and
        // height, with a minimum of 4, and dots past litCount are dim.
        int step = w / total;

        int radius = Math.Max(4, Math.Min(step, h) / 3);
        for (int i = 0; i < total; i++)
        {
            int cx = x0 + i * step + step / 2;
            int cy = y0 + h / 2;
            DrawFilledCircle(buf, cx, cy, radius, i < litCount ? fg : dim);
        }
    }

    private static unsafe void DrawIndicatorBox(uint* buf, double nx, double ny, double nw, double nh, uint color)
    {
        // Inset 3 px on every side, with a minimum size of 4x4.
        int x = (int)(nx * BoardW) + 3;
        int y = (int)(ny * BoardH) + 3;
        int w = Math.Max(4, (int)(nw * BoardW) - 6);
        int h = Math.Max(4, (int)(nh * BoardH) - 6);
        FillLedBar(buf, x, y, w, h, color);
    }

    private static unsafe void DrawFilledCircle(uint* buf, int cx, int cy, int r, uint color)
    {
        // Each pixel is clipped to the board, and points exactly on the radius are included.
        int rSq = r * r;
        for (int dy = -r; dy <= r; dy++)
        {
            int py = cy + dy;
            if ((uint)py >= BoardH) continue;
            for (int dx = -r; dx <= r; dx++)
            {
                int px = cx + dx;
                if ((uint)px >= BoardW) continue;
                if (dx * dx + dy * dy <= rSq)
                {
                    buf[py * BoardW + px] = color;
                }
            }
        }
    }

    private static unsafe void DrawRectBorder(uint* buf, int bw, int bh, int x, int y, int w, int h, uint color, int thick)
    {
        // Each pass t draws the outline one pixel further inward, and every pixel is clipped to bw
        // x bh.
        for (int t = 0; t < thick; t++)
        {
            // Horizontal
            for (int px = x; px < x + w; px++)
            {
                if ((uint)(y + t) < bh && (uint)px < bw) buf[(y + t) * bw + px] = color;
                if ((uint)(y + h - 1 - t) < bh && (uint)px < bw) buf[(y + h - 1 - t) * bw + px] = color;
            }
            // Vertical
            for (int py = y; py < y + h; py++)
            {
                if ((uint)py < bh && (uint)(x + t) < bw) buf[py * bw + x + t] = color;
                if ((uint)py < bh && (uint)(x + w - 1 - t) < bw) buf[py * bw + x + w - 1 - t] = color;
            }
        }
    }

    private void BuildPerspectiveProjectionLut()
    {
        // Homografía manual desde el espacio plano interno del marcador 560x280 hacia el cuadrilátero 3D trapezoidal en pantalla 1280x720
        var topLeft = _graphicStyle
            ? new NormalizedPoint(0.15, 0.15)
            : new NormalizedPoint(0.14, 0.16);
        var topRight = _graphicStyle
            ? new NormalizedPoint(0.85, 0.15)
            : new NormalizedPoint(0.86, 0.19);
        var bottomRight = _graphicStyle
            ? new NormalizedPoint(0.85, 0.82)
            : new NormalizedPoint(0.88, 0.82);
        var bottomLeft = _graphicStyle
            ? new NormalizedPoint(0.15, 0.82)
            : new NormalizedPoint(0.12, 0.79);

        // The loop below applies h as a row-major 3x3 matrix to a frame pixel (x, y) and gets a
        // board coordinate, so every output pixel can look up its source.
        double[] h = PerspectiveWarper.ComputeHomography(
            topLeft.X * _width, topLeft.Y * _height,
            topRight.X * _width, topRight.Y * _height,
            bottomRight.X * _width, bottomRight.Y * _height,
            bottomLeft.X * _width, bottomLeft.Y * _height,
            0, 0, BoardW, 0, BoardW, BoardH, 0, BoardH);

        _inverseProjLut = new int[_width * _height];
        // -1 marks frame pixels that land outside the board; ProjectBoardOntoFrame paints them
        // with the outer background.
        Array.Fill(_inverseProjLut, -1);

        for (int y = 0; y < _height; y++)
        {
            for (int x = 0; x < _width; x++)
            {
                // Mapeo inverso: del fotograma 1280x720 hacia la superficie del marcador
                double denom = h[6] * x + h[7] * y + h[8];
                // Where the projective denominator is near zero there is no finite board point, so
                // the pixel stays -1.
                if (Math.Abs(denom) < 1e-9) continue;

                double bx = (h[0] * x + h[1] * y + h[2]) / denom;
                double by = (h[3] * x + h[4] * y + h[5]) / denom;

                // Floor picks the board pixel that contains the point; bx 12.7 uses column 12, and
                // a negative value floors below 0.
                int bxi = (int)Math.Floor(bx);
                int byi = (int)Math.Floor(by);

                // The unsigned casts reject negative values and values past the edge in one
                // comparison each.
                if ((uint)bxi < BoardW && (uint)byi < BoardH)
                {
                    _inverseProjLut[y * _width + x] = byi * BoardW + bxi;
                }
            }
        }
    }

    private unsafe void ProjectBoardOntoFrame()
    {
        uint* f = (uint*)_frameBuffer;
        uint* b = (uint*)_boardBuffer;
        int fSize = _width * _height;
        uint bg = _graphicStyle ? 0xFF0A0E14 : 0xFF15181F; // fondo exterior del marcador

        // One table lookup per output pixel; because the LUT is precomputed, the per-frame warp
        // does no floating-point math.
        for (int i = 0; i < fSize; i++)
        {
            int boardIdx = _inverseProjLut[i];
            f[i] = boardIdx >= 0 ? b[boardIdx] : bg;
        }
    }

    public void Stop()
    {
        _running = false;
        // Waits at most 400 ms for the loop to finish its current frame.
        _thread?.Join(400);
        _thread = null;
        StatusMessage = "Detenido";
        StatusChanged?.Invoke(StatusMessage);
    }

    public void Dispose()
    {
        var loop = _thread;
        Stop();
        // The buffers are freed only once the loop has ended, however long a frame handler takes,
        // and set to zero, so a second Dispose does not free them again.
        if (loop != Thread.CurrentThread) loop?.Join();
        if (_frameBuffer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_frameBuffer);
            _frameBuffer = IntPtr.Zero;
        }
        if (_boardBuffer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_boardBuffer);
            _boardBuffer = IntPtr.Zero;
        }
    }
}
