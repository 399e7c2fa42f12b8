/*
 * Mutable carrier for one record that gathers many areas into a single flat object: property
 * groups marked by prefix, a dictionary of extra values keyed by integer, several text references,
 * and result properties at the end. The class holds no logic, since no property validates,
 * converts or derives another, so callers fill and read it in any order. Defaults come from the
 * language alone, because no property except the dictionary has an initializer.
 */
namespace SubiektGTTools.Domain.Models;

public class ProcessedRecord
{
    /// <summary>
    /// Defaults to 0, as do the other non-nullable int and decimal properties, so an unset number
    /// cannot be told apart from a real zero.
    /// </summary>
    public int tw_Id { get; set; }
    public int tw_Rodzaj { get; set; }
    /// <summary>
    /// String properties like this one have no initializer, so a new instance holds null here and
    /// in every other string below, not an empty string; code that concatenates or trims them must
    /// check for null first.
    /// </summary>
    public string tw_Symbol { get; set; }
    public string tw_Nazwa { get; set; }
    public string tw_Opis { get; set; }
    public string tw_JednMiary { get; set; }

    public string tw_DostSymbol { get; set; }
    public string tw_UrzNazwa { get; set; }
    public string tw_PodstKodKresk { get; set; }
    public string tw_KodyDodatkowe { get; set; }
    public decimal tw_StanMin { get; set; }

    public string tw_Grupa { get; set; }
    public string tw_Uwagi { get; set; }
    public int tw_DomyslnaKategoria { get; set; }
    public string tw_WWW { get; set; }
    public string tw_Charakterystyka { get; set; }
    public string tw_Cechy { get; set; }
    public string tw_ZdjecieGlowne { get; set; }

    /// <summary>
    /// The rate here is a decimal, while the item-level ob_StawkaVat further down is a string, so
    /// moving a value between them needs an explicit conversion.
    /// </summary>
    public decimal tw_Vat { get; set; }

    /// <summary>
    /// Eight fixed string slots, Pole1 to Pole8; the knt_ group has its own eight, and neither set
    /// is connected to PolaRozszerzoneById.
    /// </summary>
    public string tw_Pole1 { get; set; }
    public string tw_Pole2 { get; set; }
    public string tw_Pole3 { get; set; }
    public string tw_Pole4 { get; set; }
    public string tw_Pole5 { get; set; }
    public string tw_Pole6 { get; set; }
    public string tw_Pole7 { get; set; }
    public string tw_Pole8 { get; set; }

    /// <summary>
    /// Created once per instance and exposed without a setter, so callers fill it in place and
    /// cannot replace it; Add throws on a duplicate key, while the indexer overwrites the earlier
    /// value.
    /// </summary>
    public Dictionary<int, string> PolaRozszerzoneById { get; } = new();

    /// <summary>
    /// These references are plain nullable strings: they start as null, and nothing here checks
    /// them against any set of allowed values.
    /// </summary>
    public string? ProducentSymbol { get; set; }
    public string? DostawcaSymbol { get; set; }
    public string? FunduszSymbol { get; set; }
    public string? KrajPochodzeniaKod { get; set; }
    public string? SprzedazVatSymbol { get; set; }
    public string? ZakupVatSymbol { get; set; }
    public string? RabatNazwa { get; set; }
    public string? ModelNazwa { get; set; }

    public string? KodWyrobuAkcyzowegoWartosc { get; set; }
    public string? FlagaNazwa { get; set; }
    public string? FlagaKomentarz { get; set; }
    public string? OznaczenieJpkVat { get; set; }

    // Opłata cukrowa
    public bool tw_OplCukrowaPodlega { get; set; }
    /// <summary>
    /// These values stay independent of tw_OplCukrowaPodlega above: setting it to false does not
    /// zero them, so readers that honour the flag must check it themselves.
    /// </summary>
    public decimal tw_OplCukrowaObj { get; set; }
    public decimal tw_OplCukrowaZawartoscCukru { get; set; }
    public bool tw_OplCukrowaInneSlodzace { get; set; }
    public bool tw_OplCukrowaSok { get; set; }
    public decimal tw_OplCukrowaKwota { get; set; }
    public bool tw_OplCukrowaKofeinaPodlega { get; set; }
    public decimal tw_OplCukrowaKofeinaKwota { get; set; }

