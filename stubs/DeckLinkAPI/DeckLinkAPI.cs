/*
 * STAND-IN for Blackmagic Design's DeckLink COM interop (the DeckLinkAPI assembly the desktop
 * driver installs). It declares only the types and members DeckLinkCaptureSource uses. There is no
 * capture card or COM driver here, so creating the device iterator throws COMException 0x80040154
 * (class not registered), which the capture source already reports as "no card". On Windows,
 * reference the real interop assembly instead.
 */
using System;
using System.Runtime.InteropServices;

namespace DeckLinkAPI;

/// <summary>
/// This enum, like each enum below, declares only some of the members the DeckLink interop defines,
/// so code naming any other mode or format does not compile against this stub.
/// </summary>
public enum _BMDDisplayMode : uint
{
    bmdModeHD1080p25 = 0x48703235,
    bmdModeHD1080p50 = 0x48703530,
    bmdModeHD1080p5994 = 0x48703539,
    bmdModeHD1080p6000 = 0x48703630,
    bmdModeHD1080i50 = 0x48693530,
    bmdModeHD1080i5994 = 0x48693539,
    bmdModeHD720p50 = 0x68703530,
    bmdModeHD720p5994 = 0x68703539,
    bmdModeHD720p60 = 0x68703630
}

public enum _BMDPixelFormat : uint
{
    bmdFormat8BitYUV = 0x32767579,
    bmdFormat8BitARGB = 32,
    bmdFormat8BitBGRA = 0x42475241
}

[Flags]
public enum _BMDVideoConnection : uint
{
    bmdVideoConnectionUnspecified = 0,
    bmdVideoConnectionSDI = 1 << 0,
    bmdVideoConnectionHDMI = 1 << 1
}

[Flags]
public enum _BMDVideoInputFlags : uint
{
    bmdVideoInputFlagDefault = 0,
    bmdVideoInputEnableFormatDetection = 1 << 0,
    bmdVideoInputDualStream3D = 1 << 1
}

[Flags]
public enum _BMDVideoInputFormatChangedEvents : uint
{
    bmdVideoInputDisplayModeChanged = 1 << 0,
    bmdVideoInputFieldDominanceChanged = 1 << 1,
    bmdVideoInputColorspaceChanged = 1 << 2
}

[Flags]
public enum _BMDDetectedVideoInputFormatFlags : uint
{
    bmdDetectedVideoInputYCbCr422 = 1 << 0,
    bmdDetectedVideoInputRGB444 = 1 << 1,
    bmdDetectedVideoInputDualStream3D = 1 << 2
}

[Flags]
public enum _BMDFrameFlags : uint
{
    bmdFrameFlagDefault = 0,
    bmdFrameHasNoInputSource = 1u << 31
}

[Flags]
public enum _BMDBufferAccessFlags : uint
{
    bmdBufferAccessRead = 1 << 0,
    bmdBufferAccessWrite = 1 << 1
}

public enum _BMDVideoInputConversionMode : uint
{
    bmdNoVideoInputConversion = 0x6E6F6E65
}

public enum _BMDSupportedVideoModeFlags : uint
{
    bmdSupportedVideoModeDefault = 0
}

[Flags]
public enum _BMDVideoIOSupport : uint
{
    bmdDeviceSupportsCapture = 1 << 0,
    bmdDeviceSupportsPlayback = 1 << 1
}

public enum _BMDDuplexMode : uint
{
    bmdDuplexFull = 0x64786675,
    bmdDuplexHalf = 0x64786861,
    bmdDuplexSimplex = 0x64787370,
    bmdDuplexInactive = 0x6478696E
}

public enum _BMDDeckLinkAttributeID : uint
{
    BMDDeckLinkSupportsInputFormatDetection = 0x696E6664,
    BMDDeckLinkVideoInputConnections = 0x7669636E,
    BMDDeckLinkVideoIOSupport = 0x76696F73,
    BMDDeckLinkDuplex = 0x64757078
}

