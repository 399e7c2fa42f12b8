namespace SubiektGTTools.Infrastructure.License;

/// <summary>
/// Operacje licencyjne.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// Waliduje wskazany klucz licencji.
    /// </summary>
    Task<LicenseValidationResult> ValidateAsync(string licenseKey, string? nip = null, CancellationToken ct = default);
}