    // Ceny i waluta
    public decimal tc_CenaNetto0 { get; set; }
    /// <summary>
    /// Level 0 carries only CenaNetto and CenaBrutto; levels 1 to 10 below each add Zysk, Narzut
    /// and Marza, giving 2 + 10 × 5 = 52 price properties.
    /// </summary>
    public decimal tc_CenaBrutto0 { get; set; }
    /// <summary>
    /// No property is computed from another: setting tc_CenaNetto1 to 100 leaves tc_CenaBrutto1,
    /// tc_Zysk1, tc_Narzut1 and tc_Marza1 at whatever they held, 0 on a new instance, so the caller
    /// must keep each level consistent.
    /// </summary>
    public decimal tc_CenaNetto1 { get; set; }
    public decimal tc_Zysk1 { get; set; }
    public decimal tc_Narzut1 { get; set; }
    public decimal tc_Marza1 { get; set; }
    public decimal tc_CenaBrutto1 { get; set; }
    public decimal tc_CenaNetto2 { get; set; }
    public decimal tc_Zysk2 { get; set; }
    public decimal tc_Narzut2 { get; set; }
    public decimal tc_Marza2 { get; set; }
    public decimal tc_CenaBrutto2 { get; set; }
    public decimal tc_CenaNetto3 { get; set; }
    public decimal tc_Zysk3 { get; set; }
    public decimal tc_Narzut3 { get; set; }
    public decimal tc_Marza3 { get; set; }
    public decimal tc_CenaBrutto3 { get; set; }
    public decimal tc_CenaNetto4 { get; set; }
    public decimal tc_Zysk4 { get; set; }
    public decimal tc_Narzut4 { get; set; }
    public decimal tc_Marza4 { get; set; }
    public decimal tc_CenaBrutto4 { get; set; }
    public decimal tc_CenaNetto5 { get; set; }
    public decimal tc_Zysk5 { get; set; }
    public decimal tc_Narzut5 { get; set; }
    public decimal tc_Marza5 { get; set; }
    public decimal tc_CenaBrutto5 { get; set; }
    public decimal tc_CenaNetto6 { get; set; }
    public decimal tc_Zysk6 { get; set; }
    public decimal tc_Narzut6 { get; set; }
    public decimal tc_Marza6 { get; set; }
    public decimal tc_CenaBrutto6 { get; set; }
    public decimal tc_CenaNetto7 { get; set; }
    public decimal tc_Zysk7 { get; set; }
    public decimal tc_Narzut7 { get; set; }
    public decimal tc_Marza7 { get; set; }
    public decimal tc_CenaBrutto7 { get; set; }
    public decimal tc_CenaNetto8 { get; set; }
    public decimal tc_Zysk8 { get; set; }
    public decimal tc_Narzut8 { get; set; }
    public decimal tc_Marza8 { get; set; }
    public decimal tc_CenaBrutto8 { get; set; }
    public decimal tc_CenaNetto9 { get; set; }
    public decimal tc_Zysk9 { get; set; }
    public decimal tc_Narzut9 { get; set; }
    public decimal tc_Marza9 { get; set; }
    public decimal tc_CenaBrutto9 { get; set; }
    public decimal tc_CenaNetto10 { get; set; }
    public decimal tc_Zysk10 { get; set; }
    public decimal tc_Narzut10 { get; set; }
    public decimal tc_Marza10 { get; set; }
    public decimal tc_CenaBrutto10 { get; set; }

    // Sprzedaż i Ustawienia
    public string tw_SprzedazJm { get; set; }
    /// <summary>
    /// Conversion factors default to 0, not 1, so dividing by an unset factor throws
    /// DivideByZeroException for decimal.
    /// </summary>
    public decimal tw_SprzedazJmPrzelicznik { get; set; }
    public string tw_ZakupJm { get; set; }
    public decimal tw_ZakupJmPrzelicznik { get; set; }
    /// <summary>
    /// Unlike the plain bool flags that follow, this one can also be null, so readers must handle
    /// three states, not two.
    /// </summary>
    public bool? tw_Zablokowany { get; set; }
    public bool tw_CenaOtwarta { get; set; }
    public bool tw_SerwisAukcyjny { get; set; }
    public bool tw_SklepInternet { get; set; }
    public bool tw_SprzedazMobilna { get; set; }
    public bool tw_KontrolaTW { get; set; }
    public bool tw_MechanizmPodzielonejPlatnosci { get; set; }
    public bool tw_OdwrotneObciazenie { get; set; }
    public bool tw_ObrotMarza { get; set; }
    public bool tw_Akcyza { get; set; }
    public bool tw_AkcyzaZaznacz { get; set; }
    public bool tw_PrzezWartosc { get; set; }
    public bool tw_JakPrzySp { get; set; }
    public bool tw_WagaEtykiet { get; set; }
    public int tw_CzasDostawy { get; set; }
    public int tw_DniWaznosc { get; set; }
    public int tw_PLU { get; set; }
    public decimal tw_AkcyzaKwota { get; set; }
    public decimal tw_Masa { get; set; }
    public decimal tw_MasaNetto { get; set; }
    public decimal tw_Objetosc { get; set; }
    public string tw_PKWiU { get; set; }
    public string tw_SWW { get; set; }
    public string tw_KodTowaru { get; set; }
    public string tw_JednStanMin { get; set; }

