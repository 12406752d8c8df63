/*
 * Describes a captured frame's unmanaged pixel memory and layout, and a named network video source
 * whose text form is its name. NdiCaptureSource receives live video from an NDI 6 source on a
 * background thread through the NDI runtime's C API and passes each usable frame to subscribers as
 * a RawVideoFrame in the layout NDI delivers. The runtime is initialized once per process, and a
 * missing runtime becomes an error text instead of an exception. Start creates the capture thread,
 * which finds the named source or, when none was given, the first source found, then captures
 * until cancelled, freeing every video frame it received. Status text always goes through
 * UpdateStatus, and Stop cancels, joins and clears the thread fields so Start can run again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace ScoreboardOcr.Core.Capture;

public readonly struct RawVideoFrame
{
    public IntPtr Data { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int Stride { get; init; }
    public RawPixelFormat PixelFormat { get; init; }
    public double NominalFps { get; init; }
    public long TimestampTicks { get; init; }
}

public sealed class NdiSourceDescriptor
{
    public string Name { get; init; } = string.Empty;
    public string UrlAddress { get; init; } = string.Empty;
    public override string ToString() => Name;
}

public sealed class NdiCaptureSource : IVideoCaptureSource
{
    /// <summary>
    /// Nombre de la biblioteca NDI 6 en Windows; en los demás sistemas el resolver la cambia por
    /// libndi.so.6.
    /// </summary>
    private const string NdiLib = "Processing.NDI.Lib.x64";
    private const string NdiLibUnix = "libndi.so.6";

    /// <summary>
    /// Guards the static initialization state below, which every instance and the static discovery
    /// method share, so the runtime is initialized at most once.
    /// </summary>
    private static readonly object NdiInitLock = new();
    private static bool _ndiInitialized;

    // FourCC codes of the NDI video layouts ('U','Y','V','Y' read as a little-endian int).
    private const int FourCcUyvy = 0x59565955;
    private const int FourCcUyva = 0x41565955;
    private const int FourCcBgra = 0x41524742;
    private const int FourCcBgrx = 0x58524742;
    private const int FourCcRgba = 0x41424752;
    private const int FourCcRgbx = 0x58424752;

    private const int FrameTypeVideo = 1;
    private const int RecvColorFormatUyvyBgra = 1;
    private const int RecvBandwidthHighest = 100;

    private readonly string _preferredSource;
    private CancellationTokenSource? _cts;
    private Thread? _captureThread;
    private volatile bool _running;

    public string SourceName => string.IsNullOrWhiteSpace(_preferredSource) ? "NDI (Auto)" : $"NDI ({_preferredSource})";
    public bool IsRunning => _running;
    public double CurrentFps { get; private set; }
    public string StatusMessage { get; private set; } = "NDI listo";

    public event Action<RawVideoFrame>? FrameArrived;
    public event Action<string>? StatusChanged;

    static NdiCaptureSource()
    {
        // Outside Windows the runtime is libndi.so.6; the resolver is registered before any
        // P/Invoke of this class binds the library name.
        if (!OperatingSystem.IsWindows())
            NativeLibrary.SetDllImportResolver(typeof(NdiCaptureSource).Assembly, ResolveNdiLib);
    }

    public NdiCaptureSource(string preferredSourceName = "")
    {
        // A blank or whitespace-only name trims to empty, which CaptureLoop treats as a request
        // for the first source found.
        _preferredSource = preferredSourceName.Trim();
    }

    /// <summary>
    /// Inicializa el runtime NDI 6 una sola vez. Sin runtime instalado devuelve false con el
    /// motivo en errorDetail.
    /// </summary>
    private static bool EnsureNdiInitialized(out string? errorDetail)
    {
        errorDetail = null;

        lock (NdiInitLock)
        {
            if (_ndiInitialized)
                return true;

            try
            {
                if (!NDIlib_initialize())
                {
                    errorDetail = "El runtime NDI 6 no pudo inicializarse (CPU no compatible).";
                    return false;
                }

                _ndiInitialized = true;
                return true;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                errorDetail = $"No se encontró el runtime NDI 6 ({(OperatingSystem.IsWindows() ? NdiLib + ".dll" : NdiLibUnix)}). Instale NDI Tools o NDI Runtime.";
                return false;
            }
        }
    }

    /// <summary>
    /// Answers only for the NDI library name; returning zero for any other name lets the runtime
    /// use its default probing.
    /// </summary>
    private static nint ResolveNdiLib(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (libraryName == NdiLib && NativeLibrary.TryLoad(NdiLibUnix, assembly, searchPath, out var handle))
            return handle;

        return IntPtr.Zero;
    }

    /// <summary>
    /// Descubre fuentes NDI de forma síncrona.
    /// </summary>
    public static List<NdiSourceDescriptor> DiscoverSourcesDetailed(int waitMs, out string? errorDetail)
    {
        var list = new List<NdiSourceDescriptor>();

        // Without the runtime discovery cannot run, so an empty list comes back with the load
        // error in errorDetail.
        if (!EnsureNdiInitialized(out errorDetail))
            return list;

        var finder = IntPtr.Zero;
        try
        {
            var settings = new NDIlib_find_create_t { show_local_sources = 1 };
            finder = NDIlib_find_create_v2(ref settings);
            if (finder == IntPtr.Zero)
            {
                errorDetail = "No se pudo crear el buscador NDI.";
                return list;
            }

            var sw = Stopwatch.StartNew();
            // The wait is clamped to 250..3000 ms, as for OMT.
            var window = Math.Clamp(waitMs, 250, 3000);

            IntPtr sources;
            uint count;
            do
            {
                // Waits up to 100 ms for a change and stops early only once sources exist and at
                // least 300 ms have passed, so late announcements in the same burst are included.
                NDIlib_find_wait_for_sources(finder, 100);
                sources = NDIlib_find_get_current_sources(finder, out count);
            }
            while (sw.ElapsedMilliseconds < window && !(count > 0 && sw.ElapsedMilliseconds >= 300));

            // The array belongs to the finder and stays valid until it is destroyed; the names are
            // copied out here. Duplicates are dropped, compared case-insensitively, and the
            // runtime's order is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var size = Marshal.SizeOf<NDIlib_source_t>();
            for (int i = 0; i < count && sources != IntPtr.Zero; i++)
            {
                var src = Marshal.PtrToStructure<NDIlib_source_t>(sources + i * size);
                var name = Marshal.PtrToStringUTF8(src.p_ndi_name)?.Trim();
                if (string.IsNullOrEmpty(name) || !seen.Add(name))
                    continue;

                list.Add(new NdiSourceDescriptor
                {
                    Name = name,
                    UrlAddress = Marshal.PtrToStringUTF8(src.p_url_address) ?? string.Empty
                });
            }
        }
        catch (Exception ex)
        {
            // On an exception the list holds whatever was added so far, and the message goes to
            // errorDetail.
            errorDetail = ex.Message;
        }
        finally
        {
            if (finder != IntPtr.Zero)
                NDIlib_find_destroy(finder);
        }

        return list;
    }

    public void Start()
    {
        // A second Start while running does nothing; _running is set before the thread exists, so
        // IsRunning is true at once.
        if (_running)
            return;

        _running = true;
        _cts = new CancellationTokenSource();
        _captureThread = new Thread(() => CaptureLoop(_cts.Token))
        {
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal,
            Name = "NDI-Capture-50-60fps"
        };
        _captureThread.Start();
    }

    public void Stop()
    {
        _running = false;

        try
        {
            _cts?.Cancel();
        }
        catch
        {
            // ignored
        }

        try
        {
            // Waits at most 1.2 s; capture uses a 100 ms timeout, so a loop that is running
            // normally sees the cancellation well within that time.
            _captureThread?.Join(1200);
        }
        catch
        {
            // ignored
        }

        _cts?.Dispose();
        _cts = null;
        _captureThread = null;
    }

    private void CaptureLoop(CancellationToken ct)
    {
        // Every early exit clears _running and returns, so IsRunning turns false and the reason
        // stays in StatusMessage.
        if (!EnsureNdiInitialized(out var initError))
        {
            UpdateStatus(initError ?? "Error inicializando el runtime NDI 6.");
            _running = false;
            return;
        }

        UpdateStatus(string.IsNullOrEmpty(_preferredSource)
            ? "Buscando fuentes NDI en la red..."
            : $"Buscando fuente NDI [{_preferredSource}]...");

        // The typed text selects the source with that exact name, else the first whose name
        // contains it (e.g. "CAM 1" for "PC-REGIA (CAM 1)"); blank selects the first source.
        var found = DiscoverSourcesDetailed(1200, out var discoverErr);
        var target = string.IsNullOrEmpty(_preferredSource)
            ? found.FirstOrDefault()
            : found.FirstOrDefault(s => s.Name.Equals(_preferredSource, StringComparison.OrdinalIgnoreCase))
              ?? found.FirstOrDefault(s => s.Name.Contains(_preferredSource, StringComparison.OrdinalIgnoreCase));

        if (target == null)
        {
            UpdateStatus(!string.IsNullOrEmpty(discoverErr) ? $"Error NDI: {discoverErr}"
                : string.IsNullOrEmpty(_preferredSource) ? "No se encontraron fuentes NDI activas en la red."
                : $"No se encontró la fuente NDI '{_preferredSource}' en la red.");
            _running = false;
            return;
        }

        UpdateStatus($"Conectando NDI [{target.Name}]...");

        var receiver = IntPtr.Zero;
        var namePtr = Marshal.StringToCoTaskMemUTF8(target.Name);
        var urlPtr = string.IsNullOrEmpty(target.UrlAddress) ? IntPtr.Zero : Marshal.StringToCoTaskMemUTF8(target.UrlAddress);
        var recvNamePtr = Marshal.StringToCoTaskMemUTF8("ScoreboardOcr");
        try
        {
            // Requests UYVY, or BGRA when the source carries alpha, at full bandwidth and
            // progressive frames only; the runtime copies the strings during the calls.
            var settings = new NDIlib_recv_create_v3_t
            {
                color_format = RecvColorFormatUyvyBgra,
                bandwidth = RecvBandwidthHighest,
                allow_video_fields = 0,
                p_ndi_recv_name = recvNamePtr
            };
            receiver = NDIlib_recv_create_v3(ref settings);
            if (receiver == IntPtr.Zero)
            {
                UpdateStatus($"Error NDI [{target.Name}]: no se pudo crear el receptor.");
                return;
            }

            var source = new NDIlib_source_t { p_ndi_name = namePtr, p_url_address = urlPtr };
            NDIlib_recv_connect(receiver, ref source);

            var fpsTimer = Stopwatch.StartNew();
            int frameCount = 0;
            bool connected = false;

            while (!ct.IsCancellationRequested)
            {
                // Blocks for up to 100 ms; a timeout or another frame type simply loops, which
                // also rechecks cancellation regularly. Audio and metadata are not requested.
                if (NDIlib_recv_capture_v2(receiver, out var video, IntPtr.Zero, IntPtr.Zero, 100) != FrameTypeVideo)
                    continue;

                // Every received video frame is handed back to the runtime once subscribers have
                // returned, whether it was forwarded or skipped.
                try
                {
                    if (video.p_data == IntPtr.Zero || video.xres <= 0 || video.yres <= 0)
                        continue;

                    // UYVA is tagged as Uyvy422, its first plane being UYVY; X layouts carry an
                    // unused alpha byte. Any other layout is skipped.
                    RawPixelFormat? pixelFormat = video.FourCC switch
                    {
                        FourCcUyvy or FourCcUyva => RawPixelFormat.Uyvy422,
                        FourCcBgra or FourCcBgrx => RawPixelFormat.Bgra32,
                        FourCcRgba or FourCcRgbx => RawPixelFormat.Rgba32,
                        _ => null
                    };
                    if (pixelFormat == null)
                        continue;

                    // A non-positive stride is replaced by the packed row size: 2 bytes per pixel
                    // for UYVY and 4 for the RGB layouts.
                    var stride = video.line_stride_in_bytes > 0
                        ? video.line_stride_in_bytes
                        : video.xres * (pixelFormat == RawPixelFormat.Uyvy422 ? 2 : 4);

                    frameCount++;

                    double elapsed = fpsTimer.Elapsed.TotalSeconds;
                    // FPS is recomputed every half second from the frames counted in that window.
                    if (elapsed >= 0.5)
                    {
                        CurrentFps = frameCount / elapsed;
                        frameCount = 0;
                        fpsTimer.Restart();
                    }

                    // The nominal rate takes the sender's N/D rate first, then the measured rate,
                    // and falls back to 60 when neither is above 1.
                    double senderFps = video.frame_rate_D > 0 ? (double)video.frame_rate_N / video.frame_rate_D : 0;
                    var nominalFps = senderFps > 1 ? senderFps : CurrentFps > 1 ? CurrentFps : 60;

                    // The active status is posted once, on the first usable frame.
                    if (!connected)
                    {
                        connected = true;
                        UpdateStatus($"NDI activo [{target.Name}] {video.xres}x{video.yres} ({pixelFormat})");
                    }

                    // Handlers run synchronously on the capture thread; Data stays valid until the
                    // frame is freed below.
                    FrameArrived?.Invoke(new RawVideoFrame
                    {
                        Data = video.p_data,
                        Width = video.xres,
                        Height = video.yres,
                        Stride = stride,
                        PixelFormat = pixelFormat.Value,
                        NominalFps = nominalFps,
                        TimestampTicks = Stopwatch.GetTimestamp()
                    });
                }
                finally
                {
                    NDIlib_recv_free_video_v2(receiver, ref video);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors raised after cancellation are not reported, so a Stop leaves no error status
            // behind.
            if (!ct.IsCancellationRequested)
                UpdateStatus($"Error NDI [{target.Name}]: {ex.Message}");
        }
        finally
        {
            try
            {
                if (receiver != IntPtr.Zero)
                    NDIlib_recv_destroy(receiver);
            }
            catch
            {
                // ignored
            }

            Marshal.FreeCoTaskMem(namePtr);
            Marshal.FreeCoTaskMem(urlPtr);
            Marshal.FreeCoTaskMem(recvNamePtr);

            // Runs on every exit path, including cancellation and exceptions, so IsRunning always
            // returns to false.
            _running = false;
        }
    }

    /// <summary>
    /// Raises the event on the calling thread, which is the capture thread for everything that
    /// CaptureLoop reports.
    /// </summary>
    private void UpdateStatus(string msg)
    {
        StatusMessage = msg;
        StatusChanged?.Invoke(msg);
    }

    public void Dispose() => Stop();

    // Estructuras y funciones del SDK NDI 6 (Processing.NDI.Lib.h), con su disposición en memoria.

    [StructLayout(LayoutKind.Sequential)]
    private struct NDIlib_source_t
    {
        public IntPtr p_ndi_name;
        public IntPtr p_url_address;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NDIlib_find_create_t
    {
        public byte show_local_sources;
        public IntPtr p_groups;
        public IntPtr p_extra_ips;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NDIlib_recv_create_v3_t
    {
        public NDIlib_source_t source_to_connect_to;
        public int color_format;
        public int bandwidth;
        public byte allow_video_fields;
        public IntPtr p_ndi_recv_name;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NDIlib_video_frame_v2_t
    {
        public int xres;
        public int yres;
        public int FourCC;
        public int frame_rate_N;
        public int frame_rate_D;
        public float picture_aspect_ratio;
        public int frame_format_type;
        public long timecode;
        public IntPtr p_data;
        public int line_stride_in_bytes;
        public IntPtr p_metadata;
        public long timestamp;
    }

    [DllImport(NdiLib)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool NDIlib_initialize();

    [DllImport(NdiLib)]
    private static extern IntPtr NDIlib_find_create_v2(ref NDIlib_find_create_t settings);

    [DllImport(NdiLib)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool NDIlib_find_wait_for_sources(IntPtr finder, uint timeoutMs);

    [DllImport(NdiLib)]
    private static extern IntPtr NDIlib_find_get_current_sources(IntPtr finder, out uint count);

    [DllImport(NdiLib)]
    private static extern void NDIlib_find_destroy(IntPtr finder);

    [DllImport(NdiLib)]
    private static extern IntPtr NDIlib_recv_create_v3(ref NDIlib_recv_create_v3_t settings);

    [DllImport(NdiLib)]
    private static extern void NDIlib_recv_connect(IntPtr receiver, ref NDIlib_source_t source);

    [DllImport(NdiLib)]
    private static extern int NDIlib_recv_capture_v2(IntPtr receiver, out NDIlib_video_frame_v2_t video, IntPtr audio, IntPtr metadata, uint timeoutMs);

    [DllImport(NdiLib)]
    private static extern void NDIlib_recv_free_video_v2(IntPtr receiver, ref NDIlib_video_frame_v2_t video);

    [DllImport(NdiLib)]
    private static extern void NDIlib_recv_destroy(IntPtr receiver);
}
