namespace SubiektGTTools.Features.Wizard;

/// <summary>
/// Decyzja użytkownika wobec zdublowanych rekordów.
/// </summary>
public enum DuplicateResolution
{
    /// <summary>
    /// Cancel is 0, so an unset decision means cancelling.
    /// </summary>
    Cancel = 0,
    KeepFirst = 1,
    KeepLast = 2,
    SkipAll = 3
}