    // DOKUMENTY (Pozycje)
    public decimal ob_Ilosc { get; set; }
    public decimal ob_CenaNetto { get; set; }
    public decimal ob_CenaBrutto { get; set; }
    public decimal ob_WartoscNetto { get; set; }
    public decimal ob_WartoscBrutto { get; set; }
    public decimal ob_CenaNettoPoRabacie { get; set; }
    public decimal ob_CenaBruttoPoRabacie { get; set; }
    public decimal ob_WartoscNettoPoRabacie { get; set; }
    public decimal ob_WartoscBruttoPoRabacie { get; set; }
    /// <summary>
    /// The only nullable number in this group, so null can be told apart from 0 here, which the
    /// other ob_ amounts cannot do.
    /// </summary>
    public decimal? ob_Rabat { get; set; }
    public string ob_Opis { get; set; }
    public string ob_StawkaVat { get; set; }

    // ADRESY
    public string adr_Nazwa { get; set; }
    public string adr_Nip { get; set; }
    public string adr_Regon { get; set; }
    public string adr_Telefon { get; set; }
    public string adr_Email { get; set; }
    public string adr_Wojewodztwo { get; set; }
    public string adr_Miejscowosc { get; set; }
    public string adr_Ulica { get; set; }
    public string adr_KodPocztowy { get; set; }
    /// <summary>
    /// These four are spelled in lower case after the prefix, unlike their neighbours, so code that
    /// looks properties up by exact name must use this spelling.
    /// </summary>
    public string adr_formaplatnosci { get; set; }
    public string adr_terminplatnosci { get; set; }
    public string adr_rachunek_nazwa { get; set; }
    public string adr_rachunek_numer { get; set; }
    public string adr_Symbol { get; set; }
    public string adr_Imie { get; set; }
    public string adr_Nazwisko { get; set; }
    public string adr_PESEL { get; set; }
    public string adr_NrDomu { get; set; }
    public string adr_NrLokalu { get; set; }
    public string adr_NazwaPelna { get; set; }

    // KONTRAHENCI
    public string knt_WWW { get; set; }
    public string knt_Uwagi { get; set; }
    public string knt_Lokalizacja { get; set; }
    public string knt_GaduGadu { get; set; }
    public string knt_Skype { get; set; }
    /// <summary>
    /// Each of these flags, and knt_Typ below, can be null as well as a value, unlike the plain
    /// bools of the tw_ group.
    /// </summary>
    public bool? knt_Aktywny { get; set; }
    public bool? knt_CzynnyPodatnikVAT { get; set; }
    public bool? knt_Potencjalny { get; set; }
    public bool? knt_OdbiorcaDetaliczny { get; set; }
    public bool? knt_MetodaKasowa { get; set; }
    public int? knt_Typ { get; set; }
    public string knt_GrupaNazwa { get; set; } // Mapowanie GrupaNazwa do bazy

    public string knt_Pole1 { get; set; }
    public string knt_Pole2 { get; set; }
    public string knt_Pole3 { get; set; }
    public string knt_Pole4 { get; set; }
    public string knt_Pole5 { get; set; }
    public string knt_Pole6 { get; set; }
    public string knt_Pole7 { get; set; }
    public string knt_Pole8 { get; set; }

    /// <summary>
    /// A second address set, separate from the adr_ fields; filling one does not copy anything into
    /// the other.
    /// </summary>
    public string knt_AdrDostNazwa { get; set; }
    public string knt_AdrDostMiejscowosc { get; set; }
    public string knt_AdrDostUlica { get; set; }
    public string knt_AdrDostKodPocztowy { get; set; }
    public string knt_AdrDostNrDomu { get; set; }
    public string knt_AdrDostNrLokalu { get; set; }
    public bool? knt_CrmZgodaEmail { get; set; }
    public bool? knt_CrmZgodaMarketing { get; set; }
    public bool? knt_CrmZgodaOsobowe { get; set; }
    public string knt_FlagaNazwa { get; set; }
    public string knt_FlagaKomentarz { get; set; }

    // OPŁATY (DODATKI)
    public string op_NumerPelny { get; set; }
    public string op_Tytul { get; set; }
    public string op_NipPesel { get; set; }
    /// <summary>
    /// The only number in this group; the rest are strings, op_Typ included.
    /// </summary>
    public decimal op_Wartosc { get; set; }
    public string op_Opis { get; set; }
    public string op_Typ { get; set; }

    // SKŁADNIKI
    public string sk_SymbolKomplet { get; set; }
    public string sk_SymbolSkladnik { get; set; }
    /// <summary>
    /// Decimal, so fractional values such as 0.5 fit; both symbols above are plain strings that
    /// start as null.
    /// </summary>
    public decimal sk_Ilosc { get; set; }

    // Właściwości pomocnicze dla wyników operacji
    public bool WynikSukces { get; set; }
    /// <summary>
    /// WynikPomin is separate from WynikSukces above, and nothing ties them, so both may be true or
    /// both false; both start false, and WynikUwagi starts null.
    /// </summary>
    public bool WynikPomin { get; set; }
    public string? WynikUwagi { get; set; }
}
