/*
 * A two-state flag whose default value, 0, is Verified.
 */
namespace SharePointREST.List
{
    public enum VerificationStatus
    {
        Verified,
        NotVerified
    }
}
