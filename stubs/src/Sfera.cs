// Zastępnik (stand-in) SDK Sfery nexo: nie jest to biblioteka InsERT. Uchwyt trzyma bazę w pamięci:
// tabele zapisanych encji i dane domyślne słowników.

using InsERT.Moria.API;
using InsERT.Moria.Asortymenty;
using InsERT.Moria.CennikiICeny;
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Moria.Klienci;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Narzedzia.PolaWlasne2;
using InsERT.Moria.Slowniki;
using InsERT.Mox.DataAccess.EntityFramework;
using InsERT.Mox.Formatting;
using InsERT.Mox.ObiektyBiznesowe;
using InsERT.Mox.Product;

namespace InsERT.Moria.Sfera;

/// <summary>Dane połączenia z bazą nexo; baza zastępnika żyje w pamięci uchwytu, więc niczego z nich nie czyta.</summary>
public sealed class DanePolaczenia
{
    private DanePolaczenia()
    {
    }

    public static DanePolaczenia Jawne(string serwer, string baza, bool logowanieWindows, string? login, string? haslo, bool szyfrowanie) =>
        new();
}

public enum SferaWynikLogowania
{
    Sukces,
    BrakWolnychStanowisk,
    ZalogowanieZabronione,
}

public sealed class MenedzerPolaczen
{
    /// <summary>Daje uchwyt z pustą bazą w pamięci.</summary>
    public Uchwyt Polacz(DanePolaczenia dane, ProductId produkt) => new();
}

/// <summary>Połączenie z bazą nexo; w zastępniku baza żyje w pamięci uchwytu.</summary>
public sealed class Uchwyt : IDisposable
{
    private readonly Dictionary<Type, List<EntityDataObjectBase>> _tabele = [];
    private readonly Dictionary<(Type, int), (int Flaga, string Komentarz)> _flagi = [];
    private int _ostatnieId;

    private readonly RodzajeAsortymentuDomyslne _rodzaje;
    private readonly SzablonyAsortymentuDomyslne _szablony;
    private readonly RodzajeKontaktuDomyslne _rodzajeKontaktu;
    private readonly TypyAdresuDomyslne _typyAdresu;
    private readonly CelePrzetwarzaniaDomyslne _cele;

    /// <summary>
    /// The stub seeds every default dictionary entry into memory when the handle is built:
    /// asortyment kinds, the units "szt" and "usl", templates, contact kinds, address types and
    /// processing purposes. A new handle therefore already holds 17 entities with Ids 1 to 17. The
    /// real handle reads these entries from the nexo database instead.
    /// </summary>
    internal Uchwyt()
    {
        T Nowy<T>(T dane) where T : EntityDataObjectBase
        {
            Zapisz(dane);
            return dane;
        }

        var towar = Nowy(new RodzajAsortymentu());
        var usluga = Nowy(new RodzajAsortymentu());
        var oplata = Nowy(new RodzajAsortymentu());
        _rodzaje = new(Nowy(new RodzajAsortymentu()), Nowy(new RodzajAsortymentu()));
        var szt = Nowy(new JednostkaMiary { Symbol = "szt", Precyzja = 0 });
        var usl = Nowy(new JednostkaMiary { Symbol = "usl", Precyzja = 0 });
        _szablony = new(new(towar, szt), new(usluga, usl), new(_rodzaje.Opakowanie, szt), new(_rodzaje.Komplet, szt), new(oplata, usl));
        _rodzajeKontaktu = new(Nowy(new RodzajKontaktu()), Nowy(new RodzajKontaktu()), Nowy(new RodzajKontaktu()),
            Nowy(new RodzajKontaktu()), Nowy(new RodzajKontaktu()));
        _typyAdresu = new(Nowy(new TypAdresu()), Nowy(new TypAdresu()));
        _cele = new(Nowy(new CelPrzetwarzania()), Nowy(new CelPrzetwarzania()), Nowy(new CelPrzetwarzania()));
    }

    /// <summary>Logowanie operatora; zastępnik przyjmuje każdego.</summary>
    public SferaWynikLogowania Zaloguj(string operatorNexo, string haslo) => SferaWynikLogowania.Sukces;

    internal List<T> Tabela<T>() where T : EntityDataObjectBase =>
        _tabele.TryGetValue(typeof(T), out var tabela) ? tabela.Cast<T>().ToList() : [];

    /// <summary>Dopisuje encję do jej tabeli, nadając Id przy pierwszym zapisie.</summary>
    internal void Zapisz(EntityDataObjectBase dane)
    {
        if (!_tabele.TryGetValue(dane.GetType(), out var tabela)) _tabele[dane.GetType()] = tabela = [];
        if (dane.Id == 0) dane.Id = ++_ostatnieId;
        if (!tabela.Contains(dane)) tabela.Add(dane);
    }

    public IAsortymenty Asortymenty() => new KolekcjaAsortymentow(this);

    public KolekcjaObiektow<StawkaVat, IObiektBiznesowy<StawkaVat>> StawkiVat() => PoNazwie<StawkaVat>(s => s.Symbol);

