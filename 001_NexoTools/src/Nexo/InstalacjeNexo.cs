using System.Diagnostics;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Serilog;

namespace NexoTools.Nexo;

/// <summary>Instalacja nexo na tym komputerze: folder Binaries ze Sferą i wersja Sfery (null, gdy nieznana).</summary>
public sealed record InstalacjaNexo(string KatalogBinariow, string? WersjaSfery);

/// <summary>Wersja nexo, w której jest baza danych.</summary>
public sealed record WersjaBazyNexo(string Wersja);

/// <summary>
/// Wykrywanie instalacji nexo, sprawdzanie folderu Binaries i wersji Sfery oraz podpowiedzi
/// serwera i bazy dla okna połączenia.
/// </summary>
public static class InstalacjeNexo
{
    /// <summary>Plik, po którym poznaje się folder Binaries instalacji nexo.</summary>
    private const string PlikSfery = "InsERT.Moria.Sfera.dll";

    /// <summary>Instalacje nexo w zwykłych folderach programów (…\InsERT\…\Binaries), najnowsza wersja Sfery pierwsza.</summary>
    public static List<InstalacjaNexo> Wykryj()
    {
        var katalogi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var korzen in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                     .Select(Environment.GetFolderPath)
                     .Where(k => k.Length > 0)
                     .Select(k => Path.Combine(k, "InsERT"))
                     .Where(Directory.Exists))
        {
            var opcje = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 4, IgnoreInaccessible = true };
            foreach (var katalog in Directory.EnumerateDirectories(korzen, "Binaries", opcje).Where(Poprawny))
                katalogi.Add(katalog);
        }
        return katalogi
            .Select(k => new InstalacjaNexo(k, WersjaSfery(k)))
            .OrderByDescending(i => Version.TryParse(i.WersjaSfery, out var v) ? v : null)
            .ToList();
    }

    /// <summary>Czy folder zawiera Sferę nexo (<c>InsERT.Moria.Sfera.dll</c>).</summary>
    public static bool Poprawny(string? katalog) =>
        !string.IsNullOrWhiteSpace(katalog) && File.Exists(Path.Combine(katalog, PlikSfery));

    /// <summary>Wersja pliku Sfery w folderze; null, gdy pliku nie ma albo nie ma on wersji.</summary>
    public static string? WersjaSfery(string? katalog)
    {
        if (!Poprawny(katalog)) return null;
        try
        {
            return Normalizuj(FileVersionInfo.GetVersionInfo(Path.Combine(katalog!, PlikSfery)).FileVersion);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Wersja Sfery w {Katalog}", katalog);
            return null;
        }
    }

    /// <summary>Instalacja, której Sfera ma wersję bazy; null, gdy takiej nie ma.</summary>
    public static InstalacjaNexo? PasujacaDoBazy(IEnumerable<InstalacjaNexo> instalacje, WersjaBazyNexo wersjaBazy) =>
        instalacje.FirstOrDefault(i => i.WersjaSfery == wersjaBazy.Wersja);

    /// <summary>
    /// Wersja nexo zapisana w bazie z ustawień (tabela <c>ModelDanychContainer.WersjaBazy</c>);
    /// null, gdy baza jej nie zapisuje.
    /// </summary>
    public static async Task<WersjaBazyNexo?> WersjaBazyAsync(UstawieniaNexo u)
    {
        await using var cn = new SqlConnection(u.ConnectionString());
        var wersja = await cn.QueryFirstOrDefaultAsync<string?>("""
            IF OBJECT_ID('ModelDanychContainer.WersjaBazy') IS NOT NULL
                SELECT TOP 1 CAST(Wersja AS nvarchar(50)) FROM ModelDanychContainer.WersjaBazy ORDER BY Id DESC
            """);
        return Normalizuj(wersja) is { } w ? new WersjaBazyNexo(w) : null;
    }

    /// <summary>Bazy nexo na serwerze z ustawień, które login może otworzyć, w kolejności nazw.</summary>
    public static async Task<List<string>> BazyNaSerweraAsync(UstawieniaNexo u)
    {
        await using var cn = new SqlConnection(u.ConnectionString("master"));
        var bazy = await cn.QueryAsync<string>(
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1 ORDER BY name");
        var wynik = new List<string>();
        // Baza nexo to baza z tabelą ModelDanychContainer.Asortymenty, jak w SprawdzAsync.
        foreach (var baza in bazy)
        {
            var nexo = await cn.ExecuteScalarAsync<int>(
                "SELECT CASE WHEN OBJECT_ID(QUOTENAME(@baza) + '.ModelDanychContainer.Asortymenty') IS NULL THEN 0 ELSE 1 END",
                new { baza });
            if (nexo == 1) wynik.Add(baza);
        }
        return wynik;
    }

    /// <summary>
    /// Lokalna instancja SQL Servera nexo (nazwa z INSERT albo NEXO) i czy pasuje do niej logowanie
    /// Windows; <c>(null, true)</c>, gdy takiej instancji nie ma.
    /// </summary>
    public static (string? Serwer, bool Windows) PodpowiedzSerwera()
    {
        if (!OperatingSystem.IsWindows()) return (null, true);
        try
        {
            using var klucz = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            var instancja = klucz?.GetValueNames().FirstOrDefault(n =>
                n.Contains("INSERT", StringComparison.OrdinalIgnoreCase) || n.Contains("NEXO", StringComparison.OrdinalIgnoreCase));
            return instancja is null ? (null, true) : (@"(local)\" + instancja, true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Szukanie lokalnej instancji SQL Servera nexo");
            return (null, true);
        }
    }

    /// <summary>
    /// Baza, którą wskazuje instalacja: pierwszy nadrzędny folder Binaries nazwany jak baza nexo
    /// (<c>Nexo_…</c>); null, gdy instalacja żadnej nie wskazuje.
    /// </summary>
    public static string? PodpowiedzBazy(InstalacjaNexo? instalacja)
    {
        for (var k = instalacja is null ? null : new DirectoryInfo(instalacja.KatalogBinariow).Parent; k != null; k = k.Parent)
            if (k.Name.StartsWith("Nexo_", StringComparison.OrdinalIgnoreCase))
                return k.Name;
        return null;
    }

    /// <summary>Wersja w postaci a.b.c.d, żeby wersja pliku i wersja z bazy dały się porównać.</summary>
    private static string? Normalizuj(string? wersja)
    {
        if (string.IsNullOrWhiteSpace(wersja)) return null;
        var w = wersja.Trim();
        return Version.TryParse(w, out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)).ToString()
            : w;
    }
}
