namespace SubiektGTTools.Platforma;

/// <summary>
/// Otwarcie okna edycji połączenia z systemem.
/// </summary>
public interface IUstawieniaPolaczenia
{
    /// <summary>Czy połączenie jest skonfigurowane.</summary>
    bool Skonfigurowane { get; }

    /// <summary>Krótki opis połączenia.</summary>
    string Opis { get; }

    /// <summary>Pokazuje okno połączenia.</summary>
    bool Pokaz(System.Windows.Window wlasciciel);
}
