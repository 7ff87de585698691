using TalneRo.Core.Cases;

namespace TalneRo.Core.Settings;

/// <summary>
/// The file formats chosen for one platform.
/// </summary>
public sealed record PlatformDownloadSettings(
    LabPlatform Platform,
    bool DownloadStl,
    bool DownloadPly,
    bool DownloadExocad,
    bool DownloadThreeShapePly,
    bool DownloadObj,
    bool DownloadXOrder)
{
    /// <summary>
    /// The chosen formats in DownloadFormat order; an empty list means the platform is off.
    /// </summary>
    public IReadOnlyList<DownloadFormat> EnabledFormats()
    {
        var formats = new List<DownloadFormat>();
        if (DownloadStl) formats.Add(DownloadFormat.Stl);
        if (DownloadPly) formats.Add(DownloadFormat.Ply);
        if (DownloadThreeShapePly) formats.Add(DownloadFormat.ThreeShapePly);
        if (DownloadExocad) formats.Add(DownloadFormat.Exocad);
        if (DownloadObj) formats.Add(DownloadFormat.Obj);
        if (DownloadXOrder) formats.Add(DownloadFormat.XOrder);
        return formats;
    }
}

public sealed record DownloadSettings(IReadOnlyList<PlatformDownloadSettings> Platforms);
