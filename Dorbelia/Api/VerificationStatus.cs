/*
 * Outcomes of a verification check, including errors, expiry and comparison results.
 */
namespace Dorbelia.Api
{
    public enum VerificationStatus
    {
        Verified,
        NotVerified,
        Expired,
        ServerError,
        ContactDorbelia,
        InvalidContent,
        Checking,
        New, Exist, Mismatch, NotSent
    }
}
