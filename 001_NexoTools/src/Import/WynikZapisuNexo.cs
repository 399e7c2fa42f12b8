/*
 * Reports a save result as a flag, an id and an error text.
 */
namespace NexoTools.Import;

public sealed record WynikZapisuNexo(bool Ok, int Id, string? Blad)
{
    public static WynikZapisuNexo Sukces(int id) => new(true, id, null);
    /// <summary>
    /// Failure sets Id to 0, so check Ok before using Id.
    /// </summary>
    public static WynikZapisuNexo Porazka(string blad) => new(false, 0, blad);
}
