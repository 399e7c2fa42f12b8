/*
 * Imports one contractor row into nexo. It looks up an existing contractor by the chosen key,
 * decides whether to skip, update or create, and turns the row into a PlanKontrahenta with
 * normalized text and dictionary ids. The plan then goes to KontrahenciZapisNexo.Zapisz inside
 * _sfera.Wykonaj. Lookups run as plain SQL over the service's connection string. Outcomes are
 * written to WynikPomin, WynikSukces and WynikUwagi on the record instead of being thrown, and
 * warnings are gathered in one Uwagi instance.
 */
using System.Diagnostics;
using Dapper;
using Microsoft.Data.SqlClient;
using NexoTools.Dane;
using NexoTools.Nexo;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;

namespace NexoTools.Import;

/// Dodawanie i aktualizacja kontrahentów (tabela Podmioty) przez .NET SDK nexo. Uzupełnia puste pola
/// istniejącego rekordu; każde wypełnione pole nadpisuje.
public sealed class KontrahenciNexo
{
    private const string S = "ModelDanychContainer";

    private readonly SferaNexoService _sfera;
    private readonly SlownikiNexo _slowniki;
    private readonly IExtendedFieldsService _polaRozszerzone;

    public KontrahenciNexo(SferaNexoService sfera, SlownikiNexo slowniki, IExtendedFieldsService polaRozszerzone)
    {
        _sfera = sfera;
        _slowniki = slowniki;
        _polaRozszerzone = polaRozszerzone;
    }

    public void Importuj(ProcessedRecord rekord, KluczImportu klucz, IstniejacyRekordZachowanie zachowanie,
        CleanupOptions opcje, bool zakladajNowe)
    {
        var uwagi = new Uwagi();
        var stoper = Stopwatch.StartNew();
        // Null options become all-false options, so the save step always receives an instance.
        opcje ??= new CleanupOptions(false, false, false, false, false, false, false, false);
        try
        {
            var cs = _sfera.ConnectionString;
            // The connection serves only the lookups during preparation; Dapper opens a closed
            // connection around each query.
            using var sql = new SqlConnection(cs);

            // A lookup error, such as two contractors sharing a NIP, marks the row skipped rather
            // than failed.
            var (istniejacy, blad) = ZnajdzPoKluczu(sql, rekord, klucz);
            if (blad != null) { rekord.WynikPomin = true; rekord.WynikUwagi = blad; return; }
            // Skip rules are applied in order: an existing contractor with the Pomin behaviour,
            // then a missing one when creating new contractors is switched off.
            if (istniejacy.HasValue && zachowanie == IstniejacyRekordZachowanie.Pomin)
            { rekord.WynikPomin = true; rekord.WynikUwagi = "Pominięto (już istnieje)"; return; }
            if (!istniejacy.HasValue && !zakladajNowe)
            { rekord.WynikPomin = true; rekord.WynikUwagi = "Pominięto (brak w bazie, nie zakładamy nowych)"; return; }

            var plan = new PlanKontrahenta { IdIstniejacy = istniejacy };
            // A preparation error fails the row and nothing is written; notes collected so far are
            // joined to the error text.
            var blad2 = Przygotuj(plan, rekord, klucz, sql, cs, uwagi);
            if (blad2 != null)
            {
                rekord.WynikSukces = false;
                rekord.WynikUwagi = TowaryNexo.PolaczBlad(blad2, uwagi);
                return;
            }

            // The same Uwagi goes into the save, so notes added there reach the result; on success
            // they form the whole result text.
            var wynik = _sfera.Wykonaj(s => KontrahenciZapisNexo.Zapisz(s, plan, rekord, opcje, uwagi));
            rekord.WynikSukces = wynik.Ok;
            rekord.WynikUwagi = wynik.Ok ? uwagi.Polacz(null) : TowaryNexo.PolaczBlad(wynik.Blad, uwagi);
            Serilog.Log.Information("Kontrahent {Symbol} ({Id}) {Wynik} w {Ms} ms",
                rekord.adr_Symbol ?? rekord.adr_Nazwa, wynik.Id,
                wynik.Ok ? (istniejacy.HasValue ? "zaktualizowany" : "dodany") : "odrzucony", stoper.ElapsedMilliseconds);
            if (!wynik.Ok)
                Serilog.Log.Warning("Kontrahent {Symbol} nie zapisany: {Blad}",
                    rekord.adr_Symbol ?? rekord.adr_Nazwa, wynik.Blad);
        }
        catch (Exception ex)
        {
            // Any exception, including one from the SQL lookups, fails only this row, keeping the
            // message and earlier notes.
            Serilog.Log.Error(ex, "Import kontrahenta {Symbol} do nexo", rekord.adr_Symbol ?? rekord.adr_Nazwa);
            rekord.WynikSukces = false;
            rekord.WynikUwagi = TowaryNexo.PolaczBlad("Nie udało się zapisać kontrahenta: " + ex.Message, uwagi);
        }
    }

