/*
 * Maps export field names to T-SQL column expressions, each paired with the join flags its table
 * aliases need. The expressions assume aliases for the current row: `a` for an assortment row
 * (`Asortyment_Id = a.Id`) and `p` for a party row (`Podmiot_Id = p.Id`). All other aliases come
 * from the joins selected by the flags. Price-level fields named `tc_CenaNetto`/`tc_CenaBrutto`
 * plus a number of 1 or more are not in the map. CzyCenaPoziomu recognises them instead, and
 * CzyZnane accepts both kinds.
 */
using System.Text.RegularExpressions;

namespace NexoTools.Dane;

/// <summary>
/// A goods field sets only TJoiny and a party field sets only KJoiny; the other flag set stays
/// None.
/// </summary>
internal sealed record PoleSqlNexo(
    string SqlExpr,
    TowaryJoinyNexo TJoiny,
    KontrahenciJoinyNexo KJoiny);

internal static class EksportNexoPola
{
    /// <summary>
    /// Schema prefix used by the helper subquery builders below.
    /// </summary>
    private const string Mdc = "ModelDanychContainer";

    public static bool CzyCenaPoziomu(string pole, out int poziom, out string kolumna)
    {
        poziom = 0;
        kolumna = "";
        var m = CenaPoziomu.Match(pole);
        // The level must be a positive integer. "tc_CenaNetto0" fails here and is handled through
        // Mapa instead. A digit string too large for int also fails. In both cases poziom ends as
        // 0.
        if (!m.Success || !int.TryParse(m.Groups[2].Value, out poziom) || poziom < 1) return false;
        // The prefix match ignores case: "tc_cenanetto3" gives poziom 3 and kolumna "CenaNetto",
        // and "tc_CenaBrutto2" gives "CenaBrutto".
        kolumna = m.Groups[1].Value.Equals("Netto", StringComparison.OrdinalIgnoreCase) ? "CenaNetto" : "CenaBrutto";
        return true;
    }

    public static bool CzyZnane(string pole)
        => Mapa.ContainsKey(pole) || CzyCenaPoziomu(pole, out _, out _);

