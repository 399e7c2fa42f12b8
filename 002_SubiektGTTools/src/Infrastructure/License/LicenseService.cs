/*
 * Checks a license key against a remote HTTP API. It builds a GET query with the key, the entry
 * assembly version, the app type and an optional NIP. A 404 or other error status becomes an error
 * result; otherwise the JSON body is deserialized. The license counts as valid only when its
 * status is Active or Trial and its modules include the profile's license type. Timeouts, network
 * errors and any other exception are logged and returned as an invalid result, not thrown.
 */
using System.Reflection;
using System.Text.Json;
using SubiektGTTools.Platforma;

namespace SubiektGTTools.Infrastructure.License;

public class LicenseService : ILicenseService
{
    private const string ApiUrl = "https://licencje.example/api/license/";
    /// <summary>
    /// Static, so all instances share one client. Its 15-second timeout shows up as
    /// TaskCanceledException, which is caught below.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string AppType;
    private readonly string RequiredModule;

    /// <summary>
    /// Both fields hold profil.TypLicencji: the same string is sent as appType and required in the
    /// module list.
    /// </summary>
    public LicenseService(ProfilAplikacji profil) {
        AppType = profil.TypLicencji;
        RequiredModule = profil.TypLicencji;
    }

    public async Task<LicenseValidationResult> ValidateAsync(
        string licenseKey, string? nip = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return Invalid(LicenseStatus.Error, "Klucz licencyjny nie może być pusty.");

        try {
            // When the entry assembly or its version is unavailable, "1.0.0" is sent as the
            // version.
            var url = $"{ApiUrl}check" +
                      $"?licenseKey={Uri.EscapeDataString(licenseKey)}" +
                      $"&appVersion={Uri.EscapeDataString(Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0")}" +
                      $"&appType={AppType}";

            // The NIP is trimmed and added only when it is not blank.
            if (!string.IsNullOrWhiteSpace(nip))
                url += $"&nip={Uri.EscapeDataString(nip.Trim())}";

            var response = await _http.GetAsync(url, ct);

            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return Invalid(LicenseStatus.Error, "Nieprawidłowy klucz licencyjny.");

            if (!response.IsSuccessStatusCode) {
                Serilog.Log.Warning("License API zwróciło {StatusCode}", response.StatusCode);
                return Invalid(LicenseStatus.Error, $"Błąd serwera licencji: {response.StatusCode}");
            }

            var json = await response.Content.ReadAsStringAsync(ct);
            var dto = JsonSerializer.Deserialize<LicenseApiResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (dto is null)
                return Invalid(LicenseStatus.Error, "Nieprawidłowa odpowiedź serwera licencji.");

            // The integer is cast straight to the enum. A number with no named member still casts,
            // fails the Active/Trial test and gives isValid false.
            var status = (LicenseStatus)dto.Status;
            // Module names are compared case-insensitively. A missing module list becomes an empty
            // set, so such a license is never valid.
            var modules = new HashSet<string>(dto.Modules ?? [], StringComparer.OrdinalIgnoreCase);
            var isValid = (status == LicenseStatus.Active || status == LicenseStatus.Trial) &&
                          modules.Contains(RequiredModule);

            // Name, key, status and ValidTo are returned even when isValid is false, so the caller
            // can show why, for example for an expired license.
            return new LicenseValidationResult(
                isValid, dto.AppKey, dto.Name, status, modules, dto.ValidTo, dto.Message);
        }
        catch (TaskCanceledException ex) {
            Serilog.Log.Error(ex, "License API request timed out");
            return Invalid(LicenseStatus.Error, "Przekroczono czas oczekiwania na odpowiedź serwera licencji.");
        }
        catch (HttpRequestException ex) {
            Serilog.Log.Error(ex, "License API HTTP error");
            return Invalid(LicenseStatus.Error, "Błąd połączenia z serwerem licencji.");
        }
        catch (Exception ex) {
            Serilog.Log.Error(ex, "Nieoczekiwany błąd weryfikacji licencji");
            return Invalid(LicenseStatus.Error, "Nieoczekiwany błąd podczas weryfikacji licencji.");
        }
    }

    /// <summary>
    /// Error results always carry an empty module set, never null, with no key, name or end date.
    /// </summary>
    private static LicenseValidationResult Invalid(LicenseStatus status, string message) =>
        new(false, null, null, status, new HashSet<string>(), null, message);

    // DTO do deserializacji odpowiedzi z API
    private sealed class LicenseApiResponse
    {
        public string? Name { get; set; }
        public string? AppKey { get; set; }
        public int Status { get; set; }
        public DateTime? ValidTo { get; set; }
        public int Limit { get; set; }
        public string? Message { get; set; }
        public List<string>? Modules { get; set; }
        
    }
}
