/*
 * Classifies jaw scan models by side and by kind.
 */
namespace TalneRo.Core.Stl;

public enum JawModelSide
{
    Unknown = 0,
    Upper = 1,
    Lower = 2,
    /// <summary>
    /// Bite is 3 here but 6 in JawModelKind, so casting between the two enums does not map Bite to
    /// Bite.
    /// </summary>
    Bite = 3
}

public enum JawModelKind
{
    Unknown = 0,
    Arch = 1,
    ScanBody = 2,
    ScanPost = 3,
    Preoperation = 4,
    Additional = 5,
    Bite = 6
}
