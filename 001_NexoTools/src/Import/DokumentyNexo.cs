/*
 * Reads nexo documents and products straight from SQL Server with Dapper, and passes item inserts
 * to DokumentyNexoSfera through the Sfera service. Each query opens its own SqlConnection from
 * that service's connection string, and the service is the only state the methods share. Ostatnie
 * and Szukaj build on one shared select restricted to the Obslugiwane document kinds.
 * ZnajdzNieistniejaceTowary returns the identifiers that match no product. All methods log errors
 * and rethrow them.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using Serilog;
using SubiektGTTools.Domain.Models;

namespace NexoTools.Import;

/// <summary>
/// Operacje na dokumentach systemu nexo. Odczyt bezpośrednio z bazy SQL Serwera,
/// zapis — przez DokumentyNexoSfera (encje Sfery nexo).
/// </summary>
public sealed class DokumentyNexo
{
    /// <summary>Rodzaje (__MdmDiscriminator__) obsługiwanych dokumentów nexo.</summary>
    internal static readonly string[] Obslugiwane =
        { "DokumentDS", "DokumentDZ", "DokumentZK", "DokumentZD",
          "DokumentPZ", "DokumentWZ", "DokumentPW", "DokumentRW", "DokumentMMW", "DokumentMMP" };

    /// <summary>
    /// Supplies both the connection string for reads and Wykonaj, which runs writes inside a Sfera
    /// session.
    /// </summary>
    private NexoTools.Nexo.SferaNexoService sfera;

    public DokumentyNexo(NexoTools.Nexo.SferaNexoService sfera)
    {
        this.sfera = sfera;
    }

    private const string SqlListy = @"SELECT TOP (@ile)
    d.Id,
    ISNULL(d.NumerWewnetrzny_PelnaSygnatura, '')                    AS Numer,
    ISNULL(CONVERT(varchar(10), d.DataWydaniaWystawienia, 120), '') AS DataWyst,
    ISNULL(m.Nazwa, '')                                             AS Magazyn,
    ISNULL(p.NazwaSkrocona, '')                                     AS Kontrahent,
    ISNULL(d.Symbol, '')                                            AS TypSkrot,
    ISNULL(d.StatusDokumentuId, 0)                                  AS Status
FROM ModelDanychContainer.Dokumenty d
LEFT JOIN ModelDanychContainer.Magazyny m ON m.Id = d.MagazynId
LEFT JOIN ModelDanychContainer.Podmioty p ON p.Id = d.PodmiotId
WHERE d.__MdmDiscriminator__ IN @rodzaje";

    /// <summary>Ostatnie dokumenty (najnowsze wg daty wystawienia) — do zakładki „Dokumenty".</summary>
    public List<DokumentInfo> Ostatnie(int ile)
    {
        try
        {
            using var cn = new SqlConnection(this.sfera.ConnectionString);
            // Id is the tie-breaker for documents issued on the same date. The clamp bounds the
            // row count: 0 becomes 1 and 5000 becomes 1000.
            var wynik = cn.Query<DokumentInfo>(
                SqlListy + " ORDER BY d.DataWydaniaWystawienia DESC, d.Id DESC",
                new { ile = System.Math.Clamp(ile, 1, 1000), rodzaje = Obslugiwane }).ToList();
            // Logs the requested count, not the clamped one.
            Log.Information("Ostatnie dokumenty nexo top={Top} → {Count} wyników",
                ile, wynik.Count);
            return wynik;
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Ostatnie dokumenty nexo — błąd SQL");
            // A bare throw rethrows with the original stack trace.
            throw;
        }
    }

    /// <summary>Szuka dokumentów po fragmencie numeru, kontrahenta, tytułu, podtytułu lub uwag.</summary>
    public List<DokumentInfo> Szukaj(string fraza)
    {
        // Null or whitespace-only input falls back to the 50 newest documents.
        fraza = (fraza ?? "").Trim();
        if (fraza.Length == 0)
        {
            return this.Ostatnie(50);
        }
        try
        {
            using var cn = new SqlConnection(this.sfera.ConnectionString);
            // The phrase is wrapped in % on both sides, so it matches anywhere in any listed
            // column. The limit is fixed at 50.
            var wynik = cn.Query<DokumentInfo>(SqlListy + @"
  AND (   d.NumerWewnetrzny_PelnaSygnatura LIKE @f
       OR d.NumerZewnetrzny LIKE @f
       OR d.Tytul LIKE @f OR d.Podtytul LIKE @f OR d.Uwagi LIKE @f
       OR p.NazwaSkrocona LIKE @f)
ORDER BY d.DataWydaniaWystawienia DESC, d.Id DESC",
                new { ile = 50, rodzaje = Obslugiwane, f = "%" + fraza + "%" }).ToList();
            Log.Information("Szukaj dokumentów nexo fraza={Fraza} → {Count} wyników",
                fraza, wynik.Count);
            return wynik;
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Szukaj dokumentów nexo fraza={Fraza} — błąd SQL", fraza);
            throw;
        }
    }

    public List<string> ZnajdzNieistniejaceTowary(
        IEnumerable<string> identyfikatory, KluczImportu klucz)
    {
        // Blanks are dropped, and entries are trimmed and then deduplicated case-insensitively.
        // For example, " ab " and "AB" collapse to the first one, "ab".
        var unikalne = identyfikatory.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())
            .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        if (unikalne.Count == 0)
        {
            return new List<string>();
        }
        try
        {
            using var cn = new SqlConnection(this.sfera.ConnectionString);
            // Case-insensitive, so a symbol stored as "AB" still counts as finding the input "ab".
            var znalezione = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Batches of 1000 keep each expanded IN list within SQL Server's parameter limit.
            foreach (var paczka in unikalne.Chunk(1000))
            {
                if (klucz == KluczImportu.Id)
                {
                    // Entries that are not positive integers become 0 and are filtered out. They
                    // are never found and end up reported as missing.
                    var liczby = paczka.Select(s => int.TryParse(s, out var n) ? n : 0)
                        .Where(n => n > 0).ToList();
                    if (liczby.Count > 0)
                    {
                        znalezione.UnionWith(cn.Query<string>(
                            "SELECT CAST(Id AS varchar(20)) FROM ModelDanychContainer.Asortymenty WHERE Id IN @liczby AND IsInRecycleBin = 0",
                            new { liczby = liczby }));
                    }
                    // In Id mode, the symbol and barcode query below is skipped.
                    continue;
                }
                // An identifier counts as found if it is the symbol of a product outside the
                // recycle bin, or a barcode on any unit of measure of such a product.
                var wynik = cn.Query<string>(
                    @"SELECT a.Symbol FROM ModelDanychContainer.Asortymenty a WHERE a.Symbol IN @paczka AND a.IsInRecycleBin = 0
UNION
SELECT k.Kod FROM ModelDanychContainer.KodyKreskowe k
JOIN ModelDanychContainer.JednostkiMiarAsortymentow j ON j.Id = k.JednostkaMiaryAsortymentu_Id
JOIN ModelDanychContainer.Asortymenty a ON a.Id = j.Asortyment_Id AND a.IsInRecycleBin = 0
WHERE k.Kod IN @paczka",
                    new { paczka = paczka });
                // Results are trimmed so they compare equal to the trimmed inputs.
                foreach (var pasujacy in wynik.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim()))
                {
                    znalezione.Add(pasujacy);
                }
            }
            // Keeps the order of the deduplicated input.
            var brakujace = unikalne.Where(i => !znalezione.Contains(i)).ToList();
            Log.Information("Sprawdzenie towarów nexo: sprawdzono {Total}, brakuje {Missing}",
                unikalne.Count, brakujace.Count);
            return brakujace;
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Sprawdzenie towarów nexo — błąd SQL");
            throw;
        }
    }

    /// <summary>
    /// Wstawia pozycje do istniejącego dokumentu przez encje Sfery nexo. Przy błędzie
    /// pozycje bez opisu dostają komunikat z przyczyną, a wyjątek jest zgłaszany dalej.
    /// </summary>
    public void DodajPozycje(int dokumentId, List<ProcessedRecord> pozycje, KluczImportu klucz)
    {
        // An empty list does nothing and logs nothing.
        if (pozycje.Count == 0)
        {
            return;
        }
        var start = System.DateTime.UtcNow;
        try
        {
            // The connection string is read before the call so the delegate does not read the
            // service while it runs.
            var connStr = this.sfera.ConnectionString;
            // The success count is taken from the WynikSukces flags that DokumentyNexoSfera sets
            // on each record.
            this.sfera.Wykonaj(s => DokumentyNexoSfera.DodajPozycje(s, connStr, dokumentId, pozycje, klucz));
            Log.Information("Dokument nexo {DokId}: dopisano {Ok}/{Total} pozycji w {Sekundy:F1} s",
                dokumentId, pozycje.Count(p => p.WynikSukces), pozycje.Count,
                (System.DateTime.UtcNow - start).TotalSeconds);
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Dopisanie pozycji do dokumentu nexo {DokId} nie powiodło się", dokumentId);
            var opis = DokumentyNexoOpisy.OpisWyjatku(ex);
            // Records that already failed with their own message keep it. Records marked
            // successful, or with no remark, get the shared reason.
            foreach (var pozycja in pozycje.Where(p => p.WynikSukces || string.IsNullOrEmpty(p.WynikUwagi)))
            {
                pozycja.WynikSukces = false;
                pozycja.WynikUwagi = "Dokument nie został zapisany: " + opis;
            }
            // Wraps the error so callers receive the cleaned message, with the original exception
            // kept as the inner one.
            throw new System.InvalidOperationException(opis, ex);
        }
    }
}
