/*
 * Models a dental case after download from a scanning platform: its source platform, local and
 * platform-side codes, dentist, patient, dates and files held as raw bytes. The extension class
 * turns a platform into a fixed upper-case code or a display name, and TryParseCode reads a code
 * back, also accepting several spelling variants.
 */
namespace TalneRo.Core.Cases;

using System.Text;
using System.Text.Json.Serialization;

public enum LabPlatform
{
    Medit,
    DsCore,
    Shining3D,
    Itero,
    Dexis,
    Alliedstar,
    Unknown
}

public enum CaseFileKind
{
    Scan,
    Exocad,
    ThreeShapeOrder,
    Source,
    Pdf,
    Photo,
    Document,
    Radiography,
    SecondaryMesh
}

public sealed record CaseFile
{
    /// <summary>
    /// System.Text.Json builds instances through this byte-array constructor, so Content travels as
    /// a base64 string in JSON.
    /// </summary>
    [JsonConstructor]
    public CaseFile(string fileName, CaseFileKind kind, byte[] content) =>
        (FileName, Kind, Content) = (fileName, kind, content);

    /// <summary>
    /// Text content is stored as its UTF-8 bytes.
    /// </summary>
    public CaseFile(string fileName, CaseFileKind kind, string content) : this(fileName, kind, Encoding.UTF8.GetBytes(content))
    {
    }

    public string FileName { get; }
    public CaseFileKind Kind { get; }
    public byte[] Content { get; }
}

public sealed record DentalCase(
    LabPlatform Platform,
    string LocalCaseCode,
    string? VisiblePlatformCode,
    string? ExternalOrderId,
    string? ExternalCaseId,
    string DentistName,
    string PatientName,
    DateOnly ReceivedOn,
    IReadOnlyList<CaseFile> Files)
{
    public DateOnly? DeliveryOn { get; init; }

    /// <summary>
    /// Only a null platform code falls back to the local code; an empty string is kept as is.
    /// </summary>
    public string TrackingCode => VisiblePlatformCode ?? LocalCaseCode;
}

public static class LabPlatformExtensions
{
    /// <summary>
    /// Each named platform gets a fixed code that TryParseCode accepts; Unknown falls through to
    /// its upper-cased name, UNKNOWN, which TryParseCode rejects.
    /// </summary>
    public static string Code(this LabPlatform platform) => platform switch
    {
        LabPlatform.Medit => "MEDIT",
        LabPlatform.DsCore => "DSCORE",
        LabPlatform.Shining3D => "SHINING3D",
        LabPlatform.Itero => "ITERO",
        LabPlatform.Dexis => "DEXIS",
        LabPlatform.Alliedstar => "ALLIEDSTAR",
        _ => platform.ToString().ToUpperInvariant()
    };

    public static string DisplayName(this LabPlatform platform) => platform switch
    {
        LabPlatform.Medit => "Medit Link",
        LabPlatform.DsCore => "DS Core",
        LabPlatform.Shining3D => "Shining 3D",
        LabPlatform.Itero => "iTero",
        LabPlatform.Dexis => "Dexis",
        LabPlatform.Alliedstar => "Alliedstar",
        _ => platform.ToString()
    };

    public static bool TryParseCode(string? code, out LabPlatform platform)
    {
        // Null becomes empty, and the input is trimmed and upper-cased, so " ds_core " matches
        // DS_CORE and yields DsCore.
        switch ((code ?? string.Empty).Trim().ToUpperInvariant())
        {
            case "MEDIT":
                platform = LabPlatform.Medit;
                return true;
            case "DSCORE":
            case "DS_CORE":
                platform = LabPlatform.DsCore;
                return true;
            case "SHINING":
            case "SHINING3D":
            case "SHINING_3D":
                platform = LabPlatform.Shining3D;
                return true;
            case "ITERO":
                platform = LabPlatform.Itero;
                return true;
            case "DEXIS":
            case "ISCONNECT":
            case "IS_CONNECT":
            case "IS CONNECT":
                platform = LabPlatform.Dexis;
                return true;
            case "ALLIEDSTAR":
            case "ALLIED_STAR":
            case "ALLIED-STAR":
                platform = LabPlatform.Alliedstar;
                return true;
            default:
                // The default value is Medit, the first member, so callers must check the return
                // value rather than the out value.
                platform = default;
                return false;
        }
    }
}
