/*
 * Imports one product record into nexo. Importuj looks up an existing product by the chosen import
 * key (barcode, symbol or Id) with direct SQL on the Sfera connection string. It decides whether
 * to skip, fail, update or create, and has Przygotuj turn the record into a PlanTowaru using
 * dictionaries read through SlownikiSqlNexo. The plan is then handed to TowaryZapisNexo.Zapisz
 * inside a Sfera session. One Uwagi instance is shared by every step and collects minor problems,
 * which end up in the record's WynikUwagi together with any error. The result is never returned:
 * it is written to the record's WynikSukces, WynikPomin and WynikUwagi.
 */
using System.Diagnostics;
using Dapper;
using Microsoft.Data.SqlClient;
using NexoTools.Dane;
using NexoTools.Nexo;
using Serilog;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;

namespace NexoTools.Import;

/// <summary>
/// Import towarów do nexo: wyszukuje istniejący towar po kluczu importu (kod kreskowy, symbol albo Id),
/// buduje plan zapisu na podstawie słowników bazy (stawki VAT, jednostki, kody kreskowe, dostawca i producent
/// po symbolu, kraj, grupa, cechy, flaga, zdjęcie, ceny, pola własne) i zapisuje go przez Sferę.
/// Wartości, których nie da się przypisać, trafiają do <see cref="Uwagi"/>.
/// </summary>
public sealed class TowaryNexo
{
    private SferaNexoService hm;

    private SlownikiNexo hn;

    private IExtendedFieldsService ho;

    private const string S = "ModelDanychContainer";

    /// <summary>
    /// Stores the Sfera service, the dictionary cache passed to every SlownikiSqlNexo call and the
    /// extended-fields service used to resolve custom field definitions.
    /// </summary>
    public TowaryNexo(SferaNexoService sfera, SlownikiNexo slowniki, IExtendedFieldsService polaRozszerzone)
    {
        hm = sfera;
        hn = slowniki;
        ho = polaRozszerzone;
    }

