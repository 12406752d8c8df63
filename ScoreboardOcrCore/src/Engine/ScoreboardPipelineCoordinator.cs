/*
 * Runs each captured frame through perspective tracking, warping, dual OCR, clock and score
 * consistency logic and output dispatch, and lets the operator edit the learned digit catalog and
 * the anchor reference. One lock, _processLock, covers the profile, the OCR engine and the
 * tracker. Frames that arrive while it is held are dropped rather than queued. Catalog edits
 * change Profile.LearnedGlyphs and then reload it into the OCR engine, so the engine matches the
 * list. Change events fire after the lock is released. UI snapshots fire inside it, on the capture
 * thread, at most about every 33 ms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using ScoreboardOcr.Core.Capture;
using ScoreboardOcr.Core.Logic;
using ScoreboardOcr.Core.Models;
using ScoreboardOcr.Core.Outputs;
using ScoreboardOcr.Core.Vision;

namespace ScoreboardOcr.Core.Engine;

/// <summary>
/// Processa os quadros capturados e publica snapshots para a interface UI.
/// Coordena a captura, detecção de áreas e geração de saída.
/// </summary>
public sealed class ScoreboardPipelineCoordinator : IDisposable
{
    /// <summary>
    /// Shared by the frame callback and every operator method, so a catalog edit or profile swap
    /// never lands halfway through a frame.
    /// </summary>
    private readonly object _processLock = new object();
    private readonly PerspectiveWarper _warper = new PerspectiveWarper();
    private readonly StaticAnchorTracker _anchorTracker = new StaticAnchorTracker();
    /// <summary>Motor OCR duplo ativo internamente.</summary>
    public DualScoreboardOcrEngine OcrEngine => _ocr;

    private readonly DualScoreboardOcrEngine _ocr = new DualScoreboardOcrEngine();
    private readonly HybridClockAndSanityEngine _logic = new HybridClockAndSanityEngine();
    private readonly ScoreboardOutputDispatcher _outputs = new ScoreboardOutputDispatcher();
    private readonly Stopwatch _clockWatch = Stopwatch.StartNew();
    private readonly Stopwatch _uiThrottleWatch = Stopwatch.StartNew();

    private IVideoCaptureSource? _captureSource;
    /// <summary>
    /// Holds the latest 640x360 BGRA downscale of the full frame, 640 * 360 * 4 = 921,600 bytes. It
    /// is written only on throttled UI passes and is read later as the anchor reference source.
    /// </summary>
    private readonly byte[] _fullPreviewBuffer = new byte[PreviewW * PreviewH * 4];
    /// <summary>
    /// Stays false until the first throttled pass with GenerateFullFramePreview on, and
    /// CaptureAnchorReference refuses to run before then.
    /// </summary>
    private bool _hasFullPreviewFrame;
    private const int PreviewW = 640;
    private const int PreviewH = 360;

    /// <summary>Habilita a geração do frame BGRA 640x360 completo para exibir mudanças do Anchor Tracker.</summary>
    public bool GenerateFullFramePreview { get; set; } = true;

    public ScoreboardProfile Profile { get; private set; }
    public IVideoCaptureSource? ActiveCaptureSource => _captureSource;
    public HybridClockAndSanityEngine LogicEngine => _logic;
    public ScoreboardOutputDispatcher OutputDispatcher => _outputs;
    public StaticAnchorTracker AnchorTracker => _anchorTracker;
    public bool IsLearningModeEnabled => _ocr.AutoLearningModeEnabled;

    /// <summary>Evento disparado na thread de captura/processamento com um snapshot leve e seguro para UI.</summary>
    public event Action<PipelineFrameSnapshot>? UiSnapshotReady;

    /// <summary>Notificação com status de progresso/erros de câmera.</summary>
    public event Action<string>? StatusMessageChanged;

    /// <summary>Evento disparado quando a biblioteca de glifos aprendidos é alterada (novos, edições ou exclusões).</summary>
    public event Action? LearnedCatalogChanged;

    /// <summary>Evento disparado quando o rastreador de âncora ajusta automaticamente o quad rastreado.</summary>
    public event Action? PerspectiveQuadAdjusted;

    public ScoreboardPipelineCoordinator(ScoreboardProfile? initialProfile = null)
    {
        Profile = initialProfile ?? new ScoreboardProfile();
        // Loads the profile's learned samples at once, so the first frame is matched against the
        // stored catalog.
        _ocr.ReloadCustomGlyphs(Profile.LearnedGlyphs);
    }

    /// <summary>Carrega perfil, reinicia o rastreador e a lógica e começa a captura/simulação na fonte escolhida.</summary>
    public void LoadProfile(ScoreboardProfile newProfile, bool restartSource = true)
    {
        // The profile, glyph reload and resets happen as one step, so no frame sees the new
        // profile with the old tracker or clock locks.
        lock (_processLock)
        {
            Profile = newProfile;
            _ocr.ReloadCustomGlyphs(Profile.LearnedGlyphs);
            _anchorTracker.ResetState();
            _logic.ResetLocks();
        }

        LearnedCatalogChanged?.Invoke();

        if (restartSource)
        {
            // StartCapture rebuilds the source from the new profile's source kind and device.
            StartCapture();
        }
    }

    /// <summary>Ativa ou desativa dinamicamente o auto-aprendizado de dígitos de alta qualidade.</summary>
    public void SetLearningMode(bool enabled)
    {
        lock (_processLock)
        {
            _ocr.AutoLearningModeEnabled = enabled;
        }
    }

    /// <summary>Captura manualmente todos os caracteres limpos e com alta confiança atualmente visíveis no Live View.</summary>
    public int CaptureVisibleCharactersNow(bool onlyInspectedField)
    {
        int added = 0;
        lock (_processLock)
        {
            foreach (var glyph in _ocr.LastFrameGlyphs)
            {
                // The filter applies only when requested and a field is being inspected; otherwise
                // every glyph of the last frame is offered.
                if (onlyInspectedField && _ocr.InspectedField.HasValue && glyph.Field != _ocr.InspectedField.Value)
                {
                    continue;
                }

                if (_ocr.TryRegisterNovelGlyph(Profile, glyph, onlyInspectedField))
                {
                    added++;
                }
            }
        }
        if (added > 0)
        {
            // The event fires only when at least one sample was registered, and outside the lock.
            LearnedCatalogChanged?.Invoke();
        }
        return added;
    }

    /// <summary>Atualiza a classificação de um caractere aprendido manualmente no catálogo.</summary>
    public bool UpdateLearnedCharacterValue(string id, int newDigit)
    {
        // Accepts -1 as well as the digits 0 to 9; anything else is rejected before the lock is
        // taken.
        if (newDigit < -1 || newDigit > 9) return false;

        bool updated = false;
        lock (_processLock)
        {
            var glyph = Profile.LearnedGlyphs.Find(x => x.Id == id);
            if (glyph != null)
            {
                glyph.Digit = newDigit;
                // Any manual relabel also marks the sample as user-verified, which protects it
                // from ClearUnverifiedLearnedCharacters.
                glyph.IsUserVerified = true;
                _ocr.ReloadCustomGlyphs(Profile.LearnedGlyphs);
                updated = true;
            }
        }
        if (updated)
        {
            LearnedCatalogChanged?.Invoke();
        }
        return updated;
    }

    /// <summary>Remove um caractere da base de aprendizado coletada.</summary>
    public bool DeleteLearnedCharacter(string id)
    {
        bool removed;
        lock (_processLock)
        {
            // Removes every sample with that id. The result is true if at least one was removed,
            // and the engine reloads only then.
            removed = Profile.LearnedGlyphs.RemoveAll(x => x.Id == id) > 0;
            if (removed)
            {
                _ocr.ReloadCustomGlyphs(Profile.LearnedGlyphs);
            }
        }
        if (removed)
        {
            LearnedCatalogChanged?.Invoke();
        }
        return removed;
    }

    /// <summary>Remove todas as amostras que não foram confirmadas pelo usuário.</summary>
    /// <returns>Quantidade de itens removidos.</returns>
    public int ClearUnverifiedLearnedCharacters()
    {
        int removed;
        lock (_processLock)
        {
            // Only samples never confirmed by the user are removed. Relabelled or manually learned
            // ones stay.
            removed = Profile.LearnedGlyphs.RemoveAll(x => !x.IsUserVerified);
            if (removed > 0)
            {
                _ocr.ReloadCustomGlyphs(Profile.LearnedGlyphs);
            }
        }
        if (removed > 0)
        {
            LearnedCatalogChanged?.Invoke();
        }
        return removed;
    }

    /// <summary>Limpa completamente o repositório de aprendizado do perfil atual.</summary>
    public void ClearAllLearnedCharacters()
    {
        lock (_processLock)
        {
            Profile.LearnedGlyphs.Clear();
            _ocr.ReloadCustomGlyphs(Profile.LearnedGlyphs);
        }
        LearnedCatalogChanged?.Invoke();
    }

    /// <summary>Retorna o snapshot da coleção de glifos aprendidos para exibição segura na UI.</summary>
    public IReadOnlyList<LearnedGlyphSample> GetLearnedCharactersSnapshot()
    {
        lock (_processLock)
        {
            // ToList runs the projection inside the lock, and the arrays are cloned, so the
            // returned list never shares buffers with the profile's samples.
            return Profile.LearnedGlyphs.Select(g => new LearnedGlyphSample
            {
                Id = g.Id,
                Digit = g.Digit,
                OriginalOcrDigit = g.OriginalOcrDigit,
                OriginalConfidence = g.OriginalConfidence,
                IsUserVerified = g.IsUserVerified,
                SourceField = g.SourceField,
                Mask16x24 = (byte[])g.Mask16x24.Clone(),
                Features16x24 = (float[])g.Features16x24.Clone()
            }).ToList();
        }
    }

    /// <summary>Abre o dispositivo selecionado ou cria a fonte animada simulada de teste.</summary>
    public void StartCapture()
    {
        // Detaches and disposes any current source first, so only one source ever feeds
        // OnRawFrameArrived.
        StopCapture();

        // Any source kind not listed falls back to the simulator with graphicStyle set to
        // false.
        IVideoCaptureSource source = Profile.VideoSource switch
        {
            VideoSourceKind.BlackmagicDeckLink => 
                new DeckLinkCaptureSource(Profile.SelectedDeviceName, Profile.PreferredFps, Profile.BlackmagicConnector),
                
            VideoSourceKind.NdiNetwork => 
                new NdiCaptureSource(Profile.SelectedDeviceName),
                
            VideoSourceKind.OmtNetwork => 
                new OmtCaptureSource(Profile.SelectedDeviceName),
                
            VideoSourceKind.SimulatorCleanGraphic => 
                new SimulatorCaptureSource(graphicStyle: true, targetFps: Profile.PreferredFps),
                
            _ => new SimulatorCaptureSource(graphicStyle: false, targetFps: Profile.PreferredFps)
        };

        _captureSource = source;
        source.FrameArrived += OnRawFrameArrived;
        source.StatusChanged += msg => StatusMessageChanged?.Invoke(msg);

        // The logic locks are reset before Start, so the first frames of the new source are not
        // judged against the old feed.
        _logic.ResetLocks();
        source.Start();
    }

    public void StopCapture()
    {
        if (_captureSource != null)
        {
            // Unsubscribes before Stop, so no frame from the closing source reaches the pipeline.
            _captureSource.FrameArrived -= OnRawFrameArrived;
            _captureSource.Stop();
            _captureSource.Dispose();
            _captureSource = null;
        }
    }

    /// <summary>
    /// Aprende um dígito na caixa inspecionada e o adiciona ao perfil ativo.
    /// Usa a amostra capturada em 16x24.
    /// </summary>
    public bool LearnCurrentInspectedDigit(int digit)
    {
        bool added = false;
        lock (_processLock)
        {
            float[]? features = _ocr.LastInspectedDigitFeatures;
            // Learning needs a full 16x24 feature vector (384 values) from the last inspected box;
            // the digit range matches UpdateLearnedCharacterValue.
            if (features is null || features.Length != 384 || digit < -1 || digit > 9)
            {
                return false;
            }

            byte[] mask = _ocr.LastInspectedDigitMask;
            if (mask is null || mask.Length != 384)
            {
                // When no valid mask exists, an all-empty 384-byte mask is stored with the sample.
                mask = new byte[384];
            }
            else
            {
                mask = (byte[])mask.Clone();
            }

            var sample = new LearnedGlyphSample
            {
                Id = Guid.NewGuid().ToString("N")[..8],
                Digit = digit,
                OriginalOcrDigit = digit,
                OriginalConfidence = 1.0f,
                IsUserVerified = true,
                SourceField = _ocr.InspectedField?.ToString() ?? "Manual",
                Mask16x24 = mask,
                Features16x24 = (float[])features.Clone()
            };

            Profile.LearnedGlyphs.Add(sample);
            
            // Recarrega a biblioteca ativa DENTRO da proteção do lock de processamento
            _ocr.ReloadCustomGlyphs(Profile.LearnedGlyphs);

            added = true;
        }

        if (added)
        {
            LearnedCatalogChanged?.Invoke();
        }
        return added;
    }

    /// <summary>
    /// Usa o último frame completo de pré-visualização como referência do rastreador de âncora.
    /// </summary>
    public bool CaptureAnchorReference(out string message)
    {
        lock (_processLock)
        {
            if (!_hasFullPreviewFrame)
            {
                message = "Aún no se ha recibido un frame completo de cámara.";
                return false;
            }

            // RawVideoFrame takes a raw pointer, so the managed buffer is pinned for the tracker
            // call and freed in finally.
            var h = GCHandle.Alloc(_fullPreviewBuffer, GCHandleType.Pinned);
            try
            {
                var frame = new RawVideoFrame
                {
                    Data = h.AddrOfPinnedObject(),
                    Width = PreviewW,
                    Height = PreviewH,
                    Stride = PreviewW * 4,
                    PixelFormat = RawPixelFormat.Bgra32,
                    NominalFps = 60
                };

                return _anchorTracker.CaptureReferenceFromFullFrame(in frame, Profile, out message);
            }
            finally
            {
                h.Free();
            }
        }
    }

    /// <summary>Retorna o rastreamento de âncora à calibração original do usuário.</summary>
    public bool RestoreAnchorBaseQuad()
    {
        bool restored;
        lock (_processLock)
        {
            // The event below fires only when the tracker reports that it restored the quad.
            restored = _anchorTracker.RestoreBaseQuad(Profile);
        }
        if (restored)
        {
            PerspectiveQuadAdjusted?.Invoke();
        }
        return restored;
    }

    /// <summary>Força envio imediato do estado atual às saídas.</summary>
    public void ForceSendOutputsNow()
    {
        lock (_processLock)
        {
            // forceSend: true asks the dispatcher to send the current state even when its own
            // change checks would skip it.
            _outputs.EnqueueIfNeeded(_logic.CurrentState, Profile.Output, Profile.Timing, forceSend: true);
        }
    }

    /// <summary>Processa cada quadro bruto de forma transacional e segura.</summary>
    private void OnRawFrameArrived(RawVideoFrame rawFrame)
    {
        // TryEnter returns immediately. If an operator call or the previous frame holds the lock,
        // this frame is dropped rather than waiting.
        if (!Monitor.TryEnter(_processLock))
        {
            return; // Se o processamento anterior estiver lento, pulamos o frame para evitar enfileiramento infinito.
        }

        // These flags carry results out of the locked section, so the events fire only after the
        // lock is released.
        bool adjusted = false; 
        bool learned = false;
        
        try
        {
            long t0 = Stopwatch.GetTimestamp();

            // Atualiza o isolamento de perspectiva (Anchor Tracker) baseado em marcadores de arte invariável
            if (_anchorTracker.TrackInFullFrameAndAdjustQuad(in rawFrame, Profile))
            {
                adjusted = true; // Sinaliza sucesso na correção de movimento de câmera
            }

            // 1. Warping perspectivo
            _warper.WarpAndResize(in rawFrame, Profile);

            // 2. Leitura dual
            List<RawFieldReading> rawReadings = _ocr.ProcessAllFields(
                _warper.RectifiedBgra, _warper.Width, _warper.Height, Profile, out learned);

            // The time covers tracking, warping and OCR from t0. For example, 50,000 ticks at a
            // frequency of 10,000,000 gives 5 ms.
            double ocrMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;

            // 3. Máquina lógica dupla
            double elapsedS = _clockWatch.Elapsed.TotalSeconds;
            // elapsedS comes from a watch started when the coordinator was built, so it keeps
            // growing across source restarts.
            ScoreboardState state = _logic.Update(rawReadings, Profile.Timing, elapsedS, rawFrame.NominalFps, ocrMs);

            // 4. Saídas
            _outputs.EnqueueIfNeeded(state, Profile.Output, Profile.Timing, forceSend: false);

            // 5. Throttling UI (<= 30 fps)
            if (_uiThrottleWatch.ElapsedMilliseconds >= 33)
            {
                // The watch restarts when a snapshot is taken, so snapshots are at least 33 ms
                // apart, at most about 30 per second.
                _uiThrottleWatch.Restart();

                // The snapshot gets its own copy instead of sharing the warper's array.
                byte[] uiWarpCopy = new byte[_warper.RectifiedBgra.Length];
                Buffer.BlockCopy(_warper.RectifiedBgra, 0, uiWarpCopy, 0, uiWarpCopy.Length);

                byte[]? uiFullFrameCopy = null;
                if (GenerateFullFramePreview)
                {
                    // The full preview is made only on throttled passes, so the anchor reference
                    // can be up to about 33 ms old.
                    PerspectiveWarper.DownscaleFullFrameBgra(in rawFrame, _fullPreviewBuffer, PreviewW, PreviewH);
                    _hasFullPreviewFrame = true;
                    uiFullFrameCopy = new byte[_fullPreviewBuffer.Length];
                    Buffer.BlockCopy(_fullPreviewBuffer, 0, uiFullFrameCopy, 0, uiFullFrameCopy.Length);
                }

                byte[]? uiInspectedMaskCopy = null;
                // A mask copy is sent only while a field is inspected and the engine has mask
                // bytes.
                if (_ocr.InspectedField != null && _ocr.InspectedBinaryBgra.Length > 0)
                {
                    uiInspectedMaskCopy = (byte[])_ocr.InspectedBinaryBgra.Clone();
                }

                var snapshot = new PipelineFrameSnapshot
                {
                    State = state.Clone(),
                    RawReadings = rawReadings,
                    RectifiedBgra = uiWarpCopy,
                    RectifiedWidth = _warper.Width,
                    RectifiedHeight = _warper.Height,
                    FullPreviewBgra = uiFullFrameCopy,
                    FullPreviewWidth = PreviewW,
                    FullPreviewHeight = PreviewH,
                    InspectedMaskBgra = uiInspectedMaskCopy,
                    InspectedMaskWidth = _ocr.InspectedWidth,
                    InspectedMaskHeight = _ocr.InspectedHeight
                };

                // Subscribers run on the capture thread with the lock held. A slow handler makes
                // following frames be dropped by TryEnter.
                UiSnapshotReady?.Invoke(snapshot);
            }
        }
        finally
        {
            Monitor.Exit(_processLock);
        }

        if (adjusted)
        {
            PerspectiveQuadAdjusted?.Invoke();
        }

        if (learned)
        {
            LearnedCatalogChanged?.Invoke();
        }
    }

    public void Dispose()
    {
        // Stops the source first, so no frame can enqueue output after the dispatcher is disposed.
        StopCapture();
        _outputs.Dispose();
    }
}
