/*
 * Enumerates the download file formats and the modeling platforms.
 */
namespace TalneRo.Core.Settings;

public enum DownloadFormat
{
    Stl = 0,
    Ply = 1,
    ThreeShapePly = 2,
    Exocad = 3,
    Obj = 4,
    XOrder = 5
}

public enum ModelingPlatform
{
    ThreeShape = 0,
    Exocad = 1,
    None = 2,
    /// <summary>
    /// A member of its own, not a bitwise combination of ThreeShape and Exocad, since the enum has
    /// no Flags attribute.
    /// </summary>
    ThreeShapeAndExocad = 3
}
