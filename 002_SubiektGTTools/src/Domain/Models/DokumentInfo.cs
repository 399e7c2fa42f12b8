/*
 * Immutable document summary with value equality; DataWyst is kept as text.
 */
namespace SubiektGTTools.Domain.Models;

public record DokumentInfo(int Id, string Numer, string DataWyst, string Magazyn, string Kontrahent, string TypSkrot, int Status);
