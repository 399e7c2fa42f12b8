// Zastępnik (stand-in) SDK Sfery nexo: nie jest to biblioteka InsERT. Encje z tymi polami, których
// używa 001_NexoTools.

using InsERT.Moria.Zdjecia;
using InsERT.Mox.DataAccess.EntityFramework;

namespace InsERT.Moria.ModelDanych;

public sealed class Asortyment : EntityDataObjectBase
{
    public string? Symbol { get; set; }
    public string? Nazwa { get; set; }
    public string? Opis { get; set; }
    public string? Uwagi { get; set; }
    public string? StronaWWW { get; set; }
    public string? PelnaCharakterystyka { get; set; }
    public string? PKWiU { get; set; }
    public string? KodCN { get; set; }
    public decimal CenaEwidencyjna { get; set; }
    public StawkaVat? StawkaVatSprzedaz { get; set; }
    public StawkaVat? StawkaVatKupno { get; set; }
    public bool OtwartaCena { get; set; }
    public bool SerwisAukcyjny { get; set; }
    public bool SklepInternetowy { get; set; }
    public bool SprzedazMobilna { get; set; }
    public bool TerminWaznosciKontrola { get; set; }
    public byte PodlegaPodzielonejPlatnosci { get; set; }
    public byte PodlegaOdwrotnemuObciazeniu { get; set; }
    public bool PodlegaObrotowiVATMarza { get; set; }
    public bool PrzeznaczonyDoWazenia { get; set; }
    public int? LiczbaDniDoRealizacjiDostawcy { get; set; }
    public int? TerminWaznosciLiczbaDni { get; set; }
    public RodzajAsortymentu? Rodzaj { get; set; }
    public GrupaAsortymentu? Grupa { get; set; }
    public List<CechaAsortymentu> Cechy { get; } = [];
    public Panstwo? DomyslnePanstwoPochodzenia { get; set; }
    public JednostkaMiaryAsortymentu PodstawowaJednostkaMiaryAsortymentu { get; set; } = null!;
    public JednostkaMiaryAsortymentu? JednostkaSprzedazy { get; set; }
    public JednostkaMiaryAsortymentu? JednostkaZakupu { get; set; }
    public JednostkaMiaryAsortymentu? JednostkaMagazynowa { get; set; }
    public JednostkaMiaryAsortymentu? JednostkaPorownawcza { get; set; }
    public List<JednostkaMiaryAsortymentu> JednostkiMiar { get; } = [];
    public List<DaneAsortymentuDlaPodmiotow> DaneAsortymentuDlaPodmiotow { get; } = [];
    public DaneAsortymentuDlaPodmiotow? DaneAsortymentuDostawcyPodstawowego { get; set; }
    public List<SkladnikKompletu> SkladnikiKompletu { get; } = [];

    internal bool WKoszu { get; set; }
    internal Dictionary<Magazyn, decimal> StanyMinimalne { get; } = [];
    internal List<Zdjecie> Zdjecia { get; } = [];
}

public sealed class JednostkaMiary : EntityDataObjectBase
{
    public string? Symbol { get; set; }
    public int? Precyzja { get; set; }
}

public sealed class JednostkaMiaryAsortymentu : EntityDataObjectBase
{
    public JednostkaMiary JednostkaMiary { get; set; } = null!;
    public List<KodKreskowy> KodyKreskowe { get; } = [];
    public KodKreskowy? PodstawowyKodKreskowy { get; set; }
    public string? NazwaAsortymentuDlaUrzadzeniaFiskalnego { get; set; }
    public int? KodPLU { get; set; }
    public decimal? Masa { get; set; }
    public bool MasaNettoTakaSamaJakBrutto { get; set; } = true;
    public decimal? MasaNetto { get; set; }
    public decimal? Objetosc { get; set; }
    /// <summary>Przeliczniki, w których ta jednostka jest nadrzędna.</summary>
    public List<PrzelicznikJednostekMiary> PrzelicznikJednostkiNadrzednej { get; } = [];
    /// <summary>Przeliczniki, w których ta jednostka jest podrzędna.</summary>
    public List<PrzelicznikJednostekMiary> PrzelicznikJednostkiPodrzednej { get; } = [];
}

