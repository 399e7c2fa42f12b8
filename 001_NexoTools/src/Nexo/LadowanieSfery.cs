using System.Reflection;
using System.Runtime.Loader;
using Serilog;

namespace NexoTools.Nexo;

/// <summary>
/// Pozwala procesowi wczytać zestawy Sfery z folderu Binaries wskazanej instalacji nexo.
/// Raz wczytanych zestawów nie da się podmienić, więc inny folder wymaga ponownego uruchomienia programu.
/// </summary>
public static class LadowanieSfery
{
    private static readonly object Blokada = new();
    private static string? _katalog;
    private static bool _wczytano;

    /// <exception cref="InvalidOperationException">Zestawy Sfery z innego folderu są już wczytane.</exception>
    public static void Ustaw(string katalog)
    {
        var pelny = Path.GetFullPath(katalog);
        lock (Blokada)
        {
            if (string.Equals(_katalog, pelny, StringComparison.OrdinalIgnoreCase)) return;
            if (_wczytano)
                throw new InvalidOperationException(
                    $"Zmieniono instalację nexo na „{pelny}”, a Sfera z „{_katalog}” jest już wczytana. " +
                    "Uruchom program ponownie, aby połączyć się przez nową instalację.");
            if (_katalog is null) AssemblyLoadContext.Default.Resolving += Wczytaj;
            _katalog = pelny;
        }
    }

    private static Assembly? Wczytaj(AssemblyLoadContext kontekst, AssemblyName nazwa)
    {
        string plik;
        lock (Blokada)
        {
            if (_katalog is null || nazwa.Name is null) return null;
            plik = Path.Combine(_katalog, nazwa.Name + ".dll");
            if (!File.Exists(plik)) return null;
            _wczytano = true;
        }
        Log.Debug("Wczytuję {Plik}", plik);
        return kontekst.LoadFromAssemblyPath(plik);
    }
}
