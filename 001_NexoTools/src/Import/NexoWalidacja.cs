namespace NexoTools.Import;

/// <summary>
/// Walidacja i normalizacja wartości z arkusza importu: słowa czyszczące, NIP,
/// EAN/GTIN, liczby, Tak/Nie oraz listy atrybutów.
/// </summary>
public static class WalidacjaNexo
{
    /// <summary>
    /// Compared after trimming and ignoring case, so a cell holding " null " or "Delete" clears the
    /// property instead of storing that word.
    /// </summary>
    static readonly HashSet<string> SlowaCzyszczace =
        new(StringComparer.OrdinalIgnoreCase) { "NULL", "USUŃ", "CLEAR", "DELETE", "RESET" };

    /// <summary>Oddzielniki listy atrybutów — przecinek, średnik, pionowa kreska,
    /// przejścia wiersza i tabulator.</summary>
    public static readonly char[] SeparatoryListy = [',', ';', '|', '\n', '\r', '\t'];

    public static bool Puste(string? v) => string.IsNullOrWhiteSpace(v);

    /// <summary>Słowo, które oznacza "wyczyść tę właściwość".</summary>
    public static bool Czysc(string? v) => v is not null && SlowaCzyszczace.Contains(v.Trim());

    /// <summary>
    /// Wartość tekstowa: <c>null</c>, gdy brak wartości; pusty tekst, gdy podano słowo
    /// czyszczące; w pozostałych przypadkach wartość bez otaczających spacji.
    /// </summary>
    public static string? Tekst(string? v) => Puste(v) ? null : Czysc(v!) ? "" : v!.Trim();

    /// <summary>Tylko cyfry z wartości.</summary>
    public static string TylkoCyfry(string v)
    {
        if (string.IsNullOrEmpty(v)) return "";
        var sb = new System.Text.StringBuilder(v.Length);
        foreach (var ch in v)
            if (ch is >= '0' and <= '9') sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>NIP bez kresek i spacji, bez prefiksu PL.</summary>
    public static string NormalizujNip(string nip)
    {
        var n = nip.Trim().Replace("-", "").Replace(" ", "");
        // PL is dropped only when digits follow, so a value like "PLASTIK" is returned unchanged.
        if (n.StartsWith("PL", StringComparison.OrdinalIgnoreCase) && n.Length > 2 && n[2..].All(char.IsDigit))
            n = n[2..];
        return n;
    }

    /// <summary>Suma kontrolna NIP-u: wagi 6,5,7,2,3,4,5,6,7 — reszta z dzielenia przez 11 to cyfra kontrolna.</summary>
    public static bool NipPoprawny(string nip)
    {
        // IsAsciiDigit rejects other Unicode digits, which would break the nip[i] - '0' arithmetic
        // below.
        if (nip.Length != 10 || !nip.All(char.IsAsciiDigit)) return false;
        int[] wagi = [6, 5, 7, 2, 3, 4, 5, 6, 7];
        int suma = 0;
        for (int i = 0; i < 9; i++) suma += (nip[i] - '0') * wagi[i];
        var k = suma % 11;
        // A remainder of 10 cannot be written as one check digit, so such numbers are always
        // invalid.
        return k != 10 && k == nip[9] - '0';
    }

    /// <summary>Czy wartość ma kształt EAN/GTIN — 8, 12, 13 lub 14 cyfr.</summary>
    public static bool WygladaNaEan(string kod) =>
        kod.Length is 8 or 12 or 13 or 14 && kod.All(char.IsAsciiDigit);

    /// <summary>Suma kontrolna EAN/GTIN; wartości, które nie wyglądają na EAN, przechodzą.</summary>
    public static bool EanPoprawny(string? kod)
    {
        // Internal codes of other lengths or with letters are accepted unchecked.
        if (!WygladaNaEan(kod!)) return true;
        int suma = 0;
        // Weights run 3,1,3… from the digit left of the check digit. For 96385074:
        // 7·3+0·1+5·3+8·1+3·3+6·1+9·3 = 86.
        for (int i = kod!.Length - 2, waga = 3; i >= 0; i--, waga = waga == 3 ? 1 : 3)
            suma += (kod[i] - '0') * waga;
        // The outer % 10 turns a sum ending in 0 into check digit 0, not 10. For 86: (10 - 6) % 10
        // = 4, which matches the last digit.
        return (10 - suma % 10) % 10 == kod[^1] - '0';
    }

    /// <summary>Lista atrybutów: kolejność zachowana, duplikaty (bez względu na wielkość liter)
    /// do jednego wystąpienia.</summary>
    public static List<string> Lista(string wartosc) =>
        wartosc.Split(SeparatoryListy, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
               .Distinct(StringComparer.OrdinalIgnoreCase)
               .ToList();

    public static string Przytnij(string v, int max, string pole, Uwagi uwagi)
    {
        if (v.Length <= max) return v;
        uwagi.Dodaj($"{pole} skrócono do {max} znaków (tyle mieści nexo)");
        // max must not be negative, or the slice throws.
        return v[..max];
    }

    /// <summary>Liczba z arkusza — spacje i znak % są pomijane, przecinek lub kropka
    /// służą za separator dziesiętny.</summary>
    public static bool SprobujLiczbe(string? v, out decimal wynik)
    {
        wynik = 0;
        if (Puste(v)) return false;
        // Removing "%" makes "23%" parse as 23, not 0.23.
        var s = v!.Trim().Replace(" ", "").Replace("\u00A0", "").Replace("%", "");
        // Sam przecinek to separator dziesiętny.
        var ma_kropke = s.Contains('.');
        var ma_przecinek = s.Contains(',');
        // "1,234" becomes 1.234, not 1234.
        if (ma_przecinek && !ma_kropke)
            s = s.Replace(',', '.');
        else if (ma_kropke && ma_przecinek) // obie: tysiące i część dziesiętna — kolejność rozstrzyga rodzaj
            s = s.LastIndexOf(',') > s.LastIndexOf('.') ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
        return decimal.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out wynik);
    }

    /// <summary>Wartość logiczna — "Tak"/"Nie", true/false, 1/0 i podobne.
    /// null, gdy wartość jest pusta lub nierozpoznana.</summary>
    public static bool? TakNie(string? v)
    {
        if (Puste(v)) return null;
        // Unrecognised answers give null, the same as an empty cell.
        return v!.Trim().ToLowerInvariant() switch
        {
            "true" or "tak" or "yes" or "1" or "t" or "y" => true,
            "false" or "nie" or "no" or "0" or "n" => false,
            _ => null,
        };
    }
}

/// <summary>
/// Uwagi zebrane dla pozycji importu, bez powtórzeń.
/// </summary>
public sealed class Uwagi
{
    readonly List<string> _lista = [];

    public void Dodaj(string tekst)
    {
        // Duplicates are compared case-sensitively.
        if (!string.IsNullOrWhiteSpace(tekst) && !_lista.Contains(tekst))
            _lista.Add(tekst);
    }

    public bool Puste => _lista.Count == 0;

    public string? Polacz(string? istniejace)
    {
        if (_lista.Count == 0) return istniejace;
        var nowe = string.Join("; ", _lista);
        // Trailing separators are trimmed first, so "stara;" plus "a" gives "stara; a", not
        // "stara;; a".
        return string.IsNullOrWhiteSpace(istniejace) ? nowe : $"{istniejace!.TrimEnd(' ', ',', ';')}; {nowe}";
    }

    public override string ToString() => string.Join("; ", _lista);
}