/// <summary>LiczbaJednostkiNadrzednej jednostek nadrzędnych = LiczbaJednostkiPodrzednej jednostek podrzędnych.</summary>
public sealed class PrzelicznikJednostekMiary : EntityDataObjectBase
{
    public JednostkaMiaryAsortymentu JednostkaNadrzedna { get; set; } = null!;
    public JednostkaMiaryAsortymentu JednostkaPodrzedna { get; set; } = null!;
    public decimal LiczbaJednostkiNadrzednej { get; set; }
    public decimal LiczbaJednostkiPodrzednej { get; set; }
}

public sealed class KodKreskowy : EntityDataObjectBase
{
    public string? Kod { get; set; }
}

public sealed class StawkaVat : EntityDataObjectBase
{
    public string? Symbol { get; set; }
    public string? Nazwa { get; set; }
    /// <summary>Stawka jako ułamek, np. 0,23.</summary>
    public decimal Stawka { get; set; }
    public bool Zwolniona { get; set; }
    public bool NiePodlegaOpodatkowaniu { get; set; }
    public bool Systemowa { get; set; }
    public int NumerPorzadkowy { get; set; }
}

public sealed class RodzajAsortymentu : EntityDataObjectBase
{
}

/// <summary>Szablon nowego asortymentu: rodzaj i jednostka podstawowa.</summary>
public sealed class SzablonAsortymentu(RodzajAsortymentu rodzaj, JednostkaMiary jednostka) : EntityDataObjectBase
{
    internal RodzajAsortymentu Rodzaj { get; } = rodzaj;
    internal JednostkaMiary JednostkaMiary { get; } = jednostka;
}

public sealed class GrupaAsortymentu : EntityDataObjectBase
{
    public string? Nazwa { get; set; }
}

public sealed class CechaAsortymentu : EntityDataObjectBase
{
    public string? Nazwa { get; set; }
}

public sealed class Panstwo : EntityDataObjectBase
{
}

public sealed class Magazyn : EntityDataObjectBase
{
}

/// <summary>Powiązanie asortymentu z podmiotem w roli z RoleDlaPodmiotu.</summary>
public sealed class DaneAsortymentuDlaPodmiotow : EntityDataObjectBase
{
    public int Rola { get; set; }
    public Podmiot? Podmiot { get; set; }
    public string? Symbol { get; set; }
}

public sealed class SkladnikKompletu : EntityDataObjectBase
{
    public Asortyment? Skladnik { get; set; }
    public int LiczbaPorzadkowa { get; set; }
    public decimal Ilosc { get; set; }
}

public sealed class Cennik : EntityDataObjectBase
{
}

public sealed class PozycjaCennika : EntityDataObjectBase
{
    public Cennik Cennik { get; set; } = null!;
    public Asortyment Asortyment { get; set; } = null!;
    public decimal CenaNetto { get; set; }
    public decimal CenaBrutto { get; set; }
}

public sealed class Podmiot : EntityDataObjectBase
{
    public Sygnatura Sygnatura { get; } = new();
    public Osoba? Osoba { get; set; }
    public Firma? Firma { get; set; }
    public string? NazwaSkrocona { get; set; }
    public string? NIP { get; set; }
    public string? NIPSformatowany { get; set; }
    public bool MetodaKasowa { get; set; }
    public bool Aktywny { get; set; } = true;
    public string? Uwagi { get; set; }
    public int? TerminPlatnosciSprzedaz { get; set; }
    public List<Cecha> Cechy { get; } = [];
    public List<FormaPlatnosciPodmiotu> DomyslneFormyPlatnosci { get; } = [];
    public AdresPodmiotu? AdresPodstawowy { get; set; }
    public AdresPodmiotu? DomyslnyAdresDostaw { get; set; }
    public List<AdresPodmiotu> Adresy { get; } = [];
    public List<Kontakt> Kontakty { get; } = [];
    public List<Zgoda> Zgody { get; } = [];
    public RachunekBankowy? RachunekPodstawowy { get; set; }
    public List<RachunekBankowy> Rachunki { get; } = [];
    public List<Grupa> Grupy { get; } = [];
}

public sealed class Sygnatura
{
    public string? PelnaSygnatura { get; set; }
}

public sealed class Osoba
{
    public string? Imie { get; set; }
    public string? Nazwisko { get; set; }
    public string? PESEL { get; set; }
}

