/*
 * Backs the license activation dialog. The constructor prefills the fields from the stored
 * license. The verify command trims the key, asks the service to validate it and rejects invalid
 * keys or an app key that differs from the stored one. It then saves the license, shows its
 * details and sets ValidatedOk, which the window checks before closing with success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SubiektGTTools.Infrastructure.License;

namespace SubiektGTTools.Features.License;

public partial class LicenseWindowViewModel : ObservableObject
{
    private readonly ILicenseService _licenseService;
    private readonly ILicenseStore _licenseStore;

    [ObservableProperty]
    private string _licenseKey = string.Empty;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _infoMessage;

    [ObservableProperty]
    private bool _isValidating;

    [ObservableProperty]
    private string? _companyName;

    [ObservableProperty]
    private DateTime? _validTo;

    [ObservableProperty]
    private bool _lockMode;

    /// <summary>
    /// This is set only after the key is saved. The window reads it to allow closing with a true
    /// result.
    /// </summary>
    public bool ValidatedOk { get; private set; }

    public IAsyncRelayCommand WeryfikujCommand { get; }

    public LicenseWindowViewModel(ILicenseService licenseService, ILicenseStore licenseStore)
    {
        _licenseService = licenseService;
        _licenseStore = licenseStore;
        WeryfikujCommand = new AsyncRelayCommand(WeryfikujAsync, CanWeryfikuj);

        var stored = _licenseStore.Wczytaj();
        if (stored is not null)
        {
            LicenseKey = stored.LicenseKey ?? string.Empty;
            CompanyName = stored.CompanyName;
            ValidTo = stored.ValidTo;
        }
    }

    /// <summary>
    /// The command's enabled state depends on LicenseKey and IsValidating, so each change must
    /// re-raise CanExecuteChanged or the button keeps a stale state.
    /// </summary>
    partial void OnLicenseKeyChanged(string value) => WeryfikujCommand.NotifyCanExecuteChanged();

    partial void OnIsValidatingChanged(bool value) => WeryfikujCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// The command is disabled while a check runs or the key is blank or whitespace.
    /// </summary>
    private bool CanWeryfikuj() => !IsValidating && !string.IsNullOrWhiteSpace(LicenseKey);

    private async Task WeryfikujAsync()
    {
        ErrorMessage = null;
        InfoMessage = null;
        IsValidating = true;

        try
        {
            var result = await _licenseService.ValidateAsync(LicenseKey.Trim());
            if (!result.IsValid)
            {
                ErrorMessage = string.IsNullOrWhiteSpace(result.Message)
                    ? "Klucz licencyjny jest nieprawidłowy lub nieaktywny."
                    : result.Message;
                return;
            }

            // The check runs only when both app keys are non-empty, and case is ignored. For
            // example, stored "ABC" with returned "abc" passes, but "ABC" with "XYZ" stops before
            // saving.
            var existing = _licenseStore.Wczytaj();
            if (existing is not null
                && !string.IsNullOrEmpty(existing.AppKey)
                && !string.IsNullOrEmpty(result.AppKey)
                && !string.Equals(existing.AppKey, result.AppKey, StringComparison.OrdinalIgnoreCase))
            {
                ErrorMessage = "Klucz aplikacji nie zgadza się z zapisanym. Skontaktuj się z administratorem.";
                return;
            }

            // The license is saved only after both checks pass, storing the trimmed key.
            _licenseStore.Zapisz(new StoredLicense
            {
                LicenseKey = LicenseKey.Trim(),
                AppKey = result.AppKey,
                CompanyName = result.CompanyName,
                ValidTo = result.ValidTo
            });

            CompanyName = result.CompanyName;
            ValidTo = result.ValidTo;
            ValidatedOk = true;
            InfoMessage = result.Status == LicenseStatus.Trial
                ? $"Licencja TRIAL aktywna. Ważna do: {result.ValidTo:yyyy-MM-dd}"
                : $"Licencja aktywna. Ważna do: {result.ValidTo:yyyy-MM-dd}";
        }
        finally
        {
            // This runs in finally, so an exception from the service still re-enables the command.
            IsValidating = false;
        }
    }
}
