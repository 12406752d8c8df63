/*
 * Finds a DeckLink capture card through COM on multithreaded-apartment threads, enables its video
 * input and republishes each arriving frame as a RawVideoFrame through FrameArrived. Start
 * launches a dedicated MTA host thread that picks the device, sets the connector, enables an
 * initial mode, starts streams and then blocks on a stop event. While the host thread waits, the
 * card calls back into VideoInputFormatChanged and VideoInputFrameArrived. Stop sets the event,
 * and the host's finally block then stops streams and releases every COM object. Frame rate is
 * measured over half-second windows and falls back to the mode's nominal rate, and every state
 * change goes through UpdateStatus.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using DeckLinkAPI;

namespace ScoreboardOcr.Core.Capture;

/// <summary>
/// Fuente de captura MTA nativa mediante el SDK .NET de Blackmagic (DeckLinkAPI.dll).
/// </summary>
public sealed class DeckLinkCaptureSource : IVideoCaptureSource, IDisposable, IDeckLinkInputCallback
{
    /// <summary>
    /// Matched as a case-insensitive substring of each card's display name; empty or whitespace
    /// means the first usable card is taken.
    /// </summary>
    private readonly string _preferredDeviceName;
    /// <summary>
    /// A value of exactly 50 puts 50 Hz modes first in the initial mode search, and any other value
    /// puts 60 Hz modes first; it is also the nominal rate if mode metadata cannot be read.
    /// </summary>
    private readonly int _preferredFps;
    /// <summary>
    /// Only SDI and HDMI rewrite the card's input connection; any other value leaves whatever
    /// connection the card already has.
    /// </summary>
    private readonly Models.BlackmagicInputConnector _connector;

    /// <summary>
    /// The host thread owns device selection and the COM objects' lifetime, and the stop signal
    /// keeps it parked until Stop sets it.
    /// </summary>
    private Thread? _mtaHostThread;
    private ManualResetEventSlim? _stopSignal;

    /// <summary>
    /// All three refer to the one selected card; they are set on the host thread and released
    /// together by CleanupComObjects.
    /// </summary>
    private IDeckLink? _deckLink;
    private IDeckLinkInput? _deckLinkInput;
    private IDeckLinkConfiguration? _deckLinkConfig;

    private bool _supportsFormatDetection;
    /// <summary>
    /// Frames counted since the current half-second window began; TickFps increments and resets it
    /// with Interlocked.
    /// </summary>
    private long _fpsFrameCounter;
    /// <summary>
    /// Starts true so the first frame with a signal always produces a "receiving video" status;
    /// after that, each loss or return of signal reports once.
    /// </summary>
    private bool _prevNoSignal = true;
    private double _measuredFps = 0.0;
    private double _nominalFps = 60.0;
    private string _activeModeName = string.Empty;
    private readonly System.Diagnostics.Stopwatch _fpsWatch = new();

    public string SourceName => string.IsNullOrWhiteSpace(_preferredDeviceName) ? "Blackmagic DeckLink (Auto)" : $"Blackmagic: {_preferredDeviceName}";
    public bool IsRunning { get; private set; }
    public string StatusMessage { get; private set; } = "Inactivo";

    /// <summary>
    /// Until the first half-second window closes, _measuredFps is 0, so for example a 1080p59.94
    /// mode reports its nominal 59.94.
    /// </summary>
    public double CurrentFps => _measuredFps > 0.1 ? _measuredFps : _nominalFps;

    public event Action<RawVideoFrame>? FrameArrived;
    public event Action<string>? StatusChanged;

    public DeckLinkCaptureSource(
        string preferredDeviceName = "",
        int preferredFps = 60,
        Models.BlackmagicInputConnector connector = Models.BlackmagicInputConnector.Auto)
    {
        _preferredDeviceName = preferredDeviceName;
        _preferredFps = preferredFps;
        _connector = connector;
    }

    // =========================================================================
    // DEDICATED MTA EXECUTION HELPER
    // =========================================================================
    private static T RunOnMtaThread<T>(Func<T> func)
    {
        // The caller is already on an MTA thread, so the function runs inline with no thread hop.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA)
        {
            return func();
        }

        // Otherwise the work runs on a short-lived MTA thread and the caller blocks until it ends;
        // the result and any exception come back through these captured locals.
        T result = default!;
        Exception? captured = null;

        var thread = new Thread(() =>
        {
            try
            {
                result = func();
            }
            catch (Exception ex)
            {
                captured = ex;
            }
        })
        {
            IsBackground = true,
            Name = "DeckLink-MTA-Call"
        };

        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        thread.Join();

        if (captured != null)
        {
            // Rethrown on the caller's thread so a failure inside the COM work reaches the caller
            // instead of ending the helper thread.
            throw captured;
        }
        return result;
    }

    public static List<DeckLinkDeviceInfo> EnumerateDevices()
    {
        // The error text is discarded, so callers of this overload get only the devices gathered
        // before any failure, possibly none.
        return EnumerateDevices(out _);
    }

    public static List<DeckLinkDeviceInfo> EnumerateDevices(out string? errorDetail)
    {
        string? err = null;
        // Every COM creation, query and release happens inside the lambda, so each interface is
        // used on the MTA thread that created it.
        var list = RunOnMtaThread(() =>
        {
            var devices = new List<DeckLinkDeviceInfo>();
            IDeckLinkIterator? iterator = null;
            try
            {
                iterator = new CDeckLinkIteratorClass();
                // Advances only for listed devices, so indices stay contiguous when cards are
                // skipped.
                int listIdx = 0;

                while (true)
                {
                    // Next yields null once the iterator is exhausted, which ends the loop.
                    iterator.Next(out IDeckLink? tempDevice);
                    if (tempDevice == null)
                    {
                        break;
                    }

                    try
                    {
                        tempDevice.GetDisplayName(out var displayName);
                        tempDevice.GetModelName(out var modelName);

                        // The defaults assume a usable card, so an attribute read that throws
                        // leaves its default in place instead of dropping the card.
                        bool supportsCapture = true;
                        bool isActive = true;
                        bool hasFormatDetection = false;
                        long connections = 0L;

                        if (tempDevice is IDeckLinkProfileAttributes attr)
                        {
                            try
                            {
                                attr.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkVideoIOSupport, out long ioSupport);
                                // The IO support value is a bitmask, and only the capture bit
                                // matters here.
                                supportsCapture = ((_BMDVideoIOSupport)ioSupport).HasFlag(_BMDVideoIOSupport.bmdDeviceSupportsCapture);
                            }
                            catch { }

                            try
                            {
                                attr.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkDuplex, out long duplexMode);
                                // A card whose duplex mode is inactive counts as unusable.
                                isActive = (_BMDDuplexMode)duplexMode != _BMDDuplexMode.bmdDuplexInactive;
                            }
                            catch { }

                            try
                            {
                                attr.GetFlag(_BMDDeckLinkAttributeID.BMDDeckLinkSupportsInputFormatDetection, out int flag);
                                hasFormatDetection = flag != 0;
                            }
                            catch { }

                            try
                            {
                                attr.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkVideoInputConnections, out connections);
                            }
                            catch { }
                        }

                        if (supportsCapture && isActive)
                        {
                            // Index takes the value before the increment, while the fallback name
                            // sees the incremented value, so the first listed card with no display
                            // name becomes Index 0, "DeckLink #1".
                            devices.Add(new DeckLinkDeviceInfo
                            {
                                Index = listIdx++,
                                DisplayName = displayName ?? $"DeckLink #{listIdx}",
                                ModelName = modelName ?? "Blackmagic DeckLink",
                                SupportsCapture = supportsCapture,
                                IsActive = isActive,
                                SupportsFormatDetection = hasFormatDetection,
                                AvailableConnections = connections
                            });
                        }
                    }
                    finally
                    {
                        // Each device reference is released even when the device is listed,
                        // because only its copied strings and numbers are kept.
                        Marshal.ReleaseComObject(tempDevice);
                    }
                }
            }
            catch (COMException comEx)
            {
                // The catch lets the devices found before the failure still be returned, with the
                // HRESULT in eight hex digits in errorDetail.
                err = $"COM 0x{comEx.HResult:X8}: {comEx.Message}";
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            finally
            {
                if (iterator != null)
                {
                    Marshal.ReleaseComObject(iterator);
                }
            }
            return devices;
        });

        errorDetail = err;
        return list;
    }

    public void Start()
    {
        // Calling Start while capture is running, or while its host thread is still alive, does
        // nothing.
        if (IsRunning || _mtaHostThread is { IsAlive: true })
        {
            return;
        }

        // A fresh event is created for each run because Stop disposes the previous one.
        _stopSignal = new ManualResetEventSlim(false);
        _mtaHostThread = new Thread(MtaCaptureHostLoop)
        {
            Name = "Blackmagic-DeckLink-MTA-Host",
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal
        };
        // The SDK objects are created and called on this MTA thread for the whole capture session.
        _mtaHostThread.SetApartmentState(ApartmentState.MTA);
        _mtaHostThread.Start();
    }

    private void MtaCaptureHostLoop()
    {
        IDeckLinkIterator? iterator = null;
        try
        {
            UpdateStatus("Inicializando Blackmagic DeckLink en hilo MTA...");

            iterator = new CDeckLinkIteratorClass();
            IDeckLink? selectedDevice = null;
            string selectedName = string.Empty;

            // Enumerate and match preferred device or pick the first real capture card
            while (true)
            {
                // The first active capture card is kept unless a later card's name contains the
                // preference, in which case it replaces the kept one and the search stops.
                // Example: cards "A" and "Quad 2" with preference "quad" keep A, then swap to Quad
                // 2 and release A.
                iterator.Next(out IDeckLink? tempDevice);
                if (tempDevice == null)
                {
                    break;
                }

                bool isCapture = true;
                bool isActive = true;

                if (tempDevice is IDeckLinkProfileAttributes attr)
                {
                    try
                    {
                        attr.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkVideoIOSupport, out long ioSupport);
                        isCapture = ((_BMDVideoIOSupport)ioSupport).HasFlag(_BMDVideoIOSupport.bmdDeviceSupportsCapture);
                    }
                    catch { }

                    try
                    {
                        attr.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkDuplex, out long duplexMode);
                        isActive = (_BMDDuplexMode)duplexMode != _BMDDuplexMode.bmdDuplexInactive;
                    }
                    catch { }
                }

                // Cards that cannot capture or are inactive are released at once so their
                // references are not held.
                if (!isCapture || !isActive)
                {
                    Marshal.ReleaseComObject(tempDevice);
                    continue;
                }

                tempDevice.GetDisplayName(out string currentDisplayName);

                // With no preference nothing matches, so the first usable card wins.
                bool matches = !string.IsNullOrWhiteSpace(_preferredDeviceName) &&
                               currentDisplayName != null &&
                               currentDisplayName.Contains(_preferredDeviceName, StringComparison.OrdinalIgnoreCase);

                if (selectedDevice == null || matches)
                {
                    if (selectedDevice != null)
                    {
                        Marshal.ReleaseComObject(selectedDevice);
                    }

                    selectedDevice = tempDevice;
                    selectedName = currentDisplayName ?? "Blackmagic DeckLink";

                    if (matches)
                    {
                        break;
                    }
                }
                else
                {
                    Marshal.ReleaseComObject(tempDevice);
                }
            }

            // The iterator is released here because only the selected device is needed from this
            // point on.
            if (iterator != null)
            {
                Marshal.ReleaseComObject(iterator);
                iterator = null;
            }

            if (selectedDevice == null)
            {
                UpdateStatus("Blackmagic: No se detectó ninguna tarjeta de captura activa (comprueba Desktop Video Setup).");
                return;
            }

            // Input and configuration are interface casts of the same device object; a null input
            // means the card cannot capture.
            _deckLink = selectedDevice;
            _deckLinkInput = _deckLink as IDeckLinkInput;
            _deckLinkConfig = _deckLink as IDeckLinkConfiguration;

            if (_deckLinkInput == null)
            {
                UpdateStatus($"Blackmagic [{selectedName}] no expone interfaz de entrada de vídeo (¿es solo salida/monitor?).");
                // CleanupComObjects nulls the fields, so the second call in the finally block
                // finds nothing left to release.
                CleanupComObjects();
                return;
            }

            // 1) Gather connections & format detection capabilities
            long availableConnections = 0L;
            // Reset on every run; if an attribute read fails, format detection stays off and no
            // connections are known.
            _supportsFormatDetection = false;

            if (_deckLink is IDeckLinkProfileAttributes profileAttr)
            {
                try
                {
                    profileAttr.GetFlag(_BMDDeckLinkAttributeID.BMDDeckLinkSupportsInputFormatDetection, out int flag);
                    _supportsFormatDetection = flag != 0;
                }
                catch { }

                try
                {
                    profileAttr.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkVideoInputConnections, out availableConnections);
                }
                catch { }
            }

            // 2) Switch physical connector (SDI / HDMI) if required
            _BMDVideoConnection activeConnector = _BMDVideoConnection.bmdVideoConnectionUnspecified;
            if (_deckLinkConfig != null)
            {
                try
                {
                    // The requested connector is written only if the card's connection bitmask
                    // offers it; otherwise the card keeps its current input.
                    if (_connector == Models.BlackmagicInputConnector.SDI &&
                        ((_BMDVideoConnection)availableConnections).HasFlag(_BMDVideoConnection.bmdVideoConnectionSDI))
                    {
                        _deckLinkConfig.SetInt(_BMDDeckLinkConfigurationID.bmdDeckLinkConfigVideoInputConnection, (long)_BMDVideoConnection.bmdVideoConnectionSDI);
                    }
                    else if (_connector == Models.BlackmagicInputConnector.HDMI &&
                             ((_BMDVideoConnection)availableConnections).HasFlag(_BMDVideoConnection.bmdVideoConnectionHDMI))
                    {
                        _deckLinkConfig.SetInt(_BMDDeckLinkConfigurationID.bmdDeckLinkConfigVideoInputConnection, (long)_BMDVideoConnection.bmdVideoConnectionHDMI);
                    }

                    long activeConnVal = 0L;
                    // Reads back the connection actually in use, which feeds the mode support
                    // query and the status text; an exception leaves it Unspecified.
                    _deckLinkConfig.GetInt(_BMDDeckLinkConfigurationID.bmdDeckLinkConfigVideoInputConnection, ref activeConnVal);
                    activeConnector = (_BMDVideoConnection)activeConnVal;
                }
                catch { }
            }

            // 3) Enable video input mode
            _BMDDisplayMode initialMode = FindBestInitialMode(_deckLinkInput, activeConnector, _preferredFps);
            // With format detection on, the card later calls VideoInputFormatChanged to switch to
            // the real incoming mode, so the initial mode only needs to be plausible.
            _BMDVideoInputFlags inputFlags = _supportsFormatDetection
                ? _BMDVideoInputFlags.bmdVideoInputEnableFormatDetection
                : _BMDVideoInputFlags.bmdVideoInputFlagDefault;

            // The callback is registered before input is enabled and streams start, so every
            // notification has a handler.
            _deckLinkInput.SetCallback(this);
            _deckLinkInput.EnableVideoInput(initialMode, _BMDPixelFormat.bmdFormat8BitYUV, inputFlags);

            // Sets the mode name and nominal rate that stay in use until a format change or a
            // measured rate replaces them.
            UpdateModeMetadata(initialMode);

            // The counter, signal flag and stopwatch are reset just before streaming, so the first
            // FPS window and the first signal message start fresh.
            _fpsFrameCounter = 0L;
            _prevNoSignal = true;
            _fpsWatch.Restart();

            _deckLinkInput.StartStreams();
            IsRunning = true;

            // Strips the enum prefix, so bmdVideoConnectionHDMI shows as "HDMI", and Unspecified
            // shows as "Auto".
            string connDisplay = activeConnector != _BMDVideoConnection.bmdVideoConnectionUnspecified
                ? activeConnector.ToString().Replace("bmdVideoConnection", "")
                : "Auto";
            UpdateStatus($"Blackmagic [{selectedName}] ({connDisplay}) activo — esperando señal ({_activeModeName})");

            // Wait until Stop() signal
            _stopSignal?.Wait();
        }
        catch (COMException comEx)
        {
            // HRESULT 0x80004005 adds a hint that another program may be holding the card.
            string extra = comEx.HResult == unchecked((int)0x80004005)
                ? " (¿la tarjeta ya está en uso por vMix, OBS, Media Express o CharacterWorks?)"
                : "";
            UpdateStatus($"Error Blackmagic COM 0x{comEx.HResult:X8}: {comEx.Message}{extra}");
        }
        catch (Exception ex)
        {
            UpdateStatus($"Error al iniciar Blackmagic: {ex.Message}");
        }
        finally
        {
            if (iterator != null)
            {
                try
                {
                    Marshal.ReleaseComObject(iterator);
                }
                catch { }
            }

            // Runs on every exit path, including a normal Stop, so streams are stopped and COM
            // references are released on the thread that created them.
            CleanupComObjects();
            IsRunning = false;
        }
    }

    private static _BMDDisplayMode FindBestInitialMode(IDeckLinkInput input, _BMDVideoConnection conn, int preferredFps)
    {
        // Candidate modes in order of preference: a value of 50 tries 50 Hz modes first with 60 Hz
        // ones as later fallbacks, and any other value does the reverse.
        var candidates = preferredFps == 50
            ? new[]
            {
                _BMDDisplayMode.bmdModeHD1080p50,
                _BMDDisplayMode.bmdModeHD1080i50,
                _BMDDisplayMode.bmdModeHD720p50,
                _BMDDisplayMode.bmdModeHD1080p6000,
                _BMDDisplayMode.bmdModeHD1080p5994,
                _BMDDisplayMode.bmdModeHD1080p25
            }
            : new[]
            {
                _BMDDisplayMode.bmdModeHD1080p6000,
                _BMDDisplayMode.bmdModeHD1080p5994,
                _BMDDisplayMode.bmdModeHD1080i5994,
                _BMDDisplayMode.bmdModeHD720p60,
                _BMDDisplayMode.bmdModeHD720p5994,
                _BMDDisplayMode.bmdModeHD1080p50
            };

        int actualIsSupported = 0;
        _BMDDisplayMode actualMode = default;

        foreach (var mode in candidates)
        {
            try
            {
                // Checks each candidate on the chosen connector in 8-bit YUV with no conversion;
                // the first supported mode wins, and a query that throws just moves on to the
                // next.
                input.DoesSupportVideoMode(
                    conn,
                    mode,
                    _BMDPixelFormat.bmdFormat8BitYUV,
                    _BMDVideoInputConversionMode.bmdNoVideoInputConversion,
                    _BMDSupportedVideoModeFlags.bmdSupportedVideoModeDefault,
                    ref actualMode,
                    ref actualIsSupported);

                if (actualIsSupported != 0)
                {
                    return mode;
                }
            }
            catch { }
        }

        // Fallback: iterator enumerate first valid mode if any
        try
        {
            // No candidate is supported, so the first mode the card lists is used.
            input.GetDisplayModeIterator(out IDeckLinkDisplayModeIterator? iter);
            if (iter != null)
            {
                iter.Next(out IDeckLinkDisplayMode? firstMode);
                if (firstMode != null)
                {
                    var fallback = firstMode.GetDisplayMode();
                    Marshal.ReleaseComObject(firstMode);
                    Marshal.ReleaseComObject(iter);
                    return fallback;
                }
                Marshal.ReleaseComObject(iter);
            }
        }
        catch { }

        // Last resort when the card reports no modes: 1080p50 when the preference is 50, otherwise
        // 1080p59.94.
        return preferredFps == 50 ? _BMDDisplayMode.bmdModeHD1080p50 : _BMDDisplayMode.bmdModeHD1080p5994;
    }

    // =========================================================================
    // THREAD-SAFE MTA CALLBACK: Format change / auto-lock on physical SDI/HDMI link
    // =========================================================================
    public void VideoInputFormatChanged(
        _BMDVideoInputFormatChangedEvents notificationEvents,
        IDeckLinkDisplayMode? newDisplayMode,
        _BMDDetectedVideoInputFormatFlags detectedSignalFlags)
    {
        // Ignores callbacks that come before input is set up, after cleanup has nulled the input,
        // or without a mode.
        if (_deckLinkInput == null || newDisplayMode == null)
        {
            return;
        }

        try
        {
            // Only display-mode or colorspace changes trigger a restart; other notifications are
            // ignored.
            if (!notificationEvents.HasFlag(_BMDVideoInputFormatChangedEvents.bmdVideoInputDisplayModeChanged) &&
                !notificationEvents.HasFlag(_BMDVideoInputFormatChangedEvents.bmdVideoInputColorspaceChanged))
            {
                return;
            }

            _BMDDisplayMode modeId = newDisplayMode.GetDisplayMode();
            newDisplayMode.GetName(out string modeName);
            newDisplayMode.GetFrameRate(out long frameDuration, out long timeScale);

            if (timeScale > 0 && frameDuration > 0)
            {
                // A time scale of 60000 with a frame duration of 1001 gives 59.94 fps; zero or
                // negative values keep the previous rate.
                _nominalFps = (double)timeScale / frameDuration;
            }

            _activeModeName = modeName ?? modeId.ToString();

            _BMDPixelFormat pixelFormat = _BMDPixelFormat.bmdFormat8BitYUV;
            // RGB 4:4:4 signals are captured as BGRA if the card supports it for this mode, and as
            // ARGB otherwise; all other signals stay 8-bit YUV.
            if (detectedSignalFlags.HasFlag(_BMDDetectedVideoInputFormatFlags.bmdDetectedVideoInputRGB444))
            {
                pixelFormat = IsFormatSupported(modeId, _BMDPixelFormat.bmdFormat8BitBGRA)
                    ? _BMDPixelFormat.bmdFormat8BitBGRA
                    : _BMDPixelFormat.bmdFormat8BitARGB;
            }

            // Detection stays on so later format changes are reported again.
            _BMDVideoInputFlags flags = _BMDVideoInputFlags.bmdVideoInputEnableFormatDetection;
            if (detectedSignalFlags.HasFlag(_BMDDetectedVideoInputFormatFlags.bmdDetectedVideoInputDualStream3D))
            {
                flags |= _BMDVideoInputFlags.bmdVideoInputDualStream3D;
            }

            // Streams are stopped, input is re-enabled with the new mode and format, and streams
            // restart, so frames after this arrive in the new format.
            _deckLinkInput.StopStreams();
            _deckLinkInput.EnableVideoInput(modeId, pixelFormat, flags);
            _deckLinkInput.StartStreams();

            UpdateStatus($"Blackmagic señal bloqueada: {_activeModeName} ({_nominalFps:0.##} fps, {pixelFormat})");
        }
        catch (Exception ex)
        {
            // Failures are reported as a warning, and capture continues unchanged.
            UpdateStatus($"Aviso cambio formato Blackmagic: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs the same support query as FindBestInitialMode but with no connector constraint; any
    /// exception counts as unsupported.
    /// </summary>
    private bool IsFormatSupported(_BMDDisplayMode mode, _BMDPixelFormat fmt)
    {
        if (_deckLinkInput == null)
        {
            return false;
        }

        int actualIsSupported = 0;
        _BMDDisplayMode actualMode = default;

        try
        {
            _deckLinkInput.DoesSupportVideoMode(
                _BMDVideoConnection.bmdVideoConnectionUnspecified,
                mode,
                fmt,
                _BMDVideoInputConversionMode.bmdNoVideoInputConversion,
                _BMDSupportedVideoModeFlags.bmdSupportedVideoModeDefault,
                ref actualMode,
                ref actualIsSupported);
            return actualIsSupported != 0;
        }
        catch
        {
            return false;
        }
    }

    // =========================================================================
    // THREAD-SAFE MTA CALLBACK: Frame arrival on background input thread
    // =========================================================================
    public void VideoInputFrameArrived(IDeckLinkVideoInputFrame? videoFrame, IDeckLinkAudioInputPacket? audioPacket)
    {
        try
        {
            if (videoFrame == null)
            {
                return;
            }

            // Frames flagged as having no input source are never forwarded, and only changes of
            // state post a status, so a dead input does not flood StatusChanged.
            bool hasNoSignal = videoFrame.GetFlags().HasFlag(_BMDFrameFlags.bmdFrameHasNoInputSource);
            if (hasNoSignal)
            {
                if (!_prevNoSignal)
                {
                    _prevNoSignal = true;
                    UpdateStatus("Blackmagic: Sin señal de entrada (comprueba cable SDI/HDMI y conector seleccionado).");
                }
                return;
            }

            if (_prevNoSignal)
            {
                _prevNoSignal = false;
                UpdateStatus($"Blackmagic recibiendo vídeo ({videoFrame.GetWidth()}x{videoFrame.GetHeight()} @ {_nominalFps:0.##} fps)");
            }

            int width = videoFrame.GetWidth();
            int height = videoFrame.GetHeight();
            int stride = videoFrame.GetRowBytes();
            _BMDPixelFormat cardPixelFormat = videoFrame.GetPixelFormat();

            // Maps the card's pixel format onto the pipeline's enum; any other format is labelled
            // UYVY 4:2:2.
            RawPixelFormat fmt = cardPixelFormat switch
            {
                _BMDPixelFormat.bmdFormat8BitARGB => RawPixelFormat.Argb32,
                _BMDPixelFormat.bmdFormat8BitYUV => RawPixelFormat.Uyvy422,
                _BMDPixelFormat.bmdFormat8BitBGRA => RawPixelFormat.Bgra32,
                _ => RawPixelFormat.Uyvy422
            };

            // Frame bytes are readable only between StartAccess and EndAccess, and the frame is
            // released afterwards, so the pointer passed on is valid only while FrameArrived
            // handlers run.
            if (videoFrame is IDeckLinkVideoBuffer buffer)
            {
                buffer.StartAccess(_BMDBufferAccessFlags.bmdBufferAccessRead);
                try
                {
                    buffer.GetBytes(out IntPtr rawPtr);
                    // Frames with a null pointer or zero size are dropped and do not count toward
                    // the rate.
                    if (rawPtr != IntPtr.Zero && width > 0 && height > 0)
                    {
                        TickFps();

                        var frame = new RawVideoFrame
                        {
                            Data = rawPtr,
                            Width = width,
                            Height = height,
                            Stride = stride,
                            PixelFormat = fmt,
                            NominalFps = CurrentFps,
                            TimestampTicks = System.Diagnostics.Stopwatch.GetTimestamp()
                        };

                        // Handlers run synchronously on this callback thread, so the callback does
                        // not return until every handler has finished.
                        FrameArrived?.Invoke(frame);
                    }
                }
                finally
                {
                    buffer.EndAccess(_BMDBufferAccessFlags.bmdBufferAccessRead);
                }
            }
        }
        catch (Exception ex)
        {
            // Per-frame errors become status warnings, so exceptions do not propagate out of the
            // callback.
            UpdateStatus($"Aviso frame Blackmagic: {ex.Message}");
        }
        finally
        {
            // Prevent COM RCW pile-up leaks on every frame
            if (audioPacket != null)
            {
                try { Marshal.ReleaseComObject(audioPacket); } catch { }
            }
            if (videoFrame != null)
            {
                try { Marshal.ReleaseComObject(videoFrame); } catch { }
            }
        }
    }

    private void TickFps()
    {
        // Counts this frame and, once at least half a second has passed, divides the count by the
        // elapsed time; for example, 31 frames after 0.516 s gives about 60.1 fps, and then the
        // window restarts at zero.
        long frameCount = Interlocked.Increment(ref _fpsFrameCounter);
        double elapsed = _fpsWatch.Elapsed.TotalSeconds;
        if (elapsed >= 0.5)
        {
            _measuredFps = frameCount / elapsed;
            Interlocked.Exchange(ref _fpsFrameCounter, 0L);
            _fpsWatch.Restart();
        }
    }

    private void UpdateModeMetadata(_BMDDisplayMode mode)
    {
        try
        {
            if (_deckLinkInput != null)
            {
                // Reads the mode's name, frame duration and time scale to set the display name and
                // nominal rate.
                _deckLinkInput.GetDisplayMode(mode, out IDeckLinkDisplayMode? dispMode);
                if (dispMode != null)
                {
                    dispMode.GetName(out _activeModeName);
                    dispMode.GetFrameRate(out long duration, out long scale);
                    if (scale > 0 && duration > 0)
                    {
                        _nominalFps = (double)scale / duration;
                    }
                    Marshal.ReleaseComObject(dispMode);
                }
            }
        }
        catch
        {
            // If the lookup throws, the configured preferred rate and the enum name are used
            // instead.
            _nominalFps = _preferredFps;
            _activeModeName = mode.ToString();
        }
    }

    /// <summary>
    /// Streams stop and input is disabled before the callback is cleared and references are
    /// released. Each step is guarded so one failure does not skip the rest, and the nulled fields
    /// make repeat calls do nothing.
    /// </summary>
    private void CleanupComObjects()
    {
        if (_deckLinkInput != null)
        {
            try { _deckLinkInput.StopStreams(); } catch { }
            try { _deckLinkInput.DisableVideoInput(); } catch { }
            try { _deckLinkInput.SetCallback(null); } catch { }
            try { Marshal.ReleaseComObject(_deckLinkInput); } catch { }
            _deckLinkInput = null;
        }

        if (_deckLinkConfig != null)
        {
            try { Marshal.ReleaseComObject(_deckLinkConfig); } catch { }
            _deckLinkConfig = null;
        }

        if (_deckLink != null)
        {
            try { Marshal.ReleaseComObject(_deckLink); } catch { }
            _deckLink = null;
        }
    }

    private void UpdateStatus(string msg)
    {
        // Raised synchronously on the calling thread, which may be the host thread or a capture
        // callback thread.
        StatusMessage = msg;
        StatusChanged?.Invoke(msg);
    }

    public void Stop()
    {
        // Wakes the host thread, whose finally block then releases the device.
        _stopSignal?.Set();

        // Join is skipped when Stop is called from the host thread itself, which would otherwise
        // wait on itself, and the wait is capped at 1200 ms.
        if (_mtaHostThread != null && Thread.CurrentThread != _mtaHostThread)
        {
            _mtaHostThread.Join(1200);
        }

        _mtaHostThread = null;
        _stopSignal?.Dispose();
        _stopSignal = null;
        IsRunning = false;
        UpdateStatus("Detenido");
    }

    public void Dispose()
    {
        // Disposing does exactly what Stop does.
        Stop();
    }
}
