namespace NexoTools.Nexo;

/// <summary>
/// Sfera nie pozwoliła wejść do nexo: zajęte stanowiska licencji, zły operator/hasło
/// albo inny błąd logowania.
/// </summary>
public sealed class BladLogowaniaNexoException : Exception
{
    /// <summary>
    /// The message carries the reason text prepared in SesjaNexo.Polacz.
    /// </summary>
    public BladLogowaniaNexoException(string komunikat) : base(komunikat)
    {
    }
}