    /// <summary>
    /// Reports the outcome only through rekord. Every exception is caught below, so one bad record
    /// does not stop a batch. Any early return leaves the outcome set before it returns.
    /// </summary>
    public void Importuj(ProcessedRecord rekord, KluczImportu klucz, IstniejacyRekordZachowanie zachowanie, CleanupOptions opcje, bool zakladajNowe)
    {
        PlanTowaru plan = null;
        Uwagi uwagi = new Uwagi();
        Stopwatch stopwatch = Stopwatch.StartNew();
        // A null opcje is replaced with default CleanupOptions, so Zapisz always receives an
        // instance.
        if (opcje == null)
        {
            opcje = new CleanupOptions();
        }
        try
        {
            // The same connection string serves the Dapper lookups here and is passed to Przygotuj
            // for dictionary reads. The connection is disposed when the method exits, on every
            // path.
            string connectionString = hm.ConnectionString;
            using SqlConnection sql = new SqlConnection(connectionString);
            (TowarSql item, string text) tuple = ZnajdzPoKluczu(sql, rekord, klucz);
            TowarSql item = tuple.item;
            string item2 = tuple.text;
            // Set when the product was found by its barcode. Przygotuj then does not set that
            // barcode again, because it already belongs to this product.
            bool flag = klucz == KluczImportu.Ean && item != null;
            // A non-null message means the key was ambiguous, for example one barcode on two
            // products. The record is skipped rather than failed.
            if (item2 != null)
            {
                rekord.WynikPomin = true;
                rekord.WynikUwagi = item2;
                return;
            }
            // Products not found by the key are also checked by symbol, because nexo allows each
            // symbol only once. This is not done for the Symbol key, which has already searched by
            // symbol.
            string text2 = WalidacjaNexo.Tekst(rekord.tw_Symbol);
            if (item == null && !string.IsNullOrEmpty(text2) && klucz != KluczImportu.Symbol)
            {
                TowarSql towarSql = sql.QueryFirstOrDefault<TowarSql>("SELECT Id, IsInRecycleBin AS WKoszu, Symbol FROM ModelDanychContainer.Asortymenty WHERE Symbol = @s", new { s = text2 });
                // A product in the recycle bin with this symbol is reused as the existing one, so
                // it can be restored instead of colliding. A live product with this symbol fails
                // the record when new products may be created. When creation is off, item stays
                // null and the record is skipped further down.
                if (towarSql != null && towarSql.WKoszu)
                {
                    item = towarSql;
                }
                else if (towarSql != null && zakladajNowe)
                {
                    rekord.WynikSukces = false;
                    rekord.WynikUwagi = "Symbol „" + text2 + "” ma już inny towar w nexo (nie znaleziono go po kluczu importu). Zmień symbol albo importuj z kluczem Symbol.";
                    return;
                }
            }
            if (item != null)
            {
                // Skip mode applies only to products that already exist. Without an existing
                // product, the zakladajNowe check decides instead.
                if (zachowanie == IstniejacyRekordZachowanie.Pomin)
                {
                    rekord.WynikPomin = true;
                    rekord.WynikUwagi = "Pominięto (już istnieje)";
                    return;
                }
                // A product in the recycle bin is skipped only when tw_Zablokowany compares equal
                // to false. Any other value lets the update go ahead.
                if (item.WKoszu && rekord.tw_Zablokowany == false)
                {
                    rekord.WynikPomin = true;
                    rekord.WynikUwagi = "Pominięto: towar jest w koszu nexo. Aby go przywrócić i zaktualizować, wpisz w kolumnie Aktywny 1 (albo zostaw ją pustą).";
                    return;
                }
            }
            else if (!zakladajNowe)
            {
                rekord.WynikPomin = true;
                rekord.WynikUwagi = "Pominięto (brak w bazie, nie zakładamy nowych)";
                return;
            }
            // IdIstniejacy stays null for a new product. That null is also what the
            // duplicate-barcode checks in Przygotuj compare against.
            plan = new PlanTowaru
            {
                IdIstniejacy = item?.Id,
                WKoszu = item?.WKoszu ?? false
            };
            // A non-null result is a blocking error, so nothing is written. The notes gathered so
            // far are merged into the message by Uwagi.Polacz.
            string text3 = Przygotuj(plan, rekord, flag, opcje, sql, connectionString, uwagi);
            if (text3 != null)
            {
                rekord.WynikSukces = false;
                rekord.WynikUwagi = uwagi.Polacz(text3);
                return;
            }
            // The plan is captured by the lambda and written within the Sfera session opened by
            // Wykonaj. Zapisz may add further notes to the same uwagi.
            WynikZapisuNexo wynikZapisuNexo = hm.Wykonaj((SesjaNexo s) => TowaryZapisNexo.Zapisz(s, plan, rekord, opcje, uwagi));
            rekord.WynikSukces = wynikZapisuNexo.Ok;
            // On success only the notes are reported. On failure the save error comes first,
            // followed by the notes.
            rekord.WynikUwagi = (wynikZapisuNexo.Ok ? uwagi.Polacz(null) : PolaczBlad(wynikZapisuNexo.Blad, uwagi));
            // The product counts as added or updated depending on whether an existing one was
            // found. The elapsed time covers lookup, preparation and save.
            Log.Information("Towar {Symbol} ({Id}) {Wynik} w {Ms} ms", plan.Symbol ?? rekord.tw_Symbol, wynikZapisuNexo.Id, wynikZapisuNexo.Ok ? ((item == null) ? "dodany" : "zaktualizowany") : "odrzucony", stopwatch.ElapsedMilliseconds);
            if (!wynikZapisuNexo.Ok)
            {
                Log.Warning("Towar {Symbol} nie zapisany: {Blad}", new object[]
                {
                    rekord.tw_Symbol,
                    wynikZapisuNexo.Blad
                });
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Import towaru {Symbol} do nexo", new object[]
            {
                rekord.tw_Symbol
            });
            rekord.WynikSukces = false;
            // Notes collected before the exception are kept after the exception message.
            rekord.WynikUwagi = PolaczBlad("Nie udało się zapisać towaru: " + ex.Message, uwagi);
        }
    }

