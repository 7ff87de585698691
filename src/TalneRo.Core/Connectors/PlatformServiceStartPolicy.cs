/*
 * A case is eligible when no service start time is recorded, or when its received date is on or
 * after that start's local-time date.
 */
namespace TalneRo.Core.Connectors;

public static class PlatformServiceStartPolicy
{
    public static bool IsCaseEligible(DateOnly receivedOn, DateTimeOffset? serviceStartedAtUtc)
    {
        if (serviceStartedAtUtc is null)
        {
            return true;
        }

        return receivedOn >= DateOnly.FromDateTime(serviceStartedAtUtc.Value.LocalDateTime);
    }
}
