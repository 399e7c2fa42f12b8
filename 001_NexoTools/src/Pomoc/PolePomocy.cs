namespace NexoTools.Pomoc;

/// <summary>
/// Wpis pomocy opisujący pole: grupa, nazwa, kolumna i opis.
/// </summary>
public sealed class PolePomocy
{
    /// <summary>
    /// Empty-string defaults keep properties non-null unless explicitly initialised with null.
    /// </summary>
    public string Grupa { get; init; } = "";
    public string Nazwa { get; init; } = "";
    public string Kolumna { get; init; } = "";
    public string Opis { get; init; } = "";
}
