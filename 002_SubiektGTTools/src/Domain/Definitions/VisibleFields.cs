/*
 * Holds four static, case-insensitive sets of field names, grouped by record kind: goods, kit
 * components, contractors and document lines. Each set is built once, when the class is first
 * used, through a collection initializer, and is then read through membership tests. None of the
 * sets depends on another, so an edit to one set never changes the others.
 */
using System;
using System.Collections.Generic;

namespace SubiektGTTools.Domain.Definitions
{
    /// <summary>
    /// The readonly fields fix only the set references; each HashSet can still be changed, so an
    /// Add or Remove in any caller would be seen by every other user.
    /// </summary>
    public static class VisibleFields
    {
        /// <summary>
        /// Uses OrdinalIgnoreCase, so a lookup of "TW_SYMBOL" matches "tw_Symbol". It includes
        /// eleven net and eleven gross price names, indexed 0 through 10. Relation names such as
        /// "ProducentSymbol" carry no prefix and match only that exact text, apart from case.
        /// </summary>
        public static readonly HashSet<string> Towary = new(StringComparer.OrdinalIgnoreCase)
        {
            // Core
            "tw_Id", "tw_Symbol", "tw_Nazwa", "tw_Opis", "tw_Uwagi", "tw_Rodzaj", "tw_Grupa",
            "tw_JednMiary", "tw_SprzedazJm", "tw_SprzedazJmPrzelicznik", "tw_ZakupJm", "tw_ZakupJmPrzelicznik",
            "tw_PodstKodKresk", "tw_KodyDodatkowe", "tw_DostSymbol", "tw_StanMin", "tw_UrzNazwa", "tw_WWW", "tw_Charakterystyka", "tw_Vat", "tw_Cechy", "tw_ZdjecieGlowne", "tw_Pole1", "tw_Pole2", "tw_Pole3", "tw_Pole4", "tw_Pole5", "tw_Pole6", "tw_Pole7", "tw_Pole8",

            // Prices
            "tc_CenaNetto0", "tc_CenaNetto1", "tc_CenaNetto2", "tc_CenaNetto3", "tc_CenaNetto4", "tc_CenaNetto5", "tc_CenaNetto6", "tc_CenaNetto7", "tc_CenaNetto8", "tc_CenaNetto9", "tc_CenaNetto10",
            "tc_CenaBrutto0", "tc_CenaBrutto1", "tc_CenaBrutto2", "tc_CenaBrutto3", "tc_CenaBrutto4", "tc_CenaBrutto5", "tc_CenaBrutto6", "tc_CenaBrutto7", "tc_CenaBrutto8", "tc_CenaBrutto9", "tc_CenaBrutto10",

            // Flags & Options
            "tw_Zablokowany", "tw_CenaOtwarta", "tw_SerwisAukcyjny", "tw_SklepInternet", "tw_SprzedazMobilna",
            "tw_KontrolaTW", "tw_MechanizmPodzielonejPlatnosci", "tw_OdwrotneObciazenie", "tw_ObrotMarza",
            "tw_Akcyza", "tw_AkcyzaZaznacz", "tw_PrzezWartosc", "tw_JakPrzySp", "tw_WagaEtykiet",
            "tw_CzasDostawy", "tw_DniWaznosc", "tw_PLU", "tw_AkcyzaKwota", "tw_Masa", "tw_MasaNetto",
            "tw_Objetosc", "tw_PKWiU", "tw_SWW", "tw_KodTowaru", "tw_JednStanMin",

            // Relations
            "ProducentSymbol", "DostawcaSymbol", "FunduszSymbol", "KrajPochodzeniaKod",
            "SprzedazVatSymbol", "ZakupVatSymbol", "RabatNazwa", "ModelNazwa", "KodWyrobuAkcyzowegoWartosc", "FlagaNazwa", "FlagaKomentarz", "OznaczenieJpkVat"
        };

