/*
 * Keeps the saved license as indented JSON in license.json under the profile's AppData folder,
 * plus an in-memory copy. The constructor creates the folder and loads the file once. After that,
 * Wczytaj returns only the cached copy and never reads the disk again. Read, write and delete
 * errors are all swallowed.
 */
using System.IO;
using System.Text.Json;
using SubiektGTTools.Platforma;

namespace SubiektGTTools.Infrastructure.License;

public class StoredLicense
{
    public string? LicenseKey { get; set; }
    public string? AppKey     { get; set; }
    public string? CompanyName { get; set; }
    public DateTime? ValidTo  { get; set; }
}

public class LicenseStore : ILicenseStore
{
    private readonly string _path;
    private StoredLicense? _cache;

    public LicenseStore(ProfilAplikacji profil)
    {
        var folder = profil.KatalogAppData;
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "license.json");
        Load();
    }


    private void Load() {
        try {
            if(!File.Exists(_path)){ return;}
            var json = File.ReadAllText(_path);
            // A missing, unreadable or malformed file all leave the cache null.
            _cache = JsonSerializer.Deserialize<StoredLicense>(json);
        } catch { _cache = null; }
    }

    public StoredLicense? Wczytaj() => _cache;

    public void Zapisz(StoredLicense lic) {
        // The cache is set before writing, so the new license is used for this session even if
        // saving fails.
        _cache = lic;
        try {
            File.WriteAllText(_path, JsonSerializer.Serialize(lic, new JsonSerializerOptions { WriteIndented = true }));
        } catch { /* ignorujemy, nie blokujemy UI */ }
    }

    public void Wyczysc() {
        _cache = null;
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
    }
}
