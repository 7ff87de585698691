/*
 * Immutable records that carry platform case data: a query filtering by update time, states and
 * page size, a case summary that keeps its raw JSON, and a download request pairing a summary with
 * download settings.
 */
using TalneRo.Core.Cases;
using TalneRo.Core.Settings;

namespace TalneRo.Core.Connectors;

public sealed record PlatformCaseQuery(
    DateTimeOffset? UpdatedAfter = null,
    IReadOnlyList<string>? States = null,
    int PageSize = 50);

public sealed record PlatformCaseSummary(
    LabPlatform Platform,
    string? ExternalOrderId,
    string? ExternalCaseId,
    string? VisiblePlatformCode,
    string? DentistName,
    string? PatientName,
    DateOnly ReceivedOn,
    string Status,
    DateTimeOffset? UpdatedAt,
    string RawJson)
{
    /// <summary>
    /// Uses the visible platform code if set, otherwise the external order id, and is null only
    /// when both are null.
    /// </summary>
    public string? TrackingCode =>
        VisiblePlatformCode ?? ExternalOrderId;
}

public sealed record PlatformCaseDownloadRequest(
    PlatformCaseSummary Case,
    PlatformDownloadSettings DownloadSettings);