        /// <summary>
        /// Holds only the three sk_ names, so any other column tested against this set is not a
        /// member.
        /// </summary>
        public static readonly HashSet<string> Skladniki = new(StringComparer.OrdinalIgnoreCase)
        {
            "sk_SymbolKomplet", "sk_SymbolSkladnik", "sk_Ilosc"
        };

        /// <summary>
        /// Mixes adr_ and knt_ names. Their casing varies, as in "adr_formaplatnosci", but the
        /// ignore-case comparer makes that irrelevant for lookups.
        /// </summary>
        public static readonly HashSet<string> Kontrahenci = new(StringComparer.OrdinalIgnoreCase)
        {
            // Core
            "adr_Nazwa", "adr_Nip", "adr_Regon", "adr_Telefon", "adr_Email", "adr_Wojewodztwo", "adr_Miejscowosc", "adr_Ulica",
            "adr_formaplatnosci", "adr_terminplatnosci", "adr_rachunek_nazwa", "adr_rachunek_numer", "adr_Symbol", "adr_Imie", "adr_Nazwisko", "adr_PESEL",
            "adr_KodPocztowy", "adr_NrDomu", "adr_NrLokalu", "adr_NazwaPelna", "knt_WWW", "knt_Uwagi", "knt_Lokalizacja",
            
            // Extended
            "knt_GaduGadu", "knt_Skype", "knt_Aktywny", "knt_CzynnyPodatnikVAT", "knt_Potencjalny", "knt_OdbiorcaDetaliczny", 
            "knt_MetodaKasowa", "knt_Typ", "knt_GrupaNazwa", "knt_Pole1", "knt_Pole2", "knt_Pole3", "knt_Pole4", "knt_Pole5", "knt_Pole6", "knt_Pole7", "knt_Pole8",
            "knt_AdrDostNazwa", "knt_AdrDostMiejscowosc", "knt_AdrDostUlica", "knt_AdrDostKodPocztowy", "knt_AdrDostNrDomu", "knt_AdrDostNrLokalu",
            "knt_CrmZgodaEmail", "knt_CrmZgodaMarketing", "knt_CrmZgodaOsobowe", "knt_FlagaNazwa", "knt_FlagaKomentarz"
        };

        /// <summary>
        /// Combines ob_ and op_ names with 25 names copied from Towary: tw_Id, tw_Symbol,
        /// tw_PodstKodKresk and all 22 price names. Because the two sets are separate, a price name
        /// added to Towary must also be added here if documents should include it.
        /// </summary>
        public static readonly HashSet<string> Dokumenty = new(StringComparer.OrdinalIgnoreCase)
        {
            // Pozycja
            "ob_Ilosc", "ob_CenaNetto", "ob_CenaBrutto", "ob_WartoscNetto", "ob_WartoscBrutto", 
            "ob_CenaNettoPoRabacie", "ob_CenaBruttoPoRabacie", "ob_WartoscNettoPoRabacie", "ob_WartoscBruttoPoRabacie", 
            "ob_Rabat", "ob_Opis", "ob_StawkaVat",
            
            // Obiekt
            "op_NumerPelny", "op_Tytul", "op_NipPesel", "op_Wartosc", "op_Opis", "op_typ",
            
            // Towar (subset)
             "tw_Id", "tw_Symbol", "tw_PodstKodKresk", 
             "tc_CenaNetto0", "tc_CenaNetto1", "tc_CenaNetto2", "tc_CenaNetto3", "tc_CenaNetto4", "tc_CenaNetto5", "tc_CenaNetto6", "tc_CenaNetto7", "tc_CenaNetto8", "tc_CenaNetto9", "tc_CenaNetto10",
            "tc_CenaBrutto0", "tc_CenaBrutto1", "tc_CenaBrutto2", "tc_CenaBrutto3", "tc_CenaBrutto4", "tc_CenaBrutto5", "tc_CenaBrutto6", "tc_CenaBrutto7", "tc_CenaBrutto8", "tc_CenaBrutto9", "tc_CenaBrutto10"
        };
    }
}
