/*
 * Immutable outcome of a license check: validity, status, owner details, enabled modules, expiry
 * date and an explanatory message.
 */
using System;
using System.Collections.Generic;

namespace SubiektGTTools.Infrastructure.License
{
    public record LicenseValidationResult(
        bool IsValid,
        string? AppKey,
        string? CompanyName,
        LicenseStatus Status,
        HashSet<string>? Modules,
        DateTime? ValidTo,
        string? Message);
}
