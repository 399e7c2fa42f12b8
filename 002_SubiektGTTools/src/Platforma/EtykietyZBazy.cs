using System.Text.RegularExpressions;
using SubiektGTTools.Application.Services;

namespace SubiektGTTools.Platforma;

/// <summary>
/// Mapuje stale pole eksportu (<c>tc_CenaNetto3</c>, <c>tw_Pole2</c>...) na
/// AKTUALNA etykiete z bazy (poziom cen 3 = "Hurt", pole wlasne 2 = "Marka").
/// <c>null</c> = pole bez etykiety w bazie.
/// </summary>
public static class EtykietyZBazy
{
    /// <summary>
    /// Level is one or two digits, so names like tc_Zysk12 or tc_CenaNetto0 also match, and
    /// IgnoreCase accepts any casing.
    /// </summary>
    private static readonly Regex Cena =
        new(@"^tc_(CenaNetto|CenaBrutto|Zysk|Narzut|Marza)(\d{1,2})$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex Pole =
        new(@"^(tw|knt)_Pole([1-8])$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Poziom cennika z pola <c>tc_Cena...</c>; <c>null</c> gdy to nie jest
    /// pole cenowe.
    /// </summary>
    public static int? PoziomCen(string pole)
    {
        var cena = Cena.Match(pole);
        // At most two digits, so int.Parse cannot overflow; level 0 comes back as 0, not null.
        return cena.Success ? int.Parse(cena.Groups[2].Value) : null;
    }

    /// <summary>
    /// Opis pola z bieżącą etykietą z bazy (np. <c>"Cena netto – Hurt"</c>,
    /// <c>"Pole własne – Marka"</c>); <c>null</c> gdy pole nie jest polem cenowym
    /// ani polem własnym albo baza nie podaje dla niego etykiety.
    /// </summary>
    public static string? Opis(string pole, NazwyZBazy nazwy)
    {
        var cena = Cena.Match(pole);
        if (cena.Success)
        {
            var poziom = int.Parse(cena.Groups[2].Value);
            // Level 0 and levels missing from PoziomyCen get no label.
            if (poziom < 1 || !nazwy.PoziomyCen.TryGetValue(poziom, out var etykieta))
                return null;
            // Lowercased because the pattern ignores case; the default arm can only be Marza.
            var etykietaDefinicji = cena.Groups[1].Value.ToLowerInvariant() switch
            {
                "cenanetto" => "Cena netto",
                "cenabrutto" => "Cena brutto",
                "zysk" => "Zysk",
                "narzut" => "Narzut",
                _ => "Marża",
            };
            // tc_CenaNetto3 with level 3 labelled "Hurt" gives "Cena netto – Hurt".
            return $"{etykietaDefinicji} – {etykieta}";
        }

        var definicja = Pole.Match(pole);
        if (!definicja.Success) return null;

        var slownik = definicja.Groups[1].Value.Equals("tw", StringComparison.OrdinalIgnoreCase)
            ? nazwy.PolaWlasneTowaru
            : nazwy.PolaWlasneKontrahenta;
        var indeks = int.Parse(definicja.Groups[2].Value);
        return slownik.TryGetValue(indeks, out var etykietaPola) ? $"Pole własne – {etykietaPola}" : null;
    }
}
