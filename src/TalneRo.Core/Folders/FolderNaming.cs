/*
 * Enumerates the folder naming rules and the name parts from which a folder name can be built.
 */
namespace TalneRo.Core.Folders;

public enum FolderNamingRule
{
    PatientDateCode = 0,
    DentistThenPatientDateCode = 1,
    PlatformThenCodeDentistPatientDate = 2
}

public enum FolderNamePart
{
    PatientName = 0,
    Date = 1,
    VisiblePlatformCode = 2,
    DentistName = 3,
    Platform = 4
}