    /// <summary>
    /// Nothing to clear here; dictionaries come from the shared SlownikiNexo, which ImporterNexo
    /// clears.
    /// </summary>
    public void WyczyscPamiec() { /* SlownikiNexo.Wyczysc czyści współdzielona instancja */ }

    /// Kontrahent z zapytania — id i symbol.
    private sealed class PodmiotSql
    {
        public int Id { get; set; }
        public string? Symbol { get; set; }
    }

    /// <summary>
    /// Returns (id, null) for a match. Returns (null, null) when nothing matches or the key field
    /// is empty or unusable, and the record then counts as new. With the Id key the symbol column
    /// carries the numeric Id, and zero, negative or non-numeric values never match.
    /// </summary>
    private static (int? id, string? blad) ZnajdzPoKluczu(SqlConnection sql, ProcessedRecord r, KluczImportu klucz)
    {
        // The Symbol key matches Sygnatura_PelnaSygnatura exactly after trimming. The Ean key is
        // answered by NIP for contractors. The Id key parses the number from adr_Symbol, so " 42 "
        // looks up Id 42, while "0" or "abc" falls through to a new record.
        switch (klucz)
        {
            case KluczImportu.Symbol:
                if (!WalidacjaNexo.Puste(r.adr_Symbol))
                {
                    var id = sql.QueryFirstOrDefault<int?>(
                        "SELECT TOP 1 Id FROM ModelDanychContainer.Podmioty WHERE Sygnatura_PelnaSygnatura = @s",
                        new { s = r.adr_Symbol!.Trim() });
                    return (id, null);
                }
                break;
            case KluczImportu.Ean:
                // A NIP that is a clear request is not looked up, so the row counts as new.
                if (!WalidacjaNexo.Puste(r.adr_Nip) && !WalidacjaNexo.Czysc(r.adr_Nip))
                {
                    var nip = WalidacjaNexo.NormalizujNip(r.adr_Nip);
                    // PodmiotyPoNip returns at most two rows ordered by Id, matching the stored
                    // NIP as is or with dashes and spaces removed; a missing signature is reported
                    // by short name.
                    var kandydaci = PodmiotyPoNip(sql, nip);
                    // Dwóch z tym samym NIP-em: nie wiadomo którego zaktualizować — pomiń, a nie dopisuj trzeciego.
                    if (kandydaci.Count > 1)
                        return (null, $"Pominięto: NIP {nip} mają w nexo dwaj kontrahenci " +
                            $"({kandydaci[0].Symbol}, {kandydaci[1].Symbol}) — nie wiadomo, którego zaktualizować.");
                    return (kandydaci.FirstOrDefault()?.Id, null);
                }
                break;
            case KluczImportu.Id:
                if (int.TryParse(r.adr_Symbol?.Trim(), out var nrw) && nrw > 0)
                    return (sql.QueryFirstOrDefault<int?>(
                        "SELECT Id FROM ModelDanychContainer.Podmioty WHERE Id = @id", new { id = nrw }), null);
                break;
        }
        return (null, null);
    }