    public KolekcjaObiektow<JednostkaMiary, IObiektBiznesowy<JednostkaMiary>> JednostkiMiar() => PoNazwie<JednostkaMiary>(j => j.Symbol);

    public KolekcjaObiektow<GrupaAsortymentu, IObiektBiznesowy<GrupaAsortymentu>> GrupyAsortymentu() => PoNazwie<GrupaAsortymentu>(g => g.Nazwa);

    public KolekcjaObiektow<CechaAsortymentu, IObiektBiznesowy<CechaAsortymentu>> CechyAsortymentu() => PoNazwie<CechaAsortymentu>(c => c.Nazwa);

    public KolekcjaObiektow<Grupa, IGrupa> Grupy() => new(this, g => new ObiektGrupy(this, g), g => g.Nazwa);

    public KolekcjaObiektow<PozycjaCennika, IPozycjaCennika> PozycjeCennika() => new(this, p => new ObiektPozycjiCennika(this, p));

    public IPodmioty Podmioty() => new KolekcjaPodmiotow(this);

    public Slownik<Panstwo> Panstwa() => new(this);

    public Slownik<Magazyn> Magazyny() => new(this);

    public Slownik<FormaPlatnosci> FormyPlatnosci() => new(this);

    public Slownik<Wojewodztwo> Wojewodztwa() => new(this);

    public Slownik<RodzajAsortymentu, RodzajeAsortymentuDomyslne> RodzajeAsortymentu() => new(this, _rodzaje);

    public Slownik<SzablonAsortymentu, SzablonyAsortymentuDomyslne> SzablonyAsortymentu() => new(this, _szablony);

    public Slownik<RodzajKontaktu, IRodzajeKontaktuDaneDomyslne> RodzajeKontaktu() => new(this, _rodzajeKontaktu);

    public Slownik<TypAdresu, TypyAdresuDomyslne> TypyAdresu() => new(this, _typyAdresu);

    public Slownik<CelPrzetwarzania, ICelePrzetwarzaniaDaneDomyslne> CelePrzetwarzania() => new(this, _cele);

    public FlagiWlasne FlagiWlasne() => new(_flagi);

    public IPolaWlasneStdAccessor UtworzPolaWlasneStdAccessor(EntityDataObjectBase dane) => new PolaWlasne(dane);

    public IPolaWlasneAdv2Accessor UtworzPolaWlasneAdv2Accessor(EntityDataObjectBase dane, bool doZapisu) => new PolaWlasne(dane);

    public KolekcjaDokumentow<IDokumentSprzedazy> DokumentySprzedazy() => new(this, d => new ObiektDokumentuSprzedazy(this, d));

    public KolekcjaDokumentow<IDokumentZakupu> DokumentyZakupu() => new(this, d => new ObiektDokumentuZakupu(this, d));

    public KolekcjaDokumentow<IDokumentZPozycjami> ZamowieniaOdKlientow() => Wydania();

    public KolekcjaDokumentow<IZamowienieDoDostawcy> ZamowieniaDoDostawcow() => new(this, d => new ObiektPrzyjecia(this, d));

    public KolekcjaDokumentow<IPrzyjecieZewnetrzne> PrzyjeciaZewnetrzne() => new(this, d => new ObiektPrzyjecia(this, d));

    public KolekcjaDokumentow<IDokumentZPozycjami> WydaniaZewnetrzne() => Wydania();

    public KolekcjaDokumentow<IPrzychodWewnetrzny> PrzychodyWewnetrzne() => new(this, d => new ObiektPrzyjecia(this, d));

    public KolekcjaDokumentow<IDokumentZPozycjami> RozchodyWewnetrzne() => Wydania();

    public KolekcjaDokumentow<IDokumentZPozycjami> WydaniaMiedzymagazynowe() => Wydania();

    public KolekcjaDokumentow<IPrzyjecieMiedzymagazynowe> PrzyjeciaMiedzymagazynowe() => new(this, d => new ObiektPrzyjecia(this, d));

    /// <summary>
    /// The empty body means disposing the stub handle releases nothing, while the real Uchwyt
    /// closes its connection to nexo.
    /// </summary>
    public void Dispose()
    {
    }

    private KolekcjaObiektow<T, IObiektBiznesowy<T>> PoNazwie<T>(Func<T, string?> nazwa) where T : EntityDataObjectBase, new() =>
        new(this, d => new ObiektBiznesowy<T>(this, d), nazwa);

    private KolekcjaDokumentow<IDokumentZPozycjami> Wydania() => new(this, d => new ObiektWydania(this, d));
}

/// <summary>Flagi własne obiektów, trzymane w uchwycie.</summary>
public sealed class FlagiWlasne
{
    private readonly Dictionary<(Type, int), (int Flaga, string Komentarz)> _flagi;

    internal FlagiWlasne(Dictionary<(Type, int), (int Flaga, string Komentarz)> flagi) => _flagi = flagi;

    public DescriptiveBoolean NadajFlage(int flaga, string komentarz, Type typ, int id)
    {
        _flagi[(typ, id)] = (flaga, komentarz);
        return new(true, null);
    }

    public DescriptiveBoolean UsunFlage(Type typ, int id)
    {
        _flagi.Remove((typ, id));
        return new(true, null);
    }
}
