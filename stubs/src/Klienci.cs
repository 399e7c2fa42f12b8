// Zastępnik (stand-in) SDK Sfery nexo: nie jest to biblioteka InsERT. Podmioty (kontrahenci) i ich
// słowniki w pamięci uchwytu.

using System.Linq.Expressions;
using InsERT.Moria.API;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;

namespace InsERT.Moria.Klienci;

public interface IPodmioty
{
    DaneKolekcji<Podmiot> Dane { get; }

    IPodmiot UtworzFirme();

    IPodmiot UtworzOsobe();

    IPodmiot? Znajdz(Expression<Func<Podmiot, bool>> warunek);
}

public interface IPodmiot : IObiektBiznesowy<Podmiot>
{
    /// <summary>Dodaje adres; pierwszy adres staje się podstawowym.</summary>
    AdresPodmiotu DodajAdres(TypAdresu typ);

    void UsunKontakt(Kontakt kontakt);
}

public interface IGrupa : IObiektBiznesowy<Grupa>
{
}

public interface IRodzajeKontaktuDaneDomyslne
{
    RodzajKontaktu Telefon { get; }
    RodzajKontaktu Email { get; }
    RodzajKontaktu StronaInternetowa { get; }
    RodzajKontaktu GaduGadu { get; }
    RodzajKontaktu Skype { get; }
}

public interface ICelePrzetwarzaniaDaneDomyslne
{
    CelPrzetwarzania DaneOsobowe { get; }
    CelPrzetwarzania DaneOsoboweWCelachMarketingowych { get; }
    CelPrzetwarzania OtrzymywanieInformacjiPrzyPomocyKomunikacjiEleketronicznej { get; }
}

internal sealed record RodzajeKontaktuDomyslne(RodzajKontaktu Telefon, RodzajKontaktu Email, RodzajKontaktu StronaInternetowa,
    RodzajKontaktu GaduGadu, RodzajKontaktu Skype) : IRodzajeKontaktuDaneDomyslne;

internal sealed record CelePrzetwarzaniaDomyslne(CelPrzetwarzania DaneOsobowe, CelPrzetwarzania DaneOsoboweWCelachMarketingowych,
    CelPrzetwarzania OtrzymywanieInformacjiPrzyPomocyKomunikacjiEleketronicznej) : ICelePrzetwarzaniaDaneDomyslne;

internal sealed class KolekcjaPodmiotow(Uchwyt uchwyt)
    : KolekcjaObiektow<Podmiot, IPodmiot>(uchwyt, p => new ObiektPodmiotu(uchwyt, p)), IPodmioty
{
    public IPodmiot UtworzFirme() => new ObiektPodmiotu(Uchwyt, new Podmiot { Firma = new() });

    public IPodmiot UtworzOsobe() => new ObiektPodmiotu(Uchwyt, new Podmiot { Osoba = new() });
}

internal sealed class ObiektPodmiotu(Uchwyt uchwyt, Podmiot dane) : ObiektBiznesowy<Podmiot>(uchwyt, dane), IPodmiot
{
    public AdresPodmiotu DodajAdres(TypAdresu typ)
    {
        var adres = new AdresPodmiotu { TypAdresu = typ };
        Dane.Adresy.Add(adres);
        Dane.AdresPodstawowy ??= adres;
        return adres;
    }

    public void UsunKontakt(Kontakt kontakt) => Dane.Kontakty.Remove(kontakt);
}

internal sealed class ObiektGrupy(Uchwyt uchwyt, Grupa dane) : ObiektBiznesowy<Grupa>(uchwyt, dane), IGrupa;