    public void WyczyscPamiec()
    {
    }

    /// <summary>
    /// Returns the error alone when there are no notes, and an empty string when the error is null
    /// too. Otherwise it returns "error; notes", using the notes' string form.
    /// </summary>
    internal static string PolaczBlad(string blad, Uwagi uwagi)
    {
        if (uwagi.Puste)
        {
            return blad ?? "";
        }
        return $"{blad}; {uwagi}";
    }

    /// <summary>
    /// The second element is a skip message and is set only when the key is ambiguous. An empty key
    /// value, an unknown key kind or a record with no match all give (null, null), so the record is
    /// treated as not found.
    /// </summary>
    private static (TowarSql istniejacy, string pominMedia) ZnajdzPoKluczu(SqlConnection sql, ProcessedRecord r, KluczImportu klucz)
    {
        if (klucz == KluczImportu.Ean)
        {
            // An empty barcode or the clear marker is not searched. Clearing is not a value that
            // can identify a product.
            if (WalidacjaNexo.Puste(r.tw_PodstKodKresk) || WalidacjaNexo.Czysc(r.tw_PodstKodKresk))
            {
                return (istniejacy: null, pominMedia: null);
            }
            string kod = r.tw_PodstKodKresk.Trim();
            List<TowarSql> list = TowaryPoKodzie(sql, kod);
            // TowaryPoKodzie returns at most two rows. Two rows are enough to show that the code
            // is ambiguous, and both symbols are named in the message.
            if (list.Count > 1)
            {
                return (istniejacy: null, pominMedia: $"Pominięto: kod kreskowy {kod} mają w nexo dwa towary ({list[0].Symbol}, {list[1].Symbol}) — nie wiadomo, który zaktualizować.");
            }
            return (istniejacy: list.FirstOrDefault(), pominMedia: null);
        }
        if (klucz == KluczImportu.Symbol)
        {
            if (WalidacjaNexo.Puste(r.tw_Symbol))
            {
                return (istniejacy: null, pominMedia: null);
            }
            return (istniejacy: sql.QueryFirstOrDefault<TowarSql>("SELECT Id, IsInRecycleBin AS WKoszu, Symbol FROM ModelDanychContainer.Asortymenty WHERE Symbol = @s", new
            {
                s = r.tw_Symbol.Trim()
            }), pominMedia: null);
        }
        if (klucz == KluczImportu.Id)
        {
            // Id values of zero or below mean no Id was given, so no query is run.
            if (r.tw_Id <= 0)
            {
                return (istniejacy: null, pominMedia: null);
            }
            return (istniejacy: sql.QueryFirstOrDefault<TowarSql>("SELECT Id, IsInRecycleBin AS WKoszu, Symbol FROM ModelDanychContainer.Asortymenty WHERE Id = @id", new
            {
                id = r.tw_Id
            }), pominMedia: null);
        }
        return (istniejacy: null, pominMedia: null);
    }

    /// <summary>
    /// Barcodes hang off product units of measure, so the query joins code → unit → product.
    /// DISTINCT makes a product listed once even when several of its units carry the same code, and
    /// TOP (2) is enough to tell unique from duplicate.
    /// </summary>
    private static List<TowarSql> TowaryPoKodzie(SqlConnection sql, string kod)
    {
        return sql.Query<TowarSql>("SELECT DISTINCT TOP (2) a.Id, a.IsInRecycleBin AS WKoszu, a.Symbol\r\nFROM ModelDanychContainer.KodyKreskowe kk\r\nJOIN ModelDanychContainer.JednostkiMiarAsortymentow jma ON jma.Id = kk.JednostkaMiaryAsortymentu_Id\r\nJOIN ModelDanychContainer.Asortymenty a ON a.Id = jma.Asortyment_Id\r\nWHERE kk.Kod = @kod", new
        {
            kod = kod
        }).ToList();
    }

