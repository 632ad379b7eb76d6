/*
 * License check outcomes with explicit numbers, where zero means the license is valid.
 */
namespace Renridor.ServiceDesk.HelpDesk.Authorization
{
    public enum LicenseValidationResult
    {
        LicenseOK = 0,
        TooManyNamedUsers = 1,
        LicenseKeyInvalid = 2,
        DuplicateGUID = 3
    }
}
