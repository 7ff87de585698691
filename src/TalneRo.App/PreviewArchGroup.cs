/*
 * Represents one jaw scan in the 3D preview list, with visibility and opacity exposed as bindable
 * properties. The thumbnail path, thumbnail size and tooltip label are all derived from the jaw
 * side and scan kind fixed at construction. Parts starts empty and is exposed for callers to fill.
 */
using TalneRo.App.Mvvm;
using TalneRo.Core.Stl;

namespace TalneRo.App;

/// <summary>
/// Un groupe d'arcade ou scan du modèle 3D.
/// </summary>
internal sealed class PreviewArchGroup : ObservableObject
{
    /// <summary>
    /// Its initial value comes from the constructor: false for Bite, true for every other side.
    /// </summary>
    private bool _isVisible;

    public List<PreviewModelPart> Parts { get; } = [];

    /// <summary>
    /// Starts fully opaque; the setter stores any value as given, with no clamping.
    /// </summary>
    private double _opacity = 1.0;

    public PreviewArchGroup(JawModelSide jawSide,
        JawModelKind scanKind,
        string fileName)
    {
        JawSide = jawSide;
        ScanKind = scanKind;
        FileName = fileName;
        _isVisible = jawSide != JawModelSide.Bite; // Occlusion invisible par défaut.
    }

    public JawModelSide JawSide { get; }

    public JawModelKind ScanKind { get; }

    public string FileName { get; }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public double Opacity
    {
        get => _opacity;
        set => SetProperty(ref _opacity, value);
    }

    /// <summary>Mini-icône dans la liste VU/MASQUE.</summary>
    public Uri ThumbnailUri => new Uri(GetThumbnailPath(), UriKind.RelativeOrAbsolute);

    /// <summary>Taille de la mini-icône selon le type de scan.</summary>
    public double ThumbnailSize => ScanKind is JawModelKind.ScanBody or JawModelKind.ScanPost ? 40 : 36;

    /// <summary>Info-bulle détaillée nom + type.</summary>
    public string Tooltip => $"{GetTypeLabel()} — {FileName}";

    /// <summary>
    /// The checks run in priority order. Bite wins over any kind, then ScanPost, ScanBody, and
    /// Preoperation or Additional. Arch and any other kind fall to the side check, where every side
    /// except Lower gets the upper icon. For example, (ScanBody, Upper) gives scanbody.png and
    /// (Arch, Lower) gives arch-lower.png.
    /// </summary>
    private string GetThumbnailPath()
    {
        if (JawSide == JawModelSide.Bite)
        {
            return "/Assets/3DPreview/occlusion.png";
        }

        if (ScanKind == JawModelKind.ScanPost)
        {
            return "/Assets/3DPreview/scanpost.png";
        }

        if (ScanKind == JawModelKind.ScanBody)
        {
            return "/Assets/3DPreview/scanbody.png";
        }

        if (ScanKind is JawModelKind.Preoperation or
            JawModelKind.Additional)
        {
            return "/Assets/3DPreview/preoperation.png";
        }

        return JawSide == JawModelSide.Lower
            ? "/Assets/3DPreview/arch-lower.png"
            : "/Assets/3DPreview/arch-upper.png";
    }

    /// <summary>
    /// Bite returns before the switch, so the switch never sees it. For example, (Additional,
    /// Lower) matches its second arm and yields "Scan complémentaire mandibulaire".
    /// </summary>
    private string GetTypeLabel()
    {
        if (JawSide == JawModelSide.Bite)
        {
            return "Occlusion";
        }

        // For sides other than Upper and Lower, each kind gets its bare label. Arch has no such
        // case and, like unknown kinds, falls to "Modèle 3D".
        return (ScanKind, JawSide) switch
        {
            (JawModelKind.ScanPost, JawModelSide.Upper) => "Scan post maxillaire",
            (JawModelKind.ScanPost, JawModelSide.Lower) => "Scan post mandibulaire",
            (JawModelKind.ScanPost, _) => "Scan post",
            (JawModelKind.ScanBody, JawModelSide.Upper) => "Scan body maxillaire",
            (JawModelKind.ScanBody, JawModelSide.Lower) => "Scan body mandibulaire",
            (JawModelKind.ScanBody, _) => "Scan body",
            (JawModelKind.Preoperation, JawModelSide.Upper) => "Préopération maxillaire",
            (JawModelKind.Preoperation, JawModelSide.Lower) => "Préopération mandibulaire",
            (JawModelKind.Preoperation, _) => "Préopération",
            (JawModelKind.Additional, JawModelSide.Upper) =>
                "Scan complémentaire maxillaire",
            (JawModelKind.Additional, JawModelSide.Lower) =>
                "Scan complémentaire mandibulaire",
            (JawModelKind.Additional, _) => "Scan complémentaire",
            (JawModelKind.Arch, JawModelSide.Upper) => "Arcade maxillaire",
            (JawModelKind.Arch, JawModelSide.Lower) => "Arcade mandibulaire",
            _ => "Modèle 3D"
        };
    }
}