    /// <summary>
    /// Tłumaczy rekord i słowniki bazy na plan zapisu. Zwraca komunikat błędu, gdy rekordu nie da się
    /// zaimportować, w przeciwnym razie <c>null</c>; drobniejsze problemy trafiają do uwag.
    /// </summary>
    private string Przygotuj(PlanTowaru p, ProcessedRecord r, bool znalezionyPoEan, CleanupOptions opcje, SqlConnection sql, string cs, Uwagi uw)
    {
        // Each field follows the same pattern: an empty value leaves the field unchanged, and the
        // clear marker requests clearing. Symbol and name cannot be cleared, so the clear marker
        // only adds a note there.
        if (!WalidacjaNexo.Puste(r.tw_Symbol))
        {
            if (WalidacjaNexo.Czysc(r.tw_Symbol))
            {
                uw.Dodaj("symbolu nie można wyczyścić — nexo wymaga symbolu");
            }
            else
            {
                string text = r.tw_Symbol.Trim();
                if (text.Length > 64)
                {
                    return "Symbol „" + text + "” jest za długi: nexo przyjmuje najwyżej 64 znaki.";
                }
                p.Symbol = text;
            }
        }
        if (!WalidacjaNexo.Puste(r.tw_Nazwa))
        {
            if (WalidacjaNexo.Czysc(r.tw_Nazwa))
            {
                uw.Dodaj("nazwy nie można wyczyścić — nexo wymaga nazwy");
            }
            else
            {
                // Line breaks are removed before trimming: \r is dropped and \n becomes a space.
                // For example "Mleko\r\n2%" becomes "Mleko 2%". Przytnij then limits the name to
                // 255 characters and may note the cut.
                p.Nazwa = WalidacjaNexo.Przytnij(r.tw_Nazwa.Replace("\r", "").Replace("\n", " ").Trim(), 255, "Nazwę", uw);
            }
        }
        // A zero percentage means no rate was given, so a 0% rate can only come through
        // SprzedazVatSymbol. That symbol is applied after the percentage and overrides it when
        // both resolve.
        if (r.tw_Vat != decimal.Zero)
        {
            StawkaVatNexo stawkaVatNexo = SlownikiSqlNexo.StawkaPoProcencie(hn, cs, r.tw_Vat);
            if (stawkaVatNexo == null)
            {
                uw.Dodaj($"nie ma w nexo stawki VAT {r.tw_Vat:0.##}% — stawki nie zmieniono");
            }
            else
            {
                p.StawkaSprzedazSymbol = stawkaVatNexo.Symbol;
            }
        }
        if (!WalidacjaNexo.Puste(r.SprzedazVatSymbol) && !WalidacjaNexo.Czysc(r.SprzedazVatSymbol))
        {
            StawkaVatNexo stawkaVatNexo2 = SlownikiSqlNexo.StawkaPoSymbolu(hn, cs, r.SprzedazVatSymbol);
            if (stawkaVatNexo2 == null)
            {
                uw.Dodaj("nie ma w nexo stawki VAT „" + r.SprzedazVatSymbol.Trim() + "” — stawki sprzedaży nie zmieniono");
            }
            else
            {
                p.StawkaSprzedazSymbol = stawkaVatNexo2.Symbol;
            }
        }
        if (!WalidacjaNexo.Puste(r.ZakupVatSymbol) && !WalidacjaNexo.Czysc(r.ZakupVatSymbol))
        {
            StawkaVatNexo stawkaVatNexo3 = SlownikiSqlNexo.StawkaPoSymbolu(hn, cs, r.ZakupVatSymbol);
            if (stawkaVatNexo3 == null)
            {
                uw.Dodaj("nie ma w nexo stawki VAT „" + r.ZakupVatSymbol.Trim() + "” — stawki zakupu nie zmieniono");
            }
            else
            {
                p.StawkaZakupSymbol = stawkaVatNexo3.Symbol;
            }
        }
        // The unit dictionary is loaded once and read by the local function Jm. Units are never
        // cleared, because Jm returns null for the clear marker as well.
        IReadOnlyDictionary<string, string> jm = SlownikiSqlNexo.JednostkiMiar(hn, cs);
        p.JmPodstawowa = Jm(r.tw_JednMiary, "jednostka podstawowa");
        p.JmSprzedazy = Jm(r.tw_SprzedazJm, "jednostka sprzedaży");
        p.JmZakupu = Jm(r.tw_ZakupJm, "jednostka zakupu");
        // When the product was found by this very barcode, the barcode is left as it is. The clear
        // marker still clears it.
        bool flag = znalezionyPoEan && !WalidacjaNexo.Czysc(r.tw_PodstKodKresk);
        if (!WalidacjaNexo.Puste(r.tw_PodstKodKresk) && !flag)
        {
            if (WalidacjaNexo.Czysc(r.tw_PodstKodKresk))
            {
                p.KodPodstawowy = "";
            }
            else
            {
                string text2 = r.tw_PodstKodKresk.Trim();
                if (text2.Length > 128)
                {
                    return "Kod kreskowy „" + text2 + "” jest za długi: nexo przyjmuje najwyżej 128 znaków.";
                }
                // Any other product holding the code blocks the whole record. An existing product
                // holding it itself is excluded by Id, and a new product excludes nothing because
                // its Id is null.
                TowarSql towarSql = (from t in TowaryPoKodzie(sql, text2)
                    where t.Id != p.IdIstniejacy
                    select t).FirstOrDefault();
                if (towarSql != null)
                {
                    return $"Kod kreskowy {text2} ma już towar {towarSql.Symbol} — nexo nie pozwala na dwa towary z tym samym kodem.";
                }
                // A bad check digit is only noted; the code is still saved.
                if (!WalidacjaNexo.EanPoprawny(text2))
                {
                    uw.Dodaj("kod kreskowy " + text2 + " ma błędną cyfrę kontrolną (zapisano go mimo to)");
                }
                p.KodPodstawowy = text2;
            }
        }
        if (!WalidacjaNexo.Puste(r.tw_KodyDodatkowe))
        {
            if (WalidacjaNexo.Czysc(r.tw_KodyDodatkowe))
            {
                p.KodyDodatkoweCzysc = true;
            }
            else
            {
                p.KodyDodatkowe = new List<string>();
                // Additional codes work differently from the main one: a problem code is skipped
                // with a note instead of failing the record. A code equal to KodPodstawowy,
                // ignoring case, is dropped without a note. This works because KodPodstawowy has
                // already been set above.
                foreach (string item in WalidacjaNexo.Lista(r.tw_KodyDodatkowe))
                {
                    if (item.Length > 128)
                    {
                        uw.Dodaj("kod dodatkowy " + item + " za długi (najwyżej 128 znaków) — pominięty");
                        continue;
                    }
                    if (string.Equals(item, p.KodPodstawowy, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    TowarSql towarSql2 = (from t in TowaryPoKodzie(sql, item)
                        where t.Id != p.IdIstniejacy
                        select t).FirstOrDefault();
                    if (towarSql2 != null)
                    {
                        uw.Dodaj($"kod dodatkowy {item} ma już towar {towarSql2.Symbol} — pominięty");
                        continue;
                    }
                    if (!WalidacjaNexo.EanPoprawny(item))
                    {
                        uw.Dodaj("kod dodatkowy " + item + " ma błędną cyfrę kontrolną (zapisano go mimo to)");
                    }
                    p.KodyDodatkowe.Add(item);
                }
            }
        }
        if (!WalidacjaNexo.Puste(r.DostawcaSymbol))
        {
            if (WalidacjaNexo.Czysc(r.DostawcaSymbol))
            {
                p.DostawcaCzysc = true;
            }
            else
            {
                p.DostawcaId = Kontrahent(sql, r.DostawcaSymbol, "dostawcy", uw);
            }
        }
        if (!WalidacjaNexo.Puste(r.tw_DostSymbol))
        {
            // The clear marker becomes an empty string, because null would mean "leave unchanged".
            p.SymbolUDostawcy = (WalidacjaNexo.Czysc(r.tw_DostSymbol) ? "" : WalidacjaNexo.Przytnij(r.tw_DostSymbol.Trim(), 64, "Symbol u dostawcy", uw));
        }
        if (!WalidacjaNexo.Puste(r.ProducentSymbol))
        {
            if (WalidacjaNexo.Czysc(r.ProducentSymbol))
            {
                p.ProducentCzysc = true;
            }
            else
            {
                p.ProducentId = Kontrahent(sql, r.ProducentSymbol, "producenta", uw);
            }
        }
        // A zero minimum stock means nothing is set. Otherwise the plan gets the main warehouse
        // Id, and no warehouse only adds a note.
        if (r.tw_StanMin != decimal.Zero)
        {
            p.MagazynId = SlownikiSqlNexo.MagazynGlowny(hn, cs);
            if (!p.MagazynId.HasValue)
            {
                uw.Dodaj("w nexo nie ma magazynu — stanu minimalnego nie ustawiono");
            }
        }
        if (!WalidacjaNexo.Puste(r.KrajPochodzeniaKod))
        {
            if (WalidacjaNexo.Czysc(r.KrajPochodzeniaKod))
            {
                p.KrajCzysc = true;
            }
            else if (SlownikiSqlNexo.Panstwa(hn, cs).TryGetValue(r.KrajPochodzeniaKod.Trim(), out var value))
            {
                p.KrajId = value;
            }
            else
            {
                uw.Dodaj("nie ma w nexo kraju o kodzie „" + r.KrajPochodzeniaKod.Trim() + "” — kraju pochodzenia nie zmieniono");
            }
        }
        if (!WalidacjaNexo.Puste(r.tw_Grupa))
        {
            if (WalidacjaNexo.Czysc(r.tw_Grupa))
            {
                p.GrupaCzysc = true;
            }
            else
            {
                // Only the last segment of a ">"-separated path is used. For example "Nabiał >
                // Sery " gives "Sery". A trailing ">" leaves an empty name and the group is not
                // changed.
                string[] array = r.tw_Grupa.Split('>');
                string text3 = array[array.Length - 1].Trim();
                if (text3.Length > 50)
                {
                    uw.Dodaj("nazwa grupy „" + text3 + "” jest za długa (najwyżej 50 znaków) — grupy nie zmieniono");
                }
                else if (text3.Length > 0)
                {
                    p.Grupa = text3;
                }
            }
        }
        if (!WalidacjaNexo.Puste(r.tw_Cechy))
        {
            if (WalidacjaNexo.Czysc(r.tw_Cechy))
            {
                p.CechyCzysc = true;
            }
            else
            {
                p.Cechy = new List<string>();
                // The list is split on commas, trimmed, and cleared of empty entries. Names over
                // 50 characters are skipped, and duplicates are removed ignoring case. For example
                // "Nowość, nowość ,Promocja" gives ["Nowość", "Promocja"].
                string[] array2 = r.tw_Cechy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (string text4 in array2)
                {
                    if (text4.Length > 50)
                    {
                        uw.Dodaj("nazwa cechy „" + text4 + "” jest za długa (najwyżej 50 znaków) — pominięta");
                    }
                    else if (!p.Cechy.Contains(text4, StringComparer.OrdinalIgnoreCase))
                    {
                        p.Cechy.Add(text4);
                    }
                }
            }
        }
        if (!WalidacjaNexo.Puste(r.FlagaNazwa))
        {
            if (WalidacjaNexo.Czysc(r.FlagaNazwa))
            {
                p.FlagaCzysc = true;
            }
            else if (SlownikiSqlNexo.Flagi(hn, cs).TryGetValue(r.FlagaNazwa.Trim(), out int value2))
            {
                p.FlagaId = value2;
                // The comment is taken only when the flag resolves. An empty or clearing comment
                // gives null, and longer text is cut to 512 characters.
                p.FlagaKomentarz = ((!WalidacjaNexo.Puste(r.FlagaKomentarz) && !WalidacjaNexo.Czysc(r.FlagaKomentarz)) ? WalidacjaNexo.Przytnij(r.FlagaKomentarz.Trim(), 512, "Komentarz flagi", uw) : null);
            }
            else
            {
                uw.Dodaj("nie ma w nexo flagi „" + r.FlagaNazwa.Trim() + "” — flagi nie zmieniono");
            }
        }
        if (!WalidacjaNexo.Puste(r.tw_ZdjecieGlowne) && !WalidacjaNexo.Czysc(r.tw_ZdjecieGlowne))
        {
            // Surrounding spaces and double quotes are removed from the path. The extension check
            // ignores case, so "FOTO.JPG" is accepted.
            string text5 = r.tw_ZdjecieGlowne.Trim().Trim('"');
            string text6 = Path.GetExtension(text5).TrimStart('.').ToLowerInvariant();
            if (!File.Exists(text5))
            {
                uw.Dodaj("nie znaleziono pliku zdjęcia „" + text5 + "”");
            }
            else if (!(text6 == "jpg" || text6 == "jpeg" || text6 == "png" || text6 == "webp" || text6 == "gif" || text6 == "bmp"))
            {
                uw.Dodaj("zdjęcie „" + Path.GetFileName(text5) + "” ma nieobsługiwany format (jpg, png, webp, gif, bmp)");
            }
            else
            {
                p.ZdjecieSciezka = text5;
            }
        }
        // Price levels are matched by position: level n uses source[n - 1]. Obowiazuje is the Id
        // of the approved price list in force today; null skips the level with a note. For
        // example, when nexo has 4 levels and the record gives level 6, the price is skipped.
        IReadOnlyList<(int Id, string Nazwa, int? Obowiazuje)> source = SlownikiSqlNexo.CennikiPoziomow(hn, cs);
        for (int num = 1; num <= 10; num++)
        {
            var (value3, value4) = Cena(r, num);
            // A level is skipped only when both prices are zero. A single zero becomes null in
            // CenaPoziomu, so level 3 with netto 10 and brutto 0 becomes (3, list Id, 10, null).
            if (value3 == decimal.Zero && value4 == decimal.Zero)
            {
                continue;
            }
            if (num > source.Count)
            {
                uw.Dodaj($"cena poziomu {num} pominięta: nexo ma tylko {source.Count} poziomy cen");
                continue;
            }
            (int Id, string Nazwa, int? Obowiazuje) tuple = source[num - 1];
            int? item = tuple.Obowiazuje;
            int value5;
            if (!item.HasValue)
            {
                uw.Dodaj($"cena poziomu {num} ({tuple.Nazwa}) pominięta: brak zatwierdzonego cennika obowiązującego dziś");
                continue;
            }
            value5 = item.GetValueOrDefault();
            p.Ceny.Add(new CenaPoziomu(num, value5, (value3 == decimal.Zero) ? null : value3, (value4 == decimal.Zero) ? null : value4));
        }
        // Custom values are keyed by the field's numeric Id. Empty values are skipped without a
        // note, and Ids with no known definition are noted and skipped.
        foreach (KeyValuePair<int, string> polaRozszerzoneById in r.PolaRozszerzoneById)
        {
            polaRozszerzoneById.Deconstruct(out int key, out string value6);
            int idPwp = key;
            string text7 = value6;
            if (WalidacjaNexo.Puste(text7))
            {
                continue;
            }
            ExtendedFieldDef extendedFieldDef = ho.ZnajdzPoPwpId(idPwp);
            if (extendedFieldDef == null)
            {
                uw.Dodaj($"nieznane pole własne (nr {idPwp}) — pominięte");
            }
            else
            {
                p.PolaRozszerzone.Add((extendedFieldDef, text7));
            }
        }
        return null;
        // Maps a unit name to the dictionary value through the captured jm. Empty, clear marker or
        // an unknown unit all give null, so the unit stays unchanged; only the unknown unit adds a
        // note.
        string Jm(string wartosc, string opis)
        {
            if (WalidacjaNexo.Puste(wartosc) || WalidacjaNexo.Czysc(wartosc))
            {
                return null;
            }
            if (jm.TryGetValue(wartosc.Trim(), out string value7))
            {
                return value7;
            }
            uw.Dodaj($"nie ma w nexo jednostki „{wartosc.Trim()}” — {opis} bez zmian");
            return null;
        }
    }

    /// <summary>
    /// PodmiotPoSymbolu returns null for no match and -1 for several matches. Both give null here,
    /// with a note naming the role. For example, a symbol shared by two suppliers leaves DostawcaId
    /// null, so the supplier is not changed.
    /// </summary>
    private static int? Kontrahent(SqlConnection sql, string symbol, string rola, Uwagi uw)
    {
        int? num = SlownikiSqlNexo.PodmiotPoSymbolu(sql, symbol);
        if (!num.HasValue)
        {
            uw.Dodaj($"nie znaleziono kontrahenta o symbolu „{symbol.Trim()}” ({rola} nie zmieniono)");
        }
        else if (num == -1)
        {
            uw.Dodaj($"symbol „{symbol.Trim()}” ma kilku kontrahentów ({rola} nie zmieniono)");
            return null;
        }
        return num;
    }

    /// <summary>Ceny netto i brutto poziomu 1–10 z rekordu; zero to brak ceny.</summary>
    private static (decimal netto, decimal brutto) Cena(ProcessedRecord r, int n)
    {
        // Any n outside 1–10 gives two zeros, which Przygotuj treats as no price.
        return n switch
        {
            1 => (netto: r.tc_CenaNetto1, brutto: r.tc_CenaBrutto1),
            2 => (netto: r.tc_CenaNetto2, brutto: r.tc_CenaBrutto2),
            3 => (netto: r.tc_CenaNetto3, brutto: r.tc_CenaBrutto3),
            4 => (netto: r.tc_CenaNetto4, brutto: r.tc_CenaBrutto4),
            5 => (netto: r.tc_CenaNetto5, brutto: r.tc_CenaBrutto5),
            6 => (netto: r.tc_CenaNetto6, brutto: r.tc_CenaBrutto6),
            7 => (netto: r.tc_CenaNetto7, brutto: r.tc_CenaBrutto7),
            8 => (netto: r.tc_CenaNetto8, brutto: r.tc_CenaBrutto8),
            9 => (netto: r.tc_CenaNetto9, brutto: r.tc_CenaBrutto9),
            10 => (netto: r.tc_CenaNetto10, brutto: r.tc_CenaBrutto10),
            _ => (netto: decimal.Zero, brutto: decimal.Zero),
        };
    }

    /// <summary>
    /// Row shape for Dapper: the queries alias IsInRecycleBin as WKoszu so the column maps onto
    /// that property.
    /// </summary>
    private sealed class TowarSql
    {
        public int Id { get; set; }

        public bool WKoszu { get; set; }

        public string Symbol { get; set; } = "";
    }
}
