using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace TalneRo.App;

/// <summary>
/// Pre-loaded 3D mesh ready to push onto the viewer.
/// </summary>
/// <param name="Mesh">Mesh geometry.</param>
/// <param name="NativeColor">Original COLOR_XYZ from the source (SMX). NULL when nothing was supplied by the file.</param>
/// <param name="VertexColorPalette">Optional 256×1 BGRA8 bitmap built from the source's per-vertex COLORS_BY_LAYER palette. When non-null, the visualisation tab maps it onto UV2 as a per-object tint that composes with the slot colour instead of replacing it.</param>
internal sealed record MeshLoadResult(
    MeshGeometry3D Mesh,
    Color? NativeColor,
    BitmapSource? VertexColorPalette = null);
