/*
 * Supplies the field catalog for imports on the Nexo platform. A fixed, case-insensitive map from
 * column literals to Polish labels serves both as display names and as a whitelist. When the type
 * is initialized, that whitelist filters each import type's visible-field list into a static set.
 * At run time UstawNazwy swaps in names read from the database: WszystkiePola uses them to relabel
 * fields, preferring a database description over the fixed label, and Widoczne uses their
 * available price levels to hide price fields for levels the database does not report. Until
 * UstawNazwy is called, or when it is given null, the NazwyZBazy.Brak default applies.
 */
namespace NexoTools;

using System;
using System.Collections.Generic;
using System.Linq;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Definitions;
using SubiektGTTools.Domain.Models;
using SubiektGTTools.Platforma;

/// <summary>
/// Katalog pól i widoczności na platformie Nexo: etykiety z <b>whitelisty</b> + opisy
/// z bazy (gdy dostępne). Widoczność pól zależy od typu importu
/// i dostępnych poziomów cen.
/// </summary>
public sealed class KatalogPolNexo : IKatalogPol
{
    /// <summary>Polska etykieta dla LITERAŁU kolumny.</summary>
    public static readonly IReadOnlyDictionary<string, string> Etykiety =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Towar
            ["tw_Id"] = "Id towaru",
            ["tw_Symbol"] = "Symbol",
            ["tw_Nazwa"] = "Nazwa",
            ["tw_Opis"] = "Opis",
            ["tw_Uwagi"] = "Uwagi",
            ["tw_Rodzaj"] = "Rodzaj (towar, usługa, komplet, opakowanie)",
            ["tw_Grupa"] = "Grupa",
            ["tw_Cechy"] = "Cechy (po przecinku)",
            ["tw_WWW"] = "Strona WWW",
            ["tw_Charakterystyka"] = "Pełna charakterystyka (opis do sklepu)",
            ["tw_ZdjecieGlowne"] = "Zdjęcie główne (ścieżka pliku)",
            ["tw_JednMiary"] = "Jednostka podstawowa",
            ["tw_SprzedazJm"] = "Jednostka sprzedaży",
            ["tw_SprzedazJmPrzelicznik"] = "Przelicznik jednostki sprzedaży",
            ["tw_ZakupJm"] = "Jednostka zakupu",
            ["tw_ZakupJmPrzelicznik"] = "Przelicznik jednostki zakupu",
            ["tw_PodstKodKresk"] = "Kod kreskowy (EAN)",
            ["tw_KodyDodatkowe"] = "Dodatkowe kody kreskowe (po przecinku)",
            ["tw_UrzNazwa"] = "Nazwa dla urządzeń fiskalnych",
            ["tw_PLU"] = "Kod PLU",
            ["tw_DostSymbol"] = "Symbol u dostawcy",
            ["DostawcaSymbol"] = "Dostawca (symbol kontrahenta)",
            ["ProducentSymbol"] = "Producent (symbol kontrahenta)",
            ["tw_StanMin"] = "Stan minimalny (magazyn główny)",
            ["tw_CzasDostawy"] = "Czas realizacji dostawy (dni)",
            ["tw_Vat"] = "Stawka VAT sprzedaży (liczba, np. 23)",
            ["SprzedazVatSymbol"] = "Stawka VAT sprzedaży (symbol: 23, 8, 5, 0, zw…)",
            ["ZakupVatSymbol"] = "Stawka VAT zakupu (symbol)",
            ["tw_MechanizmPodzielonejPlatnosci"] = "Podzielona płatność (MPP)",
            ["tw_OdwrotneObciazenie"] = "Odwrotne obciążenie",
            ["tw_ObrotMarza"] = "Procedura VAT marża",
            ["tc_CenaNetto0"] = "Cena ewidencyjna (netto)",
            ["tc_CenaNetto1"] = "Cena netto – poziom cen 1",
            ["tc_CenaBrutto1"] = "Cena brutto – poziom cen 1",
            ["tc_CenaNetto2"] = "Cena netto – poziom cen 2",
            ["tc_CenaBrutto2"] = "Cena brutto – poziom cen 2",
            ["tc_CenaNetto3"] = "Cena netto – poziom cen 3",
            ["tc_CenaBrutto3"] = "Cena brutto – poziom cen 3",
            ["tc_CenaNetto4"] = "Cena netto – poziom cen 4",
            ["tc_CenaBrutto4"] = "Cena brutto – poziom cen 4",
            ["tc_CenaNetto5"] = "Cena netto – poziom cen 5",
            ["tc_CenaBrutto5"] = "Cena brutto – poziom cen 5",
            ["tc_CenaNetto6"] = "Cena netto – poziom cen 6",
            ["tc_CenaBrutto6"] = "Cena brutto – poziom cen 6",
            ["tc_CenaNetto7"] = "Cena netto – poziom cen 7",
            ["tc_CenaBrutto7"] = "Cena brutto – poziom cen 7",
            ["tc_CenaNetto8"] = "Cena netto – poziom cen 8",
            ["tc_CenaBrutto8"] = "Cena brutto – poziom cen 8",
            ["tc_CenaNetto9"] = "Cena netto – poziom cen 9",
            ["tc_CenaBrutto9"] = "Cena brutto – poziom cen 9",
            ["tc_CenaNetto10"] = "Cena netto – poziom cen 10",
            ["tc_CenaBrutto10"] = "Cena brutto – poziom cen 10",
            ["tw_Pole1"] = "Pole własne 1",
            ["tw_Pole2"] = "Pole własne 2",
            ["tw_Pole3"] = "Pole własne 3",
            ["tw_Pole4"] = "Pole własne 4",
            ["tw_Pole5"] = "Pole własne 5",
            ["tw_Pole6"] = "Pole własne 6",
            ["tw_Pole7"] = "Pole własne 7",
            ["tw_Pole8"] = "Pole własne 8",
            ["tw_Zablokowany"] = "Aktywny (1 = tak, 0 = do kosza)",
            ["tw_CenaOtwarta"] = "Cena otwarta",
            ["tw_SerwisAukcyjny"] = "Do serwisu aukcyjnego",
            ["tw_SklepInternet"] = "Do sklepu internetowego",
            ["tw_SprzedazMobilna"] = "Do sprzedaży mobilnej",
            ["tw_KontrolaTW"] = "Kontrola terminu ważności",
            ["tw_DniWaznosc"] = "Termin ważności (dni)",
            ["tw_WagaEtykiet"] = "Przeznaczony do ważenia",
            ["tw_Masa"] = "Masa brutto",
            ["tw_MasaNetto"] = "Masa netto",
            ["tw_Objetosc"] = "Objętość",
            ["tw_PKWiU"] = "PKWiU",
            ["tw_KodTowaru"] = "Kod CN (Intrastat)",
            ["KrajPochodzeniaKod"] = "Kraj pochodzenia (kod, np. PL)",
            ["FlagaNazwa"] = "Flaga (nazwa)",
            ["FlagaKomentarz"] = "Flaga – komentarz",

