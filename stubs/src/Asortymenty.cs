// Zastępnik (stand-in) SDK Sfery nexo: nie jest to biblioteka InsERT. Obiekt biznesowy asortymentu
// zmienia encję w pamięci uchwytu.

using System.Linq.Expressions;
using InsERT.Moria.API;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Moria.Zdjecia;
using InsERT.Mox.ObiektyBiznesowe;

namespace InsERT.Moria.Asortymenty;

/// <summary>Rola podmiotu w DaneAsortymentuDlaPodmiotow.Rola.</summary>
public enum RoleDlaPodmiotu
{
    Dostawca = 0,
    Producent = 1,
}

public interface IAsortymenty
{
    DaneAsortymentow Dane { get; }

    IAsortyment Utworz();

    IAsortyment Znajdz(Asortyment dane);

    IAsortyment? Znajdz(Expression<Func<Asortyment, bool>> warunek);
}

public interface IAsortyment : IObiektBiznesowy<Asortyment>
{
    SkladnikiAsortymentu Skladniki { get; }

    JednostkiMiaryAsortymentu JednostkiMiary { get; }

    DostawcyAsortymentu Dostawcy { get; }

    ProducentAsortymentu Producent { get; }

    void Aktywuj();

    bool Deaktywuj();

    void AutoSymbol();

    void WypelnijNaPodstawieSzablonu(SzablonAsortymentu szablon);

    void UstawStanMinimalny(Magazyn magazyn, decimal stan);

    IGaleriaZdjecObiektu PobierzGalerieZdjec();
}

public sealed class DaneAsortymentow : DaneKolekcji<Asortyment>
{
    internal DaneAsortymentow(Uchwyt uchwyt) : base(uchwyt)
    {
    }

    /// <summary>Asortyment w koszu.</summary>
    public IEnumerable<Asortyment> Nieaktywne() => Uchwyt.Tabela<Asortyment>().Where(a => a.WKoszu);
}

internal sealed class KolekcjaAsortymentow(Uchwyt uchwyt)
    : KolekcjaObiektow<Asortyment, IAsortyment>(uchwyt, a => new ObiektAsortymentu(uchwyt, a)), IAsortymenty
{
    public new DaneAsortymentow Dane => new(Uchwyt);
}

internal sealed class ObiektAsortymentu : ObiektBiznesowy<Asortyment>, IAsortyment
{
    internal ObiektAsortymentu(Uchwyt uchwyt, Asortyment dane) : base(uchwyt, dane)
    {
        Skladniki = new(this);
        JednostkiMiary = new(dane);
        Dostawcy = new(dane);
        Producent = new(dane);
    }

    public SkladnikiAsortymentu Skladniki { get; }

    public JednostkiMiaryAsortymentu JednostkiMiary { get; }

    public DostawcyAsortymentu Dostawcy { get; }

    public ProducentAsortymentu Producent { get; }

    public void Aktywuj()
    {
        if (!Dane.WKoszu) return;
        Dane.WKoszu = false;
        Zmodyfikowany = true;
    }

    /// <summary>Przenosi do kosza i zapisuje.</summary>
    public bool Deaktywuj()
    {
        Dane.WKoszu = true;
        return Zapisz();
    }

    /// <summary>Pierwszy wolny symbol postaci A1, A2…</summary>
    public void AutoSymbol()
    {
        var zajete = Uchwyt.Tabela<Asortyment>().Select(a => a.Symbol).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var n = 1;
        while (zajete.Contains("A" + n)) n++;
        Dane.Symbol = "A" + n;
    }

    /// <summary>Rodzaj i jednostka podstawowa z szablonu; jednostka podstawowa obsługuje wszystkie role.</summary>
    public void WypelnijNaPodstawieSzablonu(SzablonAsortymentu szablon)
    {
        Dane.Rodzaj = szablon.Rodzaj;
        var podstawowa = new JednostkaMiaryAsortymentu { JednostkaMiary = szablon.JednostkaMiary };
        Dane.JednostkiMiar.Add(podstawowa);
        Dane.PodstawowaJednostkaMiaryAsortymentu = podstawowa;
        Dane.JednostkaSprzedazy = Dane.JednostkaZakupu = Dane.JednostkaMagazynowa = Dane.JednostkaPorownawcza = podstawowa;
    }

    public void UstawStanMinimalny(Magazyn magazyn, decimal stan) => Dane.StanyMinimalne[magazyn] = stan;

    public IGaleriaZdjecObiektu PobierzGalerieZdjec() => new GaleriaZdjec(this);
}

/// <summary>Składniki kompletu.</summary>
public sealed class SkladnikiAsortymentu
{
    private readonly ObiektAsortymentu _komplet;

    internal SkladnikiAsortymentu(ObiektAsortymentu komplet) => _komplet = komplet;

    public IEnumerable<SkladnikKompletu> Wszystkie => _komplet.Dane.SkladnikiKompletu;

