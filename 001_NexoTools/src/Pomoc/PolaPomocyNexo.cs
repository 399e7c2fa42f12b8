/*
 * Builds the field lists for the help window for four kinds of import: goods, contractors,
 * document items and set components. Each list pairs a hand-written description with its label
 * from KatalogPolNexo.Etykiety. Each public list method hands its description iterator to Zbuduj.
 * Zbuduj keeps the descriptions whose key the catalogue knows, then adds the catalogue keys that
 * no description covers under a shared catch-all group. It routes those keys to a list by their
 * prefix. Nothing is cached: every call runs the iterators again and returns new lists.
 */
namespace NexoTools.Pomoc;

/// <summary>
/// Opisy kolumn do okienka pomocy. Pola z katalogu bez opisu nie giną po cichu — KluczeBezOpisu
/// je zwraca, a okienko pomocy dostaje grupę „Pozostałe pola”.
/// </summary>
public static class PolaPomocyNexo
{
    /// <summary>
    /// Group heading shown in the help window for catalogue fields that have no description; rows
    /// in it carry an empty description text.
    /// </summary>
    private const string Pozostale = "Pozostałe pola";

    /// <summary>
    /// Returns a new list on each call. Described fields come first, in the order the iterator
    /// yields them, followed by any uncovered catalogue keys routed to goods.
    /// </summary>
    public static List<PolePomocy> Towary() => Zbuduj(OpisyTowarow(), TypListy.Towary);

    /// <summary>
    /// Contractor list; uncovered keys starting with adr_ or knt_ end up here.
    /// </summary>
    public static List<PolePomocy> Kontrahenci() => Zbuduj(OpisyKontrahentow(), TypListy.Kontrahenci);

    /// <summary>
    /// Document-item list; uncovered keys starting with ob_ end up here.
    /// </summary>
    public static List<PolePomocy> Dokumenty() => Zbuduj(OpisyDokumentow(), TypListy.Dokumenty);

    /// <summary>
    /// Set-component list; uncovered keys starting with sk_ end up here.
    /// </summary>
    public static List<PolePomocy> Skladniki() => Zbuduj(OpisySkladnikow(), TypListy.Skladniki);

    /// <summary>Klucze z katalogu KatalogPolNexo bez przypisanego opisu.</summary>
    public static IReadOnlyList<string> KluczeBezOpisu()
    {
        // Collects every key named by any of the four iterators into one case-insensitive set, so
        // a key counts as described no matter which list describes it. Keys repeated across
        // iterators collapse into one entry.
        var opisane = new HashSet<string>(
            OpisyTowarow().Concat(OpisyKontrahentow()).Concat(OpisyDokumentow()).Concat(OpisySkladnikow())
                .Select(o => o.Klucz),
            StringComparer.OrdinalIgnoreCase);

        // The result follows the catalogue's own key order. It can be empty when every catalogue
        // key has a description, and then Zbuduj adds no catch-all rows.
        return KatalogPolNexo.Etykiety.Keys
            .Where(k => !opisane.Contains(k))
            .ToList();
    }

    /// <summary>
    /// Runs in two passes. First, each description whose key exists in the catalogue becomes a row.
    /// Second, the catalogue keys that no description covers are added when TypKlucza routes them
    /// to this list. For example, a catalogue key "tw_Xyz" without a description lands in the goods
    /// list under the catch-all group, with its catalogue label and an empty text.
    /// </summary>
    private static List<PolePomocy> Zbuduj(IEnumerable<Opis> opisy, TypListy typ)
    {
        var lista = new List<PolePomocy>();
        // Tracks the keys added in the first pass, case-insensitively, so that the second pass
        // cannot add the same column a second time.
        var uzyte = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A description whose key the catalogue lacks is dropped without any row. The first pass
        // does not check uzyte, so a key yielded twice by one iterator gives two rows.
        foreach (var o in opisy)
            if (KatalogPolNexo.Etykiety.TryGetValue(o.Klucz, out var etykieta))
            {
                uzyte.Add(o.Klucz);
                // The visible name always comes from the catalogue label, not from the
                // description. Kolumna keeps the key as the description spells it.
                lista.Add(new PolePomocy { Grupa = o.Grupa, Nazwa = etykieta, Kolumna = o.Klucz, Opis = o.Tekst });
            }

        // Co katalog zna, a opis nie obejmuje — pokazywane grupą Pozostałe pola, zamiast ginąć.
        foreach (var k in KluczeBezOpisu().Where(k => TypKlucza(k) == typ && !uzyte.Contains(k)))
            lista.Add(new PolePomocy { Grupa = Pozostale, Nazwa = KatalogPolNexo.Etykiety[k], Kolumna = k, Opis = "" });

        // The caller gets a fresh, mutable list; changing it does not affect later calls.
        return lista;
    }

