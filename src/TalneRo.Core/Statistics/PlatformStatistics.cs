/*
 * Immutable record pairing a platform name with its case count and Share value.
 */
namespace TalneRo.Core.Statistics;

public sealed record PlatformStatistics(
    string Name,
    int Cases,
    double Share
);
