namespace SubiektGTTools.Infrastructure.License;

/// <summary>
/// Odczyt i zapis przechowywanej licencji.
/// </summary>
public interface ILicenseStore
{
    /// <summary>
    /// Load, save and clear act on the single stored license.
    /// </summary>
    StoredLicense Wczytaj();
    void Zapisz(StoredLicense lic);
    void Wyczysc();
}