    /// <summary>
    /// Routes a key to a list by its prefix, ignoring case. adr_ and knt_ go to contractors, ob_ to
    /// documents and sk_ to components. Every other key falls back to goods, including tw_, tc_ and
    /// unprefixed keys such as "KrajPochodzeniaKod". For example, "knt_Skype" goes to contractors
    /// and "FlagaNazwa" goes to goods.
    /// </summary>
    private static TypListy TypKlucza(string k) =>
        k.StartsWith("adr_", StringComparison.OrdinalIgnoreCase) || k.StartsWith("knt_", StringComparison.OrdinalIgnoreCase) ? TypListy.Kontrahenci
        : k.StartsWith("ob_", StringComparison.OrdinalIgnoreCase) ? TypListy.Dokumenty
        : k.StartsWith("sk_", StringComparison.OrdinalIgnoreCase) ? TypListy.Skladniki
        : TypListy.Towary;

    /// <summary>
    /// Used only inside this class, to match uncovered catalogue keys with the list being built.
    /// </summary>
    private enum TypListy
    {
        Towary,
        Kontrahenci,
        Dokumenty,
        Skladniki,
    }

    /// <summary>
    /// Grupa is the heading the row appears under, Klucz is the column key looked up in the
    /// catalogue, and Tekst is the help text shown to the user.
    /// </summary>
    private readonly record struct Opis(string Grupa, string Klucz, string Tekst);

