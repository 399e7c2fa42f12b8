namespace NexoTools.Dane;

/// <summary>
/// Pamięć podręczna wyliczonych słowników. Każdy słownik jest zapisany pod własnym kluczem.
/// </summary>
public sealed class SlownikiNexo
{
    private readonly Dictionary<string, object> _pamiec = new(StringComparer.Ordinal);
    private readonly object _blokada = new();

    /// <summary>
    /// Zwraca wartość słownika z pamięci. Jeśli jej tam nie ma, wylicza ją i zapisuje.
    /// Wartość zostaje w pamięci do wywołania <see cref="Wyczysc"/>.
    /// </summary>
    public T Pobierz<T>(string klucz, Func<T> wylicz)
    {
        lock (_blokada)
        {
            // The cast throws if the same key was stored with a different T.
            if (_pamiec.TryGetValue(klucz, out var istniejaca))
                return (T)istniejaca;
        }

        // The value is computed outside the lock, so two callers with the same key may both
        // compute it; the last write stays. If wylicz throws, nothing is stored.
        var wynik = wylicz();

        lock (_blokada)
            _pamiec[klucz] = wynik!;

        return wynik;
    }

    /// <summary>Kasuje wszystkie zebrane słowniki.</summary>
    public void Wyczysc()
    {
        lock (_blokada)
            _pamiec.Clear();
    }
}
