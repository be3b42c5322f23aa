/*
 * Result of license validation; None, value 0, means no error.
 */
namespace Talvino.Core.Services;

public enum LicenseValidationError
{
    None,
    Empty,
    InvalidFormat,
    InvalidEmail,
    InvalidSignature
}
