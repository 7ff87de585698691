using TalneRo.Core.Settings;

namespace TalneRo.Infrastructure.Connectors.Dexis;

public sealed record DexisApiOptions(string ApiBaseUrl)
{
    /// <summary>
    /// The base URL without surrounding spaces or trailing slashes, ready for a path to be added.
    /// </summary>
    public string NormalizedApiBaseUrl => ApiBaseUrl.Trim().TrimEnd('/');
}

/// <summary>
/// The bearer token (with or without its "Bearer " prefix) and the application's API key.
/// </summary>
public sealed record DexisAuthorizationContext(string AuthorizationHeaderValue, string ApiKey);

/// <summary>
/// A null Expand asks for the dentist, laboratory and submission.
/// </summary>
public sealed record DexisListCasesRequest(
    int PageSize = 50,
    int Skip = 0,
    string? Filter = null,
    bool IncludeCount = false,
    string? Expand = null);

/// <summary>
/// TotalCount is null unless the count was asked for and returned.
/// </summary>
public sealed record DexisListCasesResult(IReadOnlyList<DexisCaseSummary> Cases, int? TotalCount, string RawJson);

public sealed record DexisCaseSummary(
    int CasePk,
    string? CaseId,
    string? CaseUid,
    string? Status,
    DateTimeOffset? StatusDate,
    string? CaseType,
    string? CaseSubtype,
    string? CaseDate,
    string? CaseTime,
    DateTimeOffset? AcquisitionDate,
    DateTimeOffset? CreatedAt,
    string? ModelName,
    string? DeviceSerialNumber,
    string? ScanMode,
    string? ScanObject,
    DexisUserSummary? Dentist,
    DexisLaboratorySummary? Laboratory,
    DexisSubmissionSummary? Submission,
    DexisPatientInfo? PatientInfo,
    string RawJson);

public sealed record DexisCaseNote(int? NotePk, DateTimeOffset? CreatedAt, string? Text, DexisUserSummary? Author, string RawJson);

public sealed record DexisUserSummary(int? UserPk, string? Email, string? LastName, string? FirstName);

public sealed record DexisLaboratorySummary(int? LaboratoryId, string? LaboratoryName, string? Email);

public sealed record DexisSubmissionSummary(
    int? SubmissionPk,
    int? CasePk,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? DueDate,
    string? Comment,
    string? PrescriptionForm);

public sealed record DexisPatientInfo(string? Id, string? FirstName, string? LastName, string? Gender, string? DateOfBirth);

public sealed record DexisUserAccount(int? UserPk, string? Email, string? LastName, string? FirstName, string RawJson);

public sealed record DexisBinaryDownload(string FileName, string? MediaType, DownloadFormat Format, byte[] Content);
