/*
 * Immutable record pairing two integer indexes with a string value, compared by value.
 */
namespace SubiektGTTools.Domain.Models;

public record RawCell(int IndexKolumny, int IndexWiersza, string Wartosc);