    /// <summary>
    /// Goods descriptions, yielded lazily. Their order here is the display order in the help
    /// window, and grouping depends on consecutive entries sharing the same Grupa text.
    /// </summary>
    private static IEnumerable<Opis> OpisyTowarow()
    {
        yield return new("Identyfikacja i opis", "tw_Id",
            "Numer, pod którym nexo przechowuje towar. Służy tylko do odszukania istniejącego towaru "
            + "(klucz „ID”) — nowemu towarowi nexo nadaje go samo.");
        yield return new("Identyfikacja i opis", "tw_Symbol",
            "Symbol towaru, do 64 znaków, niepowtarzalny. Klucz importu. Towar przeniesiony do kosza "
            + "nadal zajmuje swój symbol.");
        yield return new("Identyfikacja i opis", "tw_Nazwa", "Nazwa towaru, do 255 znaków.");
        yield return new("Identyfikacja i opis", "tw_Opis", "Opis z kartoteki towaru.");
        yield return new("Identyfikacja i opis", "tw_Uwagi", "Uwagi do towaru, do 255 znaków.");
        yield return new("Identyfikacja i opis", "tw_Rodzaj",
            "Wpisz: towar, usługa, komplet albo opakowanie. Liczy się przy zakładaniu nowego towaru — nexo "
            + "dobiera wtedy właściwe ustawienia, np. usługa dostaje jednostkę „usl”.");
        yield return new("Identyfikacja i opis", "tw_Grupa",
            "Nazwa grupy towarów z nexo. Gdy takiej grupy jeszcze nie ma, program ją zakłada (nazwa do 50 znaków).");
        yield return new("Identyfikacja i opis", "tw_Cechy",
            "Cechy towaru oddzielone przecinkami, np. „nowość, promocja”. Brakujące cechy program zakłada w nexo.");
        yield return new("Identyfikacja i opis", "tw_WWW", "Adres strony internetowej towaru.");
        yield return new("Identyfikacja i opis", "tw_Charakterystyka",
            "Pełna charakterystyka — dłuższy opis towaru, np. do sklepu internetowego.");
        yield return new("Identyfikacja i opis", "tw_ZdjecieGlowne",
            "Pełna ścieżka do pliku zdjęcia na dysku (jpg, png, webp). Zdjęcie trafia do galerii towaru jako "
            + "zdjęcie podstawowe.");

        yield return new("Jednostki i kody kreskowe", "tw_JednMiary",
            "Symbol jednostki podstawowej ze słownika nexo, np. szt, kg, m. Nowy towar bez tej kolumny "
            + "dostaje „szt”.");
        yield return new("Jednostki i kody kreskowe", "tw_SprzedazJm",
            "Jednostka, w której towar jest sprzedawany, np. opak. Program dodaje ją do towaru, jeśli jej "
            + "jeszcze nie ma.");
        yield return new("Jednostki i kody kreskowe", "tw_SprzedazJmPrzelicznik",
            "Ile jednostek podstawowych mieści się w jednostce sprzedaży, np. 12, gdy opakowanie to 12 szt.");
        yield return new("Jednostki i kody kreskowe", "tw_ZakupJm", "Jednostka, w której towar jest kupowany od dostawcy.");
        yield return new("Jednostki i kody kreskowe", "tw_ZakupJmPrzelicznik",
            "Ile jednostek podstawowych mieści się w jednostce zakupu.");
        yield return new("Jednostki i kody kreskowe", "tw_PodstKodKresk",
            "Główny kod kreskowy towaru. Klucz importu „EAN”. Kod musi być niepowtarzalny — gdy ma go już "
            + "inny towar, nexo nie zapisze wiersza. Można też wpisać kod, który nie jest EAN-em.");
        yield return new("Jednostki i kody kreskowe", "tw_KodyDodatkowe",
            "Kolejne kody kreskowe oddzielone przecinkami. Domyślnie są dopisywane do istniejących; zaznacz "
            + "w kreatorze „Dodatkowe kody z pliku zastępują dotychczasowe”, aby podmienić całą listę. "
            + "Przy kluczu EAN dodatkowe kody też odnajdują towar.");
        yield return new("Jednostki i kody kreskowe", "tw_UrzNazwa",
            "Nazwa, którą drukuje kasa lub drukarka fiskalna.");
        yield return new("Jednostki i kody kreskowe", "tw_PLU", "Numer PLU dla wagi lub kasy.");

        yield return new("Dostawca, producent i magazyn", "tw_DostSymbol",
            "Symbol, pod którym towar występuje u dostawcy podstawowego.");
        // This key and ProducentSymbol have no tw_ prefix. They are still described here; if
        // either lost its description, TypKlucza's fallback would keep it in the goods list.
        yield return new("Dostawca, producent i magazyn", "DostawcaSymbol",
            "Symbol kontrahenta z nexo, który zostaje dostawcą towaru. Pierwszy dostawca staje się podstawowym.");
        yield return new("Dostawca, producent i magazyn", "ProducentSymbol",
            "Symbol kontrahenta z nexo, który zostaje producentem towaru.");
        yield return new("Dostawca, producent i magazyn", "tw_StanMin",
            "Stan minimalny. nexo trzyma go osobno dla każdego magazynu — program ustawia go w magazynie "
            + "głównym.");
        yield return new("Dostawca, producent i magazyn", "tw_CzasDostawy",
            "Liczba dni potrzebnych dostawcy na realizację dostawy.");

        // Level 0 has only a net price. The loop below adds levels 1 to 10 with a net and a gross
        // entry each, so the Ceny group ends up with 21 entries: tc_CenaNetto0, tc_CenaNetto1,
        // tc_CenaBrutto1 and so on up to tc_CenaBrutto10.
        yield return new("Ceny", "tc_CenaNetto0", "Cena ewidencyjna z kartoteki towaru. W nexo jest tylko w wersji netto.");
        for (var n = 1; n <= 10; n++)
        {
            // The net and gross keys for the same level are yielded one after the other, so the
            // help window shows them side by side for each level.
            yield return new("Ceny", $"tc_CenaNetto{n}",
                $"Cena netto w poziomie cen {n}. Kwotę brutto nexo przeliczy według stawki VAT towaru.");
            yield return new("Ceny", $"tc_CenaBrutto{n}",
                $"Cena brutto w poziomie cen {n}. Kwotę netto nexo przeliczy według stawki VAT towaru.");
        }

        yield return new("VAT", "tw_Vat", "Stawka VAT sprzedaży jako liczba, np. 23 albo 8.");
        yield return new("VAT", "SprzedazVatSymbol",
            "Stawka VAT sprzedaży jako symbol z nexo: 23, 8, 5, 7, 0, zw, nieop.");
        yield return new("VAT", "ZakupVatSymbol",
            "Stawka VAT zakupu jako symbol z nexo: 23, 8, 5, 7, 0, zw, nieop.");
        yield return new("VAT", "tw_MechanizmPodzielonejPlatnosci",
            "1 = towar objęty mechanizmem podzielonej płatności.");
        yield return new("VAT", "tw_OdwrotneObciazenie", "1 = towar objęty odwrotnym obciążeniem.");
        yield return new("VAT", "tw_ObrotMarza", "1 = sprzedaż w procedurze VAT marża.");

        // Yields tw_Pole1 through tw_Pole8. A catalogue key for a ninth field would not be
        // described here and would appear under the catch-all group.
        for (var n = 1; n <= 8; n++)
            yield return new("Pola własne", $"tw_Pole{n}",
                $"Pole własne nr {n} z kartoteki towaru, do 64 znaków. Nazwę pola nadajesz w nexo "
                + "— tu liczy się jego numer.");

        // The group heading itself tells the user that every flag below accepts 1/0 or TAK/NIE, so
        // the individual texts describe only the meaning of 1.
        yield return new("Status i ustawienia (1/0 lub TAK/NIE)", "tw_Zablokowany",
            "1 = towar aktywny, 0 = przenieś do kosza, pusta komórka = bez zmian. 1 przy towarze z kosza "
            + "przywraca go. nexo nie przeniesie do kosza towaru, który ma stan w magazynie — reszta zmian "
            + "z wiersza się zapisze, a raport pokaże uwagę.");
        yield return new("Status i ustawienia (1/0 lub TAK/NIE)", "tw_CenaOtwarta",
            "1 = cena otwarta: cenę wpisuje się przy sprzedaży.");
        yield return new("Status i ustawienia (1/0 lub TAK/NIE)", "tw_SerwisAukcyjny",
            "1 = towar wysyłany do serwisu aukcyjnego.");
        yield return new("Status i ustawienia (1/0 lub TAK/NIE)", "tw_SklepInternet",
            "1 = towar wysyłany do sklepu internetowego.");
        yield return new("Status i ustawienia (1/0 lub TAK/NIE)", "tw_SprzedazMobilna",
            "1 = towar dostępny w sprzedaży mobilnej.");
        yield return new("Status i ustawienia (1/0 lub TAK/NIE)", "tw_KontrolaTW", "1 = nexo pilnuje terminu ważności towaru.");
        yield return new("Status i ustawienia (1/0 lub TAK/NIE)", "tw_DniWaznosc", "Termin ważności w dniach.");
        yield return new("Status i ustawienia (1/0 lub TAK/NIE)", "tw_WagaEtykiet",
            "1 = towar przeznaczony do ważenia, np. na wadze etykietującej.");

        yield return new("Wymiary, pochodzenie i flagi", "tw_Masa", "Masa brutto jednostki podstawowej.");
        yield return new("Wymiary, pochodzenie i flagi", "tw_MasaNetto", "Masa netto jednostki podstawowej.");
        yield return new("Wymiary, pochodzenie i flagi", "tw_Objetosc", "Objętość jednostki podstawowej.");
        yield return new("Wymiary, pochodzenie i flagi", "tw_PKWiU", "Symbol PKWiU.");
        yield return new("Wymiary, pochodzenie i flagi", "tw_KodTowaru",
            "Kod CN, używany m.in. w deklaracjach Intrastat.");
        yield return new("Wymiary, pochodzenie i flagi", "KrajPochodzeniaKod",
            "Dwuliterowy kod kraju pochodzenia, np. PL, DE, CN.");
        yield return new("Wymiary, pochodzenie i flagi", "FlagaNazwa",
            "Nazwa flagi z nexo, którą program oznaczy towar.");
        yield return new("Wymiary, pochodzenie i flagi", "FlagaKomentarz", "Komentarz do nadanej flagi.");
    }