public enum _BMDDeckLinkConfigurationID : uint
{
    bmdDeckLinkConfigVideoInputConnection = 0x7669636E
}

/// <summary>
/// In the interop these are imported COM interfaces that the driver implements; here they are plain
/// .NET interfaces with no implementation behind them.
/// </summary>
public interface IDeckLink
{
    void GetModelName(out string modelName);
    void GetDisplayName(out string displayName);
}

public interface IDeckLinkIterator
{
    void Next(out IDeckLink? deckLinkInstance);
}

public interface IDeckLinkProfileAttributes
{
    void GetFlag(_BMDDeckLinkAttributeID cfgID, out int value);
    void GetInt(_BMDDeckLinkAttributeID cfgID, out long value);
}

public interface IDeckLinkConfiguration
{
    void SetInt(_BMDDeckLinkConfigurationID cfgID, long value);
    void GetInt(_BMDDeckLinkConfigurationID cfgID, ref long value);
}

public interface IDeckLinkDisplayMode
{
    _BMDDisplayMode GetDisplayMode();
    void GetName(out string name);
    void GetFrameRate(out long frameDuration, out long timeScale);
}

public interface IDeckLinkDisplayModeIterator
{
    void Next(out IDeckLinkDisplayMode? deckLinkDisplayMode);
}

public interface IDeckLinkVideoInputFrame
{
    int GetWidth();
    int GetHeight();
    int GetRowBytes();
    _BMDPixelFormat GetPixelFormat();
    _BMDFrameFlags GetFlags();
}

public interface IDeckLinkVideoBuffer
{
    void StartAccess(_BMDBufferAccessFlags flags);
    void EndAccess(_BMDBufferAccessFlags flags);
    void GetBytes(out IntPtr buffer);
}

public interface IDeckLinkAudioInputPacket
{
}

public interface IDeckLinkInputCallback
{
    void VideoInputFormatChanged(_BMDVideoInputFormatChangedEvents notificationEvents,
        IDeckLinkDisplayMode? newDisplayMode, _BMDDetectedVideoInputFormatFlags detectedSignalFlags);
    void VideoInputFrameArrived(IDeckLinkVideoInputFrame? videoFrame, IDeckLinkAudioInputPacket? audioPacket);
}

public interface IDeckLinkInput
{
    void DoesSupportVideoMode(_BMDVideoConnection connection, _BMDDisplayMode requestedMode,
        _BMDPixelFormat requestedPixelFormat, _BMDVideoInputConversionMode conversionMode,
        _BMDSupportedVideoModeFlags flags, ref _BMDDisplayMode actualMode, ref int supported);
    void GetDisplayMode(_BMDDisplayMode displayMode, out IDeckLinkDisplayMode? resultDisplayMode);
    void GetDisplayModeIterator(out IDeckLinkDisplayModeIterator? iterator);
    void EnableVideoInput(_BMDDisplayMode displayMode, _BMDPixelFormat pixelFormat, _BMDVideoInputFlags flags);
    void DisableVideoInput();
    void StartStreams();
    void StopStreams();
    void SetCallback(IDeckLinkInputCallback? theCallback);
}

/// <summary>
/// The driver's device iterator. No DeckLink driver is registered on this machine.
/// </summary>
public class CDeckLinkIteratorClass : IDeckLinkIterator
{
    private const int RegdbEClassNotReg = unchecked((int)0x80040154);

    /// <summary>
    /// With the driver installed, this constructor creates the COM device iterator; in this stub it
    /// throws on every call, so no instance is ever created.
    /// </summary>
    public CDeckLinkIteratorClass()
    {
        throw new COMException("DeckLink driver not registered (class not registered).", RegdbEClassNotReg);
    }

    /// <summary>
    /// The interop's Next returns each installed device in turn and null after the last one; this
    /// one returns null straight away.
    /// </summary>
    public void Next(out IDeckLink? deckLinkInstance) => deckLinkInstance = null;
}
