using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace TalneRo.App;

/// <summary>
/// Pre-loaded 3D mesh ready to push onto the viewer.
/// </summary>
/// <param name="Mesh">Mesh geometry.</param>
/// <param name="NativeColor">The average of the file's vertex colours (PLY red/green/blue). Null when the file has none.</param>
/// <param name="FaceColorAtlas">Optional Pbgra32 bitmap with one pixel per triangle, the triangle's colour; the mesh's texture coordinates point each face at its pixel.</param>
internal sealed record MeshLoadResult(
    MeshGeometry3D Mesh,
    Color? NativeColor,
    BitmapSource? FaceColorAtlas = null);