    /// <summary>
    /// Static initializers run in textual order, so CenaPoziomu is still null while Zbuduj runs.
    /// Zbuduj must therefore never call CzyCenaPoziomu.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, PoleSqlNexo> Mapa = Zbuduj();
    private static readonly Regex CenaPoziomu = new(@"^tc_Cena(Netto|Brutto)(\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static Dictionary<string, PoleSqlNexo> Zbuduj()
    {
        // Lookups ignore case, and assigning through the indexer means a repeated name silently
        // replaces the earlier entry.
        var d = new Dictionary<string, PoleSqlNexo>(StringComparer.OrdinalIgnoreCase);
        void Im(string pole, string sql, TowaryJoinyNexo j = TowaryJoinyNexo.None) => d[pole] = new PoleSqlNexo(sql, j, KontrahenciJoinyNexo.None);
        void Io(string pole, string sql, KontrahenciJoinyNexo j = KontrahenciJoinyNexo.None) => d[pole] = new PoleSqlNexo(sql, TowaryJoinyNexo.None, j);

        Im("tw_Id", "a.Id");
        // The code is remapped and not copied: Rodzaj_Id 2→1, 1→2, 3→4, 4→8 and 8→16. Any other
        // value yields NULL.
        Im("tw_Rodzaj", "CASE a.Rodzaj_Id WHEN 2 THEN 1 WHEN 1 THEN 2 WHEN 3 THEN 4 WHEN 4 THEN 8 WHEN 8 THEN 16 END");
        Im("tw_Symbol", "a.Symbol");
        Im("tw_Nazwa", "a.Nazwa");
        Im("tw_Opis", "a.Opis");
        Im("tw_Uwagi", "a.Uwagi");
        Im("tw_JednMiary", "jmp.Symbol", TowaryJoinyNexo.JmPodst | TowaryJoinyNexo.JmPodstSymbol);
        Im("tw_DostSymbol", "ddp.Symbol", TowaryJoinyNexo.Dostawca);
        Im("tw_UrzNazwa", "jmap.NazwaAsortymentuDlaUrzadzeniaFiskalnego", TowaryJoinyNexo.JmPodst);
        Im("tw_PodstKodKresk", "kkp.Kod", TowaryJoinyNexo.JmPodst | TowaryJoinyNexo.KodPodst);
        // Joins the additional barcodes as ", A, B" and STUFF removes the first two characters,
        // giving "A, B". If the product has no such barcodes, the result is NULL. TYPE with
        // .value('.') keeps characters like & from being XML-escaped.
        Im("tw_KodyDodatkowe",
            "STUFF((SELECT ', ' + kk.Kod FROM ModelDanychContainer.KodyKreskowe kk JOIN ModelDanychContainer.JednostkiMiarAsortymentow j ON j.Id = kk.JednostkaMiaryAsortymentu_Id WHERE j.Asortyment_Id = a.Id AND kk.JednostkaMiaryAsortymentuZKodemPodstawowym_Id IS NULL ORDER BY kk.Id FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, '')");
        // Takes the minimum stock from the warehouse flagged MagazynGlowny = 1. If none is
        // flagged, it falls back to the warehouse with the lowest Id. Ties among range rows go to
        // the lowest z.Id.
        Im("tw_StanMin",
            "(SELECT TOP 1 z.StanMinimalny FROM ModelDanychContainer.StanWMagazynieZakresy z WHERE z.Asortyment_Id = a.Id AND z.Magazyn_Id = (SELECT TOP 1 m.Id FROM ModelDanychContainer.Magazyny m ORDER BY CASE WHEN m.MagazynGlowny = 1 THEN 0 ELSE 1 END, m.Id) ORDER BY z.Id)");
        Im("tw_Grupa", "ga.Nazwa", TowaryJoinyNexo.Grupa);
        // Registers tw_Pole1 through tw_Pole8, each mapped to the matching PoleWlasneN column.
        for (var i = 1; i <= 8; i++)
        {
            Im($"tw_Pole{i}", $"pw.PoleWlasne{i}", TowaryJoinyNexo.PolaWlasne);
        }
        Im("tw_DomyslnaKategoria", "cp.Nazwa");
        Im("tw_OplCukrowaPodlega", "a.OplataCukrowa");
        Im("tw_OplCukrowaObj", "a.ObjetoscNapojuWJednostcePodstawowej");
        Im("tw_OplCukrowaZawartoscCukru", "a.ZawartoscCukru");
        Im("tw_OplCukrowaInneSlodzace", "a.ZawieraInneSubstancjeSlodzace");
        Im("tw_OplCukrowaSok", "CAST(CASE WHEN a.OplataCukrowa = 1 AND a.StawkaOplatyCukrowej_Id = 2 THEN 1 ELSE 0 END AS bit)");
        Im("tw_OplCukrowaKwota", "a.DataObowiazywaniaOplCukrowej");
        Im("tw_OplCukrowaKofeinaPodlega", "a.OplataKofeinowa");
        Im("tw_OplCukrowaKofeinaKwota", "a.DataObowiazywaniaOplKofeinowej");
        Im("tc_CenaNetto0", "a.CenaEwidencyjna");
        // A typed NULL gives the result column a decimal type even though no value exists.
        Im("tc_CenaBrutto0", "CAST(NULL AS decimal(19, 6))");
        Im("tw_SprzedazJm", "jms.Symbol", TowaryJoinyNexo.JmSprz);
        Im("tw_SprzedazJmPrzelicznik", Przelicznik("jmas"), TowaryJoinyNexo.JmPodst | TowaryJoinyNexo.JmSprz);
        Im("tw_ZakupJm", "jmz.Symbol", TowaryJoinyNexo.JmZak);
        Im("tw_ZakupJmPrzelicznik", Przelicznik("jmaz"), TowaryJoinyNexo.JmPodst | TowaryJoinyNexo.JmZak);
        Im("tw_Cechy",
            "STUFF((SELECT ', ' + ca.Nazwa FROM ModelDanychContainer.CechyAsortymentuAsortyment x JOIN ModelDanychContainer.CechyAsortymentu ca ON ca.Id = x.Cechy_Id WHERE x.Asortymenty_Id = a.Id ORDER BY ca.Nazwa FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, '')");
        Im("tw_ZdjecieGlowne", "CAST(NULL AS varchar(100))");
        Im("tw_WWW", "a.StronaWWW");
        Im("tw_Charakterystyka", "a.PelnaCharakterystyka");
        Im("tw_Vat", "vsp.Symbol", TowaryJoinyNexo.VatSp);
        // The value is inverted: a row in the recycle bin gives 0, and any other value, including
        // NULL, gives 1.
        Im("tw_Zablokowany", "CASE WHEN a.IsInRecycleBin = 1 THEN 0 ELSE 1 END");
        Im("tw_CenaOtwarta", "a.OtwartaCena");
        Im("tw_SerwisAukcyjny", "a.SerwisAukcyjny");
        Im("tw_SklepInternet", "a.SklepInternetowy");
        Im("tw_SprzedazMobilna", "a.SprzedazMobilna");
        Im("tw_KontrolaTW", "a.TerminWaznosciKontrola");
        Im("tw_MechanizmPodzielonejPlatnosci", "a.PodlegaPodzielonejPlatnosci");
        Im("tw_OdwrotneObciazenie", "a.PodlegaOdwrotnemuObciazeniu");
        Im("tw_ObrotMarza", "a.PodlegaObrotowiVATMarza");
        // A NULL flag is turned into 0 rather than passed through as NULL.
        Im("tw_Akcyza", "CAST(CASE WHEN a.PodlegaAkcyzie = 1 THEN 1 ELSE 0 END AS bit)");
        Im("tw_AkcyzaZaznacz", "CAST(CASE WHEN a.PodlegaAkcyzie = 1 THEN 1 ELSE 0 END AS bit)");
        Im("tw_PrzezWartosc", "a.WyliczenieZWartosci");
        // Swaps the values so that 1 gives 2 and 2 gives 1; any other value, including NULL, gives
        // 0.
        Im("tw_JakPrzySp", "CASE WHEN a.DotyczyNazwyMaterialu = 1 THEN 2 WHEN a.DotyczyNazwyMaterialu = 2 THEN 1 ELSE 0 END");
        Im("tw_WagaEtykiet", "a.PrzeznaczonyDoWazenia");
        Im("tw_CzasDostawy", "a.LiczbaDniDoRealizacjiDostawcy");
        Im("tw_DniWaznosc", "a.TerminWaznosciLiczbaDni");
        Im("tw_PLU", "jmap.KodPLU", TowaryJoinyNexo.JmPodst);
        Im("tw_AkcyzaKwota", "CAST(NULL AS decimal(19, 6))");
        Im("tw_Masa", "jmap.Masa", TowaryJoinyNexo.JmPodst);
        Im("tw_MasaNetto", "jmap.MasaNetto", TowaryJoinyNexo.JmPodst);
        Im("tw_Objetosc", "jmap.Objetosc", TowaryJoinyNexo.JmPodst);
        Im("tw_PKWiU", "a.PKWiU");
        Im("tw_SWW", "a.KodSWW");
        Im("tw_KodTowaru", "a.KodCN");
        Im("tw_JednStanMin", "sb.Symbol");
        Im("ProducentSymbol", "kprod.Sygnatura_PelnaSygnatura", TowaryJoinyNexo.Producent);
        Im("DostawcaSymbol", "kdost.Sygnatura_PelnaSygnatura", TowaryJoinyNexo.Dostawca);
        Im("FunduszSymbol", "fuw.Nazwa");
        Im("KrajPochodzeniaKod", "pan.KodPanstwaUE", TowaryJoinyNexo.Panstwo);
        Im("SprzedazVatSymbol", "vsp.Symbol", TowaryJoinyNexo.VatSp);
        Im("ZakupVatSymbol", "vzak.Symbol", TowaryJoinyNexo.VatZak);
        Im("RabatNazwa", "rabw.Nazwa");
        Im("ModelNazwa", "mdl.Nazwa", TowaryJoinyNexo.Model);
        Im("KodWyrobuAkcyzowegoWartosc", "a.KodTowaruUslugi");
        Im("FlagaNazwa", "fw.Nazwa", TowaryJoinyNexo.Flaga);
        Im("FlagaKomentarz", "fh.Description", TowaryJoinyNexo.FlagaKomentarz);
        Im("OznaczenieJpkVat", "a.GrupaAsortymentuJpkVat");

        Io("adr_Symbol", "p.Sygnatura_PelnaSygnatura");
        Io("adr_Nazwa", "p.NazwaSkrocona");
        // Prefers the company name. Otherwise it builds "Imie Nazwisko" with ISNULL and trims the
        // left side, so a missing first name leaves just the surname. If there is no company and
        // no person name, the result is an empty string, not NULL.
        Io("adr_NazwaPelna", "COALESCE(f.Nazwa, LTRIM(ISNULL(o.Imie, '') + ' ' + ISNULL(o.Nazwisko, '')))");
        Io("adr_Nip", "p.NIP");
        Io("adr_Regon", "f.REGON");
        Io("adr_Imie", "o.Imie");
        Io("adr_Nazwisko", "o.Nazwisko");
        Io("adr_PESEL", "o.PESEL");
        // The contact fields differ only in the kind number passed to Kontakt.
        Io("adr_Telefon", Kontakt(1));
        Io("adr_Email", Kontakt(3));
        Io("knt_WWW", Kontakt(4));
        Io("knt_GaduGadu", Kontakt(5));
        Io("knt_Skype", Kontakt(6));
        Io("adr_Wojewodztwo", "woj.Nazwa", KontrahenciJoinyNexo.AdrPodst | KontrahenciJoinyNexo.Wojewodztwo);
        Io("adr_Miejscowosc", "s1.Miejscowosc", KontrahenciJoinyNexo.AdrPodst);
        Io("adr_Ulica", "s1.Ulica", KontrahenciJoinyNexo.AdrPodst);
        Io("adr_NrDomu", "s1.NrDomu", KontrahenciJoinyNexo.AdrPodst);
        Io("adr_NrLokalu", "s1.NrLokalu", KontrahenciJoinyNexo.AdrPodst);
        Io("adr_KodPocztowy", "s1.KodPocztowy", KontrahenciJoinyNexo.AdrPodst);
        // Picks the payment form with the highest Procent, and on a tie the one with the lowest
        // x.Id.
        Io("adr_formaplatnosci", "(SELECT TOP 1 fp.Nazwa FROM ModelDanychContainer.FormyPlatnosciPodmiotu x JOIN ModelDanychContainer.FormyPlatnosci fp ON fp.Id = x.FormaPlatnosci_Id WHERE x.Podmiot_Id = p.Id ORDER BY x.Procent DESC, x.Id)");
        Io("adr_terminplatnosci", "p.TerminPlatnosciSprzedaz");
        Io("adr_rachunek_nazwa", "rb.Opis", KontrahenciJoinyNexo.Rachunek);
        Io("adr_rachunek_numer", "rb.Numer", KontrahenciJoinyNexo.Rachunek);
        Io("knt_Uwagi", "p.Uwagi");
        Io("knt_Lokalizacja", "CAST(NULL AS varchar(100))");
        Io("knt_Aktywny", "CASE WHEN p.Aktywny = 1 THEN 1 ELSE 0 END");
        Io("knt_CzynnyPodatnikVAT", "f.CzynnyPlatnikVat");
        // Only when both Typ3 and Typ4 equal 2 is the result 2; otherwise it is 0.
        Io("knt_Potencjalny", "CASE WHEN p.Typ3 = 2 AND p.Typ4 = 2 THEN 2 ELSE 0 END");
        Io("knt_OdbiorcaDetaliczny", "p.Detaliczny");
        Io("knt_MetodaKasowa", "p.MetodaKasowa");
        // The WHEN branches are checked in order, so Typ1 = 1 with Typ2 = 2 must be tested before
        // plain Typ1 = 1. For example, Typ1 = 1 with Typ2 = 2 gives 2, and Typ1 = 1 with Typ2 = 5
        // gives 1.
        Io("knt_Typ", "CASE WHEN p.Typ1 = 2 THEN 0 WHEN p.Typ1 = 1 AND p.Typ2 = 2 THEN 2 WHEN p.Typ1 = 1 THEN 1 ELSE 3 END");
        Io("knt_GrupaNazwa",
            "STUFF((SELECT ', ' + g.Nazwa FROM ModelDanychContainer.PodmiotGrupa pg JOIN ModelDanychContainer.Grupy g ON g.Id = pg.Grupy_Id WHERE pg.Podmioty_Id = p.Id ORDER BY g.Nazwa FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, '')");
        for (var i = 1; i <= 8; i++)
        {
            Io($"knt_Pole{i}", $"pw.PoleWlasne{i}", KontrahenciJoinyNexo.PolaWlasne);
        }
        Io("knt_AdrDostNazwa", "ad.Nazwa", KontrahenciJoinyNexo.AdrDost);
        Io("knt_AdrDostMiejscowosc", "sd.Miejscowosc", KontrahenciJoinyNexo.AdrDost);
        Io("knt_AdrDostUlica", "sd.Ulica", KontrahenciJoinyNexo.AdrDost);
        Io("knt_AdrDostKodPocztowy", "sd.KodPocztowy", KontrahenciJoinyNexo.AdrDost);
        Io("knt_AdrDostNrDomu", "sd.NrDomu", KontrahenciJoinyNexo.AdrDost);
        Io("knt_AdrDostNrLokalu", "sd.NrLokalu", KontrahenciJoinyNexo.AdrDost);
        Io("knt_CrmZgodaEmail", Zgoda(3));
        Io("knt_CrmZgodaMarketing", Zgoda(2));
        Io("knt_CrmZgodaOsobowe", Zgoda(1));
        Io("knt_FlagaNazwa", "fw.Nazwa", KontrahenciJoinyNexo.Flaga);
        Io("knt_FlagaKomentarz", "fh.Description", KontrahenciJoinyNexo.FlagaKomentarz);
        return d;
    }

    /// <summary>
    /// Finds a conversion factor between the unit at `alias` and the base unit `jmap`, trying both
    /// directions of the conversion row. A row with parent = alias, child = base, child count 12
    /// and parent count 1 yields 12. A zero divisor becomes NULL through NULLIF. When the alias
    /// unit is the base unit, both subqueries are empty and the result is NULL.
    /// </summary>
    private static string Przelicznik(string alias) =>
        $"CAST(COALESCE(" +
        $"(SELECT TOP 1 pj.LiczbaJednostkiPodrzednej / NULLIF(pj.LiczbaJednostkiNadrzednej, 0) FROM {Mdc}.PrzelicznikiJednostekMiarAsortymentu pj " +
        $"WHERE pj.JednostkaNadrzedna_Id = {alias}.Id AND pj.JednostkaPodrzedna_Id = jmap.Id AND {alias}.Id <> jmap.Id), " +
        $"(SELECT TOP 1 pj.LiczbaJednostkiNadrzednej / NULLIF(pj.LiczbaJednostkiPodrzednej, 0) FROM {Mdc}.PrzelicznikiJednostekMiarAsortymentu pj " +
        $"WHERE pj.JednostkaNadrzedna_Id = jmap.Id AND pj.JednostkaPodrzedna_Id = {alias}.Id AND {alias}.Id <> jmap.Id)) AS decimal(19, 6))";

    /// <summary>
    /// When several contacts of that kind exist, the one marked Podstawowy wins, and after that the
    /// lowest Id.
    /// </summary>
    private static string Kontakt(int rodzaj) =>
        $"(SELECT TOP 1 k.Wartosc FROM {Mdc}.Kontakty k WHERE k.Podmiot_Id = p.Id AND k.Rodzaj_Id = {rodzaj} ORDER BY k.Podstawowy DESC, k.Id)";

    /// <summary>
    /// Returns bit 1 if any consent row for that purpose has Status = 2, and 0 otherwise.
    /// </summary>
    private static string Zgoda(int cel) =>
        $"CAST(CASE WHEN EXISTS (SELECT 1 FROM {Mdc}.Zgody z WHERE z.Podmiot_Id = p.Id AND z.CelPrzetwarzaniaId = {cel} AND z.Status = 2) THEN 1 ELSE 0 END AS bit)";
}
