/*
 * Stores one labelled digit sample: the correct digit, the field it came from, what the current
 * recognizer read and how confident it was, plus a fixed-size mask and features. The mask is 16
 * wide by 24 high in row-major order, so pixel (x, y) sits at index y*16 + x and a full mask holds
 * 384 bytes.
 */
namespace ScoreboardOcr.Core.Models;

/// <summary>
/// Muestra de dígito capturada para enseñar strokes italic del font del marcador.
///
/// Normalización canónica: mask binario del ROI ajustado a 16x24 (W×H).
/// El mask preserva la slant italic del usuario como dato ground-truth.
/// </summary>
public sealed class LearnedGlyphSample
{
    /// <summary>
    /// The first 8 hex characters of a new GUID in "N" format; short, and not checked for
    /// collisions here.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    /// <summary>Clase correcta (0-9).</summary>
    public int Digit { get; set; }
    /// <summary>Campo origen (HomeScore, clock, etc).</summary>
    public string SourceField { get; set; } = string.Empty;
    /// <summary>Lo que el OCR actual detectó (para ver mejora del modelo).</summary>
    public int OriginalOcrDigit { get; set; }
    /// <summary>Confianza inicial del OCR actual. Útil para priorizar samples difíciles.</summary>
    public float OriginalConfidence { get; set; }
    /// <summary>Mask binario 16x24, 1 byte por pixel. Orden row-major.</summary>
    public byte[] Mask16x24 { get; set; } = Array.Empty<byte>();
    /// <summary>Features 16x24.</summary>
    public float[] Features16x24 { get; set; } = Array.Empty<float>();
    /// <summary>True si el usuario confirmó explícitamente el dígito.</summary>
    public bool IsUserVerified { get; set; }
}