public sealed class Firma
{
    public string? Nazwa { get; set; }
    public string? REGON { get; set; }
    public bool CzynnyPlatnikVat { get; set; }
}

public sealed class Cecha : EntityDataObjectBase
{
}

public sealed class FormaPlatnosci : EntityDataObjectBase
{
}

public sealed class FormaPlatnosciPodmiotu : EntityDataObjectBase
{
    public FormaPlatnosci? FormaPlatnosci { get; set; }
    public decimal Procent { get; set; }
}

public sealed class TypAdresu : EntityDataObjectBase
{
}

public sealed class AdresPodmiotu : EntityDataObjectBase
{
    public TypAdresu? TypAdresu { get; set; }
    public string? Nazwa { get; set; }
    public AdresSzczegoly Szczegoly { get; } = new();
}

public sealed class AdresSzczegoly
{
    public string? Ulica { get; set; }
    public string? NrDomu { get; set; }
    public string? NrLokalu { get; set; }
    public string? KodPocztowy { get; set; }
    public string? Miejscowosc { get; set; }
    public Wojewodztwo? Wojewodztwo { get; set; }
}

public sealed class Wojewodztwo : EntityDataObjectBase
{
}

public sealed class RodzajKontaktu : EntityDataObjectBase
{
}

public sealed class Kontakt : EntityDataObjectBase
{
    public RodzajKontaktu? Rodzaj { get; set; }
    public string? Wartosc { get; set; }
    public bool Podstawowy { get; set; }
}

public sealed class CelPrzetwarzania : EntityDataObjectBase
{
}

public sealed class Zgoda : EntityDataObjectBase
{
    public CelPrzetwarzania? CelPrzetwarzania { get; set; }
    public byte Status { get; set; }
    public DateTime? DataZapytania { get; set; }
    public DateTime? DataOdpowiedzi { get; set; }
    public DateTime? DataWycofania { get; set; }
    public string? Zaakceptowal { get; set; }
    public string? Wycofal { get; set; }
}

public sealed class RachunekBankowy : EntityDataObjectBase
{
    public string? Numer { get; set; }
    public string? NumerBezSeparatorow => Numer is null ? null : new string(Numer.Where(char.IsLetterOrDigit).ToArray());
    public string? Opis { get; set; }
}

public sealed class Grupa : EntityDataObjectBase
{
    public string? Nazwa { get; set; }
}

public enum WyliczenieVAT
{
    Netto,
    Brutto,
}

public enum RodzajRabatu
{
    Procent,
    Kwotowy,
}

public sealed class Dokument : EntityDataObjectBase
{
    public WyliczenieVAT WyliczenieVAT { get; set; }
    public List<PozycjaDokumentu> Pozycje { get; } = [];
    public List<PlatnoscDokumentu> PlatnosciDokumentow { get; } = [];
    public decimal KwotaDoZaplaty { get; set; }
}

public sealed class PozycjaDokumentu : EntityDataObjectBase
{
    public JednostkaMiaryAsortymentu? JednostkaMiaryAs { get; set; }
    public StawkaVat? StawkaVat { get; set; }
    public CenaPozycji Cena { get; } = new();
    public WartoscPozycji Wartosc { get; } = new();
    public string? Opis { get; set; }
}

public sealed class CenaPozycji
{
    public RodzajRabatu RodzajRabatu { get; set; }
    /// <summary>Rabat jako ułamek, np. 0,15.</summary>
    public decimal RabatProcent { get; set; }
    public decimal RabatWartosc { get; set; }
    public decimal NettoPrzedRabatem { get; set; }
    public decimal BruttoPrzedRabatem { get; set; }
    public decimal NettoPoRabacie { get; set; }
    public decimal BruttoPoRabacie { get; set; }
}

public sealed class WartoscPozycji
{
    public decimal NettoPrzedRabatem { get; set; }
    public decimal BruttoPrzedRabatem { get; set; }
    public decimal NettoPoRabacie { get; set; }
    public decimal BruttoPoRabacie { get; set; }
}

public sealed class PlatnoscDokumentu : EntityDataObjectBase
{
    public decimal KwotaPlatnosci { get; set; }
    public decimal KwotaDokumentu { get; set; }
}