    /// <summary>
    /// Contractor descriptions. Both adr_ and knt_ keys belong here, matching the two prefixes
    /// TypKlucza routes to contractors.
    /// </summary>
    private static IEnumerable<Opis> OpisyKontrahentow()
    {
        yield return new("Identyfikacja", "adr_Symbol", "Symbol kontrahenta, niepowtarzalny. Klucz importu.");
        yield return new("Identyfikacja", "adr_Nazwa",
            "Nazwa skrócona, widoczna na listach w nexo. Wymagana przy zakładaniu nowej firmy.");
        yield return new("Identyfikacja", "adr_NazwaPelna", "Pełna nazwa firmy, np. do faktur.");
        yield return new("Identyfikacja", "adr_Imie",
            "Imię kontrahenta-osoby. Gdy wpiszesz imię i nazwisko, a nie podasz nazwy pełnej, nowy kontrahent "
            + "zostanie założony jako osoba, a nie firma.");
        yield return new("Identyfikacja", "adr_Nazwisko", "Nazwisko kontrahenta-osoby.");
        yield return new("Identyfikacja", "adr_PESEL", "PESEL kontrahenta-osoby.");
        yield return new("Identyfikacja", "adr_Nip",
            "NIP — klucz importu. Możesz go wpisać z kreskami albo bez, program porównuje same cyfry. Gdy "
            + "ten sam NIP ma kilku kontrahentów, wiersz zostaje pominięty.");
        yield return new("Identyfikacja", "adr_Regon", "REGON firmy.");

        yield return new("Adres główny", "adr_Ulica", "Ulica, do 64 znaków.");
        yield return new("Adres główny", "adr_NrDomu", "Numer domu, do 10 znaków.");
        yield return new("Adres główny", "adr_NrLokalu", "Numer lokalu, do 10 znaków.");
        yield return new("Adres główny", "adr_KodPocztowy", "Kod pocztowy, np. 00-001.");
        yield return new("Adres główny", "adr_Miejscowosc", "Miejscowość, do 64 znaków.");
        yield return new("Adres główny", "adr_Wojewodztwo", "Nazwa województwa tak jak w nexo, np. mazowieckie.");

        yield return new("Adres dostawy", "knt_AdrDostNazwa",
            "Nazwa adresu do wysyłki, np. „Magazyn odbiorcy”. Adres dostawy staje się domyślnym adresem "
            + "dostaw kontrahenta.");
        yield return new("Adres dostawy", "knt_AdrDostUlica", "Ulica adresu dostawy.");
        yield return new("Adres dostawy", "knt_AdrDostNrDomu", "Numer domu adresu dostawy.");
        yield return new("Adres dostawy", "knt_AdrDostNrLokalu", "Numer lokalu adresu dostawy.");
        yield return new("Adres dostawy", "knt_AdrDostKodPocztowy", "Kod pocztowy adresu dostawy.");
        yield return new("Adres dostawy", "knt_AdrDostMiejscowosc", "Miejscowość adresu dostawy.");

        yield return new("Kontakt", "adr_Telefon",
            "Numer telefonu. Wpisanie NULL, USUŃ lub CLEAR usuwa telefon z karty kontrahenta.");
        yield return new("Kontakt", "adr_Email", "Adres e-mail.");
        yield return new("Kontakt", "knt_WWW", "Adres strony internetowej.");
        yield return new("Kontakt", "knt_GaduGadu", "Numer Gadu-Gadu.");
        yield return new("Kontakt", "knt_Skype", "Nazwa użytkownika Skype.");

        yield return new("Płatności i VAT", "knt_CzynnyPodatnikVAT", "1 = firma jest czynnym podatnikiem VAT.");
        yield return new("Płatności i VAT", "knt_MetodaKasowa", "1 = kontrahent rozlicza VAT metodą kasową.");
        // These keys are lowercase. Matching inside this class ignores case, but the catalogue
        // lookup in Zbuduj uses the comparer of the catalogue dictionary.
        yield return new("Płatności i VAT", "adr_formaplatnosci",
            "Domyślna forma płatności — nazwa z nexo, np. Gotówka, Przelew, Karta.");
        yield return new("Płatności i VAT", "adr_terminplatnosci", "Termin płatności w dniach przy sprzedaży.");
        yield return new("Płatności i VAT", "adr_rachunek_numer",
            "Numer rachunku bankowego. Staje się rachunkiem podstawowym kontrahenta.");
        yield return new("Płatności i VAT", "adr_rachunek_nazwa",
            "Opis rachunku bankowego, np. nazwa banku.");

        // Yields knt_Pole1 through knt_Pole8, mirroring the eight custom fields of goods.
        for (var n = 1; n <= 8; n++)
            yield return new("Pola własne", $"knt_Pole{n}",
                $"Pole własne nr {n} z karty kontrahenta, do 64 znaków. Nazwę pola nadajesz w nexo "
                + "— tu liczy się jego numer.");

        yield return new("Zgody (1 = zgoda wyrażona)", "knt_CrmZgodaOsobowe",
            "1 = zgoda na przetwarzanie danych osobowych. nexo zapisuje ją jako zaakceptowaną z dzisiejszą datą.");
        yield return new("Zgody (1 = zgoda wyrażona)", "knt_CrmZgodaMarketing",
            "1 = zgoda na przetwarzanie danych w celach marketingowych.");
        yield return new("Zgody (1 = zgoda wyrażona)", "knt_CrmZgodaEmail",
            "1 = zgoda na otrzymywanie informacji drogą elektroniczną.");

        yield return new("Status, grupa i flagi", "knt_Aktywny",
            "1 = aktywny, 0 = nieaktywny, pusta komórka = bez zmian. Nieaktywny kontrahent nie trafia do "
            + "kosza (inaczej niż towar).");
        yield return new("Status, grupa i flagi", "knt_GrupaNazwa", "Nazwa grupy kontrahentów z nexo.");
        yield return new("Status, grupa i flagi", "knt_Uwagi", "Uwagi do kontrahenta, do 256 znaków.");
        yield return new("Status, grupa i flagi", "knt_FlagaNazwa",
            "Nazwa flagi z nexo, którą program oznaczy kontrahenta.");
        yield return new("Status, grupa i flagi", "knt_FlagaKomentarz", "Komentarz do nadanej flagi.");
    }

