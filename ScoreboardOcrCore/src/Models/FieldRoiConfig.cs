/*
 * Holds one scoreboard field's capture region with its preprocessing and validation settings,
 * stored as JSON through System.Text.Json. The settable properties are persisted. IsCustom and
 * UniqueId are marked JsonIgnore and are derived again from Field and CustomKey on every read, so
 * they can't fall out of step with them.
 */
using System.Text.Json.Serialization;

namespace ScoreboardOcr.Core.Models;

/// <summary>
/// ROI multivariable: la ROI lleva mini-workflow dentro.
///   nivel 0: capturar (ya genérico, OCR de cualquier texto)
///   nivel 1: tipo de preprocesado (normalize grayscale / channel filter / dilate / italic / custom)
///   nivel 2: kind de validación (digits / indicator)
/// </summary>
public sealed class FieldRoiConfig
{
    /// <summary>Campos estándar built-in, o ScoreboardFieldType.Custom si es del usuario.</summary>
    public ScoreboardFieldType Field { get; set; }

    /// <summary>Nombre libre del parámetro. Si está vacío, se usa el del enum Field.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Identificador único para campos Custom (para evitar colisiones en dictionaries).
    /// Para built-in se usa Field.ToString().</summary>
    public string CustomKey { get; set; } = string.Empty;

    public string VmixTargetName { get; set; } = string.Empty;

    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public bool Enabled { get; set; } = true;

    /// <summary>Modo de reconocimiento (numérico vs generic).</summary>
    public OcrRecognitionMode Mode { get; set; }

    /// <summary>Cuántos dígitos máximos.</summary>
    public int MaxDigits { get; set; } = 2;

    /// <summary>Umbral Otsu automático o manual.</summary>
    public bool AutoThreshold { get; set; } = true;
    /// <summary>
    /// As a byte, the manual threshold is limited to 0..255; it defaults to 135.
    /// </summary>
    public byte ManualThreshold { get; set; } = 135;

    /// <summary>Filtro de color pre-Otsu. Útil para teal sobre fondo azul o blanco sobre amarillo.</summary>
    public ColorChannelFilter Channel { get; set; }

    /// <summary>Dilatación morfológica binaria. Cierra trazos delgados.</summary>
    public int DilateRadius { get; set; }

    /// <summary>Shear horizontal del mask antes de OCR. Compensa itálica de digits slant.</summary>
    public float ItalicSlant { get; set; }

    /// <summary>Tipo de validación del parámetro.</summary>
    public CustomParameterKind CustomKind { get; set; }

    /// <summary>Para CustomParameterKind.Indicator: máximo de dots simultáneos esperados.</summary>
    public int MaxIndicatorDots { get; set; } = 3;

    /// <summary>
    /// A Custom field with a blank CustomKey is not treated as custom, so its UniqueId becomes the
    /// enum name "Custom". Example: Custom with key "Jumps" gives "custom:Jumps", and HomeScore
    /// gives "HomeScore". This is the same "custom:" prefix the vMix command builder tries first
    /// for custom values.
    /// </summary>
    [JsonIgnore]
    public bool IsCustom => Field == ScoreboardFieldType.Custom && !string.IsNullOrWhiteSpace(CustomKey);

    /// <summary>Clave única para dictionaries que distingue built-in de custom.
    /// Format: built-in → "HomeScore", Custom → "custom:JumpsOn".</summary>
    [JsonIgnore]
    public string UniqueId => IsCustom ? "custom:" + CustomKey : Field.ToString();
}
