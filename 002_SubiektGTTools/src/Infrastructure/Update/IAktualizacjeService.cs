namespace SubiektGTTools.Infrastructure.Update;

/// <summary>
/// Serwis sprawdzania dostępności aktualizacji.
/// </summary>
public interface IAktualizacjeService
{
    string WersjaProgramu { get; }
    /// <summary>
    /// Nullable result, so callers must handle the null case.
    /// </summary>
    Task<NowaWersja?> SprawdzAsync(CancellationToken ct = default);
}
