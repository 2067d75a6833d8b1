/*
 * Names the five results a licence check can return.
 */
namespace LicenseNS
{
    public enum LicenseResult
    {
        WRONG,
        VALID,
        NO_CONNECTION,
        EXPIRED,
        MISSING_FILE
    }
}
