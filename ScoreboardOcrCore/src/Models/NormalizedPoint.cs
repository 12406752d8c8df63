namespace ScoreboardOcr.Core.Models;

/// <summary>
/// Coordenadas normalizadas 0..1 (relativas al frame de captura).
/// Usadas para quads del recorte/enfoque — preserva las esquinas exactas
/// del usuario, sin inferirías como rect axis-aligned.
/// </summary>
public readonly record struct NormalizedPoint(double X, double Y);
