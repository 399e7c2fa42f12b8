using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace NexoTools.Import;

/// <summary>
/// Opisy wyjątków z warstwy nexo — używane przez DokumentyNexo.
/// </summary>
internal static partial class DokumentyNexoOpisy
{
    /// <summary>Komunikat wyjątku bez opakowań (AggregateException, TargetInvocationException)
    /// i z pominięciem dopisku „(Parameter '…')" na końcu.</summary>
    public static string OpisWyjatku(Exception ex)
    {
        var baza = ex;
        // Unwraps until the exception is not a wrapper or has no inner one.
        while ((baza is AggregateException || baza is TargetInvocationException) && baza.InnerException != null)
        {
            baza = baza.InnerException;
        }
        var opis = DopisekParametru().Replace(baza.Message ?? "", "").Trim();
        return opis.Length == 0 ? "nexo zgłosiło błąd bez opisu" : opis;
    }

    /// <summary>
    /// Strips the "(Parameter 'name')" suffix that ArgumentException appends to its message.
    /// </summary>
    [GeneratedRegex(@"\s*\(Parameter '[^']*'\)\s*$")]
    private static partial Regex DopisekParametru();

    /// <summary>Liczba miejsc po przecinku wartości (najwyżej 28).</summary>
    public static int MiejscaPoPrzecinku(decimal v)
    {
        v = Math.Abs(v);
        var n = 0;
        // Trailing zeros do not count, so 1.250m gives 2. The cap of 28 is decimal's largest
        // scale.
        while (v != decimal.Truncate(v) && n < 28)
        {
            v *= 10;
            n++;
        }
        return n;
    }
}
