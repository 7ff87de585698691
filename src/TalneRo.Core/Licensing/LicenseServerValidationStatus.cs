/*
 * Lists the outcomes of validating a license against a server; the zero value, and so the default,
 * is Disabled.
 */
namespace TalneRo.Core.Licensing;

public enum LicenseServerValidationStatus
{
    Disabled = 0,
    Active = 1,
    Expired = 2,
    Suspended = 3,
    PaymentRequired = 4,
    OfflineGrace = 5,
    Unreachable = 6,
    InvalidResponse = 7,
    Revoked = 8
}
