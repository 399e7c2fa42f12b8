/*
 * Turns a flat list of spreadsheet cells into one ProcessedRecord per source row. PrzetworzDane
 * groups the cells by row index, looks up each cell's column in the mapping to get a numeric
 * target-field id, and a large switch writes the cell text into the matching record property. Text
 * fields are stored as given, while numeric, boolean and enumerated fields pass through the
 * private parse helpers below, which fall back to 0, false or null on unreadable text instead of
 * throwing. Field ids of 10000 and above go into the record's id-keyed dictionary of extended
 * fields instead of named properties.
 */
using SubiektGTTools.Domain.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SubiektGTTools.Application.Services;

namespace SubiektGTTools.Application.Services
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of calls.
    /// </summary>
    public class DataProcessingService : IDataProcessingService
    {
        /// <summary>
        /// Returns one record per distinct row index in surowe, including rows whose cells all lack
        /// a mapping, which come back with default values. An empty cell list gives an empty list,
        /// and a null one makes GroupBy throw ArgumentNullException. The row index itself is not
        /// copied into the record, and record order follows enumeration of the grouping dictionary.
        /// </summary>
        public List<ProcessedRecord> PrzetworzDane(
            List<RawCell> surowe, 
            List<ColumnMapping> mapowanie)
        {
            List<ProcessedRecord> list = new List<ProcessedRecord>();
            
            // Organizuj raw cells by wiersz -> lista komórek
            Dictionary<int, List<RawCell>> wierszSlowniki = surowe.GroupBy(d => d.IndexWiersza)
                                                                 .ToDictionary(g => g.Key, g => g.ToList());

            // Cells are grouped on IndexWiersza before this loop, so cells of one row may be
            // scattered anywhere in surowe and still end up in the same record.
            foreach (var kvp in wierszSlowniki)
            {
                // A fresh record per row, so fields with no mapped cell keep the defaults of
                // ProcessedRecord.
                var d = new ProcessedRecord();

                foreach (var komorka in kvp.Value)
                {
                    // Szukaj docelowego pola Subiekt w mapowaniu kolumn
                    var doPole = mapowanie.FirstOrDefault(m => m.IndexKolumny == komorka.IndexKolumny);
                    // Cells whose column has no mapping are skipped. Each cell does a linear
                    // search of mapowanie, so work grows with cells times mappings, and if two
                    // mappings share a column index only the first one found is used.
                    if (doPole == null) continue;

                    // When two cells of one row map to the same field, the later cell in the group
                    // overwrites the earlier one.
                    string val = komorka.Wartosc;
                    // Ids without a case below, such as 111 to 119, 156 and 211 up to 9999, fall
                    // through and leave the record unchanged. The order of the constant cases does
                    // not matter, only that of the two range patterns at the end.
                    switch (doPole.IdPoleSubiekt)
                    {
                        // int.TryParse takes whole numbers only, so "12.0", "12,5" or text stores
                        // 0. A blank cell also stores 0. The kind also takes its name as a word.
                        case 1: d.tw_Id = int.TryParse(val, out int tid) ? tid : 0; break;
                        case 2: d.tw_Rodzaj = ParseRodzajTowaru(val); break;
                        // Text fields take the cell value as is, without trimming, so a null cell
                        // value stores null.
                        case 3: d.tw_Symbol = val; break;
                        case 4: d.tw_Nazwa = val; break;
                        case 5: d.tw_Opis = val; break;
                        case 6: d.tw_JednMiary = val; break;
                        case 7: d.tw_DostSymbol = val; break;
                        case 8: d.tw_UrzNazwa = val; break;
                        case 9: d.tw_PodstKodKresk = val; break;
                        // Decimal fields go through ParseDecimal, so a blank or unreadable cell
                        // stores 0 and cannot be told apart from a real zero.
                        case 10: d.tw_StanMin = ParseDecimal(val); break;
                        case 11: d.tw_Grupa = val; break;
                        case 12: d.tw_Pole1 = val; break;
                        case 13: d.tw_Pole2 = val; break;
                        case 14: d.tw_Pole3 = val; break;
                        case 15: d.tw_Pole4 = val; break;
                        case 16: d.tw_Pole5 = val; break;
                        case 17: d.tw_Pole6 = val; break;
                        case 18: d.tw_Pole7 = val; break;
                        case 19: d.tw_Pole8 = val; break;
                        case 20: d.tw_Uwagi = val; break;
                        case 21: d.tw_DomyslnaKategoria = int.TryParse(val, out int tc) ? tc : 0; break;
                        // bool.TryParse accepts only true or false in any letter case, so 1, tak
                        // or yes store false here, unlike the fields further down that use
                        // ParseBool.
                        case 22: d.tw_OplCukrowaPodlega = bool.TryParse(val, out bool topc) && topc; break;
                        case 23: d.tw_OplCukrowaObj = ParseDecimal(val); break;
                        case 24: d.tw_OplCukrowaZawartoscCukru = ParseDecimal(val); break;
                        case 25: d.tw_OplCukrowaInneSlodzace = bool.TryParse(val, out bool tois) && tois; break;
                        case 26: d.tw_OplCukrowaSok = bool.TryParse(val, out bool tosk) && tosk; break;
                        case 27: d.tw_OplCukrowaKwota = ParseDecimal(val); break;
                        case 28: d.tw_OplCukrowaKofeinaPodlega = bool.TryParse(val, out bool tokp) && tokp; break;
                        case 29: d.tw_OplCukrowaKofeinaKwota = ParseDecimal(val); break;
                        case 30: d.tc_CenaNetto0 = ParseDecimal(val); break;
                        case 31: d.tc_CenaBrutto0 = ParseDecimal(val); break;
                        // From 32 on, price levels repeat in blocks of five ids, CenaNetto, Zysk,
                        // Narzut, Marza and CenaBrutto, for levels 1 to 10, so level n starts at
                        // id 27 + 5n; for example level 3 starts at 42 and level 10 at 77.
                        case 32: d.tc_CenaNetto1 = ParseDecimal(val); break;
                        case 33: d.tc_Zysk1 = ParseDecimal(val); break;
                        case 34: d.tc_Narzut1 = ParseDecimal(val); break;
                        case 35: d.tc_Marza1 = ParseDecimal(val); break;
                        case 36: d.tc_CenaBrutto1 = ParseDecimal(val); break;
                        case 37: d.tc_CenaNetto2 = ParseDecimal(val); break;
                        case 38: d.tc_Zysk2 = ParseDecimal(val); break;
                        case 39: d.tc_Narzut2 = ParseDecimal(val); break;
                        case 40: d.tc_Marza2 = ParseDecimal(val); break;
                        case 41: d.tc_CenaBrutto2 = ParseDecimal(val); break;
                        case 42: d.tc_CenaNetto3 = ParseDecimal(val); break;
                        case 43: d.tc_Zysk3 = ParseDecimal(val); break;
                        case 44: d.tc_Narzut3 = ParseDecimal(val); break;
                        case 45: d.tc_Marza3 = ParseDecimal(val); break;
                        case 46: d.tc_CenaBrutto3 = ParseDecimal(val); break;
                        case 47: d.tc_CenaNetto4 = ParseDecimal(val); break;
                        case 48: d.tc_Zysk4 = ParseDecimal(val); break;
                        case 49: d.tc_Narzut4 = ParseDecimal(val); break;
                        case 50: d.tc_Marza4 = ParseDecimal(val); break;
                        case 51: d.tc_CenaBrutto4 = ParseDecimal(val); break;
                        case 52: d.tc_CenaNetto5 = ParseDecimal(val); break;
                        case 53: d.tc_Zysk5 = ParseDecimal(val); break;
                        case 54: d.tc_Narzut5 = ParseDecimal(val); break;
                        case 55: d.tc_Marza5 = ParseDecimal(val); break;
                        case 56: d.tc_CenaBrutto5 = ParseDecimal(val); break;
                        case 57: d.tc_CenaNetto6 = ParseDecimal(val); break;
                        case 58: d.tc_Zysk6 = ParseDecimal(val); break;
                        case 59: d.tc_Narzut6 = ParseDecimal(val); break;
                        case 60: d.tc_Marza6 = ParseDecimal(val); break;
                        case 61: d.tc_CenaBrutto6 = ParseDecimal(val); break;
                        case 62: d.tc_CenaNetto7 = ParseDecimal(val); break;
                        case 63: d.tc_Zysk7 = ParseDecimal(val); break;
                        case 64: d.tc_Narzut7 = ParseDecimal(val); break;
                        case 65: d.tc_Marza7 = ParseDecimal(val); break;
                        case 66: d.tc_CenaBrutto7 = ParseDecimal(val); break;
                        case 67: d.tc_CenaNetto8 = ParseDecimal(val); break;
                        case 68: d.tc_Zysk8 = ParseDecimal(val); break;
                        case 69: d.tc_Narzut8 = ParseDecimal(val); break;
                        case 70: d.tc_Marza8 = ParseDecimal(val); break;
                        case 71: d.tc_CenaBrutto8 = ParseDecimal(val); break;
                        case 72: d.tc_CenaNetto9 = ParseDecimal(val); break;
                        case 73: d.tc_Zysk9 = ParseDecimal(val); break;
                        case 74: d.tc_Narzut9 = ParseDecimal(val); break;
                        case 75: d.tc_Marza9 = ParseDecimal(val); break;
                        case 76: d.tc_CenaBrutto9 = ParseDecimal(val); break;
                        case 77: d.tc_CenaNetto10 = ParseDecimal(val); break;
                        case 78: d.tc_Zysk10 = ParseDecimal(val); break;
                        case 79: d.tc_Narzut10 = ParseDecimal(val); break;
                        case 80: d.tc_Marza10 = ParseDecimal(val); break;
                        case 81: d.tc_CenaBrutto10 = ParseDecimal(val); break;
                        case 82: d.tw_SprzedazJm = val; break;
                        case 83: d.tw_SprzedazJmPrzelicznik = ParseDecimal(val); break;
                        case 84: d.tw_ZakupJm = val; break;
                        case 85: d.tw_ZakupJmPrzelicznik = ParseDecimal(val); break;
                        case 86: d.tw_Cechy = val; break;
                        // ob_ amounts parse like the other decimals; ob_Rabat, id 208, is the one
                        // amount that keeps null for a blank cell.
                        case 87: d.ob_Ilosc = ParseDecimal(val); break;
                        case 88: d.ob_CenaNetto = ParseDecimal(val); break;
                        case 89: d.ob_CenaBrutto = ParseDecimal(val); break;
                        case 90: d.ob_WartoscNetto = ParseDecimal(val); break;
                        case 91: d.ob_WartoscBrutto = ParseDecimal(val); break;
                        case 92: d.ob_CenaNettoPoRabacie = ParseDecimal(val); break;
                        case 93: d.ob_CenaBruttoPoRabacie = ParseDecimal(val); break;
                        case 94: d.ob_WartoscNettoPoRabacie = ParseDecimal(val); break;
                        case 95: d.ob_WartoscBruttoPoRabacie = ParseDecimal(val); break;
                        case 96: d.tw_ZdjecieGlowne = val; break;
                        case 97: d.adr_Nazwa = val; break;
                        case 98: d.adr_Nip = val; break;
                        case 99: d.adr_Regon = val; break;
                        case 100: d.adr_Telefon = val; break;
                        case 101: d.adr_Email = val; break;
                        case 102: d.adr_Wojewodztwo = val; break;
                        case 103: d.adr_Miejscowosc = val; break;
                        case 104: d.adr_Ulica = val; break;
                        case 105: d.adr_formaplatnosci = val; break;
                        case 106: d.adr_terminplatnosci = val; break;
                        case 107: d.adr_rachunek_nazwa = val; break;
                        case 108: d.adr_rachunek_numer = val; break;
                        case 109: d.adr_Symbol = val; break;

                        // === RELACYJNE POLA KOLEKCJI ===
                        case 157: d.sk_SymbolKomplet = val; break;
                        // Ids 157 to 159 are the same range that makes ExportTemplateService write
                        // its three-column component sheet instead of the general template.
                        case 158: d.sk_SymbolSkladnik = val; break;
                        case 159: d.sk_Ilosc = ParseDecimal(val); break;
                        case 110: d.tw_WWW = val; break;
                        case 120: d.tw_Charakterystyka = val; break;
                        case 121: d.tw_Vat = ParseDecimal(val); break;
                        case 122: d.adr_Imie = val; break;
                        case 123: d.adr_Nazwisko = val; break;
                        case 124: d.adr_PESEL = val; break;
                        case 125: d.op_NumerPelny = val; break;
                        case 126: d.op_Tytul = val; break;
                        case 127: d.op_NipPesel = val; break;
                        case 128: d.op_Wartosc = ParseDecimal(val); break;
                        case 129: d.op_Opis = val; break;
                        case 130: d.op_Typ = val; break;

                        // === RELACYJNE POLA TW_* / ADR_* ===
                        case 160: d.ProducentSymbol = val; break;
                        case 161: d.DostawcaSymbol = val; break;
                        case 162: d.FunduszSymbol = val; break;
                        case 163: d.KrajPochodzeniaKod = val; break;
                        case 164: d.SprzedazVatSymbol = val; break;
                        case 165: d.ZakupVatSymbol = val; break;
                        case 166: d.RabatNazwa = val; break;
                        case 167: d.ModelNazwa = val; break;
                        case 168: d.KodWyrobuAkcyzowegoWartosc = val; break;
                        case 169: d.FlagaNazwa = val; break;
                        case 170: d.FlagaKomentarz = val; break;
                        case 171: d.OznaczenieJpkVat = val; break;
                        case 172: d.adr_KodPocztowy = val; break;
                        case 173: d.adr_NrDomu = val; break;
                        case 174: d.adr_NrLokalu = val; break;
                        case 175: d.adr_NazwaPelna = val; break;
                        case 176: d.knt_WWW = val; break;
                        case 177: d.knt_Uwagi = val; break;
                        case 178: d.knt_Lokalizacja = val; break;
                        case 179: d.knt_GaduGadu = val; break;
                        case 180: d.knt_Skype = val; break;
                        // These flags use ParseBoolNullable: blank or unrecognised text gives
                        // null, so a missing answer stays apart from an explicit no.
                        case 181: d.knt_Aktywny = ParseBoolNullable(val); break;
                        case 182: d.knt_CzynnyPodatnikVAT = ParseBoolNullable(val); break;
                        case 183: d.knt_Potencjalny = ParseBoolNullable(val); break;
                        case 184: d.knt_OdbiorcaDetaliczny = ParseBoolNullable(val); break;
                        case 185: d.knt_MetodaKasowa = ParseBoolNullable(val); break;
                        // ParseTypKontrahenta returns null for blank or unknown text, so the field
                        // stays unset rather than defaulting to a type.
                        case 186: d.knt_Typ = ParseTypKontrahenta(val); break;
                        case 187: d.knt_GrupaNazwa = val; break;
                        case 188: d.knt_Pole1 = val; break;
                        case 189: d.knt_Pole2 = val; break;
                        case 190: d.knt_Pole3 = val; break;
                        case 191: d.knt_Pole4 = val; break;
                        case 192: d.knt_Pole5 = val; break;
                        case 193: d.knt_Pole6 = val; break;
                        case 194: d.knt_Pole7 = val; break;
                        case 195: d.knt_Pole8 = val; break;
                        case 196: d.knt_AdrDostNazwa = val; break;
                        case 197: d.knt_AdrDostMiejscowosc = val; break;
                        case 198: d.knt_AdrDostUlica = val; break;
                        case 199: d.knt_AdrDostKodPocztowy = val; break;
                        case 200: d.knt_AdrDostNrDomu = val; break;
                        case 201: d.knt_AdrDostNrLokalu = val; break;
                        case 202: d.knt_CrmZgodaEmail = ParseBoolNullable(val); break;
                        case 203: d.knt_CrmZgodaMarketing = ParseBoolNullable(val); break;
                        case 204: d.knt_CrmZgodaOsobowe = ParseBoolNullable(val); break;
                        case 205: d.knt_FlagaNazwa = val; break;
                        case 206: d.knt_FlagaKomentarz = val; break;

                        // === PONOWNIE KLASYCZNE POLA ROZBUDOWANE ===
                        case 131: d.tw_Zablokowany = ParseBoolNullable(val); break;
                        // From here to id 144 the flags use ParseBool, where anything outside its
                        // yes words, blank included, stores false; only tw_Zablokowany above, id
                        // 131, uses the nullable form.
                        case 132: d.tw_CenaOtwarta = ParseBool(val); break;
                        case 133: d.tw_SerwisAukcyjny = ParseBool(val); break;
                        case 134: d.tw_SklepInternet = ParseBool(val); break;
                        case 135: d.tw_SprzedazMobilna = ParseBool(val); break;
                        case 136: d.tw_KontrolaTW = ParseBool(val); break;
                        case 137: d.tw_MechanizmPodzielonejPlatnosci = ParseBool(val); break;
                        case 138: d.tw_OdwrotneObciazenie = ParseBool(val); break;
                        case 139: d.tw_ObrotMarza = ParseBool(val); break;
                        case 140: d.tw_Akcyza = ParseBool(val); break;
                        case 141: d.tw_AkcyzaZaznacz = ParseBool(val); break;
                        case 142: d.tw_PrzezWartosc = ParseBool(val); break;
                        case 143: d.tw_JakPrzySp = ParseBool(val); break;
                        case 144: d.tw_WagaEtykiet = ParseBool(val); break;
                        case 145: d.tw_CzasDostawy = int.TryParse(val, out int cd) ? cd : 0; break;
                        case 146: d.tw_DniWaznosc = int.TryParse(val, out int dw) ? dw : 0; break;
                        case 147: d.tw_PLU = int.TryParse(val, out int plu) ? plu : 0; break;
                        case 148: d.tw_AkcyzaKwota = ParseDecimal(val); break;
                        case 149: d.tw_Masa = ParseDecimal(val); break;
                        case 150: d.tw_MasaNetto = ParseDecimal(val); break;
                        case 151: d.tw_Objetosc = ParseDecimal(val); break;
                        case 152: d.tw_PKWiU = val; break;
                        case 153: d.tw_SWW = val; break;
                        case 154: d.tw_KodTowaru = val; break;
                        case 155: d.tw_JednStanMin = val; break;
                        case 209: d.ob_Opis = val; break;
                        case 207: d.tw_KodyDodatkowe = val; break;
                        // Percent signs are removed before parsing, so "15%" gives 15 and "12,5 %"
                        // gives 12.5; a blank cell gives null instead of the 0 ParseDecimal would
                        // return.
                        case 208: d.ob_Rabat = string.IsNullOrWhiteSpace(val) ? (decimal?)null : ParseDecimal(val.Replace("%", "")); break;
                        // The VAT rate is kept as trimmed text, not parsed, and a blank cell
                        // becomes null.
                        case 210: d.ob_StawkaVat = string.IsNullOrWhiteSpace(val) ? (string?)null : val.Trim(); break;

                        // === PÓl rozszerzonych z TW_Pole tabel ===
                        case int cid when cid >= 20000:
                            {
                                // The 20000 range must be tested before the 10000 one, since those
                                // ids also satisfy cid >= 10000 and would be offset by the wrong
                                // amount. Both ranges strip their base and write to the same
                                // dictionary, so 10005 and 20005 both land on key 5 and the later
                                // cell wins.
                                int pid = cid - 20000;
                                d.PolaRozszerzoneById[pid] = val;
                                break;
                            }
                        case int cid when cid >= 10000:
                            {
                                int pid = cid - 10000;
                                // For example, id 10012 stores the text under key 12.
                                d.PolaRozszerzoneById[pid] = val;
                                break;
                            }
                    }
                }
                list.Add(d);
            }

            return list;
        }

        /// <summary>
        /// Accepts 1, true, tak, t, y and yes after trimming and lowercasing; everything else,
        /// including blank, 0, nie or a typo, gives false, so a misspelt yes silently becomes no.
        /// </summary>
        private static bool ParseBool(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return false;
            string s = v.Trim().ToLowerInvariant();
            return s == "1" || s == "true" || s == "tak" || s == "t" || s == "y" || s == "yes";
        }

        /// <summary>
        /// Three-way form of ParseBool with the same true words, plus 0, false, nie, n and no for
        /// false; blank and any other text give null, so "maybe" or "2" stay unknown.
        /// </summary>
        private static bool? ParseBoolNullable(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            string s = v.Trim().ToLowerInvariant();
            if (s == "1" || s == "true" || s == "tak" || s == "t" || s == "y" || s == "yes") return true;
            if (s == "0" || s == "false" || s == "nie" || s == "n" || s == "no") return false;
            return null;
        }

        /// <summary>
        /// Maps towar, usługa, opakowanie, komplet and opłata to 1, 2, 4, 8 and 16, the codes of the
        /// nexo templates. Any other value is read as a whole number, and other text gives 0.
        /// </summary>
        private static int ParseRodzajTowaru(string v)
        {
            // Lowercasing uses invariant rules, so "Usługa" and "USŁUGA" both give 2, but the
            // Polish letters must be present: "usluga" matches no word, falls through to the
            // number parse and gives 0.
            switch (v?.Trim().ToLowerInvariant())
            {
                case "towar": return 1;
                case "usługa": return 2;
                case "opakowanie": return 4;
                case "komplet": return 8;
                case "opłata": return 16;
                // The untrimmed original is parsed, and int.TryParse allows surrounding whitespace
                // by default, so " 8 " gives 8, while null gives 0.
                default: return int.TryParse(v, out int r) ? r : 0;
            }
        }

        private static int? ParseTypKontrahenta(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            string s = v.Trim().ToLowerInvariant();
            switch (s)
            {
                case "odbiorca":
                case "1":
                    return 1;
                case "dostawca":
                case "2":
                    return 2;
                case "oba":
                case "odbiorca i dostawca":
                case "obaj":
                case "3":
                    return 3;
                default:
                    // The digits 1 to 3 are already matched above, so this branch only catches
                    // other whole-number spellings such as "02" or "+3", which still count; "4" or
                    // "0" fall outside 1 to 3 and give null.
                    return int.TryParse(s, out int val) && (val >= 1 && val <= 3) ? val : (int?)null;
            }
        }

        /// <summary>
        /// Accepts both Polish and English number layouts by rewriting the text into invariant
        /// form, with a dot as decimal mark and no group separators, before parsing.
        /// </summary>
        private static decimal ParseDecimal(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return 0.0m;
            
            // Ordinary and non-breaking spaces are removed because both serve as thousands
            // separators: "1 234,56" becomes "1234,56".
            string clean = v.Trim().Replace(" ", "").Replace("\u00A0", "");
            
            // Wykrywanie znaku dziesiętnego (. czy ,) i ewentualnego separatora tysięcy
            bool hasDot = clean.Contains(".");
            bool hasComma = clean.Contains(",");

            // A comma with no dot is always taken as the decimal mark: "1234,56" becomes 1234.56,
            // and "1,234" becomes 1.234, not 1234.
            if (hasComma && !hasDot)
            {
                clean = clean.Replace(',', '.');
            }
            else if (hasDot && hasComma)
            {
                // Whichever separator appears last is treated as the decimal mark, and the other
                // is dropped as a thousands separator.
                int lastDot = clean.LastIndexOf('.');
                int lastComma = clean.LastIndexOf(',');

                if (lastComma > lastDot)
                {
                    // Format polski ze spacjami/kropkami tysięcy, np. 1.234,56 lub 1 234,56
                    clean = clean.Replace(".", "").Replace(",", ".");
                }
                else
                {
                    // Format angielski z przecinkami tysięcy, np. 1,234.56
                    clean = clean.Replace(",", "");
                }
            }

            // NumberStyles.Any with the invariant culture also accepts a leading sign, surrounding
            // whitespace and an exponent, so "-1.5" and "1e3" parse.
            if (decimal.TryParse(clean, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal res)) 
                return res;
            // If the rewritten text still fails, the original text is tried under the current
            // culture; if that also fails, the result is 0.
            if (decimal.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out decimal res2)) 
                return res2;
            return 0.0m;
        }
    }
}
