// Zastępnik (stand-in) SDK Sfery nexo: nie jest to biblioteka InsERT. Galeria zdjęć asortymentu w pamięci.

using InsERT.Moria.Asortymenty;

namespace InsERT.Moria.Zdjecia;

public sealed class Zdjecie
{
    internal Zdjecie(string nazwa, string format, byte[] dane)
    {
        Nazwa = nazwa;
        Format = format;
        Dane = dane;
    }

    public string Nazwa { get; }

    public bool CzyGlowneZdjecie { get; internal set; }

    internal string Format { get; }

    internal byte[] Dane { get; }
}

public interface IGaleriaZdjecObiektu
{
    IEnumerable<Zdjecie> PobierzZdjecia();

    void DodajZdjecie(string nazwa, string format, byte[] dane);

    void OdlaczZdjecie(Zdjecie zdjecie);

    void UstawJakoPodstawowe(Zdjecie zdjecie);
}

/// <summary>Galeria asortymentu; każda zmiana oznacza asortyment jako zmodyfikowany.</summary>
internal sealed class GaleriaZdjec(ObiektAsortymentu asortyment) : IGaleriaZdjecObiektu
{
    private List<Zdjecie> Zdjecia => asortyment.Dane.Zdjecia;

    public IEnumerable<Zdjecie> PobierzZdjecia() => Zdjecia;

    public void DodajZdjecie(string nazwa, string format, byte[] dane)
    {
        Zdjecia.Add(new Zdjecie(nazwa, format, dane) { CzyGlowneZdjecie = Zdjecia.Count == 0 });
        asortyment.Zmodyfikowany = true;
    }

    public void OdlaczZdjecie(Zdjecie zdjecie)
    {
        Zdjecia.Remove(zdjecie);
        asortyment.Zmodyfikowany = true;
    }

    public void UstawJakoPodstawowe(Zdjecie zdjecie)
    {
        foreach (var z in Zdjecia) z.CzyGlowneZdjecie = z == zdjecie;
        asortyment.Zmodyfikowany = true;
    }
}
