namespace SubiektGTTools.Application.Services;

/// <summary>
/// Kody typu pola rozszerzonego w <see cref="ExtendedFieldDef.Typ"/>; pole ze słownikiem (5) zapis pomija.
/// </summary>
public enum TypyPolaEksportu
{
    Tekst = 1,
    Calkowita = 2,
    Zmiennoprzecinkowa = 3,
    Data = 4,
    TakNie = 7,
}
