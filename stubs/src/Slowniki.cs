// Zastępnik (stand-in) SDK Sfery nexo: nie jest to biblioteka InsERT. Dane domyślne słowników,
// zakładane przez uchwyt, oraz pozycje cenników i pola własne.

using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.DataAccess.EntityFramework;
using InsERT.Mox.ObiektyBiznesowe;

namespace InsERT.Moria.Slowniki
{
    public sealed record RodzajeAsortymentuDomyslne(RodzajAsortymentu Opakowanie, RodzajAsortymentu Komplet);

    public sealed record SzablonyAsortymentuDomyslne(SzablonAsortymentu Towar, SzablonAsortymentu Usluga, SzablonAsortymentu Opakowanie,
        SzablonAsortymentu Komplet, SzablonAsortymentu Oplata);

    public sealed record TypyAdresuDomyslne(TypAdresu Glowny, TypAdresu DoWysylki);
}

namespace InsERT.Moria.CennikiICeny
{
    public interface IPozycjaCennika : IObiektBiznesowy<PozycjaCennika>
    {
        void PrzeliczPozycjeWgNetto();

        void PrzeliczPozycjeWgBrutto();
    }

    /// <summary>Przelicza cenę pozycji stawką VAT sprzedaży asortymentu.</summary>
    internal sealed class ObiektPozycjiCennika(Uchwyt uchwyt, PozycjaCennika dane) : ObiektBiznesowy<PozycjaCennika>(uchwyt, dane), IPozycjaCennika
    {
        private decimal Mnoznik => 1 + (Dane.Asortyment.StawkaVatSprzedaz?.Stawka ?? 0);

        public void PrzeliczPozycjeWgNetto() => Dane.CenaBrutto = Math.Round(Dane.CenaNetto * Mnoznik, 2);

        public void PrzeliczPozycjeWgBrutto() => Dane.CenaNetto = Math.Round(Dane.CenaBrutto / Mnoznik, 2);
    }
}

namespace InsERT.Moria.Narzedzia.PolaWlasne2
{
    public interface IPolaWlasneStdAccessor
    {
        void UstawWartoscPoId(string pole, string? wartosc);
    }

    public interface IPolaWlasneAdv2Accessor
    {
        void UstawWartoscTypuTekst(string pole, string? wartosc);

        void UstawWartoscTypuLiczbaCalkowita(string pole, int? wartosc);

        void UstawWartoscTypuLiczbaRzeczywista(string pole, decimal? wartosc);

        void UstawWartoscTypuData(string pole, DateTime? wartosc);

        void UstawWartoscTypuLogicznego(string pole, bool? wartosc);
    }

    /// <summary>Wartości pól własnych zapisywane wprost w encji.</summary>
    internal sealed class PolaWlasne(EntityDataObjectBase dane) : IPolaWlasneStdAccessor, IPolaWlasneAdv2Accessor
    {
        public void UstawWartoscPoId(string pole, string? wartosc) => dane.PolaWlasne[pole] = wartosc;

        public void UstawWartoscTypuTekst(string pole, string? wartosc) => dane.PolaWlasne[pole] = wartosc;

        public void UstawWartoscTypuLiczbaCalkowita(string pole, int? wartosc) => dane.PolaWlasne[pole] = wartosc;

        public void UstawWartoscTypuLiczbaRzeczywista(string pole, decimal? wartosc) => dane.PolaWlasne[pole] = wartosc;

        public void UstawWartoscTypuData(string pole, DateTime? wartosc) => dane.PolaWlasne[pole] = wartosc;

        public void UstawWartoscTypuLogicznego(string pole, bool? wartosc) => dane.PolaWlasne[pole] = wartosc;
    }
}
