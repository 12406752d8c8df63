/*
 * Describes a fixed template-match anchor: a normalized search region, the captured grayscale
 * template with its pixel size, the capture's full-frame rectangle, and the four base corners of
 * the crop quad that shift with the match. SearchRadiusPx and MinCorrelation bound the search and
 * the accepted match score.
 */
namespace ScoreboardOcr.Core.Models;

/// <summary>
/// Anchor rígido estático. El usuario captura un template de la imagen en el ROI
/// (un logo, un borde, una esquina del overlay que no se mueve nunca en esta
/// configuración de cámara). Después, cada frame busca ese template alrededor
/// de su posición conocida y, encontrado, desplaza los recortes del perspective
/// warp por la offset detectada — el recorte sigue a "el objeto" sin nada
/// dinámico que actualizar.
/// </summary>
public sealed class StaticAnchorConfig
{
    public bool Enabled { get; set; }

    // Capturado en coords normalizadas relativas al frame actual.
    public double X { get; set; } = 0.36;
    /// <summary>
    /// The default region spans X 0.36 to 0.64 and Y 0.03 to 0.15, a box centred horizontally near
    /// the top of the frame.
    /// </summary>
    public double Y { get; set; } = 0.03;
    public double Width { get; set; } = 0.28;
    public double Height { get; set; } = 0.12;

    public byte[]? ReferenceTemplateGray { get; set; }
    public int TemplateWidth { get; set; }
    public int TemplateHeight { get; set; }

    // Captura del template en coordenadas FULL-FRAME (no ROI-relativas).
    public double FullFrameRefX { get; set; }
    public double FullFrameRefY { get; set; }
    public double FullFrameRefW { get; set; }
    public double FullFrameRefH { get; set; }

    // Esquinas base del Quad (los 4 corners) que se mueven con el anchor.
    public NormalizedPoint? BaseQuadTopLeft { get; set; }
    /// <summary>
    /// Each corner is nullable on its own, so a quad may be partly or wholly unset.
    /// </summary>
    public NormalizedPoint? BaseQuadTopRight { get; set; }
    public NormalizedPoint? BaseQuadBottomRight { get; set; }
    public NormalizedPoint? BaseQuadBottomLeft { get; set; }

    public int SearchRadiusPx { get; set; } = 28;
    public float MinCorrelation { get; set; } = 0.78f;
}
