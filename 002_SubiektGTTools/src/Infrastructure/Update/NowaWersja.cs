namespace SubiektGTTools.Infrastructure.Update
{
    // Dostępna wersja programu na serwerze aktualizacji.
    public record NowaWersja(string Wersja, string AdresPobrania);
}
