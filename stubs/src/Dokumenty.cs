// Zastępnik (stand-in) SDK Sfery nexo: nie jest to biblioteka InsERT. Dokumenty handlowe i magazynowe
// z pozycjami w pamięci uchwytu; zastępnik nie prowadzi stanów magazynowych.

using System.Linq.Expressions;
using InsERT.Moria.API;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;

namespace InsERT.Moria.Dokumenty.Logistyka;

public interface IDokument : IObiektBiznesowy
{
    Dokument Dokument { get; }
}

public interface IPozycjeDokumentu
{
    PozycjaDokumentu Dodaj(Asortyment asortyment, decimal ilosc, JednostkaMiaryAsortymentu? jednostka);
}

/// <summary>Dokument rozchodowy albo zamówienie od klienta.</summary>
public interface IDokumentZPozycjami : IDokument
{
    IPozycjeDokumentu Pozycje { get; }
}

public interface IDokumentSprzedazy : IDokumentZPozycjami
{
    Dokument Dane { get; }

    BrakiDokumentu Braki { get; }

    PlatnosciDokumentu Platnosci { get; }
}

public interface IDokumentZakupu : IDokument
{
    IPozycjeDokumentu Pozycje { get; }

    Dokument Dane { get; }

    PlatnosciDokumentu Platnosci { get; }
}

public interface IPrzyjecieZewnetrzne : IDokument
{
    IPozycjeDokumentu Pozycje { get; }
}

public interface IZamowienieDoDostawcy : IDokument
{
    IPozycjeDokumentu Pozycje { get; }
}

public interface IPrzychodWewnetrzny : IDokument
{
    IPozycjeDokumentu Pozycje { get; }
}

public interface IPrzyjecieMiedzymagazynowe : IDokument
{
    IPozycjeDokumentu Pozycje { get; }
}

/// <summary>Brak towaru na magazynie dla pozycji dokumentu sprzedaży.</summary>
public sealed record BrakPozycji(PozycjaDokumentu? Pozycja, decimal IloscBrakujaca);

public sealed class BrakiDokumentu
{
    public List<BrakPozycji> Lista { get; } = [];

    public bool PosiadaBraki => Lista.Count > 0;
}

public sealed class PlatnosciDokumentu
{
    private readonly Dokument _dokument;

    internal PlatnosciDokumentu(Dokument dokument) => _dokument = dokument;

    public void DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu() =>
        _dokument.PlatnosciDokumentow.Add(new PlatnoscDokumentu
        {
            KwotaPlatnosci = _dokument.KwotaDoZaplaty,
            KwotaDokumentu = _dokument.KwotaDoZaplaty,
        });
}

public sealed class KolekcjaDokumentow<TObiekt> where TObiekt : class, IDokument
{
    private readonly Uchwyt _uchwyt;
    private readonly Func<Dokument, TObiekt> _obiekt;

    internal KolekcjaDokumentow(Uchwyt uchwyt, Func<Dokument, TObiekt> obiekt)
    {
        _uchwyt = uchwyt;
        _obiekt = obiekt;
    }

    public TObiekt? Znajdz(Expression<Func<Dokument, bool>> warunek) =>
        new DaneKolekcji<Dokument>(_uchwyt).Pierwszy(warunek) is { } dane ? _obiekt(dane) : null;
}

/// <summary>Dokument z pozycjami. Przeliczenie sumuje wartości brutto po rabacie w kwotę do zapłaty.</summary>
internal abstract class ObiektDokumentu : ObiektBiznesowy<Dokument>, IDokument, IPrzelicz, IPozycjeDokumentu
{
    private protected ObiektDokumentu(Uchwyt uchwyt, Dokument dane) : base(uchwyt, dane)
    {
    }

    public Dokument Dokument => Dane;

    public IPozycjeDokumentu Pozycje => this;

    public PozycjaDokumentu Dodaj(Asortyment asortyment, decimal ilosc, JednostkaMiaryAsortymentu? jednostka)
    {
        var pozycja = new PozycjaDokumentu
        {
            JednostkaMiaryAs = jednostka ?? asortyment.PodstawowaJednostkaMiaryAsortymentu,
            StawkaVat = asortyment.StawkaVatSprzedaz,
        };
        Dane.Pozycje.Add(pozycja);
        return pozycja;
    }

    public void Przelicz() => Dane.KwotaDoZaplaty = Dane.Pozycje.Sum(p => p.Wartosc.BruttoPoRabacie);
}

/// <summary>Dokument rozchodowy albo zamówienie od klienta.</summary>
internal sealed class ObiektWydania(Uchwyt uchwyt, Dokument dane) : ObiektDokumentu(uchwyt, dane), IDokumentZPozycjami;

internal sealed class ObiektDokumentuSprzedazy : ObiektDokumentu, IDokumentSprzedazy
{
    internal ObiektDokumentuSprzedazy(Uchwyt uchwyt, Dokument dane) : base(uchwyt, dane) => Platnosci = new(dane);

    public BrakiDokumentu Braki { get; } = new();

    public PlatnosciDokumentu Platnosci { get; }
}

internal sealed class ObiektDokumentuZakupu : ObiektDokumentu, IDokumentZakupu
{
    internal ObiektDokumentuZakupu(Uchwyt uchwyt, Dokument dane) : base(uchwyt, dane) => Platnosci = new(dane);

    public PlatnosciDokumentu Platnosci { get; }
}

/// <summary>Dokument przychodowy albo zamówienie do dostawcy.</summary>
internal sealed class ObiektPrzyjecia(Uchwyt uchwyt, Dokument dane)
    : ObiektDokumentu(uchwyt, dane), IPrzyjecieZewnetrzne, IZamowienieDoDostawcy, IPrzychodWewnetrzny, IPrzyjecieMiedzymagazynowe;