            // ── Kartoteka klienta ──
            ["adr_Symbol"] = "Symbol",
            ["adr_Nazwa"] = "Nazwa skrócona",
            ["adr_NazwaPelna"] = "Nazwa pełna",
            ["adr_Imie"] = "Imię (osoba)",
            ["adr_Nazwisko"] = "Nazwisko (osoba)",
            ["adr_PESEL"] = "PESEL (osoba)",
            ["adr_Nip"] = "NIP",
            ["adr_Regon"] = "REGON",
            ["knt_CzynnyPodatnikVAT"] = "Czynny płatnik VAT",
            ["knt_MetodaKasowa"] = "Metoda kasowa",
            ["adr_Telefon"] = "Telefon",
            ["adr_Email"] = "E-mail",
            ["knt_WWW"] = "Strona WWW",
            ["knt_GaduGadu"] = "Gadu-Gadu",
            ["knt_Skype"] = "Skype",
            ["adr_Ulica"] = "Ulica",
            ["adr_NrDomu"] = "Nr domu",
            ["adr_NrLokalu"] = "Nr lokalu",
            ["adr_KodPocztowy"] = "Kod pocztowy",
            ["adr_Miejscowosc"] = "Miejscowość",
            ["adr_Wojewodztwo"] = "Województwo",
            ["knt_AdrDostNazwa"] = "Adres dostawy: nazwa",
            ["knt_AdrDostUlica"] = "Adres dostawy: ulica",
            ["knt_AdrDostNrDomu"] = "Adres dostawy: nr domu",
            ["knt_AdrDostNrLokalu"] = "Adres dostawy: nr lokalu",
            ["knt_AdrDostKodPocztowy"] = "Adres dostawy: kod pocztowy",
            ["knt_AdrDostMiejscowosc"] = "Adres dostawy: miejscowość",
            ["adr_formaplatnosci"] = "Forma płatności",
            ["adr_terminplatnosci"] = "Termin płatności (dni)",
            ["adr_rachunek_numer"] = "Numer rachunku bankowego",
            ["adr_rachunek_nazwa"] = "Rachunek bankowy – opis",
            ["knt_Uwagi"] = "Uwagi",
            ["knt_Aktywny"] = "Aktywny (1 = tak, 0 = nie)",
            ["knt_GrupaNazwa"] = "Grupa",
            ["knt_Pole1"] = "Pole własne 1",
            ["knt_Pole2"] = "Pole własne 2",
            ["knt_Pole3"] = "Pole własne 3",
            ["knt_Pole4"] = "Pole własne 4",
            ["knt_Pole5"] = "Pole własne 5",
            ["knt_Pole6"] = "Pole własne 6",
            ["knt_Pole7"] = "Pole własne 7",
            ["knt_Pole8"] = "Pole własne 8",
            ["knt_CrmZgodaOsobowe"] = "Zgoda: przetwarzanie danych osobowych",
            ["knt_CrmZgodaMarketing"] = "Zgoda: marketing",
            ["knt_CrmZgodaEmail"] = "Zgoda: komunikacja elektroniczna",
            ["knt_FlagaNazwa"] = "Flaga (nazwa)",
            ["knt_FlagaKomentarz"] = "Flaga – komentarz",

