/*
 * Enumerates license check outcomes: one success value and six distinct failure kinds.
 */
namespace Scrapbook.App.Licensing;

public enum LicenseResult
{
    Ok,
    Invalid,
    Revoked,
    Expired,
    ActivationLimitReached,
    NetworkUnavailable,
    UnknownError
}