    /// <summary>Dodaje zapisany asortyment o podanym Id jako ostatni składnik.</summary>
    public void Dodaj(int idSkladnika, decimal ilosc)
    {
        var skladnik = _komplet.Uchwyt.Tabela<Asortyment>().FirstOrDefault(a => a.Id == idSkladnika)
            ?? throw new InvalidOperationException($"Nie ma asortymentu o Id {idSkladnika}.");
        var lista = _komplet.Dane.SkladnikiKompletu;
        lista.Add(new SkladnikKompletu
        {
            Skladnik = skladnik,
            Ilosc = ilosc,
            LiczbaPorzadkowa = lista.Count == 0 ? 1 : lista.Max(s => s.LiczbaPorzadkowa) + 1,
        });
    }

    public void Usun(Asortyment? skladnik) => _komplet.Dane.SkladnikiKompletu.RemoveAll(s => s.Skladnik == skladnik);
}

/// <summary>Jednostki miary asortymentu i przeliczniki między nimi.</summary>
public sealed class JednostkiMiaryAsortymentu
{
    private readonly Asortyment _dane;

    internal JednostkiMiaryAsortymentu(Asortyment dane) => _dane = dane;

    public JednostkaMiaryAsortymentu? ZnajdzJednostkeMiary(JednostkaMiary jednostka) =>
        _dane.JednostkiMiar.FirstOrDefault(j => j.JednostkaMiary.Id == jednostka.Id);

    /// <summary>Dodaje jednostkę: liczbaNowej jej sztuk to liczbaPodrzednej jednostek podrzędnych.</summary>
    public JednostkaMiaryAsortymentu DodajJednostkeMiary(JednostkaMiary jednostka, JednostkaMiaryAsortymentu podrzedna,
        decimal liczbaNowej, decimal liczbaPodrzednej)
    {
        var nowa = new JednostkaMiaryAsortymentu { JednostkaMiary = jednostka };
        var przelicznik = new PrzelicznikJednostekMiary
        {
            JednostkaNadrzedna = nowa,
            JednostkaPodrzedna = podrzedna,
            LiczbaJednostkiNadrzednej = liczbaNowej,
            LiczbaJednostkiPodrzednej = liczbaPodrzednej,
        };
        nowa.PrzelicznikJednostkiNadrzednej.Add(przelicznik);
        podrzedna.PrzelicznikJednostkiPodrzednej.Add(przelicznik);
        _dane.JednostkiMiar.Add(nowa);
        return nowa;
    }

    /// <summary>Ustawia jednostkę podstawową, dodając ją do asortymentu, gdy jej nie ma.</summary>
    public void UstawPodstawowaJednostkeMiary(JednostkaMiary jednostka)
    {
        var jma = ZnajdzJednostkeMiary(jednostka);
        if (jma is null)
        {
            jma = new JednostkaMiaryAsortymentu { JednostkaMiary = jednostka };
            _dane.JednostkiMiar.Add(jma);
        }
        _dane.PodstawowaJednostkaMiaryAsortymentu = jma;
    }

    /// <summary>Usuwa jednostkę, chyba że jest podstawowa.</summary>
    public void UsunJednostkeMiary(JednostkaMiary jednostka)
    {
        if (ZnajdzJednostkeMiary(jednostka) is not { } jma) return;
        if (jma == _dane.PodstawowaJednostkaMiaryAsortymentu)
            throw new InvalidOperationException("Nie można usunąć jednostki podstawowej.");
        _dane.JednostkiMiar.Remove(jma);
    }
}

/// <summary>Dostawcy asortymentu.</summary>
public sealed class DostawcyAsortymentu
{
    private readonly Asortyment _dane;

    internal DostawcyAsortymentu(Asortyment dane) => _dane = dane;

    public DaneAsortymentuDlaPodmiotow? Podstawowy
    {
        set => _dane.DaneAsortymentuDostawcyPodstawowego = value;
    }

    public DaneAsortymentuDlaPodmiotow Dodaj(Podmiot dostawca)
    {
        var nowy = new DaneAsortymentuDlaPodmiotow { Rola = (int)RoleDlaPodmiotu.Dostawca, Podmiot = dostawca };
        _dane.DaneAsortymentuDlaPodmiotow.Add(nowy);
        return nowy;
    }

    public void Usun(Podmiot dostawca)
    {
        _dane.DaneAsortymentuDlaPodmiotow.RemoveAll(d => d.Rola == (int)RoleDlaPodmiotu.Dostawca && d.Podmiot == dostawca);
        if (_dane.DaneAsortymentuDostawcyPodstawowego?.Podmiot == dostawca) _dane.DaneAsortymentuDostawcyPodstawowego = null;
    }
}

/// <summary>Producent asortymentu: najwyżej jeden.</summary>
public sealed class ProducentAsortymentu
{
    private readonly Asortyment _dane;

    internal ProducentAsortymentu(Asortyment dane) => _dane = dane;

    public void Ustaw(Podmiot producent)
    {
        Usun();
        _dane.DaneAsortymentuDlaPodmiotow.Add(new DaneAsortymentuDlaPodmiotow { Rola = (int)RoleDlaPodmiotu.Producent, Podmiot = producent });
    }

    public void Usun() => _dane.DaneAsortymentuDlaPodmiotow.RemoveAll(d => d.Rola == (int)RoleDlaPodmiotu.Producent);
}
