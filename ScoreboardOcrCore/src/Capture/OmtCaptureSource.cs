/*
 * Receives live video over Open Media Transport on a background thread and passes each usable
 * frame to subscribers as a RawVideoFrame. Before any receiver or discovery call, the native codec
 * library is loaded once per process from a list of candidate paths, and a DllImport resolver is
 * registered so libomtnet binds to that already-loaded handle. Start creates the capture thread,
 * which uses the configured address or, when none was given, the first address found by discovery,
 * then calls Receive until cancelled. Status text always goes through UpdateStatus, and Stop
 * cancels, joins and clears the thread fields so Start can run again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using libomtnet;

namespace ScoreboardOcr.Core.Capture;

public sealed class OmtCaptureSource : IVideoCaptureSource
{
    /// <summary>
    /// Guards the static load state below, which every instance and the static discovery method
    /// share, so concurrent callers load the native library at most once.
    /// </summary>
    private static readonly object VmxLoadLock = new();
    private static bool _vmxLoaded;
    private static string _vmxLoadedPath = string.Empty;

    private const string VmxDllName = "libvmx.dll";
    /// <summary>
    /// Handle from NativeLibrary; ResolveVmxDll returns it for every libvmx import that libomtnet
    /// makes.
    /// </summary>
    private static nint _vmxHandle;
    private static bool _resolverInstalled;

    private readonly string _preferredSource;
    private CancellationTokenSource? _cts;
    private Thread? _captureThread;
    private volatile bool _running;

    public string SourceName => string.IsNullOrWhiteSpace(_preferredSource) ? "OMT (Auto)" : $"OMT ({_preferredSource})";
    public bool IsRunning => _running;
    public double CurrentFps { get; private set; }
    public string StatusMessage { get; private set; } = "OMT listo";

    public event Action<RawVideoFrame>? FrameArrived;
    public event Action<string>? StatusChanged;

    public OmtCaptureSource(string preferredSourceAddress = "")
    {
        // A blank or whitespace-only address trims to empty, which CaptureLoop treats as a request
        // for auto-discovery.
        _preferredSource = preferredSourceAddress.Trim();
    }

    /// <summary>
    /// Carga manual de libvmx.dll: busca primero junto al ejecutable y en
    /// NATIVE_DLL_SEARCH_DIRECTORIES, y registra un resolver de DllImport para libomtnet.
    /// </summary>
    public static bool EnsureVmxLoaded(out string loadedPath, out string? errorDetail)
    {
        errorDetail = null;

        lock (VmxLoadLock)
        {
            // Fast path: once a handle is stored, later calls return the cached path without
            // probing the file system again.
            if (_vmxLoaded && _vmxHandle != IntPtr.Zero)
            {
                loadedPath = _vmxLoadedPath;
                return true;
            }

            // Candidates are tried in order, the executable folder first and then each configured
            // native search directory; the first existing file that loads wins.
            foreach (var path in GetVmxCandidatePaths())
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    continue;

                if (!NativeLibrary.TryLoad(path, out var handle))
                    continue;

                _vmxHandle = handle;
                _vmxLoadedPath = path;
                _vmxLoaded = true;
                InstallResolverIfNeeded();
                loadedPath = _vmxLoadedPath;
                return true;
            }

            // Último intento: resolución estándar de bibliotecas nativas.
            if (NativeLibrary.TryLoad(VmxDllName, typeof(OMTReceive).Assembly, null, out var fallbackHandle))
            {
                // Here the stored path is only the bare file name, because the runtime's standard
                // search found the file.
                _vmxHandle = fallbackHandle;
                _vmxLoadedPath = VmxDllName;
                _vmxLoaded = true;
                InstallResolverIfNeeded();
                loadedPath = _vmxLoadedPath;
                return true;
            }

            loadedPath = string.Empty;
            errorDetail = "No se encontró libvmx.dll junto al ejecutable para decodificar vídeo OMT.";
            return false;
        }
    }

    private static void InstallResolverIfNeeded()
    {
        if (_resolverInstalled)
            return;

        // The flag is set before the attempt, so registration is never retried;
        // SetDllImportResolver throws when the assembly already has a resolver, and the empty
        // catch absorbs that.
        _resolverInstalled = true;

        try
        {
            NativeLibrary.SetDllImportResolver(
                typeof(OMTReceive).Assembly,
                ResolveVmxDll);
        }
        catch
        {
            // Resolver ya registrado.
        }

        // Sends libomtnet's log to a file under local application data; a failure here is
        // swallowed, so the library load still counts as successful.
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var logDir = Path.Combine(localAppData, "ScoreboardOcr");
            Directory.CreateDirectory(logDir);
            OMTLogging.SetFilename(Path.Combine(logDir, "omt.log"));
        }
        catch
        {
            // Logging OMT opcional.
        }
    }

    /// <summary>
    /// Answers only for the codec library, with or without its extension; returning zero for any
    /// other name lets the runtime use its default probing.
    /// </summary>
    private static nint ResolveVmxDll(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (libraryName.Equals(VmxDllName, StringComparison.OrdinalIgnoreCase) ||
            libraryName.Equals("libvmx", StringComparison.OrdinalIgnoreCase))
        {
            return _vmxHandle;
        }

        return IntPtr.Zero;
    }

    private static IEnumerable<string> GetVmxCandidatePaths()
    {
        yield return Path.Combine(AppContext.BaseDirectory, VmxDllName);

        // NATIVE_DLL_SEARCH_DIRECTORIES is a runtime property holding a path-separator-delimited
        // list; empty and whitespace-only segments are skipped.
        if (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") is string dirs && !string.IsNullOrWhiteSpace(dirs))
        {
            foreach (var part in dirs.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = part.Trim();
                if (string.IsNullOrEmpty(trimmed))
                    continue;

                yield return Path.Combine(trimmed, VmxDllName);
            }
        }
    }

    /// <summary>
    /// Descubre fuentes OMT de forma síncrona.
    /// </summary>
    public static List<OmtSourceDescriptor> DiscoverSourcesDetailed(int waitMs, out string? errorDetail)
    {
        errorDetail = null;
        var list = new List<OmtSourceDescriptor>();

        // Without the codec library discovery cannot run, so an empty list comes back with the
        // load error in errorDetail.
        if (!EnsureVmxLoaded(out _, out errorDetail))
            return list;

        try
        {
            var disc = OMTDiscovery.GetInstance();
            var sw = Stopwatch.StartNew();
            // The wait is clamped to 250..3000 ms; for example, 5000 becomes 3000 and 100 becomes
            // 250.
            var window = Math.Clamp(waitMs, 250, 3000);

            string[] addrs = [];
            while (sw.ElapsedMilliseconds < window)
            {
                addrs = disc.GetAddresses() ?? [];
                // Polls every 100 ms and stops early only once addresses exist and at least 300 ms
                // have passed; with a 1200 ms window and a sender seen at once, the loop ends at
                // about 300 ms.
                if (addrs.Length > 0 && sw.ElapsedMilliseconds >= 300)
                    break;

                Thread.Sleep(100);
            }

            // One last query after the window catches a sender that appeared during the final
            // sleep.
            if (addrs.Length == 0)
                addrs = disc.GetAddresses() ?? [];

            // Duplicates are dropped after trimming, compared case-insensitively, and first-seen
            // order is kept, so index 0 is the earliest reported address.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var addr in addrs)
            {
                if (string.IsNullOrWhiteSpace(addr))
                    continue;

                var trimmed = addr.Trim();
                if (!seen.Add(trimmed))
                    continue;

                list.Add(new OmtSourceDescriptor { Address = trimmed });
            }
        }
        catch (Exception ex)
        {
            // On an exception the list holds whatever was added so far, and the message goes to
            // errorDetail.
            errorDetail = ex.Message;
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
            Name = "OMT-Capture-50-60fps"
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
            // Waits at most 1.2 s; Receive uses a 100 ms timeout, so a loop that is running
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
        if (!EnsureVmxLoaded(out _, out var vmxError))
        {
            UpdateStatus(vmxError ?? "Error cargando libvmx.dll para OMT.");
            _running = false;
            return;
        }

        var target = _preferredSource;

        if (string.IsNullOrWhiteSpace(target))
        {
            UpdateStatus("Buscando fuentes OMT en la red...");
            // Auto mode uses a 1200 ms discovery budget and then takes the first address found.
            var found = DiscoverSourcesDetailed(1200, out var discoverErr);
            if (found.Count == 0)
            {
                UpdateStatus(string.IsNullOrEmpty(discoverErr)
                    ? "No se encontraron fuentes OMT activas en la red."
                    : $"Error OMT: {discoverErr}");
                _running = false;
                return;
            }

            target = found[0].Address;
        }

        UpdateStatus($"Conectando OMT [{target}]...");

        OMTReceive? receiver = null;
        try
        {
            // Requests video only, in UYVY or BGRA, which is why the codec check below handles
            // just those formats.
            receiver = new OMTReceive(
                target,
                OMTFrameType.Video,
                OMTPreferredVideoFormat.UYVYorBGRA,
                OMTReceiveFlags.None);

            // Calidad sugerida (100 = máxima)
            receiver.SetSuggestedQuality(OMTQuality.High);

            var fpsTimer = Stopwatch.StartNew();
            int frameCount = 0;
            bool connected = false;

            while (!ct.IsCancellationRequested)
            {
                var frame = new OMTMediaFrame();
                // Blocks for up to 100 ms; a timeout or an unusable frame simply loops, which also
                // rechecks cancellation regularly.
                var gotFrame = receiver.Receive(OMTFrameType.Video, 100, ref frame);

                if (!gotFrame || frame.Type != OMTFrameType.Video || frame.Data == IntPtr.Zero ||
                    frame.Width <= 0 || frame.Height <= 0)
                {
                    continue;
                }

                // Only BGRA, UYVY and UYVA frames are forwarded, and UYVA is tagged as Uyvy422 as
                // well; any other codec is skipped.
                var codec = (OMTCodec)frame.Codec;
                RawPixelFormat pixelFormat;
                var stride = frame.Stride;

                if (codec == OMTCodec.BGRA)
                {
                    pixelFormat = RawPixelFormat.Bgra32;
                    // A non-positive stride is replaced by the packed row size: 4 bytes per pixel
                    // for BGRA and 2 for UYVY, so a 1920-wide frame gives 7680 or 3840.
                    if (stride <= 0)
                        stride = frame.Width * 4;
                }
                else if (codec == OMTCodec.UYVY || codec == OMTCodec.UYVA)
                {
                    pixelFormat = RawPixelFormat.Uyvy422;
                    if (stride <= 0)
                        stride = frame.Width * 2;
                }
                else
                {
                    continue;
                }

                frameCount++;

                double elapsed = fpsTimer.Elapsed.TotalSeconds;
                // FPS is recomputed every half second from the frames counted in that window; for
                // example, 30 frames in 0.5 s gives 60.
                if (elapsed >= 0.5)
                {
                    CurrentFps = frameCount / elapsed;
                    frameCount = 0;
                    fpsTimer.Restart();
                }

                // The nominal rate takes the sender's stated frame rate first, then the measured
                // rate, and falls back to 60 when neither is above 1.
                var nominalFps = frame.FrameRate > 1f ? frame.FrameRate : CurrentFps > 1 ? CurrentFps : 60;

                // The active status is posted once, on the first usable frame, and not on every
                // frame.
                if (!connected)
                {
                    connected = true;
                    UpdateStatus($"OMT activo [{target}] {frame.Width}x{frame.Height} ({codec})");
                }

                // Handlers run synchronously on the capture thread, so a slow handler lowers the
                // measured rate; Data is the pointer taken from the received frame.
                FrameArrived?.Invoke(new RawVideoFrame
                {
                    Data = frame.Data,
                    Width = frame.Width,
                    Height = frame.Height,
                    Stride = stride,
                    PixelFormat = pixelFormat,
                    NominalFps = nominalFps,
                    TimestampTicks = Stopwatch.GetTimestamp()
                });
            }
        }
        catch (Exception ex)
        {
            // Errors raised after cancellation are not reported, so a Stop leaves no error status
            // behind.
            if (!ct.IsCancellationRequested)
                UpdateStatus($"Error OMT [{target}]: {ex.Message}");
        }
        finally
        {
            try
            {
                receiver?.Dispose();
            }
            catch
            {
                // ignored
            }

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
}

/// <summary>
/// An OMT sender found by discovery; its text form is its address.
/// </summary>
public sealed class OmtSourceDescriptor
{
    public string Address { get; init; } = string.Empty;
    public override string ToString() => Address;
}
