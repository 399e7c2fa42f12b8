namespace SubiektGTTools.Features.Wizard;

/// <summary>
/// Decyzja użytkownika wobec zdublowanych rekordów.
/// </summary>
public enum DuplicateResolution
{
    /// <summary>
    /// Anuluj — nie zmieniaj nic w zaznaczeniu (plik został załadowany, ale nie przeliczamy).
    /// Cancel is 0, so an unset decision means cancelling.
    /// </summary>
    Cancel = 0,
    /// <summary>Dla każdej grupy zostaw pierwszy wiersz, pozostałe oznacz jako Pominięty.</summary>
    KeepFirst = 1,
    /// <summary>Dla każdej grupy zostaw ostatni wiersz, pozostałe oznacz jako Pominięty.</summary>
    KeepLast = 2,
    /// <summary>Oznacz wszystkie duplikaty (wszystkie wiersze grup) jako Pominięty.</summary>
    SkipAll = 3
}