    /// <summary>
    /// Descriptions for document-item columns. All of them start with ob_, which keeps them in line
    /// with the document route in TypKlucza.
    /// </summary>
    private static IEnumerable<Opis> OpisyDokumentow()
    {
        // The text states the default that applies to an empty cell or 0, so the user can leave
        // the quantity column out.
        yield return new("Ilość", "ob_Ilosc",
            "Ilość pozycji. Pusta komórka lub 0 = 1. Ilość ujemna albo ułamek przy jednostce liczonej w całości "
            + "(np. 1,5 szt) nie przejdą.");

        yield return new("Cena lub wartość przed rabatem", "ob_CenaNetto",
            "Cena jednostkowa netto przed rabatem. Najlepsza do dokumentu liczonego od netto.");
        yield return new("Cena lub wartość przed rabatem", "ob_CenaBrutto",
            "Cena jednostkowa brutto przed rabatem. Najlepsza do dokumentu liczonego od brutto.");
        yield return new("Cena lub wartość przed rabatem", "ob_WartoscNetto",
            "Wartość netto całej pozycji przed rabatem. nexo wyliczy z niej cenę jednostkową zaokrągloną do "
            + "grosza, więc wartość może się różnić o grosz.");
        yield return new("Cena lub wartość przed rabatem", "ob_WartoscBrutto",
            "Wartość brutto całej pozycji przed rabatem. Cenę jednostkową nexo wyliczy jak wyżej.");

        // The help text gives the accepted range: at most 99.99 percent, with negative values
        // meaning a markup.
        yield return new("Rabat i cena lub wartość po rabacie", "ob_Rabat",
            "Rabat w procentach, np. 5 albo 12,5. Najwyżej 99,99%. Wartość ujemna oznacza narzut.");
        yield return new("Rabat i cena lub wartość po rabacie", "ob_CenaNettoPoRabacie",
            "Cena netto, która ma być na dokumencie. Razem z ceną przed rabatem nexo wyliczy rabat; bez niej "
            + "pozycja wchodzi bez rabatu, dokładnie z tą ceną.");
        yield return new("Rabat i cena lub wartość po rabacie", "ob_CenaBruttoPoRabacie",
            "Cena brutto, która ma być na dokumencie. Działa tak samo jak cena netto po rabacie.");
        yield return new("Rabat i cena lub wartość po rabacie", "ob_WartoscNettoPoRabacie",
            "Wartość netto całej pozycji po rabacie.");
        yield return new("Rabat i cena lub wartość po rabacie", "ob_WartoscBruttoPoRabacie",
            "Wartość brutto całej pozycji po rabacie.");

        yield return new("VAT i opis", "ob_StawkaVat",
            "Symbol stawki z nexo (23, 8, 5, 7, 0, zw, nieop.) albo procent, np. 23%. Pusta komórka = stawka "
            + "z karty towaru. Dla opakowań zwrotnych kolumna jest pomijana.");
        yield return new("VAT i opis", "ob_Opis", "Opis wpisywany w pozycji dokumentu.");
    }

    /// <summary>
    /// Descriptions for set components. All of them start with sk_, so they stay in line with the
    /// component route in TypKlucza.
    /// </summary>
    private static IEnumerable<Opis> OpisySkladnikow()
    {
        yield return new("Składnik kompletu", "sk_SymbolKomplet",
            "Symbol towaru rodzaju „komplet”, do którego dodajesz składnik.");
        yield return new("Składnik kompletu", "sk_SymbolSkladnik",
            "Symbol towaru, usługi albo innego kompletu, który wchodzi w skład.");
        yield return new("Składnik kompletu", "sk_Ilosc",
            "Ilość składnika w komplecie. Musi być większa od zera i pasować do jednostki (0,5 szt nexo "
            + "odrzuci).");
    }
}