    /// Najwyżej dwaj kontrahenci o danym NIP-ie — NIP w nexo bywa z myślnikami i spacjami.
    private static List<PodmiotSql> PodmiotyPoNip(SqlConnection sql, string nip)
        => sql.Query<PodmiotSql>(@"SELECT TOP (2) Id, ISNULL(NULLIF(Sygnatura_PelnaSygnatura, ''), NazwaSkrocona) AS Symbol
FROM ModelDanychContainer.Podmioty
WHERE NIP = @nip OR REPLACE(REPLACE(NIP, '-', ''), ' ', '') = @nip
ORDER BY Id", new { nip }).ToList();

    /// Wszystko do planu: pola z normalizacją i słowniki z nazwy.
    private string? Przygotuj(PlanKontrahenta p, ProcessedRecord r, KluczImportu klucz, SqlConnection sql, string cs, Uwagi uw)
    {
        // Symbol. Z kluczem „nr własny" to numer już podany, a nie żądanie zmiany.
        if (!WalidacjaNexo.Puste(r.adr_Symbol) && klucz != KluczImportu.Id)
        {
            // A clear request for the symbol only adds a note, and the existing symbol stays.
            if (WalidacjaNexo.Czysc(r.adr_Symbol)) uw.Dodaj("symbolu nie można wyczyścić");
            else
            {
                var s = r.adr_Symbol!.Trim();
                if (s.Length > 64) return $"Symbol „{s}” jest za długi: nexo przyjmuje najwyżej 64 znaki.";
                // A row found by this very symbol already owns it, so the uniqueness query is
                // skipped; otherwise any other contractor holding it is an error. For a new record
                // @id is null, and Id is compared against 0.
                if (!p.IdIstniejacy.HasValue || klucz != KluczImportu.Symbol)
                {
                    var zajety = sql.QueryFirstOrDefault<int?>(
                        "SELECT TOP 1 Id FROM ModelDanychContainer.Podmioty WHERE Sygnatura_PelnaSygnatura = @s AND Id <> ISNULL(@id, 0)",
                        new { s, id = p.IdIstniejacy });
                    if (zajety.HasValue) return $"Symbol „{s}” ma już inny kontrahent w nexo.";
                }
                p.Symbol = s;
            }
        }

        // An empty result from Tekst means a clear request. Names can't be cleared, so the value
        // is dropped with a note and the field stays untouched.
        var nazwa = WalidacjaNexo.Tekst(r.adr_Nazwa);
        var nazwaPelna = WalidacjaNexo.Tekst(r.adr_NazwaPelna);
        if (nazwa == "") { uw.Dodaj("nazwy nie można wyczyścić — nexo wymaga nazwy"); nazwa = null; }
        if (nazwaPelna == "") { uw.Dodaj("nazwy pełnej nie można wyczyścić"); nazwaPelna = null; }

        if (nazwa != null)
            p.NazwaSkrocona = WalidacjaNexo.Przytnij(nazwa, 128, "Nazwę", uw);
        // The full name falls back to the short name when only that was given; Przytnij gets
        // limits of 128 and 512.
        if (nazwaPelna != null || nazwa != null)
            p.NazwaPelna = WalidacjaNexo.Przytnij(nazwaPelna ?? nazwa!, 512, "Nazwę pełną", uw);

        // Nowy kontrahent bez nazwy skróconej — bierze ją z nazwy pełnej.
        if (p.NazwaSkrocona == null && !p.IdIstniejacy.HasValue && nazwaPelna != null)
            p.NazwaSkrocona = nazwaPelna.Length > 128 ? nazwaPelna[..128] : nazwaPelna;

        // Czy to osoba: imię i nazwisko bez nazwy pełnej. Przy istniejącym zostaje, co było.
        if (!p.IdIstniejacy.HasValue)
            p.Osoba = (!WalidacjaNexo.Puste(r.adr_Imie) || !WalidacjaNexo.Puste(r.adr_Nazwisko))
                && WalidacjaNexo.Puste(r.adr_NazwaPelna);

        // Only a new record must have a name: either the person flag, set when a first or last
        // name comes without a full name, or a short name. An existing contractor keeps its own.
        if (!p.IdIstniejacy.HasValue && !p.Osoba && p.NazwaSkrocona == null)
            return "Brak nazwy kontrahenta — nexo wymaga nazwy (albo imienia i nazwiska dla osoby).";

        // NIP: cyfry do pola, formatowany do NipSformatowany, suma kontrolna ostrzeżeniem.
        if (!WalidacjaNexo.Puste(r.adr_Nip))
        {
            if (WalidacjaNexo.Czysc(r.adr_Nip)) { p.Nip = ""; p.NipSformatowany = ""; }
            else
            {
                var nip = WalidacjaNexo.NormalizujNip(r.adr_Nip);
                // The 16-character limit applies to the normalized value, not to the raw input.
                if (nip.Length > 16)
                    return $"NIP „{r.adr_Nip!.Trim()}” jest za długi: nexo przyjmuje najwyżej 16 znaków.";
                if (nip.All(char.IsAsciiDigit))
                {
                    // A bad checksum only warns; the NIP is still saved.
                    if (!WalidacjaNexo.NipPoprawny(nip)) uw.Dodaj($"NIP {nip} ma błędną sumę kontrolną (zapisano go mimo to)");
                    // Ten digits are grouped 3-3-2-2, so 1234567890 becomes 123-456-78-90; other
                    // lengths and non-digit values are stored unchanged.
                    p.NipSformatowany = nip.Length == 10
                        ? $"{nip[..3]}-{nip.Substring(3, 3)}-{nip.Substring(6, 2)}-{nip[8..]}"
                        : nip;
                }
                else p.NipSformatowany = nip;
                // Inny kontrahent z tym samym NIP-em — tylko ostrzeżenie.
                var ma = PodmiotyPoNip(sql, nip).FirstOrDefault(x => x.Id != p.IdIstniejacy);
                // The row's own Id is excluded, so only another contractor with this NIP produces
                // a warning, and the save continues.
                if (ma != null) uw.Dodaj($"NIP {nip} ma już kontrahent {ma.Symbol} (zapisano mimo to)");
                p.Nip = nip;
            }
        }

        // Województwo — po nazwie ze słownika.
        if (!WalidacjaNexo.Puste(r.adr_Wojewodztwo))
        {
            // Each dictionary field has three outcomes: a clear flag, a resolved id, or a note
            // with the value left unchanged.
            if (WalidacjaNexo.Czysc(r.adr_Wojewodztwo)) p.WojewodztwoCzysc = true;
            else if (SlownikiSqlNexo.Wojewodztwo(_slowniki, cs, r.adr_Wojewodztwo) is int woj)
                p.WojewodztwoId = woj;
            else uw.Dodaj($"nie ma w nexo województwa „{r.adr_Wojewodztwo!.Trim()}” — województwa nie zmieniono");
        }

        // Parametry płatności.
        if (!WalidacjaNexo.Puste(r.adr_formaplatnosci))
        {
            if (WalidacjaNexo.Czysc(r.adr_formaplatnosci)) p.FormaPlatnosciCzysc = true;
            else if (SlownikiSqlNexo.FormyPlatnosci(_slowniki, cs).TryGetValue(r.adr_formaplatnosci!.Trim(), out var fp))
                p.FormaPlatnosciId = fp;
            else uw.Dodaj($"nie ma w nexo formy płatności „{r.adr_formaplatnosci!.Trim()}” — formy płatności nie zmieniono");
        }
        if (!WalidacjaNexo.Puste(r.adr_terminplatnosci))
        {
            // The term must be a whole number of days from 0 to 9999: "14" becomes 14, while
            // "14.5" or "-1" only adds a note.
            if (WalidacjaNexo.Czysc(r.adr_terminplatnosci)) p.TerminPlatnosciCzysc = true;
            else if (WalidacjaNexo.SprobujLiczbe(r.adr_terminplatnosci, out decimal dni)
                && dni >= 0m && dni <= 9999m && dni == decimal.Truncate(dni))
                p.TerminPlatnosci = (int)dni;
            else uw.Dodaj($"termin płatności „{r.adr_terminplatnosci!.Trim()}” to nie liczba dni — pominięty");
        }
        // Unlike the dictionary fields, a clear request here is an empty string in the plan, and
        // other values go through Przytnij with a 50-character limit.
        if (!WalidacjaNexo.Puste(r.adr_rachunek_numer))
            p.RachunekNumer = WalidacjaNexo.Czysc(r.adr_rachunek_numer) ? "" : WalidacjaNexo.Przytnij(r.adr_rachunek_numer!.Trim(), 50, "Numer rachunku", uw);
        if (!WalidacjaNexo.Puste(r.adr_rachunek_nazwa))
            p.RachunekOpis = WalidacjaNexo.Czysc(r.adr_rachunek_nazwa) ? "" : WalidacjaNexo.Przytnij(r.adr_rachunek_nazwa!.Trim(), 255, "Opis rachunku", uw);

        // Grupa z pliku — po nazwie. Pusta grupa to też realna wartość (brak grupy).
        if (!WalidacjaNexo.Puste(r.knt_GrupaNazwa))
        {
            if (WalidacjaNexo.Czysc(r.knt_GrupaNazwa)) p.GrupaCzysc = true;
            else
            {
                var gr = r.knt_GrupaNazwa!.Trim();
                // An over-long group name is checked here, not passed to Przytnij, and the group
                // stays unchanged with a note.
                if (gr.Length > 64) uw.Dodaj($"nazwa grupy „{gr}” jest za długa (najwyżej 64 znaki) — grupy nie zmieniono");
                else p.Grupa = gr;
            }
        }

        // Flaga — po nazwie ze słownika, z opcjonalnym komentarzem.
        if (!WalidacjaNexo.Puste(r.knt_FlagaNazwa))
        {
            if (WalidacjaNexo.Czysc(r.knt_FlagaNazwa))
            {
                p.FlagaCzysc = true;
            }
            else if (SlownikiSqlNexo.Flagi(_slowniki, cs).TryGetValue(r.knt_FlagaNazwa!.Trim(), out var fl))
            {
                p.FlagaId = fl;
                // The comment is set only together with a resolved flag; an empty or clear-request
                // comment leaves it null.
                p.FlagaKomentarz = WalidacjaNexo.Puste(r.knt_FlagaKomentarz) || WalidacjaNexo.Czysc(r.knt_FlagaKomentarz)
                    ? null : WalidacjaNexo.Przytnij(r.knt_FlagaKomentarz!.Trim(), 512, "Komentarz flagi", uw);
            }
            else uw.Dodaj($"nie ma w nexo flagi „{r.knt_FlagaNazwa!.Trim()}” — flagi nie zmieniono");
        }

        // Pola własne — definicję pola (identyfikator i typ) zna serwis pól rozszerzonych; nieznane się pomija.
        foreach (var (pwpId, wartosc) in r.PolaRozszerzoneById)
        {
            if (WalidacjaNexo.Puste(wartosc)) continue;

            // Definitions are looked up by the field id from the row; an unknown id only adds a
            // note.
            var def = _polaRozszerzone.ZnajdzPoPwpIdKontrahenta(pwpId);
            if (def is null) { uw.Dodaj($"nieznane pole własne (nr {pwpId}) — pominięte"); continue; }
            p.PolaRozszerzone.Add((def, wartosc));
        }

        return null;
    }
}
