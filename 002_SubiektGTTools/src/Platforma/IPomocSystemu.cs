namespace SubiektGTTools.Platforma;

/// <summary>
/// Pokazanie pomocy programu.
/// </summary>
public interface IPomocSystemu
{
    /// <summary>
    /// Takes a WPF Window as owner, so it must be called on the UI thread.
    /// </summary>
    void Pokaz(System.Windows.Window wlasciciel);
}