            // ── Dokument HAN ──
            ["ob_Ilosc"] = "Ilość",
            ["ob_CenaNetto"] = "Cena netto przed rabatem",
            ["ob_CenaBrutto"] = "Cena brutto przed rabatem",
            ["ob_WartoscNetto"] = "Wartość netto przed rabatem",
            ["ob_WartoscBrutto"] = "Wartość brutto przed rabatem",
            ["ob_CenaNettoPoRabacie"] = "Cena netto po rabacie",
            ["ob_CenaBruttoPoRabacie"] = "Cena brutto po rabacie",
            ["ob_WartoscNettoPoRabacie"] = "Wartość netto po rabacie",
            ["ob_WartoscBruttoPoRabacie"] = "Wartość brutto po rabacie",
            ["ob_Rabat"] = "Rabat %",
            ["ob_Opis"] = "Opis pozycji",
            ["ob_StawkaVat"] = "Stawka VAT",

            // ── Skład kompletacji ──
            ["sk_SymbolKomplet"] = "Symbol kompletu",
            ["sk_SymbolSkladnik"] = "Symbol składnika",
            ["sk_Ilosc"] = "Ilość"
        };

    /// <summary>Statyczna widoczność pól według typu importu (tylko pola z whitelisty).</summary>
    private static readonly Dictionary<TypImportu, HashSet<string>> WidocznePoTypie = Zbuduj();

    /// <summary>
    /// Written by UstawNazwy and read by WszystkiePola and Widoczne, possibly on different threads;
    /// volatile makes each read see the most recently stored instance. It starts as NazwyZBazy.Brak
    /// so the field is set before any call is made.
    /// </summary>
    private volatile NazwyZBazy _nazwy = NazwyZBazy.Brak;
    /// <summary>
    /// Replaces the whole set in one assignment rather than changing it in place. Null becomes
    /// NazwyZBazy.Brak, which keeps the field set for Widoczne, since that method dereferences it
    /// without a check.
    /// </summary>
    public void UstawNazwy(NazwyZBazy nazwy) => _nazwy = nazwy ?? NazwyZBazy.Brak;

    /// <summary>
    /// Returns every defined field, not only whitelisted ones. Only fields that have a fixed label
    /// are renamed; the rest keep the Nazwa they were defined with.
    /// </summary>
    public List<SubiektField> WszystkiePola()
    {
        // Reads the volatile field once, so every field in one call is labelled from the same set
        // even if UstawNazwy runs in the meantime.
        var nazwy = _nazwy;
        // For a whitelisted Pole, the name becomes the database description when
        // EtykietyZBazy.Opis returns one, otherwise the fixed Polish label. The with expression
        // produces a new value in which only Nazwa differs.
        return SubiektFieldDefinitions.GetFields().Select(f =>
            Etykiety.TryGetValue(f.Pole, out var e)
                ? f with { Nazwa = EtykietyZBazy.Opis(f.Pole, nazwy) ?? e }
                : f).ToList();
    }

    /// <summary>
    /// Gives the column literals to show for an import type. The result is the static whitelisted
    /// set, narrowed by the price levels the database reports.
    /// </summary>
    public IReadOnlySet<string> Widoczne(TypImportu typ)
    {
        // A type missing from the static map gets a fresh empty set, so nothing is shown for it.
        if (!WidocznePoTypie.TryGetValue(typ, out var statyczne))
            return new HashSet<string>();
        // The available price levels come from the latest set passed to UstawNazwy, or from
        // NazwyZBazy.Brak.
        var dostepne = _nazwy.PoziomyCenDostepne;
        // In this branch the static set itself is returned without copying, so every such caller
        // receives the same shared instance.
        if (dostepne == null) // brak informacji o poziomach cen — bez bramki
            return statyczne;
        // A field is kept when PoziomCen gives it no level or level 0; a non-zero level n keeps it
        // only if n is among the available levels. For example, with available levels {1, 2}, a
        // field at level 3 is dropped, while one at level 1 or with no level stays. The new set
        // uses the same case-insensitive comparer as the static sets.
        return statyczne.Where(p => EtykietyZBazy.PoziomCen(p) is not (int n and not 0) || dostepne.Contains(n)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs once during static initialization and reads Etykiety. Static fields are initialized in
    /// textual order, so Etykiety must stay declared above WidocznePoTypie; otherwise the whitelist
    /// would not yet be set when this runs.
    /// </summary>
    private static Dictionary<TypImportu, HashSet<string>> Zbuduj()
    {
        // Whitelista: tylko znane literały przechodzą do UI
        HashSet<string> Filtr(IEnumerable<string> gt) => new(gt.Where(Etykiety.ContainsKey), StringComparer.OrdinalIgnoreCase);
        // Only these four import types get an entry, so any other TypImportu takes the empty-set
        // branch in Widoczne. Each set keeps a VisibleFields literal only if Etykiety contains it,
        // compared ignoring case.
        return new()
        {
            [TypImportu.Towary] = Filtr(VisibleFields.Towary),
            [TypImportu.Kontrahenci] = Filtr(VisibleFields.Kontrahenci),
            [TypImportu.Dokumenty] = Filtr(VisibleFields.Dokumenty),
            [TypImportu.SkladnikiKompletow] = Filtr(VisibleFields.Skladniki)
        };
    }
}
