/*
 * Pairs a level and price-list id with optional net and gross amounts.
 */
namespace NexoTools.Import;

public sealed record CenaPoziomu(int Poziom, int CennikId, decimal? Netto, decimal? Brutto);
